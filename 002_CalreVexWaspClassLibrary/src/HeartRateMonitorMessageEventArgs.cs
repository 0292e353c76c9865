/*
 * Holds the values shared by every heart rate broadcast page: accumulated beat count, beat time,
 * computed heart rate, timestamp and timestamp overflow. The caller passes all of them in, and
 * none is read from the payload here. The two constructors differ only in the base call. One
 * passes the received AntData, and the other passes just an extended device number for when no
 * device object parses the message. Page-specific subclasses pass these values through and read
 * their own fields from the payload.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CalreVex.WaspClassLibrary
{
	// Event arguments for a heart rate monitor parsed broadcast message.
	public class HeartRateMonitorMessageEventArgs : MessageEventArgs
	{
		// Name of this device category.
		const string StrCategory = "Heart Rate Monitor";

		[Description("Accumulated beat count.")]
		[Category(StrCategory)]
		public UInt32 AccumulatedBeatCount
		{
			get;
			private set;
		}

		[Description("Beat time.")]
		[Category(StrCategory)]
		public UInt16 BeatTime
		{
			get;
			private set;
		}

		[Description("Computed heart rate.")]
		[Category(StrCategory)]
		public Byte ComputedHeartrate
		{
			get;
			private set;
		}

		public bool IsHeartrateValid
		{
			get;
			private set;
		}

		[Description("Timestamp.")]
		[Category(StrCategory)]
		public double Timestamp
		{
			get;
			private set;
		}

		[Description("Timestamp overflow.")]
		[Category(StrCategory)]
		public bool TimestampOverflow
		{
			get;
			private set;
		}

		internal HeartRateMonitorMessageEventArgs(AntData antData, UInt32 accumulatedBeatCount, UInt16 beatTime, Byte computedHeartRate, double timeStamp, Boolean timeStampOverflow)
			: base(antData)
		{
			AccumulatedBeatCount = accumulatedBeatCount;
			BeatTime = beatTime;
			ComputedHeartrate = computedHeartRate;
			// A computed rate of 0 marks the reading as invalid, and any value from 1 to 255
			// counts as valid.
			IsHeartrateValid = ((computedHeartRate > 0) ? true : false);
			Timestamp = timeStamp;
			TimestampOverflow = timeStampOverflow;
		}

		// Constructor to allow filtering based on extenedDeviceNumber. Used when broadcast event happens but no device object to parse the message.
		internal HeartRateMonitorMessageEventArgs(uint extendedDeviceNumber, UInt32 accumulatedBeatCount, UInt16 beatTime, Byte computedHeartRate, double timeStamp, Boolean timeStampOverflow)
			: base(extendedDeviceNumber)
		{
			AccumulatedBeatCount = accumulatedBeatCount;
			BeatTime = beatTime;
			ComputedHeartrate = computedHeartRate;
			IsHeartrateValid = ((computedHeartRate > 0) ? true : false);
			Timestamp = timeStamp;
			TimestampOverflow = timeStampOverflow;
		}

		// Returns heartrate message.
		public string FormattedHeartRate(bool showUnits)
		{
			// Invariant culture keeps the number free of locale formatting. For example, a rate of
			// 72 gives "72", or "72 bpm" when units are asked for.
			StringBuilder sb = new StringBuilder(ComputedHeartrate.ToString(CultureInfo.InvariantCulture));

			if (showUnits == true)
			{
				sb.Append(" bpm");
			}
			return sb.ToString();
		}
	}
}
