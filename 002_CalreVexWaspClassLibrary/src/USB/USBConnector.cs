/*
 * Finds HID devices whose vendor and product IDs match the CP2110 Wasp bridge, opens a UsbStream
 * on each, wraps it in a Wasp and starts an asynchronous one-byte read on it. Connect stores the
 * caller's WaspCollection, subscribes to device arrival and removal events, then scans devices
 * already present. Disconnect undoes this and closes every stream opened here. usbWasps is the
 * shared list of those streams. Connect must run first so that wasps is set when streams open.
 */
using CalreVex.IO;
using CalreVex.IO.USB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static CalreVex.IO.USB.NativeMethods;

namespace CalreVex.WaspClassLibrary.USB
{
    /// <summary>
    /// USB connector class for accessing Wasp devices connected to the PC via a USB CP2110 interface.
    /// The VID:PID used for the CP2110 interface is 10C4:886E.
    /// </summary>
    public class USBConnector : IDisposable
    {

        #region Constructors


        /// <summary>
        /// Class constructor.
        /// </summary>
        public USBConnector(IntPtr handle)
        {
            // Captured on the constructing thread and handed to each Wasp created in OpenStream;
            // null if that thread has no context.
            context = System.Threading.SynchronizationContext.Current;
            ConfigurationEventHandler = null;
            Guid guid = new Guid();
            // Fills guid with the HID interface class GUID, which DeviceManagement receives with
            // the window handle.
            HidD_GetHidGuid(ref guid);
            deviceMgr = new DeviceManagement(handle, guid);
        }

        #endregion

        #region Delegate Definitions

        /// <summary>
        /// When null, each new Wasp's ConnectionEvent goes to its stream's SendControlRequest and
        /// AttemptingUsbConnection is set; otherwise this handler is attached instead.
        /// </summary>
        public EventHandler<ConnectionEventArgs> ConfigurationEventHandler { get; set; }

        public const ushort WASPProductId = 0x886E;

        private const ushort CP2110VendorId = 0x10C4;

        /// <summary>
        /// Streams opened by this connector; entries are removed on device removal or cleared in
        /// Disconnect.
        /// </summary>
        private List<UsbStream> usbWasps = new List<UsbStream>();

        #endregion

        #region Public Methods


        /// <summary>
        /// Connects the usb and wasp listeners.
        /// </summary>
        public void Connect(WaspCollection wasps)
        {
            this.wasps = wasps;
            // Hook up the listeners
            deviceMgr.DeviceConnectEvent += new EventHandler<DeviceManagement.DeviceChangeEventArgs>(deviceMgr_DeviceConnectEvent);
            deviceMgr.DeviceDisconnectEvent += new EventHandler<DeviceManagement.DeviceChangeEventArgs>(deviceMgr_DeviceDisconnectEvent);

            // Find and hook up any existing wasps
            Scan();
        }

        /// <summary>
        /// Disconnects the usb and wasp listeners.
        /// </summary>
        public void Disconnect()
        {
            wasps = null;

            // Unhook the listeners
            deviceMgr.DeviceConnectEvent -= new EventHandler<DeviceManagement.DeviceChangeEventArgs>(deviceMgr_DeviceConnectEvent);
            // Removing a freshly built delegate works because delegate equality compares target
            // and method.
            deviceMgr.DeviceDisconnectEvent -= new EventHandler<DeviceManagement.DeviceChangeEventArgs>(deviceMgr_DeviceDisconnectEvent);

            // dispose of current connections
            foreach (UsbStream stream in usbWasps)
            {
                // A stream with a Wasp is closed through that Wasp; a bare stream is disposed
                // directly.
                if (stream.Wasp != null)
                    stream.Wasp.Close();
                else
                    stream.Dispose();
            }
            usbWasps.Clear();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Callback handler for new USB devices.
        /// </summary>
        private void deviceMgr_DeviceConnectEvent(object sender, DeviceManagement.DeviceChangeEventArgs e)
        {
            AddIfWasp(e.DevicePathName);
        }

        /// <summary>
        /// Callback handler for removed USB devices.
        /// </summary>
        private void deviceMgr_DeviceDisconnectEvent(object sender, DeviceManagement.DeviceChangeEventArgs e)
        {
            // Matched by device path ignoring case; removal of a device never opened here finds
            // nothing and is ignored.
            UsbStream stream = usbWasps.FirstOrDefault(u => u.DevicePathName.Equals(e.DevicePathName, StringComparison.OrdinalIgnoreCase));
            if (stream != null)
            {
                usbWasps.Remove(stream);

                // remove from wasp collection
                if (wasps != null)
                    wasps.Remove(stream.Wasp);
                    
                // close any connections
                if (stream.Wasp != null)
                    stream.Wasp.Close();
                else
                    stream.Dispose();
            }

        }

        private void Scan()
        {
            string[] pathnames = HidIO.GetDevicePathNames();
            foreach (string pathname in pathnames)
            {
                AddIfWasp(pathname);
            }
        }

        private void AddIfWasp(string devicePathName)
        {

            // Any exception, such as a device that cannot be opened, is swallowed so one device
            // cannot stop a scan.
            try
            {
                HidIO hid = new HidIO(devicePathName, true);
                if (CP2110VendorId == hid.VendorID && WASPProductId == hid.ProductID)
                {
                    OpenStream(hid);
                }
                else
                    hid.Dispose();

            }
            catch (Exception)
            { 
            }

        }

        private void OpenStream(HidIO hid, bool reset = true)
        {

            UsbStream stream = new UsbStream(hid);
            // True for WASP_B or when a serial speed was detected; only a false result adds the
            // Wasp to wasps below.
            bool newWasp = stream.Initialize();

            Wasp wasp = new Wasp(stream, context, wasps);
            // -1 means no read timeout; Initialize leaves it at 1000 when speed detection runs.
            stream.ReadTimeout = -1;
            stream.Wasp = wasp;


            usbWasps.Add(stream);

            if (ConfigurationEventHandler == null)
            {
                wasp.ConnectionEvent += new EventHandler<ConnectionEventArgs>(stream.SendControlRequest);
                wasp.AttemptingUsbConnection = true;
            }
            else wasp.ConnectionEvent += ConfigurationEventHandler;

            // Raises the connection-request latch line, pulsing external reset first when reset is
            // true.
            stream.RequestConnection(reset);

            if (!newWasp) wasps.Add(wasp);

            wasp.internalBuffer = new byte[2];
            // Reads one byte into the two-byte buffer; the stream is passed as state to
            // WaspControlPortReader.
            stream.BeginRead(wasp.internalBuffer, 0, 1, new AsyncCallback(wasp.WaspControlPortReader), stream);

        }
        #endregion

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes later calls do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Disconnect runs first because it unsubscribes from deviceMgr, which is
                    // disposed next.
                    Disconnect();

                    // Free all managed resources.
                    if (deviceMgr != null)
                    {
                        deviceMgr.Dispose();
                        deviceMgr = null;
                    }

                    usbWasps = null;
                }

                // Note: there are no unmanaged resources to release.
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
        private WaspCollection wasps;
        private SynchronizationContext context;
        private DeviceManagement deviceMgr;
        private bool disposedValue;
    }
}
