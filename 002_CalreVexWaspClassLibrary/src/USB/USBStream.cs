using CalreVex.IO;
using CalreVex.IO.USB;
using CalreVex.IO.USB.CP2110;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using static CalreVex.WaspClassLibrary.Wasp;

namespace CalreVex.WaspClassLibrary.USB
{
    public class UsbStream : CP2110Stream
    {
        #region Constructors

        /// <summary>
        /// Creates an instance of UsbStream.
        /// </summary>
        /// <param name="devicePathName">
        /// A device path or moniker such as the DevicePathName property of a device information element.
        /// </param>
        public UsbStream(string devicePathName) : base(devicePathName,1000,1000,1024 * 1024) { }

        /// <summary>
        /// Creates an instance of UsbStream from an opened HID device.
        /// </summary>
        public UsbStream(HidIO hidIO) : base(hidIO, 1000, 1000, 1024 * 1024) { }

        #endregion

        #region Internals
        private Wasp _wasp;

        public Wasp Wasp
        {
            get
            {
                return _wasp;
            }
            set
            {
                _wasp = value;
                // A product type already known on the Wasp is kept; only Unknown is overwritten
                // with the type found in Initialize.
                if (_wasp.ProductType == ProductTypes.Unknown)
                    _wasp.ProductType = _type;   // Set type in case it is determined post-init
            }
        }
        public ConnectionEventArgs ConnectionArgs { get; private set; }

        /// <summary>
        /// Stays Unknown until Initialize reads the DIE version.
        /// </summary>
        internal ProductTypes _type = ProductTypes.Unknown;    // Unknown for default value
        #endregion

        #region Constants

        private const int WASP_N_SPEED = 921600;
        private const int WASP_B_SPEED = 115200;

        /// <summary>
        /// For Wasp B
        /// </summary>
        private const PinBitmask ConnectionRequestMask = (PinBitmask)0x2000;
        /// <summary>
        /// For Wasp N
        /// </summary>
        private const PinBitmask WaspNConnectionRequestMask = (PinBitmask)0x0008;

        /// <summary>
        /// Same bit as ConnectionRequestMask, so the bootloader routines that drive HighSpeedMask
        /// also move the WASP_B connection request pin.
        /// </summary>
        private const PinBitmask HighSpeedMask = (PinBitmask)0x2000;
        private const PinBitmask BootLoaderMask = (PinBitmask)0x1000;
        private const PinBitmask ExternalResetMask = (PinBitmask)0x0800;

        /// <summary>
        /// Manufacturing LED
        /// </summary>
        private const ushort ManufacturingLED = 0x0400;

        #endregion

        #region Public Methods


        /// <summary>
        /// Initializes and configures the CP2110 Stream for the Wasp
        /// </summary>
        public bool Initialize()
        {
            // Wait for a few milliseconds to give the WASP time to be booted
            Thread.Sleep(250);
            UartEnable = true;
            ushort vendor, product, DIEVersion;
            int rTimeout;
            PowerMode mode;
            FlushBuffers flush;
            GetUSBConfiguration(out vendor, out product, out rTimeout, out mode, out DIEVersion, out flush);

            // Only a DIE version of exactly 0x0100 counts as WASP_B; any other value is treated as
            // WASP_N.
            _type = (DIEVersion == 0x0100) ? ProductTypes.WASP_B : ProductTypes.WASP_N;
            // Initialize the UART
            if (_type == ProductTypes.WASP_B)
            {
                // WASP_B always runs at 115200 and is not probed, so Initialize returns true for
                // it.
                SetBaudRate(WASP_B_SPEED);
                return true;
            }
            // A WASP_N is found by resetting it and listening at each speed. On failure, false is
            // returned and the UART stays at the last rate tried, 115200.
            if (DetectAndSetSerialSpeed() > 0)
                return true;
            else
                return false;
        }

        public void SetBaudRate(uint baud)
        {
            // Eight data bits, no parity, no flow control.
            SetUartConfiguration(baud, DataBits.EightBits, Parity.NoParity, StopBits.ShortBits, FlowControl.NoFlowControl);
        }

        /// <summary>
        /// Requests a connection from the remote Wasp.
        /// </summary>
        /// <param name="reset">Reset remote Wasp
        ///               <para>If true, reset remote Wasp first then raise the connection request.</para>
        ///               <para>Else, raise the connection request without any antecedent reset.</para></param>
        public void RequestConnection(bool reset)
        {
            Trace.WriteLine(string.Format(">> Requesting new connection to {0}. Reset={1}",_type.ToString(),reset),DateTime.Now.ToString());

            // WASP_B and WASP_N use different connection request pins.
            PinBitmask ConnReqMask = (_type == ProductTypes.WASP_B) ? ConnectionRequestMask : WaspNConnectionRequestMask;

            if (reset)
            {
                // pull low to reset Wasp connection request state
                WriteLatch(ConnReqMask, ConnReqMask | ExternalResetMask);
                // Flushed while reset is held low, so nothing from before the reset remains.
                this.Flush();
                // Reset is released with the request pin still high; the 750 ms wait gives the
                // remote time to boot.
                WriteLatch(ConnReqMask | ExternalResetMask, ConnReqMask | ExternalResetMask);
                Thread.Sleep(750);
            }
            else WriteLatch(ConnReqMask, ConnReqMask);
        }

