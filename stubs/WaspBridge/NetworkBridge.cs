// Stand-in bridge on the network, loopback only: it answers the discovery query sent to
// 127.255.255.255 on the collection's port, then streams from one fixed port to the endpoint that asked,
// and takes control connections over TCP on that same port. With a Key it streams encrypted ("AM",
// "BM") in the layout written at the top of the library's OEMCryptoClass.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace WaspBridge
{
    public class NetworkBridge : IDisposable
    {
        public BridgeCore Core { get; }
        public int StreamPort { get; }
        public IPEndPoint Host { get; private set; }
        /// <summary>The AES key of an encrypted stream; null streams in plain text.</summary>
        public byte[] Key { get; set; }

        private readonly UdpClient queries, stream;
        private readonly TcpListener control;
        private readonly Timer timer;
        private readonly int interval;
        private volatile bool disposed;

        public NetworkBridge(BridgeCore core, IPAddress address, int collectionPort, int streamPort = 0, int intervalMs = 250)
        {
            Core = core;
            interval = intervalMs;
            // Loopback is 127.0.0.0/8, so its broadcast address is 127.255.255.255.
            byte[] broadcast = { 127, 255, 255, 255 };
            queries = new UdpClient(AddressFamily.InterNetwork);
            queries.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            queries.Client.Bind(new IPEndPoint(new IPAddress(broadcast), collectionPort));
            for (int attempt = 0; ; attempt++)
            {
                stream = new UdpClient(new IPEndPoint(address, streamPort));
                StreamPort = ((IPEndPoint)stream.Client.LocalEndPoint).Port;
                control = new TcpListener(address, StreamPort);
                try
                {
                    control.Start();
                    break;
                }
                catch (SocketException) when (streamPort == 0 && attempt < 10)
                {
                    // The free UDP port is taken for TCP: take another.
                    stream.Close();
                }
            }
            new Thread(QueryLoop) { IsBackground = true }.Start();
            Listener.Start(control, ControlLoop);
            timer = new Timer(_ => Stream(), null, interval, interval);
        }

        private void QueryLoop()
        {
            try
            {
                while (!disposed)
                {
                    IPEndPoint from = null;
                    byte[] query = queries.Receive(ref from);
                    if (query.Length == 4 && query[0] == 'A' && query[1] == 'N' && (query[2] == 0x42 || query[2] == 0x46))
                    {
                        Host = from;
                        Send("AN", Core.Packet(query[2] == 0x42 ? (byte)0x43 : (byte)0x47, Core.QueryResponseContent()));
                    }
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) { }
        }


        private void ControlLoop(TcpClient client)
        {
            NetworkStream network = client.GetStream();
            object writeLock = new object();
            FrameReader reader = new FrameReader((code, data) => Core.Control(code, data, frame =>
            {
                lock (writeLock) network.Write(frame, 0, frame.Length);
            }));
            byte[] buffer = new byte[4096];
            try
            {
                int count;
                while ((count = network.Read(buffer, 0, buffer.Length)) > 0)
                    for (int i = 0; i < count; i++)
                        reader.Add(buffer[i]);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) { }
            client.Close();
        }

        private void Stream()
        {
            if (Host == null || disposed)
                return;
            var (ant, bluetooth) = Core.Tick(interval / 1000.0);
            foreach (byte[] packet in ant)
                Send(Key == null ? "AN" : "AM", Seal(packet));
            foreach (byte[] body in bluetooth)
                Send(Key == null ? "BL" : "BM", Seal(body));
        }

        private byte[] Seal(byte[] packet)
        {
            if (Key == null)
                return packet;
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                byte[] cipher = aes.EncryptCbc(packet.Concat(new byte[4]).ToArray(), new byte[16], PaddingMode.PKCS7);
                return new byte[2].Concat(cipher).Concat(new byte[1]).ToArray();
            }
        }

        /// <summary>Sends id + body to the host that asked.</summary>
        public void Send(string id, byte[] body)
        {
            SendDatagram(Encoding.ASCII.GetBytes(id).Concat(body).ToArray());
        }

        public void SendDatagram(byte[] datagram)
        {
            try
            {
                if (Host != null && !disposed)
                    stream.Send(datagram, datagram.Length, Host);
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) { }
        }

        public void Dispose()
        {
            disposed = true;
            timer.Dispose();
            queries.Close();
            stream.Close();
            control.Stop();
        }
    }
}
