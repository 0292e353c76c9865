/*
 * Holds a WASP-N configuration: the shared WaspConfiguration settings plus ANT-FS session
 * settings, RSSI enable and firmware types for radios 3 and 4. All of these are hidden from a
 * PropertyGrid by Browsable(false). The constructor copies the general settings across through
 * reflection. It then hides the radio 2 firmware type when the source marks that radio as not
 * populated.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Reflection;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    // Serialization of this object permits saving of a custom WASP-N configuration.
    /// </summary>
    [Serializable]
    public class WaspNConfiguration : WaspConfiguration
    {

        /// <summary>
        /// Ignore the archive bit when building the directory download list.
        /// </summary>
        [Description("Ignore the archive bit when building the directory download list.")]
        [Category("ANT-FS")]
        [Browsable(false)]
        public bool IgnoreArchiveBit { get; set; }

        /// <summary>
        /// Allows the WASP to manage an ANT-FS session.
        /// </summary>
        [Description("Allows the WASP to manage an ANT-FS session.")]
        [Category("ANT-FS")]
        [Browsable(false)]
        public bool EnableAntFS { get; set; }

        /// <summary>
        /// ANT-FS destination port.
        /// </summary>
        [Description("ANT-FS destination port.")]
        [Category("ANT-FS")]
        [Browsable(false)]
        public UInt16 AntFsPort { get; set; }

        /// <summary>
        /// ANT-FS application specific disconnect parameter.
        /// </summary>
        [Description("ANT-FS application specific disconnect parameter.")]
        [Category("ANT-FS")]
        [Browsable(false)]
        public byte AppSpecificDisconnect { get; set; }

        /// <summary>
        /// ANT-FS RSSI threshold in dBm.
        /// </summary>
        [Description("ANT-FS RSSI threshold in dBm.")]
        [Category("ANT-FS")]
        [Browsable(false)]
        public sbyte RssiThreshold { get; set; }

        /// <summary>
        /// The address is stored as an IPAddress and exposed as text. The setter parses with
        /// IPAddress.Parse, which throws on text that is not an address, and the getter formats the
        /// stored address back into a string.
        /// </summary>
        [Description("ANT-FS IP address.")]
        [Category("ANT-FS")]
        [Browsable(false)]
        public String AntFsIP { get { return antFsIP.ToString(); } set { antFsIP = IPAddress.Parse(value); } }


        /// <summary>
        /// ANT-FS disconnect duration
        /// </summary>
        [DisplayName("Disconnect Time Duration")]
        [Description("ANT-FS disconnect duration (in 30 second intervals).")]
        [Category("ANT-FS")]
        [Browsable(false)]
        public byte DisconnectTimeDuration { get; set; }

        /// <summary>
        /// Radio 3 and 4 firmware types are declared here. Radio 2's type is read from
        /// WaspConfiguration, as the constructor does with cfg.Radio2FirmwareType.
        /// </summary>
        [DisplayName("Radio 3 Firmware Type")]
        [Description("Radio firmware type.")]
        [Category("Radio")]
        [Browsable(false)]
        public RadioFirmwareType Radio3FirmwareType { get; set; }

        [DisplayName("Radio 4 Firmware Type")]
        [Description("Radio firmware type.")]
        [Category("Radio")]
        [Browsable(false)]
        public RadioFirmwareType Radio4FirmwareType { get; set; }

        /// <summary>
        /// RSSI enable.
        /// </summary>
        [Description("RSSI enable.")]
        [Category("WASP")]
        [Browsable(false)]
        public bool RSSIEnable { get; set; }

        /// <summary>
        /// Every public instance property of WaspConfiguration is copied from cfg onto the
        /// same-named property of this object. A property whose read or write throws is written to
        /// the trace with a time stamp and skipped, so the others still copy.
        /// </summary>
        public WaspNConfiguration(WaspConfiguration cfg)
        {
            var props = typeof(WaspNConfiguration).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var baseProps = typeof(WaspConfiguration).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var prop in baseProps)
            {
                var p = props.First(x => x.Name == prop.Name);
                try
                {
                    p.SetValue(this, prop.GetValue(cfg, null), null);
                }
                catch(Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("WaspNConfiguration constructor exception {0}", ex), DateTime.Now.ToString("HH:mm:ss.ffff"));
                }
            }
            // Only when the source reports radio 2 as not populated is Radio2FirmwareType passed
            // with false to SetBrowsableAttribute. Otherwise its browsable state is left as it
            // was.
            if (cfg.Radio2FirmwareType == RadioFirmwareType.NotPopulated)
            {
                StringCollection strCol = new StringCollection();
                strCol.Add("Radio2FirmwareType");
                SetBrowsableAttribute(strCol, false);
            }
        }
    }
}