        /// <summary>
        /// Called exclusively via the ConnectionEvent, this handler passes the message from the WASP
        /// to the proper Wasp ... in this case it is the attached USB WASP.
        /// </summary>
        internal void SendControlRequest(object sender, ConnectionEventArgs e)
        {
            // The arguments are stored even when the request is skipped below.
            ConnectionArgs = e;
            if (Wasp == null) return;
            if (Wasp.BasestationMode || !Wasp.AttemptingUsbConnection) return;
            VerifyHostParams(e.Configuration);
            // Initialize the WASP targeted
            if (Wasp.ProductType != ProductTypes.WASP_B)
            {
                
                // Only non-WASP_B products are switched into basestation mode; a WASP_B only gets
                // its configuration corrected.
                Trace.WriteLine(">> Sending SetUsbBasestationMode request", DateTime.Now.ToString("HH:mm:ss.ffff"));
                // The timer starts before the command is written, so a reply cannot arrive before
                // it runs.
                Wasp.StartBaseStationTimer();
                byte[] dummy = new byte[] { 0x01 };
                Wasp.Write(dummy, WaspControlCmd.SetUsbBasestationMode);
            }
            // The method group resolves to the EventHandler overload, so this removes that handler
            // whichever overload runs. The early returns above leave it subscribed for the next
            // event.
            Wasp.ConnectionEvent -= SendControlRequest;
        }

         internal void SendControlRequest(WaspConfiguration configuration)
        {
            // Only do this if it is not previously connected
            if (Wasp.BasestationMode || !Wasp.AttemptingUsbConnection)
                return;

            VerifyHostParams(configuration);

            // Initialize the WASP targeted
            if (Wasp.ProductType != ProductTypes.WASP_B)
            {

                Trace.WriteLine(">> Sending SetUsbBasestationMode request", DateTime.Now.ToString("HH:mm:ss.ffff"));
                Wasp.StartBaseStationTimer();
                byte[] dummy = new byte[] { 0x01 };
                Wasp.Write(dummy, WaspControlCmd.SetUsbBasestationMode);
            }
            // We only want to use the one-time event
            Wasp.ConnectionEvent -= SendControlRequest;
        }

        private void VerifyHostParams(WaspConfiguration config)
        {
            // With no configuration, nothing is corrected or written.
            if (config == null)
                return;

            bool dirty = false;
            if (config.RemoteHostIP != "192.168.240.1")
            {
                config.RemoteHostIP = "192.168.240.1";
                dirty = true;
            }

            if (config.RemoteHostPort != WaspCollection.DefaultMulticastPort)
            {
                config.RemoteHostPort = WaspCollection.DefaultMulticastPort;
                dirty = true;
            }

            // Packet saver is turned off only on WASP_B.
            if(config.PacketSaverEnable && Wasp.ProductType == ProductTypes.WASP_B)
            {
                config.PacketSaverEnable = false;
                dirty = true;
            }

            // The SSID rule applies only to the three WASP_N product types listed; others keep
            // their SSID.
            if((Wasp.ProductType == ProductTypes.WASP_N)|| (Wasp.ProductType == ProductTypes.WASP_N1_N550)|| (Wasp.ProductType == ProductTypes.WASP_N_N550))
            {
                if(!config.SSIDName.StartsWith("Basestation_"))
                {
                    Random rnd = new Random();
                    // Random.Next is never negative, so the first of the eight hex digits is 0 to
                    // 7. For example, 305419896 gives "Basestation_12345678".
                    config.SSIDName = "Basestation_" + rnd.Next().ToString("X8");
                    dirty = true;
                }
            }

            // The configuration is written only when a field changed, so a conforming device gets
            // no SetConfig.
            if (dirty)
            {
                Trace.WriteLine(">> Correcting WASP configuration", DateTime.Now.ToString("HH:mm:ss.ffff"));
                Wasp.Write(config.GetBytes(ProductTypes.Unknown), WaspControlCmd.SetConfig);
            }

        }

        /// <summary>
        /// Force the remote WASP to close its connection.
        /// </summary>
        public void CloseConnection(bool reset)
        {
            PinBitmask ConnReqMask = (_type == ProductTypes.WASP_B) ? ConnectionRequestMask : WaspNConnectionRequestMask;

            if (reset)
            {
                // pull low to reset Wasp connection request state
                // reset remote Wasp
                WriteLatch(0, ConnReqMask | ExternalResetMask);
                this.Flush();
                // Reset is released while the connection request pin stays low.
                WriteLatch(ExternalResetMask, ConnReqMask | ExternalResetMask);
            }
            else WriteLatch(0, ConnReqMask);
        }

