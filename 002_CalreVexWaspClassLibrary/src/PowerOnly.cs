/*
 * Turns successive power-only pages from one sensor into running totals. It keeps the previous
 * event count and accumulated power between calls, so one instance serves one sensor. The first
 * page only seeds that state; each later page adds what changed since the last one.
 */
using System;

namespace CalreVex.WaspClassLibrary
{
    internal class PowerOnly
    {
        private bool firstDataPage = true;
        private int prevEventCount, accumulatedEventCount;
        private int prevAccumPower, accumulatedPower;

        public PowerOnlyEventArgs Parse(AntData antData, bool echelonPage = false)
        {
            var e = new PowerOnlyEventArgs(antData);

            // init once
            if (firstDataPage)
            {
                firstDataPage = false;
                prevEventCount = antData.Payload[1];
                prevAccumPower = BitConverter.ToUInt16(antData.Payload, 4);
            }
            else
            {
                // The returned count of new events drives everything below. prevEventCount is
                // passed by ref so the helper can update it.
                var eventCount = BikePowerSensor.AccumulateCounts(ref prevEventCount, antData.Payload[1], 256);
                var power = 0;

                if (eventCount > 0)
                {
                    power = BitConverter.ToUInt16(antData.Payload, 4) - prevAccumPower;
                    if (power < 0)
                    {
                        // The accumulated power field is 16 bits and wraps around. Previous 65500
                        // and current 100 give 65536 + 100 - 65500 = 136.
                        power = 65536 + BitConverter.ToUInt16(antData.Payload, 4) - prevAccumPower;
                    }
                    prevAccumPower = BitConverter.ToUInt16(antData.Payload, 4);

                    accumulatedEventCount += eventCount;
                    e.AccumulatedEventCount = accumulatedEventCount;

                    accumulatedPower += power;
                    e.AccumulatedPower = accumulatedPower;

                    // This is integer division: 136 over 2 events gives 68, and so does 137 over
                    // 2.
                    e.AveragePower = power / eventCount;
                }
                else
                {
                    if (eventCount == 0)
                    {
                        e.AccumulatedEventCount = prevEventCount;
                        e.AccumulatedPower = prevAccumPower;
                    }

                    if (e.IsStopped == false && echelonPage == false)
                    {
                        // A page with no new event and nonzero instantaneous power yields null, so
                        // callers must check for null.
                        e = null;
                    }
                }
            }

            return e;
        }

        internal PowerOnlyEventArgs Timeout(uint extendedDeviceNumber)
        {
            return new PowerOnlyEventArgs(extendedDeviceNumber, prevAccumPower, 0);
        }
    }
}
