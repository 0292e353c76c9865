// Stand-in bridge: what a bridge does whatever it is connected by. It answers the control channel
// with the framing written at the top of the library's Wasp class ([A5][code][length u16 LE][data]),
// plays the ANT radios (each command its channel response, each acknowledged frame its transfer
// event, a requested channel status or ID after its response, a close of a channel that is not
// open refused with CHANNEL_IN_WRONG_STATE) and builds the streaming packets ([kind][sequence][content]) and "BL" bodies of its sensors.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WaspBridge
{
    public class BridgeCore
    {
        public const byte Sync = 0xA5;
        public const byte SetConfig = 0x10, SetUsbBasestationMode = 0x11;
        public const byte RspAnt = 0x81, RspConnection = 0x82, RspStreaming = 0x83, RspBluetooth = 0x84, RspBasestation = 0x85;

        public byte[] Mac { get; set; } = { 0x00, 0x1D, 0xC9, 0x00, 0x00, 0x01 };
        public string Name { get; set; } = "Stand-in bridge";
        public byte ProductType { get; set; } = 2;
        public List<AntSensor> Sensors { get; } = new List<AntSensor>();
        public List<BleDevice> BleDevices { get; } = new List<BleDevice>();
        public bool PacketSaver { get; set; }
        /// <summary>The configuration blob (347 bytes) that the bridge reports on connection.</summary>
        public byte[] Configuration { get; set; } = new byte[347];
        /// <summary>Every control frame received, as (code, data).</summary>
        public ConcurrentQueue<(byte Code, byte[] Data)> Received { get; } = new ConcurrentQueue<(byte, byte[])>();
        /// <summary>So many acknowledged frames from now on end in EVENT_TRANSFER_TX_FAILED.</summary>
        public int FailTransfers { get; set; }
        /// <summary>The radios answer nothing.</summary>
        public bool Mute { get; set; }
        public bool BasestationMode { get; private set; }

        /// <summary>Per radio and channel: the status byte (bits 0-1 unassigned, assigned, searching or
        /// tracking; 2-3 network; 4-7 channel type), then the channel ID [number u16][type][transmission].</summary>
        private readonly Dictionary<(int, byte), byte[]> channels = new Dictionary<(int, byte), byte[]>();
        private byte sequence;
        private long ticks;
        private readonly object tickLock = new object();

        public static byte[] Frame(byte code, byte[] data)
        {
            return new byte[] { Sync, code, (byte)data.Length, (byte)(data.Length >> 8) }.Concat(data).ToArray();
        }

        /// <summary>The content of a query response: product, versions, connected, watchdog, battery, name, MAC.</summary>
        public byte[] QueryResponseContent()
        {
            byte[] content = new byte[51];
            content[2] = ProductType;
            content[3] = 1; content[4] = 2; content[5] = 3;
            content[6] = 1;
            BitConverter.GetBytes((short)3700).CopyTo(content, 8);
            byte[] name = Encoding.ASCII.GetBytes(Name);
            content[12] = (byte)Math.Min(name.Length, 32);
            Array.Copy(name, 0, content, 13, content[12]);
            Mac.CopyTo(content, 45);
            return content;
        }

        public byte[] Packet(byte kind, byte[] content)
        {
            lock (tickLock)
                return new[] { kind, sequence++ }.Concat(content).ToArray();
        }

        /// <summary>The streaming packets of one tick: ANT frames (one 0x12 packet each, or one
        /// 0x13 batch) and, as a second list, the "BL" bodies.</summary>
        public (List<byte[]> Ant, List<byte[]> Bluetooth) Tick(double seconds)
        {
            List<byte[]> ant = new List<byte[]>(), bluetooth = new List<byte[]>();
            List<byte[]> frames;
            lock (Sensors)
                frames = Sensors.Select(s => s.NextFrame(seconds).Concat(new[] { s.RadioIndex }).ToArray()).ToList();
            if (PacketSaver && frames.Count > 0)
                ant.Add(Packet(0x13, frames.SelectMany(f => f.Take(f.Length - 1)).ToArray()));
            else
                ant.AddRange(frames.Select(f => Packet(0x12, f)));
            List<byte[]> reports;
            lock (BleDevices)
                reports = BleDevices.Select(d => d.Report(false)).Concat(ticks % 4 == 0 ? BleDevices.Select(d => d.Report(true)) : new byte[0][]).ToList();
            ticks++;
            if (reports.Count > 0)
                lock (tickLock)
                    bluetooth.Add(new byte[] { 0x01, sequence++, (byte)reports.Count, (byte)'N' }.Concat(reports.SelectMany(r => r)).ToArray());
            return (ant, bluetooth);
        }

        /// <summary>A control frame from the host; reply sends a control frame back.</summary>
        public void Control(byte code, byte[] data, Action<byte[]> reply)
        {
            Received.Enqueue((code, data));
            if (code >= 1 && code <= 4)
                Radio(code - 1, data, reply);
            else if (code == SetConfig)
                Configuration = data;
            else if (code == SetUsbBasestationMode)
            {
                BasestationMode = data.Length > 0 && data[0] != 0;
                reply(Frame(RspBasestation, new[] { (byte)(BasestationMode ? 1 : 0) }));
            }
        }

        private void Radio(int radio, byte[] message, Action<byte[]> reply)
        {
            if (Mute || message.Length < 2)
                return;
            byte id = message[1];
            byte channel = message.Length > 2 ? message[2] : (byte)0;
            void Answer(params byte[] payload) =>
                reply(Frame(RspAnt, new[] { (byte)(payload.Length - 1) }.Concat(payload).Concat(new[] { (byte)radio }).ToArray()));
            byte[] state;
            bool open;
            lock (channels)
            {
                if (id == 0x4A) // reset: every channel unassigned
                    channels.Clear();
                if (!channels.TryGetValue((radio, channel), out state))
                    channels[(radio, channel)] = state = new byte[5];
                open = (state[0] & 0x03) >= 2;
                if (id == 0x42 && message.Length > 4) // assign: [channel][type][network]
                    state[0] = (byte)(1 | (message[4] & 0x03) << 2 | message[3] & 0xF0);
                else if (id == 0x41) // unassign
                    Array.Clear(state);
                else if (id == 0x51 && message.Length > 6) // channel ID
                    Array.Copy(message, 3, state, 1, 4);
                else if (id == 0x4B || id == 0x4C && open) // open: tracking when a sensor fits the ID, else searching; close
                    state[0] = (byte)(state[0] & 0xFC | (id == 0x4C ? 1 : Fits(state) ? 3 : 2));
                state = (byte[])state.Clone();
            }
            switch (id)
            {
                case 0x4A: // reset: the startup message
                    Answer(0x6F, 0x00);
                    break;
                case 0x5E: // extended acknowledged data: [ch][device number][type][transmission type][page]
                case 0x4F:
                    if (FailTransfers > 0)
                    {
                        FailTransfers--;
                        Answer(0x40, channel, 0x01, 0x06);
                        break;
                    }
                    Answer(0x40, channel, 0x01, 0x05);
                    if (id == 0x5E && message.Length > 7)
                    {
                        ushort number = BitConverter.ToUInt16(message, 3);
                        AntSensor sensor;
                        lock (Sensors)
                            sensor = Sensors.FirstOrDefault(s => s.Number == number && s.DeviceType == (message[5] & 0x7F));
                        // A page shorter than eight bytes is padded with 0xFF.
                        sensor?.Acknowledged(message.Skip(7).Concat(Enumerable.Repeat((byte)0xFF, 8)).Take(8).ToArray());
                    }
                    break;
                case 0x4E:
                    Answer(0x40, channel, 0x01, 0x03);
                    break;
                case 0x4C when !open: // close of a channel that is not open: CHANNEL_IN_WRONG_STATE
                    Answer(0x40, channel, id, 0x15);
                    break;
                case 0x4C: // close: the response, then the channel-closed event
                    Answer(0x40, channel, id, 0x00);
                    Answer(0x40, channel, 0x01, 0x07);
                    break;
                case 0xB0: // BLE scan mode: nothing to answer
                    break;
                case 0x4D when message.Length > 3 && (message[3] == 0x51 || message[3] == 0x52): // request: the response, then the message
                    Answer(0x40, channel, id, 0x00);
                    Answer(message[3] == 0x52 ? new byte[] { 0x52, channel, state[0] } : new byte[] { 0x51, channel }.Concat(state.Skip(1)).ToArray());
                    break;
                default:
                    Answer(0x40, channel, id, 0x00);
                    break;
            }
        }

        /// <summary>A sensor fits a channel ID whose number and type are its own or wildcards (0).</summary>
        private bool Fits(byte[] state)
        {
            ushort number = BitConverter.ToUInt16(state, 1);
            lock (Sensors)
                return Sensors.Any(s => (number == 0 || number == s.Number) && ((state[3] & 0x7F) == 0 || (state[3] & 0x7F) == s.DeviceType));
        }
    }

    /// <summary>Assembles control frames from a byte stream.</summary>
    public class FrameReader
    {
        private readonly List<byte> frame = new List<byte>();
        private readonly Action<byte, byte[]> handler;

        public FrameReader(Action<byte, byte[]> handler) { this.handler = handler; }

        public void Add(byte value)
        {
            if (frame.Count == 0 && value != BridgeCore.Sync)
                return;
            frame.Add(value);
            if (frame.Count >= 4 && frame.Count == 4 + (frame[2] | frame[3] << 8))
            {
                byte[] message = frame.ToArray();
                frame.Clear();
                handler(message[1], message.Skip(4).ToArray());
            }
        }
    }

    public static class Listener
    {
        /// <summary>Accepts connections until the listener stops, serving each on its own thread.</summary>
        public static void Start(TcpListener listener, Action<TcpClient> serve)
        {
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }
    }
}
