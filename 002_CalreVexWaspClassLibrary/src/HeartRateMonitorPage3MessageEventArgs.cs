/*
 * Adds hardware version, software version and model number to the common heart rate values. Each
 * is one raw byte copied from payload bytes 1, 2 and 3.
 */
using System;
using System.ComponentModel;

namespace CalreVex.WaspClassLibrary
{
	// Event arguments for a heart rate monitor parsed broadcast message.
	public class HeartRateMonitorPage3MessageEventArgs : HeartRateMonitorMessageEventArgs
	{
		// Name of this device category.
		const string StrCategory = "Heart Rate Monitor Data Page 3";

		[Description("Hardware version.")]
		[Category(StrCategory)]
		public Byte HardwareVersion
		{
			get;
			private set;
		}

		[Description("Software version.")]
		[Category(StrCategory)]
		public Byte SoftwareVersion
		{
			get;
			private set;
		}

		[Description("Model number.")]
		[Category(StrCategory)]
		public Byte ModelNumber
		{
			get;
			private set;
		}

		internal HeartRateMonitorPage3MessageEventArgs(AntData antData, UInt32 accumulatedBeatCount, UInt16 beatTime, Byte computedHeartRate, double timeStamp, Boolean timeStampOverflow)
			: base(antData, accumulatedBeatCount, beatTime, computedHeartRate, timeStamp, timeStampOverflow)
		{
			// Values are stored as received with no scaling or range check, so a byte of 0xFF
			// stays 255. Payload byte 0 is not read here.
			HardwareVersion = antData.Payload[1];
			SoftwareVersion = antData.Payload[2];
			ModelNumber = antData.Payload[3];
		}
	}
}
