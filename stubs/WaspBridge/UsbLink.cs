// Stand-in bridge plugged in by USB: the far end of the CP2110 stand-in (CalreVex.IO), over TCP on
// loopback. It first reports its chip's release number (0x0100 on a WASP-B, product 0, else
// 0x0200), then keeps the latch pins and the UART speed: releasing reset boots it (the boot text
// "DbgLog_Init Reason = ...", readable only at its own speed, 921600), and a raised connection
// request (0x0008, on a WASP-B 0x2000) connects it: it sends its configuration in a Connection
// frame. In base-station mode, and on a WASP-B once connected, it streams its sensors as
// StreamingData and BluetoothData frames.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WaspBridge
{
    public class UsbLink : IDisposable
    {
        private const ushort ConnectionRequest = 0x0008, WaspBConnectionRequest = 0x2000, ExternalReset = 0x0800;
        private const uint Speed = 921600;

        public BridgeCore Core { get; }
        public IPEndPoint EndPoint { get; }

        private readonly TcpListener listener;
        private readonly int interval;
        private volatile bool disposed;

        public UsbLink(BridgeCore core, IPAddress address, int port = 0, int intervalMs = 250)
        {
            Core = core;
            interval = intervalMs;
            listener = new TcpListener(address, port);
            listener.Start();
            EndPoint = (IPEndPoint)listener.LocalEndpoint;
            Listener.Start(listener, Serve);
        }


        private void Serve(TcpClient client)
        {
            NetworkStream network = client.GetStream();
            object writeLock = new object();
            uint baud = 115200;
            ushort pins = 0xFFFF;
            bool waspB = Core.ProductType == 0, connected = false;
            ushort request = waspB ? WaspBConnectionRequest : ConnectionRequest;
            void Uart(byte[] bytes)
            {
                lock (writeLock) network.Write(bytes, 0, bytes.Length);
            }
            FrameReader reader = new FrameReader((code, data) => Core.Control(code, data, Uart));
            Uart(BitConverter.GetBytes((ushort)(waspB ? 0x0100 : 0x0200)));
            Timer streaming = new Timer(_ =>
            {
                if (!(Core.BasestationMode || waspB && connected) || disposed) return;
                var (ant, bluetooth) = Core.Tick(interval / 1000.0);
                try
                {
                    foreach (byte[] packet in ant) Uart(BridgeCore.Frame(BridgeCore.RspStreaming, packet));
                    foreach (byte[] body in bluetooth) Uart(BridgeCore.Frame(BridgeCore.RspBluetooth, body));
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) { }
            }, null, interval, interval);
            BinaryReader input = new BinaryReader(network);
            try
            {
                while (!disposed)
                {
                    byte type = input.ReadByte();
                    byte[] data = input.ReadBytes(input.ReadUInt16());
                    if (type == 0)
                        foreach (byte b in data) reader.Add(b);
                    else if (type == 2)
                        baud = BitConverter.ToUInt32(data, 0);
                    else if (type == 1)
                    {
                        ushort value = BitConverter.ToUInt16(data, 0), mask = BitConverter.ToUInt16(data, 2);
                        ushort now = (ushort)((pins & ~mask) | (value & mask));
                        bool booted = (pins & ExternalReset) == 0 && (now & ExternalReset) != 0;
                        bool requested = (now & request) != 0 && (booted || (pins & request) == 0);
                        pins = now;
                        if (booted && baud == Speed)
                            Uart(Encoding.ASCII.GetBytes("DbgLog_Init Reason = 0001\r\n"));
                        if (requested && (now & ExternalReset) != 0)
                        {
                            Uart(BridgeCore.Frame(BridgeCore.RspConnection, Core.Configuration));
                            connected = true;
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is EndOfStreamException || ex is ObjectDisposedException) { }
            streaming.Dispose();
            client.Close();
        }

        public void Dispose()
        {
            disposed = true;
            listener.Stop();
        }
    }
}
