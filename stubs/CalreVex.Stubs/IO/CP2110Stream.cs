// Stand-in for the maker's CP2110 HID-to-UART stream (CalreVex.IO.USB.CP2110): instead of a USB
// chip it opens a TCP connection to the stand-in bridge that the device path names (see HidIO).
// Host to bridge, each message is [type][length u16 LE][data]: type 0 UART data, 1 latch write
// [value u16 LE][mask u16 LE], 2 UART configuration [baud u32 LE]. Bridge to host, the chip's
// release number [u16 LE] once the connection opens, then the plain UART byte stream.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace CalreVex.IO.USB.CP2110
{
    [Flags]
    public enum PinBitmask : ushort { }
    public enum PowerMode { BusPowered }
    [Flags]
    public enum FlushBuffers { Receive = 1, Transmit = 2 }
    public enum DataBits { EightBits }
    public enum Parity { NoParity }
    public enum StopBits { ShortBits }
    public enum FlowControl { NoFlowControl }
    /// <summary>A pin's configuration, named by CP2110Configuration only.</summary>
    public enum Pin { }
    /// <summary>The RS-485 transceiver level, named by CP2110Configuration only.</summary>
    public enum RS485Level { }

    public class CP2110Stream : Stream
    {
        internal const byte UartData = 0, Latch = 1, UartConfiguration = 2;
        /// <summary>The release number that the stand-in bridge reports for its chip (0x0100 on a WASP-B).</summary>
        private ushort release;

        private readonly HidIO hid;
        private TcpClient client;
        private NetworkStream stream;
        private readonly object writeLock = new object();
        private int readTimeout, writeTimeout;

        public CP2110Stream(string devicePathName, int readTimeout, int writeTimeout, int bufferSize)
            : this(new HidIO(devicePathName, true), readTimeout, writeTimeout, bufferSize) { }

        public CP2110Stream(HidIO hidIO, int readTimeout, int writeTimeout, int bufferSize)
        {
            hid = hidIO;
            this.readTimeout = readTimeout;
            this.writeTimeout = writeTimeout;
            Open();
        }

        private void Open()
        {
            if (hid.EndPoint == null)
                throw new IOException("No stand-in bridge at " + hid.DevicePathName);
            client = new TcpClient(hid.EndPoint.AddressFamily) { NoDelay = true };
            client.Connect(hid.EndPoint);
            stream = client.GetStream();
            byte[] header = new byte[2];
            if (stream.ReadAtLeast(header, 2, false) < 2)
                throw new IOException("No release number from " + hid.DevicePathName);
            release = BitConverter.ToUInt16(header, 0);
        }

        public string DevicePathName => hid.DevicePathName;
        public bool UartEnable { get; set; }

        public void GetUSBConfiguration(out ushort vid, out ushort pid, out int readTimeout, out PowerMode mode, out ushort release, out FlushBuffers flush)
        {
            vid = hid.VendorID;
            pid = hid.ProductID;
            readTimeout = this.readTimeout;
            mode = PowerMode.BusPowered;
            release = this.release;
            flush = FlushBuffers.Receive | FlushBuffers.Transmit;
        }

        public void SetUartConfiguration(uint baud, DataBits dataBits, Parity parity, StopBits stopBits, FlowControl flowControl)
        {
            Send(UartConfiguration, BitConverter.GetBytes(baud));
        }

        public void WriteLatch(PinBitmask value, PinBitmask mask)
        {
            byte[] data = new byte[4];
            BitConverter.GetBytes((ushort)value).CopyTo(data, 0);
            BitConverter.GetBytes((ushort)mask).CopyTo(data, 2);
            Send(Latch, data);
        }

        /// <summary>Resets the chip: the link to the bridge is opened anew.</summary>
        public void Reset()
        {
            client.Close();
            Open();
        }

        private void Send(byte type, byte[] data)
        {
            byte[] message = new byte[data.Length + 3];
            message[0] = type;
            message[1] = (byte)data.Length;
            message[2] = (byte)(data.Length >> 8);
            data.CopyTo(message, 3);
            lock (writeLock)
                stream.Write(message, 0, message.Length);
        }

        /// <summary>Discards what the bridge has sent and not yet been read.</summary>
        public override void Flush()
        {
            byte[] discard = new byte[4096];
            while (client.Available > 0)
                stream.Read(discard, 0, Math.Min(discard.Length, client.Available));
        }

        /// <summary>Waits up to ReadTimeout (-1: for ever) for count bytes and returns how many came.</summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = 0;
            DateTime end = readTimeout < 0 ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(readTimeout);
            while (read < count)
            {
                int wait = readTimeout < 0 ? -1 : (int)Math.Max(0, (end - DateTime.Now).TotalMilliseconds);
                if (!client.Client.Poll(wait < 0 ? -1 : wait * 1000, SelectMode.SelectRead))
                    break;
                int n = stream.Read(buffer, offset + read, count - read);
                if (n == 0)
                    break;
                read += n;
            }
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            byte[] data = new byte[count];
            Array.Copy(buffer, offset, data, 0, count);
            Send(UartData, data);
        }

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override bool CanTimeout => true;
        public override int ReadTimeout { get => readTimeout; set => readTimeout = value; }
        public override int WriteTimeout { get => writeTimeout; set => writeTimeout = value; }
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                client?.Close();
            base.Dispose(disposing);
        }
    }
}
