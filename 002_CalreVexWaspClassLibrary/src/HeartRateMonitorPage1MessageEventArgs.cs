using System;
using System.ComponentModel;

namespace CalreVex.WaspClassLibrary
{
	// Event arguments for a heart rate monitor parsed broadcast message.
	public class HeartRateMonitorPage1MessageEventArgs : HeartRateMonitorMessageEventArgs
	{
		// Name of this device category.
		const string StrCategory = "Heart Rate Monitor Data Page 1";

		[Description("Cumulative operating time in seconds.")]
		[Category(StrCategory)]
		public UInt32 CumulativeOperatingTime
		{
			get;
			private set;
		}

		internal HeartRateMonitorPage1MessageEventArgs(AntData antData, UInt32 accumulatedBeatCount, UInt16 beatTime, Byte computedHeartRate, double timeStamp, Boolean timeStampOverflow)
			: base(antData, accumulatedBeatCount, beatTime, computedHeartRate, timeStamp, timeStampOverflow)
		{
			// Contains 3 bytes.
			CumulativeOperatingTime = ((BitConverter.ToUInt32(antData.Payload, 1) & 0x00FFFFFF) * 2);
		}
	}
}
