/*
 * Holds an OEM's name, label image file and description, each serialized to XML as a child
 * element.
 */
namespace CalreVex.WaspClassLibrary.Programming
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class OEM
    {
        [XmlElement]
        public string Name { get; set; }

        [XmlElement]
        public string LabelImageFile { get; set; }

        [XmlElement]
        public string Description { get; set; }
    }
}
