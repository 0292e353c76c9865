using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CalreVex.WaspClassLibrary.Beacon
{
    public class BeaconConfiguration
    {
        /// <summary>
        /// Only relevant for Wasp types with more than one radio. Default value is Radio::255 which is used to set all radio configs.
        /// </summary>
        public Byte Radio { get; set; }
        public AdvertisementRate Rate { get; set; }
        public Byte MeasuredRssi { get; set; }
        public List<BeaconType> EnabledBeacons { get; set; }
        public Guid iBeaconProximity { get; set; }
        public UInt16 iBeaconMajorId { get; set; }
        public UInt16 iBeaconMinorId { get; set; }
        private static int EDDYSTONE_NAMESPACE_LEN = 10;
        private static int EDDYSTONE_ID_LEN = 6;
        private Byte[] _eddystoneNamespace = new Byte[EDDYSTONE_NAMESPACE_LEN];
        private Byte[] _eddystoneId = new Byte[EDDYSTONE_ID_LEN];
        public byte[] EddystoneNamespace
        {
            get { return _eddystoneNamespace; }
            set { Array.Copy(value, _eddystoneNamespace, EDDYSTONE_NAMESPACE_LEN); }
        }
        public byte[] EddystoneId
        {
            get { return _eddystoneId; }
            set { Array.Copy(value, _eddystoneId, EDDYSTONE_ID_LEN); }
        }
        public String EddystoneUrl { get; set; }
        internal byte[] EddystoneUrlEncoded { get; set; }
        /// <summary>
        /// Creates a BeaconConfiguration for the connected Wasp.
        /// </summary>
        /// <param name="waspType">The Wasp type of the device being configured.</param>
        /// <param name="whichRadio">Optional. The radio for which to configure beacons. Ignored if the Wasp type only has one populated radio.</param>
        public BeaconConfiguration(Wasp waspType, Byte whichRadio = 0xFF)
        {
            Radio = 0xFF; // 0xff is default (configure all radios)
            // Determine if this Wasp type has more than 1 radio populated.
            RadioTypes[] radios = { waspType.Radio1Type, waspType.Radio2Type, waspType.Radio3Type, waspType.Radio4Type };
            // A radio outside 0 to 3, one not populated, or a Wasp with a single populated radio
            // keeps the all-radios value 0xFF.
            if ((whichRadio < 4) && (radios[whichRadio] != RadioTypes.NotPopulated) && (radios.Count(r => r != RadioTypes.NotPopulated) > 1))
            {
                Radio = whichRadio;
            }
        }
        /// <summary>
        /// Populates this Beacon Configuration object from the given buffer. This is meant to process
        /// a beacon configuration notification message.
        /// </summary>
        public void Parse(Byte[] buffer)
        {
            // Bytes 0 and 1 are skipped; byte 2 is the radio, 3 the rate, 4 the enabled-beacon
            // bits and 5 the measured RSSI.
            Radio = buffer[2];
            Rate = (AdvertisementRate)buffer[3];
            EnabledBeacons = new List<BeaconType>();
            // Bit 0 means iBeacon, bit 1 Eddystone UID and bit 2 Eddystone URL.
            if ((buffer[4] & 0x01) == 0x01)
                EnabledBeacons.Add(BeaconType.iBeacon);
            if ((buffer[4] & 0x02) == 0x02)
                EnabledBeacons.Add(BeaconType.EddystoneUid);
            if ((buffer[4] & 0x04) == 0x04)
                EnabledBeacons.Add(BeaconType.EddystoneUrl);
            MeasuredRssi = buffer[5];
        }
        internal Byte[] GetBytes()
        {
            Byte[] bytes;
            // Every field is written as fixed-size binary, so the string encoding chosen here does
            // not change the output.
            using (BinaryWriter asString = new BinaryWriter(new MemoryStream(), Encoding.Default))
            {
                asString.Write(Radio); // radio
                asString.Write((Byte)Rate); // interval
                Byte enabled = 0; // enabled beacons
                foreach (BeaconType type in EnabledBeacons)
                {
                    // Each beacon type value is used as its own bit flag; the same bits are read
                    // back in Parse.
                    enabled |= (Byte)type;
                }
                asString.Write(enabled);
                asString.Write(MeasuredRssi);
                // iBeacon
                asString.Write(this.iBeaconProximity.ToByteArray());
                asString.Write(iBeaconMajorId);
                asString.Write(iBeaconMinorId);
                // Eddystone UID
                asString.Write(EddystoneNamespace);
                asString.Write(EddystoneId);
                // Eddystone URL
                // Encode the URL data
                EddystoneUrlEncoded = EddystoneEncoding.EncodeEddystoneUrl(EddystoneUrl);
                if (EddystoneUrlEncoded != null)
                {
                    // The URL length is written as a 4-byte Int32, not a single byte.
                    asString.Write(EddystoneUrlEncoded.Length);
                    asString.Write(EddystoneUrlEncoded);
                }
                else
                {
                    // With no encoded URL, a 4-byte zero length is written and no URL bytes
                    // follow.
                    asString.Write(0);
                }
                // convert to bytes
                bytes = ((MemoryStream)asString.BaseStream).ToArray();
            }
            return bytes;
        }
    }
}
