/*
 * Adds the supported and enabled feature sets to the common heart rate values. Each is cast from a
 * single payload byte to the HeartRateMonitor.Features type.
 */
using System;
using System.ComponentModel;

namespace CalreVex.WaspClassLibrary
{
	// Event arguments for a heart rate monitor parsed broadcast message.
	public class HeartRateMonitorPage6MessageEventArgs : HeartRateMonitorMessageEventArgs
	{
		// Name of this device category.
		const string StrCategory = "Heart Rate Monitor Data Page 6";

		[Description("Features supported.")]
		[Category(StrCategory)]
		public HeartRateMonitor.Features FeaturesSupported
		{
			get;
			private set;
		}

		[Description("Features enabled.")]
		[Category(StrCategory)]
		public HeartRateMonitor.Features FeaturesEnabled
		{
			get;
			private set;
		}

		internal HeartRateMonitorPage6MessageEventArgs(AntData antData, UInt32 accumulatedBeatCount, UInt16 beatTime, Byte computedHeartRate, double timeStamp, Boolean timeStampOverflow)
			: base(antData, accumulatedBeatCount, beatTime, computedHeartRate, timeStamp, timeStampOverflow)
		{
			// Payload byte 1 is not read. Byte 2 gives the supported set and byte 3 the enabled
			// set, with no masking applied to either byte.
			FeaturesSupported = (HeartRateMonitor.Features)antData.Payload[2];
			FeaturesEnabled = (HeartRateMonitor.Features)antData.Payload[3];
		}
	}
}
