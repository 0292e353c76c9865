// Stand-in bridge: the bootloader of a wired (PoE) bridge, on 127.0.0.1 port 55441 over UDP and
// TCP. Commands are "WCMD" cmd u16 seq u16 [len u16 data], replies "WRSP" cmd seq code u16 len u16
// data. It keeps the uploaded image, checks its trailing CRC-16 with the loader's own function, and
// refuses a data packet out of sequence or an image too big.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CalreVex.HashAlgorithms;

namespace WaspBridge
{
    public class PoeBootloader : IDisposable
    {
        public const int Port = 55441;
        private const int BootloaderMaxSize = 65536, ApplicationMaxSize = 1024 * 1024;
        private const ushort Ok = 0x0001, Unknown = 0x0002, OemKeyAlreadySet = 0x0003, OutOfOrder = 0x0201,
            AppTooBig = 0x0202, CrcOk = 0x0301, CrcFail = 0x0302, BootloaderTooBig = 0x2202;
        private const byte StateBootloader = 0, StateApplication = 5;
        private static readonly ushort[] DataCommands = { 0x0002, 0x0022, 0x0062, 0x0050 };

        public byte[] Mac { get; set; } = { 0x00, 0x1D, 0xC9, 0x00, 0x00, 0x02 };
        public byte[] Bootloader { get; private set; } = new byte[0];
        /// <summary>The bridge comes with an application already programmed.</summary>
        public byte[] Application { get; private set; } = WithCrc(new byte[16]);
        public byte[] Configuration { get; private set; } = new byte[0];
        public byte[] OemKey { get; private set; }
        public byte State { get; private set; } = StateApplication;
        /// <summary>Every command received, in order.</summary>
        public List<ushort> Commands { get; } = new List<ushort>();

        private readonly UdpClient udp;
        private readonly TcpListener tcp;
        private readonly object stateLock = new object();
        private MemoryStream upload;
        private ushort uploadCommand, lastSequence;

        public PoeBootloader(IPAddress address)
        {
            udp = new UdpClient(new IPEndPoint(address, Port));
            tcp = new TcpListener(address, Port);
            tcp.Start();
            new Thread(UdpLoop) { IsBackground = true }.Start();
            Listener.Start(tcp, TcpLoop);
        }

        private void UdpLoop()
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    byte[] request = udp.Receive(ref from);
                    if (request.Length < 8) continue;
                    ushort cmd = BitConverter.ToUInt16(request, 4), seq = BitConverter.ToUInt16(request, 6);
                    byte[] data = request.Length >= 10 ? request.Skip(10).Take(BitConverter.ToUInt16(request, 8)).ToArray() : new byte[0];
                    byte[] reply = Handle(cmd, seq, data);
                    udp.Send(reply, reply.Length, from);
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) { }
        }


        private void TcpLoop(TcpClient client)
        {
            try
            {
                using (client)
                {
                    BinaryReader reader = new BinaryReader(client.GetStream());
                    while (true)
                    {
                        if (!reader.ReadBytes(4).SequenceEqual(Encoding.ASCII.GetBytes("WCMD"))) return;
                        ushort cmd = reader.ReadUInt16(), seq = reader.ReadUInt16();
                        byte[] data = DataCommands.Contains(cmd) ? reader.ReadBytes(reader.ReadUInt16()) : new byte[0];
                        byte[] reply = Handle(cmd, seq, data);
                        client.GetStream().Write(reply, 0, reply.Length);
                        if (cmd == 0xF000) return; // the bridge resets: the connection goes
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is EndOfStreamException || ex is ObjectDisposedException) { }
        }

        private byte[] Handle(ushort cmd, ushort seq, byte[] data)
        {
            ushort code = Ok;
            byte[] payload = new byte[0];
            lock (stateLock)
            {
                Commands.Add(cmd);
                switch (cmd)
                {
                    case 0x0030:
                        payload = Status();
                        break;
                    case 0x0001: case 0x0021: case 0x0061:
                        upload = new MemoryStream();
                        uploadCommand = cmd;
                        lastSequence = seq;
                        State = StateBootloader;
                        break;
                    case 0x0002: case 0x0022: case 0x0062:
                        if (upload == null || cmd != uploadCommand + 1)
                            code = Unknown;
                        else if (seq != (ushort)(lastSequence + 1))
                            code = OutOfOrder;
                        else if (upload.Length + data.Length > (cmd == 0x0022 ? BootloaderMaxSize : ApplicationMaxSize))
                            code = cmd == 0x0022 ? BootloaderTooBig : AppTooBig;
                        else
                        {
                            upload.Write(data, 0, data.Length);
                            lastSequence = seq;
                        }
                        break;
                    case 0x0003: case 0x0023: case 0x0063:
                        if (upload == null || cmd != uploadCommand + 2)
                        {
                            code = Unknown;
                            break;
                        }
                        byte[] image = upload.ToArray();
                        upload = null;
                        if (cmd == 0x0063)
                        {
                            Configuration = image;
                            code = CrcOk;
                        }
                        else if (!CrcValid(image))
                            code = CrcFail;
                        else
                        {
                            if (cmd == 0x0003) Application = image; else Bootloader = image;
                            code = CrcOk;
                        }
                        break;
                    case 0x0040:
                        Configuration = new byte[0];
                        break;
                    case 0x0050:
                        if (OemKey != null) code = OemKeyAlreadySet;
                        else OemKey = data;
                        break;
                    case 0xF000:
                        State = upload == null && Application.Length > 0 ? StateApplication : StateBootloader;
                        upload = null;
                        break;
                    default:
                        code = Unknown;
                        break;
                }
            }
            using (MemoryStream reply = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(reply))
            {
                writer.Write(Encoding.ASCII.GetBytes("WRSP"));
                writer.Write(cmd);
                writer.Write(seq);
                writer.Write(code);
                writer.Write((ushort)payload.Length);
                writer.Write(payload);
                return reply.ToArray();
            }
        }

        public static byte[] WithCrc(byte[] body)
        {
            ushort crc = Hash.Crc16(ref body, Hash.Crc16Seeds.ROYAL_PIONEERS);
            return body.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
        }

        /// <summary>The trailing two bytes (LE) are the CRC-16 of all before them.</summary>
        public static bool CrcValid(byte[] image)
        {
            if (image.Length < 2) return false;
            byte[] body = image.Take(image.Length - 2).ToArray();
            return Hash.Crc16(ref body, Hash.Crc16Seeds.ROYAL_PIONEERS) == BitConverter.ToUInt16(image, image.Length - 2);
        }

        private byte[] Status()
        {
            byte[] status = new byte[49];
            status[0] = 1; status[1] = 4;
            status[2] = 2; status[3] = 5; status[4] = 7;
            status[5] = State;
            Mac.CopyTo(status, 6);
            MD5.HashData(Bootloader).CopyTo(status, 12);
            MD5.HashData(Application).CopyTo(status, 28);
            return status;
        }

        public void Dispose()
        {
            udp.Close();
            tcp.Stop();
        }
    }
}
