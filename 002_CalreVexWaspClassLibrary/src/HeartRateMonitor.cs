/*
 * Decodes heart-rate pages. Page 0x70 goes to the RhythmPlus helper once one exists. Common pages
 * from 0x40 up update the manufacturer information, which decides which helper to create. Every
 * other page becomes page-specific args that carry the accumulated beat count and a timestamp that
 * runs on past the 16-bit beat-time rollover. The previous beat count and time, the running total
 * and the timestamp base carry over from page to page. The first page after start or after a
 * timeout is only a baseline for the count.
 */
using System;
using System.Threading;

namespace CalreVex.WaspClassLibrary
{
	/// <summary>
	/// An ANT+ heart-rate monitor. Every data page (0 to 7, bit 7 toggling) carries the beat event
	/// time (1/1024 s) in bytes 4 and 5, the beat count in byte 6 and the computed heart rate in
	/// byte 7; bytes 1 to 3 belong to the page.
	/// </summary>
	public class HeartRateMonitor : AntDevice
	{
		/// <summary>
		/// A Flags enum, so its values can be combined with bitwise OR.
		/// </summary>
		[Flags]
		public enum Features : byte
		{
			None = 0x00,
			ExtendedRunning = 0x01,
			ExtendedCycling = 0x02,
			ExtendedSwimming = 0x04,
			ManufacturerSpecific1 = 0x40,
			ManufacturerSpecific2 = 0x80,
		}

		private const byte RhythmPage = 0x70;

		public event EventHandler<HeartRateMonitorMessageEventArgs> HeartRateMessageEvent;
		public event EventHandler<RhythmPlusMessageEventArgs> RhythmPlusMessageEvent;

		public RhythmPlusHeartRateMonitor RhythmPlus { get; private set; }

		private bool firstDataPage = true;
		private int prevBeatCount;
		private uint accumulatedBeatCount;
		private ushort prevBeatTime;
		private double timestampBase;

		internal HeartRateMonitor(SynchronizationContext ctx, AntData antData) : base(ctx, antData) { }

		public override void Parse(AntData antData)
		{
			base.Parse(antData);
			// Bit 7 is the toggle bit, so it is masked off; for example, 0x84 gives page 4.
			int page = antData.Payload[0] & 0x7F;
			if (page == RhythmPage)
			{
				// Until a manufacturer page has identified the model, RhythmPlus is null and
				// rhythm pages are dropped.
				RhythmPlusMessageEventArgs rhythm = RhythmPlus?.Parse(antData);
				if (rhythm != null)
					Raise(RhythmPlusMessageEvent, rhythm);
				return;
			}
			// Pages from 0x40 on are common pages; the manufacturer page tells a Rhythm+ or Rhythm24.
			if (page >= (byte)CommonDataPages.DataPageRequest)
			{
				ParseCommonDataPages(antData);
				// The helper is created only once. The Rhythm24 check runs first, so a model that
				// passes both checks gets the Rhythm24 helper.
				if (RhythmPlus == null && Manufacturer != null)
				{
					if (RhythmPlusHeartRateMonitor.IsRhythm24(Manufacturer.ManufacturerID, Manufacturer.ModelNumber))
						RhythmPlus = new Rhythm24HeartRateMonitor(this);
					else if (RhythmPlusHeartRateMonitor.IsRhythmPlus(Manufacturer.ManufacturerID, Manufacturer.ModelNumber))
						RhythmPlus = new RhythmPlusHeartRateMonitor(this);
				}
				return;
			}

			ushort beatTime = BitConverter.ToUInt16(antData.Payload, 4);
			byte computedHeartRate = antData.Payload[7];
			bool overflow = false;
			if (firstDataPage)
			{
				firstDataPage = false;
				// The baseline page adds nothing to the total and cannot report an overflow.
				prevBeatCount = antData.Payload[6];
			}
			else
			{
				// prevBeatCount is passed by ref, so the call can move it forward to the current
				// byte.
				accumulatedBeatCount += (uint)AccumulateCounts(ref prevBeatCount, antData.Payload[6]);
				if (beatTime < prevBeatTime)
				{
					// The beat time rolls over every 64 s.
					timestampBase += 65536 / 1024.0;
					overflow = true;
				}
			}
			prevBeatTime = beatTime;
			double timestamp = timestampBase + beatTime / 1024.0;

			HeartRateMonitorMessageEventArgs args;
			switch (page)
			{
				case 1: args = new HeartRateMonitorPage1MessageEventArgs(antData, accumulatedBeatCount, beatTime, computedHeartRate, timestamp, overflow); break;
				case 2: args = new HeartRateMonitorPage2MessageEventArgs(antData, accumulatedBeatCount, beatTime, computedHeartRate, timestamp, overflow); break;
				case 3: args = new HeartRateMonitorPage3MessageEventArgs(antData, accumulatedBeatCount, beatTime, computedHeartRate, timestamp, overflow); break;
				case 4: args = new HeartRateMonitorPage4MessageEventArgs(antData, accumulatedBeatCount, beatTime, computedHeartRate, timestamp, overflow); break;
				case 5: args = new HeartRateMonitorPage5MessageEventArgs(antData, accumulatedBeatCount, beatTime, computedHeartRate, timestamp, overflow); break;
				case 6: args = new HeartRateMonitorPage6MessageEventArgs(antData, accumulatedBeatCount, beatTime, computedHeartRate, timestamp, overflow); break;
				case 7: args = new HeartRateMonitorPage7MessageEventArgs(antData, accumulatedBeatCount, beatTime, computedHeartRate, timestamp, overflow); break;
				// Page 0 and any page number not listed get the plain base args.
				default: args = new HeartRateMonitorMessageEventArgs(antData, accumulatedBeatCount, beatTime, computedHeartRate, timestamp, overflow); break;
			}
			Raise(HeartRateMessageEvent, args);
		}

		protected override void TimeoutHandler()
		{
			base.TimeoutHandler();
			firstDataPage = true;
			// The timeout event reports a heart rate of 0. The total and the timestamp base are
			// kept, so they carry on after the monitor comes back.
			Raise(HeartRateMessageEvent, new HeartRateMonitorMessageEventArgs(ExtendedDeviceNumber, accumulatedBeatCount, prevBeatTime, 0, 0, false));
		}

		private void Raise<T>(EventHandler<T> handler, T args)
		{
			if (handler != null)
			{
				if (syncCtx != null) syncCtx.Post(_ => handler(this, args), null);
				else handler(this, args);
			}
		}
	}
}
