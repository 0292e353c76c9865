/*
 * Base of the bike-power event args. Data pages fill InstantaneousCadence from payload byte 3, and
 * the constructor that takes only a device number builds a message already marked as stopped.
 */
using System.ComponentModel;

namespace CalreVex.WaspClassLibrary
{
    public abstract class BikePowerMessage : MessageEventArgs
    {
        private const string StrCategory = "Bike Power";

        [Description("Instantaneous cadence in RPM (0xFF: not sent)."), Category(StrCategory)]
        public byte InstantaneousCadence { get; internal set; }

        [Description("Accumulated event count."), Category(StrCategory)]
        public int AccumulatedEventCount { get; internal set; }

        [Description("Average power in Watts since the last event."), Category(StrCategory)]
        public double AveragePower { get; internal set; }

        [Description("True when the sensor reports no power, or has timed out."), Category(StrCategory)]
        public bool IsStopped { get; internal set; }

        /// <summary>
        /// The power pages 0x10, 0x11 and 0x12 carry the instantaneous cadence in byte 3.
        /// </summary>
        internal BikePowerMessage(AntData antData) : base(antData)
        {
            // Consumers must check for 0xFF before they treat this value as RPM.
            InstantaneousCadence = antData.Payload[3];
        }

        internal BikePowerMessage(uint extendedDeviceNumber) : base(extendedDeviceNumber)
        {
            // Only the device number is known here, so every other field stays at its default of
            // 0.
            IsStopped = true;
        }
    }
}
