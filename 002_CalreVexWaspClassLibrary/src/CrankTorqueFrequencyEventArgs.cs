/*
 * Event data for a crank torque frequency page. The constructor decodes only the slope, and the
 * remaining values have internal setters.
 */
namespace CalreVex.WaspClassLibrary
{
    using System;
    using System.ComponentModel;

    public class CrankTorqueFrequencyEventArgs : MessageEventArgs
    {
        private const string StrCategory = "CTF";

        [Category(StrCategory), Description("The accumulated event count.")]
        public int AccumulatedEventCount { get; internal set; }
        [Category(StrCategory), Description("The accumulated timestamp.")]
        public int AccumulatedTimestamp { get; internal set; }
        [Category(StrCategory), Description("The accumulated torque ticks.")]
        public int AccumulatedTorqueTicks { get; internal set; }
        [Category(StrCategory), Description("Slope.")]
        public double Slope { get; private set; }
        [Category(StrCategory), Description("Cadence.")]
        public double Cadence { get; internal set; }
        [Category(StrCategory), Description("Torque Frequency.")]
        public double TorqueFrequency { get; internal set; }
        [Category(StrCategory), Description("Torque.")]
        public double Torque { get; internal set; }
        [Category(StrCategory), Description("Power.")]
        public double Power { get; internal set; }

        internal CrankTorqueFrequencyEventArgs(AntData antData)
            : base(antData)
        {
            // Swap MSB & LSB
            Array.Reverse(antData.Payload, 2, 2);
            // The reverse changes the caller's payload in place, so later readers of bytes 2 and 3
            // see them swapped. The little-endian read then yields the big-endian slope in 0.1
            // steps: bytes 0x01, 0x2C give 300, so 30.0.
            this.Slope = BitConverter.ToUInt16(antData.Payload, 2) * 0.1;
        }
    }
}
