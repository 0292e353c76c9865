/*
 * Decodes a battery status data page into read-only properties for property-grid display. The
 * constructor reads fixed payload offsets once, and nothing changes afterwards. The converter
 * shows only the state as the one-line summary.
 */
namespace CalreVex.WaspClassLibrary
{
    using System;
    using System.ComponentModel;
    using System.Globalization;

    [TypeConverter(typeof(BatteryStatusConverter))]
    public class BatteryStatus
    {
        private const string category = "Battery Status";

        /// <summary>
        /// Filled from a three-bit field, so a raw 6 has no named member and stays a bare number.
        /// </summary>
        public enum BatteryState
        {
            None = 0,
            New = 1,
            Good = 2,
            OK = 3,
            Low = 4,
            Critical = 5,
            Invalid = 7
        }

        [Category(BatteryStatus.category), DisplayName("Number of batteries")]
        public int NumberOfBatteries { get; private set; }

        [Category(BatteryStatus.category), DisplayName("Battery identifier")]
        public int Identifier { get; private set; }

        public bool IsBatteryIdentifierValid { get; private set; }

        [Category(BatteryStatus.category), DisplayName("Cumulative operating time")]
        public uint CumulativeOperatingTime { get; private set; }

        [Category(BatteryStatus.category), DisplayName("Battery voltage")]
        public float Voltage { get; private set; }

        [Category(BatteryStatus.category), DisplayName("Battery status")]
        public BatteryState Status { get; private set; }

	    internal BatteryStatus(AntData antData)
        {
            // 0xFF in byte 2 means there is no battery identifier. Otherwise the low nibble is the
            // battery count and the high nibble is the identifier, so 0x21 gives one battery with
            // identifier 2.
            if (antData.Payload[2] != 0xFF)
            {
                this.NumberOfBatteries = antData.Payload[2] & 0x0F;
                this.Identifier = (antData.Payload[2] & 0xF0) >> 4;
                this.IsBatteryIdentifierValid = true;
            }
            else
                this.IsBatteryIdentifierValid = false;

            // Reads bytes 3 to 6 and keeps only the low 24 bits, so byte 6 is dropped here.
            this.CumulativeOperatingTime = BitConverter.ToUInt32(antData.Payload, 3) & 0xFFFFFF;

            // The all-ones value is kept unscaled. Otherwise bit 7 of byte 7 picks a multiplier of
            // 2 or 16, so a raw 100 becomes 200 or 1600.
            if (this.CumulativeOperatingTime != 0xFFFFFF)
            {
                if ((antData.Payload[7] & 0x80) != 0)
                    this.CumulativeOperatingTime *= 2;
                else
                    this.CumulativeOperatingTime *= 16;
            }

            // The low nibble of byte 7 is the whole volts and byte 6 is the fraction in 1/256
            // steps: nibble 3 with byte 6 at 128 gives 3.5. Nibble 0x0F yields 0.
            if ((antData.Payload[7] & 0x0F) != 0x0F)
                this.Voltage = (float)((antData.Payload[7] & 0x0F) + (antData.Payload[6] / 256.0));
            else
                this.Voltage = 0.0f;

            // Bits 4 to 6 of byte 7 sit apart from the voltage nibble below and the time-scale bit
            // above.
            this.Status = (BatteryState)((antData.Payload[7] & 0x70) >> 4);
        }
    }

    public class BatteryStatusConverter : ExpandableObjectConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is BatteryStatus)
            {
                var stat = value as BatteryStatus;
                return string.Format("Status: {0}", stat.Status);
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
