using System;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// Custom event args for the Rhythm Plus HRM messages.
    /// </summary>
    public class RhythmPlusMessageEventArgs : MessageEventArgs
    {
        /// <summary>
        /// Time in each zone.
        /// </summary>
        public int[] TimeInZone { get; private set; }

        /// <summary>
        /// Zone threshold setpoints.
        /// </summary>
        public int[] ZoneSetpoints { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="times"></param>
        /// <param name="setpoints"></param>
        internal RhythmPlusMessageEventArgs(AntData data, int[] times, int[] setpoints) : base(data)
        {
            // Exactly NumberOfZones entries are copied, so shorter source arrays throw.
            TimeInZone = new int[RhythmPlusHeartRateMonitor.NumberOfZones];
            Array.Copy(times, TimeInZone, RhythmPlusHeartRateMonitor.NumberOfZones);
            ZoneSetpoints = new int[RhythmPlusHeartRateMonitor.NumberOfZones];
            Array.Copy(setpoints, ZoneSetpoints, RhythmPlusHeartRateMonitor.NumberOfZones);
        }
    }
}
