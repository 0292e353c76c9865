using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// Query Response Event Args class.
    /// </summary>
    public class QueryResponseEventArgs : EventArgs
    {
        /// <summary>
        /// Category string.
        /// </summary>
        private const string StrCategory = "WASP";

        /// <summary>
        /// Battery level gets the value of the attribute.
        /// </summary>
        [Description("Battery level in volts.")]
        [Category(StrCategory)]
        public float BatteryLevel { get; private set; }

        /// <summary>
        /// Is charging gets the boolean value.
        /// </summary>
        [Description("True if charging.")]
        [Category(StrCategory)]
        public bool IsCharging { get; private set; }

        /// <summary>
        /// Is connected gets the boolean value.
        /// </summary>
        [Description("True if connected.")]
        [Category(StrCategory)]
        public bool IsConnected { get; private set; }

        /// <summary>
        /// MAC gets the byte array of the MAC address.
        /// </summary>
        [Description("MAC address.")]
        [Category(StrCategory)]
        public byte[] MAC { get; private set; }

        /// <summary>
        /// Name of the WASP.
        /// </summary>
        [Description("Name of the Wasp.")]
        [Category(StrCategory)]
        public string Name { get; private set; }

        /// <summary>
        /// TALMEVIK WASP or THORN.
        /// </summary>
        [Description("TALMEVIK product type.")]
        [Category(StrCategory)]
        public ProductTypes ProductType { get; private set; }

        /// <summary>
        /// Product version number.
        /// </summary>
        [Description("Product version number.")]
        [Category(StrCategory)]
        public byte ProductVersion { get; private set; }

        /// <summary>
        /// Major firmware version number.
        /// </summary>
        [Description("Major version number.")]
        [Category(StrCategory)]
        public byte VersionMajor { get; private set; }

        /// <summary>
        /// Minor firmware version number.
        /// </summary>
        [Description("Minor version number.")]
        [Category(StrCategory)]
        public byte VersionMinor { get; private set; }

        /// <summary>
        /// WASP IP End Point.
        /// </summary>
        [Description("WASP IP address and port.")]
        [Category(StrCategory)]
        public IPEndPoint WaspIPEndPoint { get; private set; }

        /// <summary>
        /// Watchdog reset count since the last power on or pin reset.
        /// </summary>
        [Description("Watchdog reset count since the last power on or pin reset.")]
        [Category(StrCategory)]
        public byte WatchDogResetCount { get; private set; }



        /// <summary>
        /// The Query Response Event Args constructor.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="ipEndPoint"></param>
        public QueryResponseEventArgs(System.IO.MemoryStream stream, IPEndPoint ipEndPoint)
        {
            // The layout is fixed by offset: bytes 0-1 are not read here, the name length sits at
            // 12 with text from 13, and the MAC at 45-50, so a reply shorter than 13 plus the name
            // length throws.
            byte[] buffer = stream.ToArray();
            ProductType = (ProductTypes) buffer[2];
            VersionMajor = buffer[3];
            VersionMinor = buffer[4];
            ProductVersion = buffer[5];
            // Any nonzero byte at offset 6 reads as connected.
            IsConnected = BitConverter.ToBoolean(buffer, 6);
            WatchDogResetCount = buffer[7];
            // Little-endian millivolts plus a fixed 0.5 V offset, e.g. 3700 gives 4.2 V.
            BatteryLevel = BitConverter.ToInt16(buffer, 8) / 1000.0f + 0.5f;
            // Either of the two low bits marks charging.
            IsCharging = (buffer[10] & 0x03) != 0;
            // Encoding.Default is the machine's ANSI code page, so non-ASCII names can decode
            // differently across machines.
            Name = Encoding.Default.GetString(buffer, 13, buffer[12]);
            // Skip and Take return fewer than six bytes when the reply is short, instead of
            // throwing.
            MAC = buffer.Skip(45).Take(6).ToArray();
            WaspIPEndPoint = ipEndPoint;
        }
    }
}
