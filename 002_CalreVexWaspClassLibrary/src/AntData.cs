using System;
using System.IO;
using System.Linq;
using System.Net;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// Foramtting and parsing of WASP data received from the device relating to ANT packets
    /// </summary>
    public class AntData
    {
        #region Attributes

        /// <summary>
        /// IP address associated with the packet
        /// </summary>
        public IPAddress WaspIPAddress { get; private set; }

        /// <summary>
        /// Length of the packet
        /// </summary>
        public byte MessageLength { get; private set; }

        /// <summary>
        /// ANT message type. All of packets being parsed should be ANT Data
        /// </summary>
        public AntMessageID MessageID { get; private set; }

        /// <summary>
        /// The channel in which this ANT packet uses
        /// </summary>
        public byte ChannelNumber { get; private set; }

        /// <summary>
        /// Unique ANT device identifier, two bytes
        /// </summary>
        public UInt16 DeviceNumber { get { return BitConverter.ToUInt16(channelId, 0); } }

        /// <summary>
        /// Unique ANT device identifier for extended messages, 16 bits plus an extra 4 nibble
        /// </summary>
        public UInt32 ExtendedDeviceNumber { get { return (UInt32)(((channelId[3] & 0xF0) << 12) + DeviceNumber); } }

        /// <summary>
        /// Only the low seven bits of the third channel-ID byte select the type. Example:
        /// channel-ID bytes 34 12 78 25 give DeviceNumber 0x1234, DeviceType 0x78, TransmissionType
        /// 5 and ExtendedDeviceNumber 0x21234.
        /// </summary>
        public AntDeviceType DeviceType { get { return (AntDeviceType)(channelId[2] & 0x7F); } }

        /// <summary>
        /// This is the low nibble of the fourth channel-ID byte; the high nibble of that byte goes
        /// into ExtendedDeviceNumber instead.
        /// </summary>
        public byte TransmissionType { get { return (byte)(channelId[3] & 0xF); } }

        /// <summary>
        /// The RSSI measurement type of the packet
        /// </summary>
        public MeasurementType RssiType { get; private set; }

        /// <summary>
        /// The value for the RSSI
        /// </summary>
        public sbyte RssiValue { get; private set; }

        public sbyte ThresholdConfigurationValue { get; private set; }

        /// <summary>
        /// The timestamp that the packet was received being carried as a unsigned 16 bit number
        /// </summary>
        public UInt16 RxTimestamp { get; private set; }

        public byte[] Payload { get; private set; }

        /// <summary>
        /// Used to detect which antenna the transmitted packet was received on. 0 = Closest antenna to the power jack
        /// </summary>
        public byte AntRadioIndex { get; private set; }

        public Wasp WASP{ get; private set; }

        /// <summary>
        /// This stays all zero unless the 0x80 flag is set and the payload holds all four bytes.
        /// DeviceNumber, DeviceType and the other derived values then read as zero.
        /// </summary>
        private byte[] channelId = new byte[4];
        #endregion

        #region Constructors

        /// <summary>
        /// The stream must be a MemoryStream, or the cast fails. Expected layout: length, message
        /// ID, channel (absent in startup messages), data, then one radio-index byte past the
        /// declared length.
        /// </summary>
        public AntData(IPAddress ipAddress, Stream packet, Wasp wasp)
        {
            WaspIPAddress = ipAddress;
            WASP = wasp;
            packet.Seek(0, SeekOrigin.Begin);
            byte[] packetBytes = ((MemoryStream)packet).ToArray();
            MessageLength = packetBytes.Length > 0 ? packetBytes[0] : (byte)0;
            MessageID = packetBytes.Length > 1 ? (AntMessageID)packetBytes[1] : default(AntMessageID);
            if(MessageID == AntMessageID.StartupMessage)
            {
                ChannelNumber = 0;
                // Startup messages carry no channel byte, so their data starts right after the
                // message ID.
                Payload = packetBytes.Skip(2).Take(MessageLength).ToArray();
            }
            else
            {
                ChannelNumber = packetBytes.Length > 2 ? packetBytes[2] : (byte)0;
                // MessageLength counts the channel byte, hence one data byte fewer. On a short
                // array, Take returns only what is there.
                Payload = packetBytes.Skip(3).Take(MessageLength - 1).ToArray();                             
            }
            // The radio index follows the 2-byte header and MessageLength bytes, so a length of 9
            // puts it at index 11. It stays 0 when the byte is absent.
            if (packetBytes.Length > MessageLength + 2)
            {
                AntRadioIndex = packetBytes[MessageLength + 2];
            }
            // Byte 8 flags which extended blocks follow the 8 data bytes. The blocks come in a
            // fixed order (channel ID, RSSI, timestamp). Each is read only when fully present, and
            // each shifts the offset of the next.
            if (Payload.Length > 8)
            {
                int index = 9;
                byte extended = Payload[8];
                if ((extended & 0x80) != 0 && Payload.Length >= index + channelId.Length)
                {
                    channelId = Payload.Skip(index).Take(channelId.Length).ToArray();
                    index += channelId.Length;
                }
                if ((extended & 0x40) != 0 && Payload.Length >= index + 3)
                {
                    RssiType = (MeasurementType)Payload[index++];
                    RssiValue = (sbyte)Payload[index++];
                    if (wasp.ProductType == ProductTypes.WASP_N || wasp.ProductType == ProductTypes.WASP_POE_VER2 || wasp.ProductType == ProductTypes.WASP_N_N550 || wasp.ProductType == ProductTypes.WASP_POE_N550 || wasp.ProductType == ProductTypes.WASP_N1_N550)
                    {
                        // This offset applies only to these product types, and GetRSSI holds the
                        // same list, so both must match. sbyte arithmetic is unchecked, so raw
                        // values above 87 wrap to negative.
                        RssiValue += 40;
                    }
                    ThresholdConfigurationValue = (sbyte)Payload[index++];
                }
                if ((extended & 0x20) != 0 && Payload.Length >= index + 2)
                {
                    // BitConverter reads in host byte order, which is low byte first on
                    // little-endian machines.
                    RxTimestamp = BitConverter.ToUInt16(Payload, index);
                    index += 2;
                }
            }
        }

        #endregion

        #region public methods
        /// <summary>
        /// This uses the whole buffer regardless of the stream position.
        /// </summary>
        public static sbyte GetRSSI(MemoryStream packet, ProductTypes productType) { return GetRSSI(packet.ToArray(), 0, (int)packet.Length, productType); }

        /// <summary>
        /// Reads only the RSSI from a raw frame, without building AntData. Byte 11 is the flag byte
        /// (3 header bytes plus 8 data bytes). The value follows its measurement-type byte, at
        /// offset 13, or 17 when channel-ID bytes come first. Returns 0 without the 0x40 flag, for
        /// frames of 11 bytes or fewer, and when the frame ends early.
        /// </summary>
        public static sbyte GetRSSI(byte[] packet, int offset, int length, ProductTypes productType)
        {
            sbyte RSSI = 0;
            if (length > 11)
            {
                try
                {
                    int extendedField = packet[offset + 11];
                    if (0 != (extendedField & 0x40))
                    {
                        int index;
                        if ((extendedField & 0x80) != 0)
                        {
                            index = 5;
                        }
                        else
                        {
                            index = 1;
                        }
                        RSSI = (sbyte)packet[offset + 12 + index];

                        switch (productType)
                        {
                            case ProductTypes.WASP_N:
                            case ProductTypes.WASP_POE_VER2:
                            case ProductTypes.WASP_N_N550:
                            case ProductTypes.WASP_POE_N550:
                            case ProductTypes.WASP_N1_N550:
                                RSSI += 40;
                                break;
                            default:
                                break;
                        }
                    }
                }
                catch (IndexOutOfRangeException ex)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format(ex.ToString()), DateTime.Now.ToString("HH:mm:ss.ffff"));
                }
            }
            return RSSI;
        }
        #endregion
    }
}
