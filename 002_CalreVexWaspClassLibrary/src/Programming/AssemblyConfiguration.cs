/*
 * Maps XML holding repeated Radio elements onto an array, each radio carrying its firmware type
 * and index as attributes.
 */
namespace CalreVex.WaspClassLibrary.Programming
{
    using System.Xml.Serialization;

    #region Products.xml Structure

    public class RadioConfiguration
    {
        [XmlElement("Radio")]
        public Radio[] Radios { get; set; }
    }

    public class Radio
    {
        [XmlAttribute]
        public FirmwareTypes FirmwareType { get; set; }

        [XmlAttribute]
        public int Index { get; set; }
    }
    #endregion
}
