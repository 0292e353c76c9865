using System;
using System.ComponentModel;

namespace CalreVex.WaspClassLibrary
{
	// Event arguments for a heart rate monitor parsed broadcast message.
	public class HeartRateMonitorPage7MessageEventArgs : HeartRateMonitorMessageEventArgs
	{
		// Name of this device category.
		const string StrCategory = "Heart Rate Monitor Data Page 7";

		[Description("Battery level. 0 to 100% or 0xFF if unused.")]
		[Category(StrCategory)]
		public Byte BatteryLevel
		{
			get;
			private set;
		}

		[Description("Battery status.")]
		[Category(StrCategory)]
		public BatteryStatus.BatteryState Status
		{
			get;
			private set;
		}

		[Description("Battery voltage.")]
		[Category(StrCategory)]
		public Single Voltage
		{
			get;
			private set;
		}

		internal HeartRateMonitorPage7MessageEventArgs(AntData antData, UInt32 accumulatedBeatCount, UInt16 beatTime, Byte computedHeartRate, double timeStamp, Boolean timeStampOverflow)
			: base(antData, accumulatedBeatCount, beatTime, computedHeartRate, timeStamp, timeStampOverflow)
		{
			// Contains 1 byte.
			BatteryLevel = antData.Payload[1];
			// Byte 2 holds the fractional part of the voltage, the low 4 bits of byte 3 the integer part and bits 4 to 6 the status.
			if ((antData.Payload[3] & 0x0F) != 0x0F)
			{
				// Converts fraction into decimal.
				Voltage = (float)((antData.Payload[3] & 0x0F) + (antData.Payload[2] / 256.0));
			}
			else
			{
				Voltage = 0;
			}
			// Bits 4 to 6 of byte 3 give the battery status, independent of whether a voltage is
			// present.
			Status = ((BatteryStatus.BatteryState)((antData.Payload[3] & 0x70) >> 4));
		}
	}
}
