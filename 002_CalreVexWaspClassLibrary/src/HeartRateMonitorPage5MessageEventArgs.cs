/*
 * Adds three heart rate summaries to the common values: interval average, interval maximum and
 * session average. They are copied as raw bytes from payload bytes 1 to 3.
 */
using System;
using System.ComponentModel;

namespace CalreVex.WaspClassLibrary
{
	// Event arguments for a heart rate monitor parsed broadcast message.
	public class HeartRateMonitorPage5MessageEventArgs : HeartRateMonitorMessageEventArgs
	{
		// Name of this device category.
		const string StrCategory = "Heart Rate Monitor Data Page 5";

		[Description("Interval average heart rate.")]
		[Category(StrCategory)]
		public Byte IntervalAverageHeartRate
		{
			get;
			private set;
		}

		[Description("Interval maximum heart rate.")]
		[Category(StrCategory)]
		public Byte IntervalMaximumHeartRate
		{
			get;
			private set;
		}

		[Description("Session average heart rate.")]
		[Category(StrCategory)]
		public Byte SessionAverageHeartRate
		{
			get;
			private set;
		}

		internal HeartRateMonitorPage5MessageEventArgs(AntData antData, UInt32 accumulatedBeatCount, UInt16 beatTime, Byte computedHeartRate, double timeStamp, Boolean timeStampOverflow)
			: base(antData, accumulatedBeatCount, beatTime, computedHeartRate, timeStamp, timeStampOverflow)
		{
			// Each is an unscaled byte from 0 to 255. Unlike ComputedHeartrate these get no
			// validity flag, so a 0 here is kept as is.
			IntervalAverageHeartRate = antData.Payload[1];
			IntervalMaximumHeartRate = antData.Payload[2];
			SessionAverageHeartRate = antData.Payload[3];
		}
	}
}
