/*
 * Tracks the 8-bit event counter in payload byte 1 and keeps a running 32-bit total across wraps.
 * Each call builds the event args from the same data, but fills in their total only when the
 * counter moved forward.
 */
namespace CalreVex.WaspClassLibrary
{
    internal class TorqueEffectivenessAndPedalSmoothness
    {
        private int previousEventCount;
        private uint accumulatedEventCount;

        internal bool IsNewEvent { get; private set; }

        internal TorqueEffectivenessAndPedalSmoothnessEventArgs Parse(AntData antData)
        {
            var eventArgs = new TorqueEffectivenessAndPedalSmoothnessEventArgs(antData);
            // The counter starts at 0, so a first count of 5 adds 5 to the total.
            if (antData.Payload[1] > previousEventCount)
            {
                IsNewEvent = true;
                accumulatedEventCount += (uint)(antData.Payload[1] - previousEventCount);
                previousEventCount = antData.Payload[1];
                eventArgs.AccumulatedEventCount = accumulatedEventCount;
            }
            else if (antData.Payload[1] < previousEventCount)
            {
                // A drop means the counter wrapped: 250 then 3 gives 256 + 3 - 250 = 9; a gap of
                // 128 or more is ignored and IsNewEvent keeps its last value.
                int result = 256 + antData.Payload[1] - previousEventCount;
                if (result < 128)
                {
                    IsNewEvent = true;
                    accumulatedEventCount += (uint)result;
                    previousEventCount = antData.Payload[1];
                    eventArgs.AccumulatedEventCount = accumulatedEventCount;
                }
            }
            else IsNewEvent = false;
            return eventArgs;
        }
    }
}
