/*
 * Carries one decoded power-only page, or a timeout notice, as event data. The page constructor
 * reads pedal power and instantaneous power straight from the payload; PowerOnly fills in the
 * accumulation fields afterwards. The timeout constructor builds a notice from the last known
 * totals, with no payload.
 */
using System;
using System.ComponentModel;

namespace CalreVex.WaspClassLibrary
{
    public class PowerOnlyEventArgs : BikePowerMessage
    {
        const string StrCategory = "Power Only";

        [Description("Pedal power.")]
        [Category(StrCategory)]
        public byte PedalPower { get; private set; }
        [Description("Pedal differentiated.")]
        [Category(StrCategory)]
        public bool IsPedalDifferentiated { get; private set; }
        [Description("The accumulated power in Watts.")]
        [Category(StrCategory)]
        public int AccumulatedPower { get; internal set; }
        [Description("The instantaneous power in Watts.")]
        [Category(StrCategory)]
        public ushort InstantaneousPower { get; private set; }
        [Description("Timeout state.")]
        [Category(StrCategory)]
        public bool Timeout { get; private set; }
        /// <summary>
        /// ReadOnly(true) only stops property grids from editing Gear; code can still set it.
        /// </summary>
        [Description("Gear.")]
        [Category(StrCategory)]
        [ReadOnly(true)]
        public byte Gear { get; set; }

        internal PowerOnlyEventArgs(AntData antData)
            : base(antData)
        {

            // 0xff means no pedal data. Otherwise bit 7 is the differentiation flag and the low 7
            // bits are the value, so 0xB2 gives 50 with the flag set.
            if (antData.Payload[2] != 0xff)
            {
                PedalPower = (byte)(antData.Payload[2] & 0x7f);
                IsPedalDifferentiated = (antData.Payload[2] & 0x80) == 0x80;
            }
            else
            {
                PedalPower = 0xff;
            }

            InstantaneousPower = BitConverter.ToUInt16(antData.Payload, 6);
            // Zero instantaneous power marks the page as stopped. PowerOnly uses this flag to keep
            // a page that brings no new event.
            IsStopped = (InstantaneousPower == 0);

            Timeout = false;
        }

        internal PowerOnlyEventArgs(uint extendedDeviceNumber, int lastAccumulatedPower, double lastAvgPower)
            : base(extendedDeviceNumber)
        {
            AccumulatedPower = lastAccumulatedPower;
            AveragePower = lastAvgPower;
            Timeout = true;
        }
    }
}
