/*
 * Holds a WASP-B configuration: firmware types for radios 2 to 4 on top of the shared
 * WaspConfiguration settings. It is built by copying a general configuration across property by
 * property through reflection.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// Serialization of this object permits saving of a custom WASP-B configuration.
    /// </summary>
    [Serializable]
    public class WaspBConfiguration : WaspConfiguration
    {
        /// <summary>
        /// Browsable(false) hides these properties from a PropertyGrid, so Category, DisplayName
        /// and Description only matter once they are shown.
        /// </summary>
        [DisplayName("Radio 2 Firmware Type")]
        [Description("Radio firmware type.")]
        [Category("Radio")]
        [Browsable(false)]
        public RadioFirmwareType Radio2FirmwareType { get; set; }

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
        /// Each public instance property of WaspConfiguration is read from conf and written to the
        /// same-named property found on this type. A copy that throws is written to the trace with
        /// a time stamp and skipped, so one failing property does not stop the rest.
        /// </summary>
        public WaspBConfiguration(WaspConfiguration conf)
        {
            var props = typeof(WaspBConfiguration).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var baseProps = typeof(WaspConfiguration).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var prop in baseProps)
            {
                var p = props.First(x => x.Name == prop.Name);
                try
                {
                    p.SetValue(this, prop.GetValue(conf, null), null);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("WaspNConfiguration constructor exception {0}", ex), DateTime.Now.ToString("HH:mm:ss.ffff"));
                }
            }
        }

    }
}
