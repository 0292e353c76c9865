/*
 * Splits a "BL" body into BluetoothMessage reports and decodes each report's GAP AD structures
 * into an ExpandoObject, which gets a key only for each recognised type that is present. Parse
 * steps from one report to the next by each report's data length, and it stops at the first report
 * that would run past the end of the packet. Each BluetoothMessage files its data as advertising
 * data or as a scan response according to flag bit 0. It then decodes both sides, and the unused
 * side decodes from an empty array.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text;

namespace CalreVex.WaspClassLibrary.Bluetooth
{
    /// <summary>
    /// Reads the body of a "BL" datagram (what follows the 2-byte id):
    /// <c>[message][sequence][report count]['N']</c>, then each report:
    /// <c>[flags: bit 0 scan response][peer address, 6 bytes LE][RSSI][radio index][data length D][D bytes]</c>,
    /// the data being the raw advertising or scan-response data as GAP AD structures
    /// <c>[length][AD type][length - 1 bytes]</c>.
    /// </summary>
    public static class BluetoothDevice
    {
        /// <summary>
        /// These are the four bytes for message, sequence, report count and 'N', which come before
        /// the first report.
        /// </summary>
        private const int HeaderLength = 4;

        public static List<BluetoothMessage> Parse(byte[] packet)
        {
            List<BluetoothMessage> messages = new List<BluetoothMessage>();
            int index = HeaderLength;
            for (int report = 0; report < packet[2]; report++)
            {
                // A report's 10 header bytes are the flags, 6 address bytes, RSSI, radio index and
                // data length. A truncated report ends the loop, and the reports parsed before it
                // are still returned.
                if (index + 10 > packet.Length || index + 10 + packet[index + 9] > packet.Length)
                    break;
                byte[] data = packet.Skip(index + 10).Take(packet[index + 9]).ToArray();
                // Every report in the packet gets the same sequence number, taken from packet[1].
                messages.Add(new BluetoothMessage(packet[1], (packet[index] & 0x01) != 0, packet.Skip(index + 1).Take(6).ToArray(),
                    (sbyte)packet[index + 7], packet[index + 8], data));
                // For example, a first report at index 4 with 5 data bytes puts the next report at
                // 4 + 10 + 5 = 19.
                index += 10 + data.Length;
            }
            return messages;
        }

        internal static ExpandoObject Decode(byte[] data)
        {
            ExpandoObject decoded = new ExpandoObject();
            IDictionary<string, object> fields = decoded;
            // A zero length byte ends decoding, and so does a structure longer than the bytes
            // left. For example, 03 xx 0D 18 gives the value 0D 18, and the next structure starts
            // at i + 4.
            for (int i = 0; i + 1 < data.Length && data[i] > 0 && i + 1 + data[i] <= data.Length; i += data[i] + 1)
            {
                byte[] value = data.Skip(i + 2).Take(data[i] - 1).ToArray();
                switch ((GapAdTypes)data[i + 1])
                {
                    case GapAdTypes._16BIT_SERVICE_UUID_MORE_AVAILABLE:
                        // Only the first UUID of the list is stored. A later structure of the same
                        // type overwrites the key.
                        if (value.Length >= 2) fields["ServiceUUID16BitMoreAvailable"] = (ServiceUUID16Bit)BitConverter.ToUInt16(value, 0);
                        break;
                    case GapAdTypes._16BIT_SERVICE_UUID_COMPLETE:
                        if (value.Length >= 2) fields["ServiceUUID16BitComplete"] = (ServiceUUID16Bit)BitConverter.ToUInt16(value, 0);
                        break;
                    case GapAdTypes.SHORT_LOCAL_NAME:
                    case GapAdTypes.COMPLETE_LOCAL_NAME:
                        // The short name and the complete name write the same key, so whichever
                        // comes last is kept.
                        fields["LocalName"] = Encoding.UTF8.GetString(value);
                        break;
                    case GapAdTypes.APPEARANCE:
                        if (value.Length >= 2) fields["Appearance"] = (Appearance)BitConverter.ToUInt16(value, 0);
                        break;
                    case GapAdTypes.MANUFACTURER_SPECIFIC_DATA:
                        if (value.Length >= 2)
                        {
                            fields["ManufacturerID"] = (CompanyIds)BitConverter.ToUInt16(value, 0);
                            // The whole value is stored, including the two company-ID bytes, so
                            // offsets into ManufacturerSpecificData count those bytes.
                            fields["ManufacturerSpecificData"] = value;
                        }
                        break;
                }
            }
            return decoded;
        }
    }

    public class BluetoothMessage
    {
        public byte SequenceNumber { get; private set; }
        public bool ScanResponse { get; private set; }
        public byte[] PeerAddress { get; private set; }
        public sbyte RSSI { get; private set; }
        public int RadioIndex { get; private set; }
        public byte[] RawAdvertisingData { get; private set; }
        public byte[] RawScanResponse { get; private set; }
        public dynamic AdvertisingData { get; private set; }
        public dynamic ScanResponseData { get; private set; }

        internal BluetoothMessage(byte sequenceNumber, bool scanResponse, byte[] peerAddress, sbyte rssi, int radioIndex, byte[] data)
        {
            SequenceNumber = sequenceNumber;
            ScanResponse = scanResponse;
            PeerAddress = peerAddress;
            RSSI = rssi;
            RadioIndex = radioIndex;
            // Only one of the two raw arrays holds data; the other is empty, so its decoded object
            // has no keys.
            RawAdvertisingData = scanResponse ? new byte[0] : data;
            RawScanResponse = scanResponse ? data : new byte[0];
            AdvertisingData = BluetoothDevice.Decode(RawAdvertisingData);
            ScanResponseData = BluetoothDevice.Decode(RawScanResponse);
        }
    }
}
