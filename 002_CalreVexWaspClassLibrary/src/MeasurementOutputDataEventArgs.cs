/*
 * Turns a measurement-output message into event arguments. The MessageEventArgs base copies the
 * shared ANT fields, and this constructor reads the type count, data type, scale factor, timestamp
 * and scaled value from fixed payload offsets. The payload must be at least eight bytes, or the
 * reads throw.
 */
using System;
using System.Linq.Expressions;

namespace CalreVex.WaspClassLibrary
{    
    public class MeasurementOutputDataEventArgs : MessageEventArgs
    {
        /// <summary>
        /// Values are the raw codes read from payload byte 2.
        /// </summary>
        public enum DataType
        {
            CountdownPercent = 0,
            CountdownTime = 1,
            TorqueSensor = 8,
            TorqueLeft = 9,
            TorqueRight = 10,
            ForceSensor = 0x10,
            ForceLeft = 0x11,
            ForceRight = 0x12,
            ZeroOffset = 0x18,
            Temperature = 0x19,
            Voltage = 0x1A
        }

        public int NumberOfDataTypes { get; private set; }
        public DataType MeasuredDataType { get; private set; }
        public int ScaleFactor { get; private set; }
        public UInt16 Timestamp { get; private set; }
        public double MeasuredValue { get; private set; }

        internal MeasurementOutputDataEventArgs(AntData antData)
            : base(antData)
        {
            // Only the low four bits hold the count; the high nibble is dropped.
            NumberOfDataTypes = antData.Payload[1] & 0x0F;
            // The cast is unchecked, so an unlisted byte still becomes a DataType holding that raw
            // number.
            MeasuredDataType = (DataType)antData.Payload[2];
            // Signed, so 0xFD is -3.
            ScaleFactor = (sbyte)antData.Payload[3];
            Timestamp = BitConverter.ToUInt16(antData.Payload, 4);
            // Signed 16-bit value times 2 to the scale factor; raw 100 with scale factor 3 gives
            // 800, raw -100 with scale factor -3 gives -12.5.
            MeasuredValue = (double)BitConverter.ToInt16(antData.Payload, 6) * Math.Pow(2, ScaleFactor);
        }
    }
}
