/*
 * Holds CP2110 settings that are read from and written to XML. Sixteen-bit numbers are kept in
 * internal ushort fields and exposed through string properties formatted as hex, so the XML
 * carries hex text while library code reads the raw values directly. Nested structs group the
 * power, release version and suspend settings, each written as attributes.
 */
using System;
using CalreVex.IO.USB.CP2110;
using System.Xml.Serialization;

namespace CalreVex.WaspClassLibrary.Programming
{
    [Serializable()]
    public class CP2110Configuration
    {
        [Serializable()]
        public struct Power
        {
            [XmlAttribute]
            public PowerMode mode { get; set; }
            [XmlAttribute]
            public byte power { get; set; }
        }

        [Serializable()]
        public struct Version
        {
            [XmlAttribute("major")]
            public byte major { get; set; }

            [XmlAttribute("minor")]
            public byte minor { get; set; }

            public static explicit operator ushort(Version v)
            {
                // Packs major into the high byte and minor into the low byte: major 1 and minor 2
                // give 0x0102, which is 258.
                return (ushort)((v.major << 8) | v.minor);
            }
        }

        [Serializable()]
        public struct Suspend
        {
            [XmlAttribute()]
            public bool use { get; set; }
            internal ushort susMode;
            [XmlAttribute()]
            public string mode
            {
                // X4 pads to four upper-case digits, so 0x1A is written as 001A.
                get { return susMode.ToString("X4"); }
                // Parses hex digits without a 0x prefix, so "1A" gives 0x001A; a prefix or a value
                // above FFFF makes Parse throw.
                set { susMode = ushort.Parse(value, System.Globalization.NumberStyles.HexNumber); }
            }
            internal ushort susValue;
            [XmlAttribute()]
            public string value
            {
                get { return susValue.ToString("X4"); }
                set { susValue = ushort.Parse(value, System.Globalization.NumberStyles.HexNumber); }
            }
        }



        /// <summary>
        /// XmlSerializer skips internal fields, so this value only round-trips through the VendorId
        /// string property.
        /// </summary>
        internal ushort vendorId;
        public string VendorId
        {
            get { return vendorId.ToString("X4"); }
            set { vendorId = ushort.Parse(value, System.Globalization.NumberStyles.HexNumber); }
        }

        internal ushort productId;
        public string ProductId
        {
            get { return productId.ToString("X4"); }
            set { productId = ushort.Parse(value, System.Globalization.NumberStyles.HexNumber); }
        }

        public Version ReleaseVersion { get; set; }

        [XmlElement("Power")]
        public Power power { get; set; }

        public bool FlushBuffers { get; set; }

        public string Manufacturer { get; set; }

        public string Product { get; set; }

        public Pin[] PinConfig { get; set; }

        [XmlElement("Suspend")]
        public Suspend suspend { get; set; }

        [XmlElement("RS485Level")]
        public RS485Level rs485Level { get; set; }

        public byte ClkDiv { get; set; }
    }

}
