/*
 * Tracks crank torque pages across calls. The first page only stores the raw event count, ticks,
 * period and torque. Later pages turn rollover-adjusted deltas into running totals and, when a new
 * event arrived, into average angular velocity, torque, power and cadence. Parse returns null for
 * pages with no new event, unless the crank is considered stopped. ClearAccumulatedValues resets
 * the totals but keeps the previous raw values, so the next delta continues from the last page.
 */
using System;

namespace CalreVex.WaspClassLibrary
{
	internal class CrankTorque
	{
		bool firstDataPage = true;
		int prevEventCount;
		int accumulatedEventCount;
		int prevPeriod;
		int accumulatedPeriod;
		int prevTorque;
		int accumulatedTorque;
		int prevTicks;
		int stoppedCounter;

		public CrankTorqueEventArgs Parse(AntData antData)
		{
			CrankTorqueEventArgs args = new CrankTorqueEventArgs(antData); 

			if (this.firstDataPage)
			{
				this.firstDataPage = false;
				this.prevEventCount = antData.Payload[1];
				this.prevTicks = antData.Payload[2];
				this.prevPeriod = BitConverter.ToUInt16(antData.Payload, 4);
				this.prevTorque = BitConverter.ToUInt16(antData.Payload, 6);
			}
			else
			{
				// The moduli match the field widths: 256 for the single-byte counters and 65536
				// for the two-byte period and torque.
				int deltaCount = BikePowerSensor.AccumulateCounts(ref this.prevEventCount, antData.Payload[1], 256);
				int deltaPeriod = BikePowerSensor.AccumulateCounts(ref this.prevPeriod, BitConverter.ToUInt16(antData.Payload, 4), 65536);
				int deltaTorque = BikePowerSensor.AccumulateCounts(ref this.prevTorque, BitConverter.ToUInt16(antData.Payload, 6), 65536);
				int deltaTicks = BikePowerSensor.AccumulateCounts(ref this.prevTicks, antData.Payload[2], 256);

				this.accumulatedEventCount += deltaCount;
				args.AccumulatedEventCount = this.accumulatedEventCount;

				this.accumulatedPeriod += deltaPeriod;
				args.AccumulatedPeriod = this.accumulatedPeriod;
				
				this.accumulatedTorque += deltaTorque;
				args.AccumulatedTorque = this.accumulatedTorque;
				
				if (0 == deltaTicks) // Crank stopped
				{
					// The counter is held at 12, so every zero-tick page after the thirteenth in a
					// row stays stopped until ticks move again.
					if (++this.stoppedCounter > 12) // approximately over 4 seconds send zero values.
					{
						// consider sensor stopped
						args.IsStopped = true;
						this.stoppedCounter = 12;
					}
				}
				else
				{
					args.IsStopped = false;
					this.stoppedCounter = 0;
				}

				// Only send message on new events.
				if ((0 != deltaPeriod) && (0 != deltaCount))
				{
					// Period counts 2048 per second, e.g. deltaCount 1 and deltaPeriod 2048 give
					// 2π rad/s and cadence 60; with deltaTorque 640, torque is 640 / 32 = 20 and
					// power is about 125.7.
					args.AverageAngularVelocity = 2.0 * Math.PI * deltaCount / (deltaPeriod / 2048.0);
					args.AverageTorque = deltaTorque / (32.0 * deltaCount);
					args.AveragePower = args.AverageAngularVelocity * args.AverageTorque;
					args.AverageCadence = 60.0 * deltaCount / (deltaPeriod / 2048.0);
				}
				else if (!args.IsStopped) // message is for persisting stop values.
				{
					// Pages with no new event return null unless IsStopped is set, in which case
					// the args are returned with zero averages.
					args = null; // Not sending message.
				}
			}

			return args;
		}

		internal void ClearAccumulatedValues()
		{
			this.accumulatedEventCount = 0;
			this.accumulatedPeriod = 0;
			this.accumulatedTorque = 0;
		}
	}
}
