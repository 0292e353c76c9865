/*
 * Decodes the temperature page of an environment sensor into current, 24-hour lowest and 24-hour
 * highest readings, then converts them from Celsius into the requested unit.
 */
using System;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// Temperature event arguments taken from environment sensors
    /// </summary>
    public class TemperatureEventArgs : MessageEventArgs
    {
        private const string StrCategory = "Temperature";

        internal TemperatureEventArgs(AntData antData, EnvironmentSensor.Units unit)
            : base(antData)
        {
            Unit = unit;
            // Bytes 6-7 hold a signed 16-bit value in hundredths of a degree, so 2500 gives 25.00.
            CurrentTemperature = BitConverter.ToInt16(antData.Payload, 6) * 0.01;
            // Lowest and highest are 12-bit values in tenths of a degree packed across bytes 3-5.
            // Lowest takes byte 3 with the high nibble of byte 4 as bits 8-11. Highest takes the
            // low nibble of byte 4 with byte 5 as bits 4-11.
            LowestTemperature = SignExtend((UInt16)(antData.Payload[3] + ((0x0ff0 & antData.Payload[4]) << 4))) * 0.1;
            HighestTemperature = SignExtend((UInt16)((antData.Payload[4] & 0x0f) + (antData.Payload[5] << 4))) * 0.1;

            // Celsius needs no branch. As an example, 25.00 becomes 77.0 in Fahrenheit or 298.15
            // in Kelvin.
            if (unit == EnvironmentSensor.Units.Fahrenheit)
            {
                CurrentTemperature = CurrentTemperature * 9.0 / 5.0 + 32.0;
                LowestTemperature = LowestTemperature * 9.0 / 5.0 + 32.0;
                HighestTemperature = HighestTemperature * 9.0 / 5.0 + 32.0;
            }
            else if (unit == EnvironmentSensor.Units.Kelvin)
            {
                CurrentTemperature = CurrentTemperature + 273.15;
                LowestTemperature = LowestTemperature + 273.15;
                HighestTemperature = HighestTemperature + 273.15;
            }
        }

        internal TemperatureEventArgs(UInt32 extendedDeviceNumber) : base(extendedDeviceNumber)
        {
        }

        private static Int16 SignExtend(UInt16 value)
        {
            // Bit 11 is the sign of the 12-bit value; setting the top four bits makes it negative,
            // so 0xFFE becomes -2, which is -0.2 degrees.
            return (Int16)((value & 0x0800) == 0x0800 ? value | 0xf000u : value);
        }

        [System.ComponentModel.Category(StrCategory)]
        [System.ComponentModel.Description("The current temperature.")]
        public double CurrentTemperature { get; private set; }

        [System.ComponentModel.Category(StrCategory)]
        [System.ComponentModel.Description("The lowest temperature recorded over the last 24 hours.")]
        public double LowestTemperature { get; private set; }

        [System.ComponentModel.Category(StrCategory)]
        [System.ComponentModel.Description("The highest temperature recorded over the last 24 hours.")]
        public double HighestTemperature { get; private set; }

        [System.ComponentModel.Category(StrCategory)]
        [System.ComponentModel.Description("The temperature unit used.")]
        public EnvironmentSensor.Units Unit { get; private set; }
    }
}
