/*
 * Turns successive wheel-torque pages into running totals and per-interval averages. The first
 * call to Parse only records the raw counters. Each later call adds each counter's change to its
 * total, tracks standstill, and computes speed, torque and power. The previous raw values persist
 * between calls, so one instance should see one sensor's pages in order.
 */
using System;

namespace CalreVex.WaspClassLibrary
{
    class WheelTorque
    {
        // previous event count
        private int prevEventCount = 0;
        // event count accumulator
        private int accumulatedEventCount = 0;
        // previous event period
        private int prevPeriod = 0;
        // period accumulator
        private int accumulatedPeriod = 0;
        // previous torque value
        private int prevTorque = 0;
        // toprque accumulator
        private int accumulatedTorque = 0;
        // previous tick value
        private int prevTicks = 0;
        // time stopped counter
        private int stoppedCounter = 0;
        // accumulated distance in meters
        private double accumulatedDistance = 0;

        // first data page flag
        private bool firstDataPage = true;

        /// <summary>
        /// Returns null when a page brings no new event or period and the wheel is not yet judged
        /// stopped, so callers must allow for null.
        /// </summary>
        public WheelTorqueEventArgs Parse(AntData antData, double wheelCircumference)
        {
            WheelTorqueEventArgs retVal = new WheelTorqueEventArgs(antData);

            if (firstDataPage)
            {
                firstDataPage = false;
                prevEventCount = antData.Payload[1];
                prevTicks = antData.Payload[2];
                prevPeriod = BitConverter.ToUInt16(antData.Payload, 4);
                prevTorque = BitConverter.ToUInt16(antData.Payload, 6);
            }
            else
            {
                // Each counter is passed with its rollover span: 256 for byte fields and 65536 for
                // the 16-bit ones. The result is used as the change since the previous page.
                int eventCount = AntDevice.AccumulateCounts(ref prevEventCount, antData.Payload[1], 256);
                int period = AntDevice.AccumulateCounts(ref prevPeriod, BitConverter.ToUInt16(antData.Payload, 4), 65536);
                int torque = AntDevice.AccumulateCounts(ref prevTorque, BitConverter.ToUInt16(antData.Payload, 6), 65536);
                int ticks = AntDevice.AccumulateCounts(ref prevTicks, antData.Payload[2], 256);
                accumulatedEventCount += eventCount;
                retVal.AccumulatedEventCount = accumulatedEventCount;
                accumulatedPeriod += period;
                retVal.AccumulatedPeriod = accumulatedPeriod;
                accumulatedTorque += torque;
                retVal.AccumulatedTorque = accumulatedTorque;
                accumulatedDistance += (wheelCircumference * ticks);
                retVal.Distance = accumulatedDistance;
                // IsStopped becomes true only on the 13th page in a row without wheel ticks.
                // Clamping the counter at 12 keeps every later tickless page stopped.
                if (ticks == 0)
                {
                    if (++stoppedCounter > 12)
                    {
                        retVal.IsStopped = true;
                        stoppedCounter = 12;
                    }
                }
                else
                {
                    retVal.IsStopped = false;
                    stoppedCounter = 0;
                }
                if (period != 0 && eventCount != 0)
                {
                    // For example, 2 events over a period of 2048 with torque 640 give a
                    // halfperiod of 1.0, an angular velocity of 4π ≈ 12.57, a torque of 640 / 64 =
                    // 10 and a power of about 125.7. With a circumference of 2.1, the speed is 2.1
                    // × 2 × 3.6 = 15.12.
                    double halfperiod = (double)period / 2048.0;
                    retVal.AverageAngularVelocity = 2 * Math.PI * eventCount / halfperiod;
                    retVal.AverageTorque = torque / (32.0 * eventCount);
                    retVal.AveragePower = retVal.AverageAngularVelocity * retVal.AverageTorque;
                    retVal.AverageSpeed = wheelCircumference * eventCount / halfperiod * 3.6;
                }
                else
                {
                    if (!retVal.IsStopped)
                    {
                        retVal = null;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Resets only the totals. The previous raw values, the first-page flag and the stop
        /// counter are kept, so the next page is still compared with the last one.
        /// </summary>
        internal void ClearAccumulatedValues()
        {
            accumulatedEventCount = 0;
            accumulatedPeriod = 0;
            accumulatedTorque = 0;
            accumulatedDistance = 0;
        }
    }
}
