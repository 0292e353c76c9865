/*
 * Decodes the left and right torque effectiveness and pedal smoothness bytes of an ANT+ payload
 * into percentages, with NaN for unavailable values; the accumulated event count is set afterwards
 * by the internal parser.
 */
namespace CalreVex.WaspClassLibrary
{
    /// <summary>Torque Effectiveness an Pedal Smoothness Event.</summary>
    public class TorqueEffectivenessAndPedalSmoothnessEventArgs : MessageEventArgs
    {
        public float LeftTorqueEffectiveness { get; private set; }
        public float RightTorqueEffectiveness { get; private set; }
        public float LeftPedalSmoothness { get; private set; }
        public float RightPedalSmoothness { get; private set; }
        public bool IsPedalSmoothnessCombined { get; private set; }
        public uint AccumulatedEventCount { get; internal set; }

        internal TorqueEffectivenessAndPedalSmoothnessEventArgs(AntData antData) : base(antData)
        {
            // Each byte counts half-percent steps, so 200 gives 100.0 and 0xFF gives NaN.
            LeftTorqueEffectiveness = antData.Payload[2] != 0xFF ? (float)(antData.Payload[2] * 0.5) : float.NaN;
            RightTorqueEffectiveness = antData.Payload[3] != 0xFF ? (float)(antData.Payload[3] * 0.5) : float.NaN;
            LeftPedalSmoothness = antData.Payload[4] != 0xFF ? (float)(antData.Payload[4] * 0.5) : float.NaN;
            if (antData.Payload[5] == 0xFF)
            {
                RightPedalSmoothness = float.NaN;
                IsPedalSmoothnessCombined = false;
            }
            else if (antData.Payload[5] == 0xFE)
            {
                // 0xFE in byte 5 means byte 4 already holds the combined value for both pedals, so
                // the right side copies it and the combined flag is set.
                RightPedalSmoothness = LeftPedalSmoothness;
                IsPedalSmoothnessCombined = true;
            }
            else
            {
                RightPedalSmoothness = (float)(antData.Payload[5] * 0.5);
                IsPedalSmoothnessCombined = false;
            }
        }
    }
}
