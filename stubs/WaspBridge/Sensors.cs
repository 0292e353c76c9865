// Stand-in bridge: the ANT+ sensors and Bluetooth LE devices it relays, computed from the values
// given on its command line as a real sensor computes them from the time that has passed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace WaspBridge
{
    public class AntSensor
    {
        public string Profile { get; }
        public byte DeviceType { get; }
        public ushort Number { get; }
        public byte TransmissionType { get; set; } = 0x01;
        public double[] Values { get; }
        public byte RadioIndex { get; set; }
        private readonly Queue<byte[]> requested = new Queue<byte[]>();
        private long messages;
        private int eventCount, accumulated;
        private double elapsed;
        private byte lastCommand = 0xFF, commandSequence, kickrSequence, crankLength = 125, crankStatus = 0x01;
        private byte[] lastCommandData = { 0xFF, 0xFF, 0xFF, 0xFF };
        // Power meter: auto-zero (0 off, 1 on), the zero offset and six custom calibration bytes.
        private byte autoZero;
        private static readonly ushort ZeroOffset = 0x1000;
        private byte[] customCalibration = new byte[6];
        // KICKR: the trainer mode in force (0 none, 1 standard, 2 erg, 3 sim, 4 resistance, 5 FTP).
        private byte kickrMode;
        // Rhythm heart-rate monitors: fourteen zone thresholds (bpm, 0 unset) and seconds in each zone.
        private readonly byte[] zoneThreshold = new byte[14];
        private readonly double[] timeInZone = new double[14];
        // Geocache: its pages by number (0 ID, 1 PIN and pages programmed, 2 to 31 programmed).
        private readonly Dictionary<byte, byte[]> geocachePages = new Dictionary<byte, byte[]>();

        public static readonly Dictionary<string, byte> Types = new Dictionary<string, byte>
        {
            ["hr"] = 120, ["power"] = 11, ["kickr"] = 11, ["speed"] = 123, ["cadence"] = 122, ["speedcadence"] = 121,
            ["stride"] = 124, ["fe"] = 17, ["env"] = 25, ["geocache"] = 19, ["mox"] = 31, ["dynamics"] = 30,
            ["activity"] = 21, ["pairing"] = 49,
        };

        /// <summary>profile:number[:value...]; "unknown:number:type" takes any device type. A heart-rate
        /// monitor takes its manufacturer and model after its rate (hr:n:bpm:83:0 is a Rhythm+).</summary>
        public static AntSensor Parse(string spec)
        {
            string[] parts = spec.Split(':');
            double[] values = parts.Skip(2).Select(double.Parse).ToArray();
            if (parts[0] == "unknown")
                return new AntSensor(parts[0], (byte)values[0], ushort.Parse(parts[1]), values.Skip(1).ToArray());
            return new AntSensor(parts[0], Types[parts[0]], ushort.Parse(parts[1]), values);
        }

        public AntSensor(string profile, byte deviceType, ushort number, params double[] values)
        {
            Profile = profile;
            DeviceType = deviceType;
            Number = number;
            Values = values;
            if (profile == "kickr")
                TransmissionType = 0xA5;
            if (profile == "geocache")
            {
                geocachePages[0] = GeocacheId(Values.Length > 0 ? ((int)Value(0)).ToString() : "GEOCACHE1");
                geocachePages[1] = new byte[] { 0x01, 0xFF, 0, 0, 0, 0, 0x02, 0xFF };
            }
        }

        private double Value(int index, double otherwise = 0) => index < Values.Length ? Values[index] : otherwise;

        /// <summary>The ANT frame [L][4E][channel][8 bytes][80][channel ID] of the next page.</summary>
        public byte[] NextFrame(double seconds)
        {
            byte[] page;
            lock (requested)
                page = requested.Count > 0 ? requested.Dequeue() : NextPage(seconds);
            return Frame(page);
        }

        public byte[] Frame(byte[] page)
        {
            byte[] frame = new byte[16];
            frame[0] = 0x0E;
            frame[1] = 0x4E;
            page.CopyTo(frame, 3);
            frame[11] = 0x80;
            frame[12] = (byte)Number;
            frame[13] = (byte)(Number >> 8);
            frame[14] = DeviceType;
            frame[15] = TransmissionType;
            return frame;
        }

        /// <summary>The next regular page, seconds after the last one.</summary>
        public byte[] NextPage(double seconds)
        {
            elapsed += seconds;
            messages++;
            double t = elapsed;
            switch (Profile)
            {
                case "hr":
                {
                    double bpm = Value(0, 60), beat = 60.0 / Math.Max(bpm, 1);
                    int count = (int)(t / beat);
                    ushort time = (ushort)(count * beat * 1024), previous = (ushort)((count - 1) * beat * 1024);
                    byte toggle = (byte)((messages / 4) % 2 == 0 ? 0x00 : 0x80);
                    int zone = Array.FindLastIndex(zoneThreshold, threshold => threshold != 0 && bpm >= threshold);
                    if (zone >= 0)
                        timeInZone[zone] += seconds;
                    return new byte[] { (byte)(0x04 | toggle), 0xFF, (byte)previous, (byte)(previous >> 8), (byte)time, (byte)(time >> 8), (byte)count, (byte)bpm };
                }
                case "power":
                case "kickr":
                {
                    // A real ANT+ bicycle power meter also interleaves the common manufacturer
                    // (0x50) and product (0x51) pages into its broadcast. In this stub every
                    // regular message is page 0x10, and those common pages come only when a 0x46
                    // request asks for them.
                    int watts = (int)Value(0, 200);
                    eventCount++;
                    accumulated += watts;
                    return new byte[] { 0x10, (byte)eventCount, 0xFF, (byte)Value(1, 90), (byte)accumulated, (byte)(accumulated >> 8), (byte)watts, (byte)(watts >> 8) };
                }
                case "speed":
                case "cadence":
                {
                    byte[] page = new byte[8];
                    RevolutionBlock(t, Profile == "speed" ? Value(0) / 3.6 / 2.07 : Value(0) / 60.0).CopyTo(page, 4);
                    return page;
                }
                case "speedcadence":
                {
                    byte[] page = new byte[8];
                    RevolutionBlock(t, Value(1) / 60.0).CopyTo(page, 0);
                    RevolutionBlock(t, Value(0) / 3.6 / 2.07).CopyTo(page, 4);
                    return page;
                }
                case "stride":
                {
                    double speed = Value(0, 3), distance = speed * t;
                    int strides = (int)(Value(1, 80) / 60.0 * t);
                    return new byte[] { 0x01, (byte)((t % 1) * 200), (byte)t, (byte)distance, (byte)(((int)((distance % 1) * 16) << 4) | ((int)speed & 0x0F)), (byte)((speed % 1) * 256), (byte)strides, 0x00 };
                }
                case "fe":
                {
                    ushort speed = (ushort)(Value(0, 30) / 3.6 * 1000);
                    return new byte[] { 0x10, 0x19, (byte)(t * 4), (byte)(Value(0, 30) / 3.6 * t), (byte)speed, (byte)(speed >> 8), 0xFF, 0x30 };
                }
                case "env":
                {
                    short hundredths = (short)Math.Round(Value(0, 20) * 100);
                    return new byte[] { 0x01, 0xFF, (byte)eventCount++, 0x00, 0x80, 0x7F, (byte)hundredths, (byte)(hundredths >> 8) };
                }
                case "geocache":
                    return geocachePages[0];
                case "mox":
                {
                    // Total hemoglobin (0.01 g/dl) in bits 0-11, previous and current saturation
                    // (0.1 %) in bits 12-21 and 22-31 of bytes 4 to 7.
                    uint total = (uint)Math.Round(Value(1, 12.34) * 100), saturation = (uint)Math.Round(Value(0, 60) * 10);
                    byte[] page = { 0x01, (byte)eventCount++, 0x00, 0x04, 0, 0, 0, 0 };
                    BitConverter.GetBytes((total & 0xFFF) | (saturation & 0x3FF) << 12 | (saturation & 0x3FF) << 22).CopyTo(page, 4);
                    return page;
                }
                case "dynamics":
                {
                    int steps = (int)(Value(0, 180) / 60.0 * t) & 0x7F;
                    return new byte[] { 0x00, (byte)Value(0, 180), 0x00, (byte)Value(1, 8), 0x00, 30, 0x00, (byte)steps };
                }
                case "pairing": // the device it found: type, number (values 0 and 1), transmission type, RSSI
                {
                    ushort found = (ushort)Value(1, 1);
                    return new byte[] { 0x01, (byte)messages, (byte)Value(0, 120), (byte)found, (byte)(found >> 8), 0x00, 0x01, unchecked((byte)-60) };
                }
                default:
                    return new byte[] { 0x01, (byte)messages, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            }
        }

        private byte[] RevolutionBlock(double t, double revolutionsPerSecond)
        {
            int revolutions = (int)(t * revolutionsPerSecond);
            ushort time = revolutionsPerSecond > 0 ? (ushort)(revolutions / revolutionsPerSecond * 1024) : (ushort)0;
            return new byte[] { (byte)time, (byte)(time >> 8), (byte)revolutions, (byte)(revolutions >> 8) };
        }

        /// <summary>The ID page: nine characters of six bits each (value + 32) in bytes 1 to 7.</summary>
        private static byte[] GeocacheId(string id)
        {
            byte[] page = new byte[8];
            ulong bits = 0;
            foreach (char c in id.PadRight(9).Substring(0, 9))
                bits = bits << 6 | (uint)((char.ToUpperInvariant(c) - 32) & 0x3F);
            bits <<= 2;
            for (int i = 7; i >= 1; i--, bits >>= 8)
                page[i] = (byte)bits;
            return page;
        }

        /// <summary>An acknowledged page sent to this sensor: it answers as the sensor would.</summary>
        public void Acknowledged(byte[] page)
        {
            switch (page[0])
            {
                case 0x46: // data page request: the page, as often as asked
                    byte[] answer = page[6] == 0x70 && Profile == "hr" ? TimeInZonePage(page[3]) : CommonPage(page[6]);
                    if (answer != null)
                        lock (requested)
                            for (int i = 0; i < Math.Max(1, page[5] & 0x7F); i++)
                                requested.Enqueue(answer);
                    break;
                case 0x30: case 0x31: case 0x32: case 0x33: // fitness equipment control pages
                    lastCommand = page[0];
                    lastCommandData = page.Skip(4).Take(4).ToArray();
                    commandSequence++;
                    break;
                case byte programmed when Profile == "geocache" && programmed <= 31: // programmed, or a visit logged
                    geocachePages[programmed] = page;
                    break;
                case 0x20 when Profile == "geocache": // authentication: a token from the nonce and serial number
                    lock (requested)
                        requested.Enqueue(new byte[] { 0x20 }.Concat(GeocacheToken(BitConverter.ToUInt16(page, 2), BitConverter.ToUInt32(page, 4))).ToArray());
                    break;
                case 0x02 when Profile == "power" && page[1] == 0x01: // crank length set
                    crankLength = page[4];
                    crankStatus = 0x02;
                    break;
                case 0xF1: // KICKR command: the response page 0xF0, with the mode in force
                    int mode = Array.IndexOf(new byte[] { 0x41, 0x42, 0x43, 0x40, 0x4B }, page[1]) + 1;
                    if (mode > 0)
                        kickrMode = (byte)mode;
                    lock (requested)
                        requested.Enqueue(new byte[] { 0xF0, page[1], 0x00, ++kickrSequence, kickrMode, 0xFF, 0xFF, 0xFF });
                    break;
                case 0x01 when Profile == "fe": // calibration: each one asked for succeeds (spin-down ms: 100 x km/h)
                    bool zero = (page[1] & 0x40) != 0, spinDown = (page[1] & 0x80) != 0;
                    byte[] result = { 0x01, (byte)(page[1] & 0xC0), 0x00, 90, 0xFF, 0xFF, 0xFF, 0xFF };
                    if (zero)
                        BitConverter.GetBytes(ZeroOffset).CopyTo(result, 4);
                    if (spinDown)
                        BitConverter.GetBytes((ushort)(Value(0, 30) * 100)).CopyTo(result, 6);
                    lock (requested)
                        requested.Enqueue(result);
                    break;
                case 0x01 when page[1] == 0xAA || page[1] == 0xAB: // manual zero, auto-zero set: calibration response
                    if (page[1] == 0xAB)
                        autoZero = page[2];
                    lock (requested)
                        requested.Enqueue(new byte[] { 0x01, 0xAC, autoZero, 0xFF, 0xFF, 0xFF, (byte)ZeroOffset, (byte)(ZeroOffset >> 8) });
                    break;
                case 0x01 when page[1] == 0xBA || page[1] == 0xBC: // custom calibration parameters read or set
                    if (page[1] == 0xBC)
                        customCalibration = page.Skip(2).ToArray();
                    lock (requested)
                        requested.Enqueue(new byte[] { 0x01, (byte)(page[1] + 1) }.Concat(customCalibration).ToArray());
                    break;
                case 0x70 when Profile == "hr": // Rhythm configuration: a threshold set, times reset or read
                    if (page[1] < zoneThreshold.Length)
                        zoneThreshold[page[1]] = page[2];
                    else if (page[1] == 0x10)
                        Array.Clear(timeInZone);
                    lock (requested)
                        requested.Enqueue(page[1] >= 0x80 ? TimeInZonePage(page[1]) : new byte[] { 0x70, page[1], page[2], page[3], 0xFF, 0xFF, 0xFF, 0xFF });
                    break;
            }
        }

        /// <summary>Page 0x70 with the seconds spent in zone (selector - 0x80).</summary>
        private byte[] TimeInZonePage(byte selector)
        {
            ushort seconds = (ushort)timeInZone[(selector - 0x80) % timeInZone.Length];
            return new byte[] { 0x70, selector, (byte)seconds, (byte)(seconds >> 8), 0xFF, 0xFF, 0xFF, 0xFF };
        }

        /// <summary>The stand-in's own token: the first seven bytes of SHA-256 over the nonce and the
        /// serial number, little endian.</summary>
        private static byte[] GeocacheToken(ushort nonce, uint serialNumber) =>
            SHA256.HashData(BitConverter.GetBytes(nonce).Concat(BitConverter.GetBytes(serialNumber)).ToArray()).Take(7).ToArray();

        private byte[] CommonPage(byte number)
        {
            switch (number)
            {
                case 0x47: return new byte[] { 0x47, lastCommand, commandSequence, 0x00, lastCommandData[0], lastCommandData[1], lastCommandData[2], lastCommandData[3] };
                case 0x50:
                {
                    ushort manufacturer = (ushort)(Profile == "hr" ? Value(1, 255) : 255), model = (ushort)(Profile == "hr" ? Value(2, 1) : 1);
                    return new byte[] { 0x50, 0xFF, 0xFF, 0x01, (byte)manufacturer, (byte)(manufacturer >> 8), (byte)model, (byte)(model >> 8) };
                }
                case 0x51: return new byte[] { 0x51, 0xFF, 0xFF, 0x02, (byte)Number, (byte)(Number >> 8), 0x00, 0x00 };
                case 0x52: return new byte[] { 0x52, 0xFF, 0x11, 0x00, 0x00, 0x00, 0x80, 0x33 };
                case 0x02 when Profile == "power": return new byte[] { 0x02, 0x01, 0xFF, 0xFF, crankLength, crankStatus, 0x00, 0xFF };
                case 0x36 when Profile == "fe": return new byte[] { 0x36, 0xFF, 0xFF, 0xFF, 0xFF, 0xE8, 0x03, 0x07 };
                case byte programmed when Profile == "geocache" && programmed <= 31:
                    return geocachePages.TryGetValue(programmed, out byte[] stored) ? stored : null;
                case 0x10 when Profile == "stride":
                {
                    uint strides = (uint)(Value(1, 80) / 60.0 * elapsed), distance = (uint)(Value(0, 3) * elapsed * 256);
                    byte[] answer = new byte[8];
                    answer[0] = 0x10;
                    BitConverter.GetBytes(strides).CopyTo(answer, 1);
                    BitConverter.GetBytes(distance).CopyTo(answer, 4);
                    return answer;
                }
                case 0x16 when Profile == "stride": return new byte[] { 0x16, 0x0F, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
                default: return null;
            }
        }
    }

    public class BleDevice
    {
        public string Kind { get; }
        public byte[] PeerAddress { get; }
        public double[] Values { get; }

        /// <summary>kind:address[:value...], the address as 12 hex digits, least significant byte first.</summary>
        public static BleDevice Parse(string spec)
        {
            string[] parts = spec.Split(':');
            return new BleDevice(parts[0], Convert.FromHexString(parts[1]), parts.Skip(2).Select(double.Parse).ToArray());
        }

        public BleDevice(string kind, byte[] peerAddress, params double[] values)
        {
            Kind = kind;
            PeerAddress = peerAddress;
            Values = values;
        }

        private static byte[] Ad(byte type, params byte[] value) => new[] { (byte)(value.Length + 1), type }.Concat(value).ToArray();

        public byte[] AdvertisingData()
        {
            byte rate = Values.Length > 0 ? (byte)Values[0] : (byte)70;
            switch (Kind)
            {
                case "suunto":
                    byte[] suunto = new byte[19];
                    suunto[0] = 0x9F; suunto[2] = 0x01; suunto[3] = PeerAddress[0]; suunto[7] = rate; suunto[18] = 90;
                    return Ad(0x02, 0x0D, 0x18).Concat(Ad(0xFF, suunto)).ToArray();
                case "polar": return Ad(0xFF, 0x6B, 0x00, 0x01, rate);
                case "keiser": return Ad(0xFF, 0x02, 0x01, 0x06, rate);
                // An iBeacon frame declares 0x15 (21) bytes after its type byte: a 16-byte UUID, a
                // 2-byte major, a 2-byte minor and a 1-byte measured power. This stub appends only
                // 20 zero bytes, so it carries no real UUID, major, minor or power value.
                case "ibeacon": return Ad(0x01, 0x06).Concat(Ad(0xFF, new byte[] { 0x4C, 0x00, 0x02, 0x15 }.Concat(new byte[20]).ToArray())).ToArray();
                // A real Eddystone-URL frame (type 0x10) follows its TX power byte with a URL
                // scheme byte and the encoded URL. This stub ends the service data after the TX
                // power byte, so no URL is advertised.
                case "eddystone": return Ad(0x03, 0xAA, 0xFE).Concat(Ad(0x16, 0xAA, 0xFE, 0x10, 0x00)).ToArray();
                default: return Ad(0xFF, 0x59, 0x00, 0x01);
            }
        }

        public byte[] ScanResponse() => Ad(0x09, Encoding.ASCII.GetBytes(Kind + "-" + PeerAddress[0].ToString("X2")));

        /// <summary>One report: [flags][peer address][RSSI][radio][length][data].</summary>
        public byte[] Report(bool scanResponse)
        {
            byte[] data = scanResponse ? ScanResponse() : AdvertisingData();
            return new[] { (byte)(scanResponse ? 1 : 0) }.Concat(PeerAddress).Concat(new byte[] { unchecked((byte)-60), 1, (byte)data.Length }).Concat(data).ToArray();
        }
    }
}
