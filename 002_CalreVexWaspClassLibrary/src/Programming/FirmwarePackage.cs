/*
 * Describes firmware images as records that XmlSerializer can read and write. Each class takes its
 * metadata from XML attributes, while its image Stream is left out of the XML and can be set only
 * from this assembly. Bootloader and ApplicationFirmware have the same shape. RadioFirmware pairs
 * two images, a soft device and an application.
 */
namespace CalreVex.WaspClassLibrary.Programming
{
    using System;
    using System.IO;
    using System.Xml.Serialization;

    public class Bootloader
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Version { get; set; }
        [XmlAttribute]
        public bool ResetRequired { get; set; }
        [XmlAttribute]
        public int LoadOrder { get; set; }
        [XmlAttribute]
        public int StartAddress { get; set; }
        [XmlAttribute]
        public ChecksumTypes ChecksumType { get; set; }
        /// <summary>
        /// XmlIgnore keeps the stream out of the XML, so after deserializing it stays null until
        /// code in this assembly assigns it.
        /// </summary>
        [XmlIgnore]
        public Stream BootloaderStream { get; internal set; }
    }

    [Serializable]
    public class ApplicationFirmware
    {
        [XmlAttribute]
        public string Name { get; set; }
        [XmlAttribute]
        public string Version { get; set; }
        [XmlAttribute]
        public bool ResetRequired { get; set; }
        [XmlAttribute]
        public int LoadOrder { get; set; }
        [XmlAttribute]
        public int StartAddress { get; set; }
        [XmlAttribute]
        public ChecksumTypes ChecksumType { get; set; }
        [XmlIgnore]
        public Stream ApplicationFirmwareStream { get; internal set; }
    }

    [Serializable]
    public class RadioFirmware
    {
        [XmlAttribute]
        public string SoftDevice { get; set; }
        [XmlAttribute]
        public string Application { get; set; }
        [XmlAttribute]
        public FirmwareTypes FirmwareType { get; set; }
        [XmlAttribute]
        public string Version { get; set; }
        /// <summary>
        /// CR0Length is a string, so the attribute text is copied as is and never checked as a
        /// number here.
        /// </summary>
        [XmlAttribute]
        public string CR0Length { get; set; }
        [XmlAttribute]
        public CodeProtection Protection { get; set; }
        [XmlAttribute]
        public bool ResetRequired { get; set; }
        [XmlAttribute]
        public int LoadOrder { get; set; }
        [XmlAttribute]
        public ChecksumTypes ChecksumType { get; set; }
        /// <summary>
        /// Both images are ignored by the serializer, so a deserialized RadioFirmware has neither
        /// stream until this assembly sets them.
        /// </summary>
        [XmlIgnore]
        public Stream SoftDeviceStream { get; internal set; }
        [XmlIgnore]
        public Stream ApplicationStream { get; internal set; }
    }
}
