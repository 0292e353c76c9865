
/*
 * Models a configuration that XML names WaspConfiguration, holding an OemKey and a FactoryDefaults
 * entry whose fields are all string attributes.
 */
namespace CalreVex.WaspClassLibrary.Programming
{
    using System;
    using System.Xml.Serialization;

    public class OemKey
    {
        [XmlAttribute]
        public string region { get; set; }
        /// <summary>
        /// The property is filename, but the XML attribute is read and written as name.
        /// </summary>
        [XmlAttribute(AttributeName = "name")]
        public string filename { get; set; }
        [XmlAttribute]
        public string key { get; set; }
    }
    public class FactoryDefaults
    {
        [XmlAttribute]
        public string version { get; set; }
        [XmlAttribute]
        public string name { get; set; }
        [XmlAttribute]
        public string region { get; set; }
        /// <summary>
        /// CfgOffset is a string, so no number format is checked when it is read.
        /// </summary>
        [XmlAttribute]
        public string CfgOffset { get; set; }
        [XmlAttribute]
        public string file { get; set; }
    }

    [Serializable]
    [XmlType(TypeName = @"WaspConfiguration")]
    public class WaspOemConfiguration
    {
        /// <summary>
        /// Untagged properties serialize as child elements named OemKey and FactoryDefaults.
        /// </summary>
        public OemKey OemKey { get; set; }
        public FactoryDefaults FactoryDefaults { get; set; }
    }

}
