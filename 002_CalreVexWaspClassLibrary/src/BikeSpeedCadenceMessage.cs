namespace CalreVex.WaspClassLibrary
{
    using System;
    using System.ComponentModel;

    public abstract class BikeSpeedCadenceMessage : MessageEventArgs
    {
        [Description("Event Time.")]
        public ushort EventTime { get; private set; }
        [Description("Accumulated revolution count.")]
        public uint AccumulatedRevolutionCount { get; internal set; }
        [Description("Timestamp.")]
        public double Timestamp { get; private set; }
        [Description("Timestamp overflow.")]
        public bool TimestampOverflow { get; internal set; }
        internal bool IsNewEvent { get; private set; }

        internal int deltaEventTime;
        internal int deltaCount;
        internal ushort currentCount;

        /// <summary>
        /// Reads a 16-bit event time and count at offset and forms deltas against the previous
        /// values, allowing one wrap at 65536. Example: previous time 65000, current 500 gives
        /// 65536+500-65000 = 1036.
        /// </summary>
        internal BikeSpeedCadenceMessage(AntData antData, int offset, int previousEventTime, int previousCount)
            : base(antData)
        {
            EventTime = BitConverter.ToUInt16(antData.Payload, offset);
            currentCount = BitConverter.ToUInt16(antData.Payload, offset + 2);
            // The event time in seconds; the overflow marks a wrap since the previous event (or,
            // set by the sensor, a dropout).
            Timestamp = EventTime / 1024.0;
            TimestampOverflow = previousEventTime > EventTime;

            // calculate time deltas
            if (previousEventTime > EventTime)
                deltaEventTime = 65536 + EventTime - previousEventTime;
            else
                deltaEventTime = EventTime - previousEventTime;

            // If the delta event time is larger than 32 seconds (ie 32768 ticks) then the speed/cadence sensor probably just turned on.
            if (deltaEventTime > 32768 || deltaEventTime == 0)
            {
                IsNewEvent = false;
                return;
            }
            else
                IsNewEvent = true;

            // Calculate count deltas
            if (previousCount > currentCount)
                deltaCount = 65536 + currentCount - previousCount;
            else
                deltaCount = currentCount - previousCount;
        }

        internal BikeSpeedCadenceMessage(uint extendedDeviceNumber) : base(extendedDeviceNumber) { }
    }
}
