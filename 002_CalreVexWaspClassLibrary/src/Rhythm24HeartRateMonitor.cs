namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// Rhythm24 ANT heart rate monitor class.
    /// </summary>
    public class Rhythm24HeartRateMonitor : RhythmPlusHeartRateMonitor
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="parent"></param>
        internal Rhythm24HeartRateMonitor(HeartRateMonitor parent) : base(parent)
        {
            // The base constructor already sets this field; the line repeats it.
            _parent = parent;
        }

        /// <summary>
        /// Request time in zone.
        /// </summary>
        /// <param name="zone"></param>
        /// <returns></returns>
        public override bool RequestTimeInZone(byte zone)
        {
            if (zone > NumberOfZones - 1)
                return false;

            // Rhythm24 takes the request as a configuration page with the selector 0x80 plus zone,
            // padded to eight bytes with 0xFF.
            _parent.QueueMessage(new byte[]
            {
                (byte)DataPages.Configuration,
                (byte)((byte)Commands.HeartRateCommandRequestTimeInZoneBase + zone),
                0xFF,
                0xFF,
                0xFF,
                0xFF,
                0xFF,
                0xFF
            });

            return true;
        }

    }
}
