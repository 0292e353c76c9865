/*
 * Describes a firmware package as XML: a Firmware lists FirmwareFile entries, each naming an
 * image, its target region as text, and optional hex offsets of a MAC address and a configuration
 * block inside that image, which FirmwareStream takes in.
 */
using System;
using CalreVex.IO.USB;
using CalreVex.IO.USB.CP2110;
using System.Xml.Serialization;
using System.IO.Ports;
using System.IO;

namespace CalreVex.WaspClassLibrary.Programming
{
    [Serializable()]
    public class Firmware
    {
        [XmlAttribute]
        public string ANTinterface { get; set; }

        [XmlElement("File")]
        public FirmwareFile[] Files { get; set; }

        [XmlAttribute]
        public string version { get; set; }
    }

    [Serializable()]
    public class FirmwareFile
    {
        internal uint? macOffset;
        [XmlAttribute]
        public string MACoffset
        {
            get
            {
                // A null offset yields a null string, so the attribute is left out when
                // serialized, and an absent attribute leaves the offset null.
                return macOffset != null ? macOffset.Value.ToString("X") : null;
            }
            set
            {
                // Reads hex text without a prefix; for example, "1F0" becomes 496.
                macOffset = uint.Parse(value, System.Globalization.NumberStyles.HexNumber);
            }
        }
        internal uint? cfgOffset;
        [XmlAttribute]
        public string CfgOffset
        {
            get
            {
                return cfgOffset != null ? cfgOffset.Value.ToString("X") : null;
            }
            set
            {
                cfgOffset = uint.Parse(value, System.Globalization.NumberStyles.HexNumber);
            }
        }

        [XmlAttribute()]
        public string name { get; set; }

        public enum FlashRegion
        {
            APP1,
            APP2,
            WLAN
        }

        /// <summary>
        /// FirmwareStream accepts APP1, APP2, WLAN or a hex address here.
        /// </summary>
        [XmlAttribute]
        public string region { get; set; }
    }
}
