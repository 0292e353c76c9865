/*
 * Decodes the product information page into a software revision and a serial number. Its converter
 * shows both in one summary line.
 */
namespace CalreVex.WaspClassLibrary
{
    using System;
    using System.ComponentModel;
    using System.Globalization;

    [TypeConverter(typeof(ProductInfoConverter))]
    public class ProductInfo
    {
        private const string category = "Product Info";

        /// <summary>
        /// When byte 2 is not 0xFF, the revision is read little-endian from bytes 2 and 3 with byte
        /// 2 as the low byte, so 5 and 1 give 261. Otherwise only byte 3 is used.
        /// </summary>
        internal ProductInfo(AntData antData)
        {
            // If the supplemental version number is not 0xFF, include it.
            if (antData.Payload[2] != 0xFF)
                this.SoftwareRevision = BitConverter.ToUInt16(antData.Payload, 2);
            else
                this.SoftwareRevision = antData.Payload[3];

            // Read little-endian from bytes 4 to 7.
            this.SerialNumber = BitConverter.ToUInt32(antData.Payload, 4);
        }

        [Category(ProductInfo.category), DisplayName("Software revision")]
        public ushort SoftwareRevision { get; private set; }
        [Category(ProductInfo.category), DisplayName("Serial number")]
        public uint SerialNumber { get; private set; }
    }

    public class ProductInfoConverter : ExpandableObjectConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is ProductInfo)
            {
                var info = value as ProductInfo;
                return string.Format("Software Rev: {0}, Serial Number: {1}", info.SoftwareRevision, info.SerialNumber);
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
