/*
 * Adds payload byte 1 as manufacturer data and bytes 2 and 3 as the previous beat time to the
 * common heart rate values passed in by the caller.
 */
using System;
using System.ComponentModel;

namespace CalreVex.WaspClassLibrary
{
	// Event arguments for a heart rate monitor parsed broadcast message.
	public class HeartRateMonitorPage4MessageEventArgs : HeartRateMonitorMessageEventArgs
	{
		// Name of this device category.
		const string StrCategory = "Heart Rate Monitor Data Page 4";

		[Description("Manufacturer defined data.")]
		[Category(StrCategory)]
		public Byte ManufacturerData
		{
			get;
			private set;
		}

		public UInt16 PreviousBeatTime
		{
			get;
			private set;
		}

		internal HeartRateMonitorPage4MessageEventArgs(AntData antData, UInt32 accumulatedBeatCount, UInt16 beatTime, Byte computedHeartRate, double timeStamp, Boolean timeStampOverflow)
			: base(antData, accumulatedBeatCount, beatTime, computedHeartRate, timeStamp, timeStampOverflow)
		{
			ManufacturerData = antData.Payload[1];
			// Read with BitConverter from bytes 2 and 3 in host byte order, unscaled, so it spans
			// 0 to 65535 like the inherited BeatTime.
			PreviousBeatTime = BitConverter.ToUInt16(antData.Payload, 2);
		}
	}
}
