/*
 * Adds the manufacturer ID from payload byte 1 and the upper 16 serial number bits from bytes 2
 * and 3 to the common heart rate values passed in by the caller.
 */
using System;
using System.ComponentModel;

namespace CalreVex.WaspClassLibrary
{
	// Event arguments for a heart rate monitor parsed broadcast message.
	public class HeartRateMonitorPage2MessageEventArgs : HeartRateMonitorMessageEventArgs
	{
		// Name of this device category.
		const string StrCategory = "Heart Rate Monitor Data Page 2";

		[Description("Manufacturer identifier.")]
		[Category(StrCategory)]
		public Byte ManufacturerID
		{
			get;
			private set;
		}

		[Description("Upper 16 bits of serial number.")]
		[Category(StrCategory)]
		public UInt16 UpperSerialNumber
		{
			get;
			private set;
		}

		internal HeartRateMonitorPage2MessageEventArgs(AntData antData, UInt32 accumulatedBeatCount, UInt16 beatTime, Byte computedHeartRate, double timeStamp, Boolean timeStampOverflow)
			: base(antData, accumulatedBeatCount, beatTime, computedHeartRate, timeStamp, timeStampOverflow)
		{
			// Contains 1 byte.
			ManufacturerID = antData.Payload[1];
			// Contains 2 bytes.
			UpperSerialNumber = BitConverter.ToUInt16(antData.Payload, 2);
		}
	}
}
