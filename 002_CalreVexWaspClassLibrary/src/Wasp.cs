/*
 * Stands for one bridge and its control channel. Write frames a command and sends it over USB or
 * over a TCP connection that is opened on first use. Incoming bytes arrive from ControlReader on a
 * TCP thread or from the WaspControlPortReader USB chain, and both pass through ControlByte, which
 * rebuilds whole frames for Dispatch. Dispatch raises the ANT and connection events, adds the
 * bridge to its WaspCollection on a connection reply, hands streaming and Bluetooth data to the
 * collection, and records base-station mode. Equality and hashing use only the MAC, and Close
 * stops both timers and both channels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CalreVex.WaspClassLibrary.USB;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// One bridge, found on the network or plugged in by USB.
    /// <para>Control framing, the same on the USB control port and on the network control
    /// connection (TCP to the bridge's address, on the port it streams from):
    /// <c>[A5][code][length u16 LE][length bytes]</c>. From the host the code is a
    /// <see cref="WaspControlCmd"/>: a radio-select command carries one ANT or BLE serial message
    /// <c>[len][msgId][payload]</c> for that radio, SetConfig a configuration blob, and
    /// SetUsbBasestationMode one byte (1 on). From the bridge the code is a
    /// <see cref="WaspControlRsp"/>: AntMessage carries <c>[len][msgId][payload][radio index]</c>,
    /// Connection the configuration blob, StreamingData a streaming packet as it follows "AN" on the
    /// network, BluetoothData a body as it follows "BL", and BasestationMode one byte (1 on).</para>
    /// </summary>
    public class Wasp
    {
        /// <summary>
        /// Write compares levels with &gt;=, so each level also logs what the lower levels log.
        /// </summary>
        public enum WaspLogLevel
        {
            None = 0,
            CommandVerification = 1,
            Verbose = 2,
            Raw = 3,
        }

        public enum WaspControlCmd : byte
        {
            Radio1Select = 0x01,
            Radio2Select = 0x02,
            Radio3Select = 0x03,
            Radio4Select = 0x04,
            SetConfig = 0x10,
            SetUsbBasestationMode = 0x11,
        }

        public enum WaspControlRsp : byte
        {
            AntMessage = 0x81,
            Connection = 0x82,
            StreamingData = 0x83,
            BluetoothData = 0x84,
            BasestationMode = 0x85,
        }

        internal const byte FrameSync = 0xA5;
        private const int BaseStationTimeout = 5000;

        public static WaspLogLevel _logVerbosity = WaspLogLevel.None;

        /// <summary>
        /// Index 0 holds Radio1Select, so index n selects radio n + 1.
        /// </summary>
        public static WaspControlCmd[] RadioModuleSelectMessages = new WaspControlCmd[]
        {
            WaspControlCmd.Radio1Select, WaspControlCmd.Radio2Select, WaspControlCmd.Radio3Select, WaspControlCmd.Radio4Select
        };

        internal WaspCollection wasps;
        /// <summary>
        /// WaspControlPortReader reads into element 0, so the buffer must hold at least one byte
        /// before the first BeginRead.
        /// </summary>
        internal byte[] internalBuffer;

        public event EventHandler<ConnectionEventArgs> ConnectionEvent;
        public event EventHandler<AntRadioEventArgs> AntRadioEvent;

        public ProductTypes ProductType { get; set; }
        public byte[] MAC { get; private set; }
        public string Name { get; private set; }
        public IPAddress WaspIPAddress { get; private set; }
        public WaspDiagnostics Diagnostics { get; private set; }
        public sbyte RSSIFilter { get; set; }
        public byte VersionMajor { get; private set; }
        public byte VersionMinor { get; private set; }
        public byte ProductVersion { get; private set; }
        public bool BasestationMode { get; private set; }
        public bool AttemptingUsbConnection { get; set; }

        private readonly IPEndPoint endPoint;
        private readonly OEMCryptoClass crypto = new OEMCryptoClass();
        private readonly Dictionary<int, AntRadio> antRadios = new Dictionary<int, AntRadio>();
        /// <summary>
        /// Holds a partly received control frame between calls to ControlByte.
        /// </summary>
        private readonly List<byte> frame = new List<byte>();
        /// <summary>
        /// Serializes writes and guards control and usbStream against Close.
        /// </summary>
        private readonly object writeLock = new object();
        private UsbStream usbStream;
        private TcpClient control;
        private System.Timers.Timer diagnosticsTimer;
        private System.Threading.Timer baseStationTimer;

        public Wasp(IPEndPoint ipEndPoint, SynchronizationContext ctx, WaspCollection wasps)
        {
            endPoint = ipEndPoint;
            WaspIPAddress = ipEndPoint.Address;
            this.wasps = wasps;
            ProductType = ProductTypes.Unknown;
            RSSIFilter = sbyte.MinValue;
            Diagnostics = new WaspDiagnostics(this, ctx);
        }

        /// <summary>
        /// A bridge that runs only its bootloader announces itself with "CA" and its MAC at bytes 2 to 7.
        /// </summary>
        public Wasp(ProductTypes productType, byte[] packet, IPEndPoint ipEndPoint, SynchronizationContext ctx, WaspCollection wasps)
            : this(ipEndPoint, ctx, wasps)
        {
            ProductType = productType;
            MAC = packet.Skip(2).Take(6).ToArray();
        }

        public Wasp(UsbStream stream, SynchronizationContext ctx, WaspCollection wasps)
            : this(new IPEndPoint(IPAddress.None, 0), ctx, wasps)
        {
            usbStream = stream;
        }

        public override bool Equals(object obj)
        {
            Wasp other = obj as Wasp;
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Two distinct bridges without a MAC are unequal, which fits their shared hash of 0.
            return MAC != null && other.MAC != null && MAC.SequenceEqual(other.MAC);
        }

        public override int GetHashCode()
        {
            // Hashing the MAC's hex text gives equal MACs equal hashes.
            return MAC == null ? 0 : BitConverter.ToString(MAC).GetHashCode();
        }

        public override string ToString()
        {
            // For example, MAC 00-11-22-33-44-55 with the name "Hub" gives "Hub
            // (00:11:22:33:44:55)".
            string mac = MAC == null ? "--" : BitConverter.ToString(MAC).Replace('-', ':');
            return string.IsNullOrEmpty(Name) ? mac : string.Format("{0} ({1})", Name, mac);
        }

        public void MacUpdate(MemoryStream content)
        {
            MAC = content.ToArray().Skip(45).Take(6).ToArray();
        }

        /// <summary>
        /// A query response and an extended query response share the layout that
        /// QueryResponseEventArgs reads.
        /// </summary>
        internal void Update(MemoryStream content, WaspCollection.WaspStatusMessage message)
        {
            byte[] buffer = content.ToArray();
            ProductType = (ProductTypes)buffer[2];
            VersionMajor = buffer[3];
            VersionMinor = buffer[4];
            ProductVersion = buffer[5];
            Diagnostics.WatchDogResetCount = buffer[7];
            // Byte 12 gives the name's length, and the name's bytes start at 13.
            Name = Encoding.Default.GetString(buffer, 13, buffer[12]);
            // The MAC occupies bytes 45 to 50, so a response shorter than 51 bytes keeps the
            // previous MAC.
            if (buffer.Length >= 51)
                MAC = buffer.Skip(45).Take(6).ToArray();
        }

        public void ConnectTimer()
        {
            // A second call does nothing. The Elapsed handler runs on a thread-pool thread.
            if (diagnosticsTimer != null) return;
            diagnosticsTimer = new System.Timers.Timer(1000);
            diagnosticsTimer.Elapsed += (s, e) => Diagnostics.TimerElapsed();
            diagnosticsTimer.Start();
        }

        public byte[] Decrypt(byte[] cipher)
        {
            return crypto.Decrypt(cipher);
        }

        public AntRadio GetAntRadio(int radioIndex)
        {
            // The lock makes concurrent callers share one radio for each index.
            lock (antRadios)
            {
                AntRadio radio;
                if (!antRadios.TryGetValue(radioIndex, out radio))
                {
                    radio = new AntRadio(this, radioIndex);
                    antRadios.Add(radioIndex, radio);
                }
                return radio;
            }
        }

        public void Write(byte[] data, WaspControlCmd cmd)
        {
            byte[] message = new byte[data.Length + 4];
            message[0] = FrameSync;
            message[1] = (byte)cmd;
            // The length goes little-endian; for example, 3 bytes of SetConfig become A5 10 03 00
            // followed by the data.
            message[2] = (byte)data.Length;
            message[3] = (byte)(data.Length >> 8);
            data.CopyTo(message, 4);
            if (_logVerbosity >= WaspLogLevel.Verbose)
                Trace.WriteLine(string.Format("Wasp.Write {0}: {1}", cmd, BitConverter.ToString(data)), DateTime.Now.ToString("HH:mm:ss.ffff"));
            lock (writeLock)
            {
                try
                {
                    // A USB bridge always writes over USB and never opens TCP.
                    if (usbStream != null)
                    {
                        usbStream.Write(message, 0, message.Length);
                        return;
                    }
                    if (control == null)
                    {
                        // The connection and its reader thread start together on the first write.
                        // As a background thread, the reader does not keep the process alive.
                        control = new TcpClient(endPoint.AddressFamily);
                        control.Connect(endPoint);
                        new Thread(ControlReader) { IsBackground = true }.Start(control);
                    }
                    control.GetStream().Write(message, 0, message.Length);
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                {
                    // The command is lost, as one the bridge does not answer; the next write
                    // connects again.
                    Trace.WriteLine(string.Format("Wasp.Write to {0} failed: {1}", this, ex.Message), DateTime.Now.ToString("HH:mm:ss.ffff"));
                    control?.Close();
                    control = null;
                }
            }
        }

        private void ControlReader(object state)
        {
            TcpClient client = (TcpClient)state;
            byte[] buffer = new byte[4096];
            try
            {
                int count;
                NetworkStream stream = client.GetStream();
                // Read returns 0 when the bridge closes the connection, which ends the thread;
                // after Close, the exception ends it.
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    for (int i = 0; i < count; i++)
                        ControlByte(buffer[i]);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Reads the USB control port one byte at a time into internalBuffer; the state is the UsbStream.
        /// </summary>
        public void WaspControlPortReader(IAsyncResult ar)
        {
            UsbStream stream = (UsbStream)ar.AsyncState;
            try
            {
                if (stream.EndRead(ar) == 1)
                    ControlByte(internalBuffer[0]);
                // Each completed read starts the next one, and any caught exception ends this
                // chain.
                stream.BeginRead(internalBuffer, 0, 1, new AsyncCallback(WaspControlPortReader), stream);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is NullReferenceException)
            {
                Trace.WriteLine("WaspControlPortReader stopped: " + ex.Message, DateTime.Now.ToString("HH:mm:ss.ffff"));
            }
        }

        private void ControlByte(byte value)
        {
            // Bytes before a sync byte are dropped, so the reader falls back into step at the next
            // 0xA5 that starts a frame.
            if (frame.Count == 0 && value != FrameSync)
                return;
            frame.Add(value);
            // A frame is complete after 4 header bytes plus the stated length; for example, A5 83
            // 05 00 needs 9 bytes in all.
            if (frame.Count < 4 || frame.Count < 4 + (frame[2] | frame[3] << 8))
                return;
            byte[] message = frame.ToArray();
            frame.Clear();
            try
            {
                // A malformed frame is logged and dropped, and reading goes on.
                Dispatch((WaspControlRsp)message[1], message);
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                Trace.WriteLine("Bad control frame: " + BitConverter.ToString(message), DateTime.Now.ToString("HH:mm:ss.ffff"));
            }
        }

        private void Dispatch(WaspControlRsp response, byte[] message)
        {
            byte[] payload = message.Skip(4).ToArray();
            switch (response)
            {
                case WaspControlRsp.AntMessage:
                    AntRadioEvent?.Invoke(this, new AntRadioEventArgs(payload, response));
                    break;
                case WaspControlRsp.Connection:
                    // The configuration starts at offset 2 of what follows the sync and code bytes.
                    ConnectionEvent?.Invoke(this, new ConnectionEventArgs(message.Skip(2).ToArray(), ProductType));
                    // The bridge is added only once, since Contains uses the MAC-based Equals.
                    if (wasps != null && !wasps.Contains(this))
                        lock (WaspCollection.ThreadLock)
                            wasps.Add(this);
                    break;
                case WaspControlRsp.StreamingData:
                    WaspCollection.StreamingDataPacket packet = new WaspCollection.StreamingDataPacket(payload);
                    // Invalid packets are dropped before the diagnostics sequence is updated.
                    if (wasps != null && packet.IsValid && packet.Content != null)
                    {
                        Diagnostics.Update(packet.SequenceNumber);
                        wasps.StreamingDataHandler(packet, endPoint, this);
                    }
                    break;
                case WaspControlRsp.BluetoothData:
                    if (wasps != null)
                        wasps.BluetoothDataHandler(payload, this);
                    break;
                case WaspControlRsp.BasestationMode:
                    // An empty payload counts as off.
                    BasestationMode = payload.Length > 0 && payload[0] != 0;
                    if (BasestationMode)
                    {
                        AttemptingUsbConnection = false;
                        // Confirmation stops the retry timer.
                        baseStationTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs before SetUsbBasestationMode goes out: a bridge that has not confirmed base-station
        /// mode within 5 s is asked again.
        /// </summary>
        public void StartBaseStationTimer()
        {
            // The old state is cleared, so only a new confirmation stops the retries.
            BasestationMode = false;
            if (baseStationTimer == null)
                baseStationTimer = new System.Threading.Timer(state =>
                {
                    // Only USB bridges that are still unconfirmed are asked again. The callback
                    // re-arms the timer, so it retries every 5 s until confirmation or Close.
                    if (!BasestationMode && usbStream != null)
                    {
                        try
                        {
                            Write(new byte[] { 0x01 }, WaspControlCmd.SetUsbBasestationMode);
                            baseStationTimer.Change(BaseStationTimeout, Timeout.Infinite);
                        }
                        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                        {
                        }
                    }
                });
            // A single firing after 5 s, with no period.
            baseStationTimer.Change(BaseStationTimeout, Timeout.Infinite);
        }

        public void Close()
        {
            // The timers stop first so they cannot write to a disposed stream; the lock lets a
            // write in progress finish before the channels close.
            diagnosticsTimer?.Close();
            diagnosticsTimer = null;
            baseStationTimer?.Dispose();
            baseStationTimer = null;
            lock (writeLock)
            {
                control?.Close();
                control = null;
                if (usbStream != null)
                {
                    usbStream.Dispose();
                    usbStream = null;
                }
            }
        }
    }
}
