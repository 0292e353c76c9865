/*
 * Decodes the manufacturer information page into the hardware revision, manufacturer ID and name,
 * and model number. Its converter shows just the name as the summary.
 */
namespace CalreVex.WaspClassLibrary
{
    using System;
    using System.ComponentModel;

    [TypeConverter(typeof(ManufacturerInfoConverter))]
    public class ManufacturerInfo
    {
        private const string category = "Manufacturer Info";

        internal ManufacturerInfo(AntData antData)
        {
            this.HardwareRevision = antData.Payload[3];
            // Read little-endian from bytes 4 and 5, so 0x01, 0x02 gives 513.
            this.ManufacturerID = BitConverter.ToUInt16(antData.Payload, 4);
            // The name comes from the TypeConverter registered for the manufacturer ID enum,
            // applied to the ID cast to that enum. IDs without a named member still pass through
            // it.
            this.ManufacturerName = TypeDescriptor.GetConverter(typeof(ManufacturerNames.AntMfrID)).ConvertToString((ManufacturerNames.AntMfrID)ManufacturerID);
            // Read little-endian from bytes 6 and 7.
            this.ModelNumber = BitConverter.ToUInt16(antData.Payload, 6);
        }

        [Category(ManufacturerInfo.category), DisplayName("Hardware revision")]
        public byte HardwareRevision { get; private set; }

        [Category(ManufacturerInfo.category), DisplayName("Manufacturer ID")]
        public ushort ManufacturerID { get; private set; }

        [Category(ManufacturerInfo.category), DisplayName("Manufacturer Name")]
        public string ManufacturerName { get; private set; }

        [Category(ManufacturerInfo.category), DisplayName("Model number")]
        public ushort ModelNumber { get; private set; }
    }

    public class ManufacturerInfoConverter : ExpandableObjectConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is ManufacturerInfo)
            {
                var inf = value as ManufacturerInfo;
                return inf.ManufacturerName;
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
