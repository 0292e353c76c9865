/*
 * Decodes crank torque frequency pages. Their two 16-bit fields are high byte first, so they are
 * swapped in place before being read. The first page only stores the reference values. Later pages
 * accumulate rollover-adjusted deltas, and when the event count moved they derive cadence, torque
 * frequency, torque and power. Offset is set from outside and is subtracted from the measured
 * frequency. Parse returns null when the event count did not change.
 */
using System;

namespace CalreVex.WaspClassLibrary
{
	internal class CrankTorqueFrequency
	{
		bool firstDataPage = true;
		int prevEventCount;
		int accumulatedEventCount;
		int prevTimestamp;
		int accumulatedTimestamp;
		int prevTorqueTicks;
		int accumulatedTorqueTicks;

		public ushort Offset {get; set;}

		public CrankTorqueFrequencyEventArgs Parse(AntData antData)
		{
			// Want the values to be 16 bits.
			Array.Reverse(antData.Payload, 4, 2);
			Array.Reverse(antData.Payload, 6, 2);

			CrankTorqueFrequencyEventArgs args = new CrankTorqueFrequencyEventArgs(antData); 

			if (firstDataPage)
			{
				this.firstDataPage = false;
				this.prevEventCount = antData.Payload[1];
				this.prevTimestamp = BitConverter.ToUInt16(antData.Payload, 4);
				this.prevTorqueTicks = BitConverter.ToUInt16(antData.Payload, 6);
			}
			else
			{
				int deltaCount = AntDevice.AccumulateCounts(ref this.prevEventCount, antData.Payload[1], 256);
				int deltaTimestamp = AntDevice.AccumulateCounts(ref this.prevTimestamp, BitConverter.ToUInt16(antData.Payload, 4), 65536);
				int deltaTorqueTicks = AntDevice.AccumulateCounts(ref this.prevTorqueTicks, BitConverter.ToUInt16(antData.Payload, 6), 65536);

				this.accumulatedEventCount += deltaCount;
				args.AccumulatedEventCount = this.accumulatedEventCount;

				this.accumulatedTimestamp += deltaTimestamp;
				args.AccumulatedTimestamp = this.accumulatedTimestamp;
				
				this.accumulatedTorqueTicks += deltaTorqueTicks;
				args.AccumulatedTorqueTicks = this.accumulatedTorqueTicks;

				// Only send message on new events.
				if (0 != deltaCount)
				{
					// Zero torque ticks or zero slope skip the derived values, but the args are
					// still returned with the totals.
					if ((0 != deltaTorqueTicks) && (0.0 != args.Slope))
					{
						// Timestamp ticks are 0.5 ms, e.g. 2000 ticks with deltaCount 1 give
						// cadence 60; 600 torque ticks give 600 Hz, minus Offset 500 is 100; slope
						// 10 gives torque 10 and power 10*60*π/30 ≈ 62.8.
						double timestampSeconds = deltaTimestamp*0.0005;
						args.Cadence = Math.Round(60.0/(timestampSeconds/deltaCount)); // clean up to look like typical cadence numbers.
						args.TorqueFrequency = (1.0 / (timestampSeconds / deltaTorqueTicks)) - this.Offset; 
						args.Torque = args.TorqueFrequency / args.Slope;
						args.Power = args.Torque * args.Cadence * Math.PI / 30.0;
					}
				}
				else
				{
					args = null; // Not sending message.
				}
			}

			return args;
		}
	}
}