        /// <summary>
        /// Detects and verifies that the first 23 bytes read after reset
        /// contain "DbgLog_Init" or " Reason =".
        /// 
        /// http://serverfault.com/questions/244078/python-pyserial-empty-int-bytearray-after-read
        /// http://stackoverflow.com/questions/488557/pyserial-how-to-flush-the-serial-buffer
        /// </summary>
        /// <returns>Returns UART speed or -1 if none found.</returns>
        internal int DetectAndSetSerialSpeed()
        {
            // Careful not to re-order this array. 921,600 is the users highest and should be checked first.
            int[] possibleSpeeds = new int[] { WASP_N_SPEED, 230400, WASP_B_SPEED };

            // Each speed resets the device and waits for its boot log, so a full failed probe
            // costs three 760 ms cycles plus the read timeouts.
            for (int i = 0; i < possibleSpeeds.Length; i++)
            {
                ConfigureForDebugMode((uint)possibleSpeeds[i]);
                byte[] buffer = new byte[23];
                // A short read skips this speed; only a full 23-byte read is searched for the
                // markers.
                if (Read(buffer, 0, buffer.Length) == buffer.Length)
                {
                    // ASCII decoding turns non-ASCII bytes into '?', so the markers can still be
                    // matched.
                    string str = new StringBuilder(new System.Text.ASCIIEncoding().GetString(buffer)).ToString();
                    if (str.Contains("DbgLog_Init") || str.Contains(" Reason ="))
                        return possibleSpeeds[i];
                }
            }
            return -1;
        }

        public void ConfigureForDebugMode(uint rate)
        {
            try
            {
                // These timeouts bound each probe read; OpenStream later sets ReadTimeout back to
                // infinite.
                this.ReadTimeout = 1000;
                this.WriteTimeout = 1000;

                //Configure for debug format
                SetBaudRate(rate);
                // Bootloader, reset and the WASP_N request pin are driven low whatever the product
                // type.
                WriteLatch(0, BootLoaderMask | ExternalResetMask | WaspNConnectionRequestMask);
                this.Flush();

                Thread.Sleep(10);

                // Only reset is released; the bootloader and request pins stay low while it boots.
                WriteLatch(ExternalResetMask, ExternalResetMask | WaspNConnectionRequestMask);
                //PIC MCU can boot as much as 50ms longer in manufacturing mode (optimizations turned off).
                Thread.Sleep(750);
            }
            catch (Win32Exception e)
            {
                // A Win32Exception is only traced, so the probe still goes on to read at this
                // speed.
                Trace.WriteLine(string.Format("{0} in ConfigureForDebugFormat", e.ToString()),DateTime.Now.ToString("HH:mm:ss.ffff"));
            }
        }

        public void EnterBootLoaderMode()
        {
            // Bootloader pin high with reset and high-speed pins low, then reset is released with
            // the bootloader pin still high. The baud rate is left unchanged.
            WriteLatch(BootLoaderMask, HighSpeedMask | BootLoaderMask | ExternalResetMask);
            this.Flush();
            WriteLatch(ExternalResetMask | BootLoaderMask, HighSpeedMask | ExternalResetMask | BootLoaderMask);
            Thread.Sleep(500);
        }

        public void EnterHighSpeedBootLoaderMode()
        {
            SetBaudRate(WASP_N_SPEED);
            // High-speed and bootloader pins high, reset and the WASP_N request pin low; the next
            // write releases reset.
            WriteLatch(HighSpeedMask | BootLoaderMask, HighSpeedMask | BootLoaderMask | ExternalResetMask | WaspNConnectionRequestMask);
            this.Flush();
            WriteLatch(HighSpeedMask | ExternalResetMask | BootLoaderMask, HighSpeedMask | ExternalResetMask | BootLoaderMask | WaspNConnectionRequestMask);
            Thread.Sleep(500);
        }

        public void LeaveBootLoaderMode(bool reset)
        {
            SetBaudRate(WASP_B_SPEED);

            // Without reset, only the high-speed and bootloader pins are lowered; the reset pin is
            // still driven high afterwards.
            if (reset)
                WriteLatch(0, HighSpeedMask | BootLoaderMask | ExternalResetMask);
            else
                WriteLatch(0, HighSpeedMask | BootLoaderMask);
            this.Flush();
            WriteLatch(ExternalResetMask, HighSpeedMask | BootLoaderMask | ExternalResetMask);
        }
        #endregion

        #region Destructor
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Cleared through the field because the Wasp setter reads ProductType from the value
            // it is given.
            _wasp = null;
        } 
        #endregion
    }
}
