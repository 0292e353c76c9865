/*
 * Turns cadence-sensor pages into cadence events. BikeCadenceMessageEventArgs works out its deltas
 * from the previous event time and count it is given. BikeCadenceSensor keeps those previous
 * values, the accumulated revolution count and the last cadence from one page to the next. The
 * first page after start or after a timeout only sets the baseline. A later page that carries a
 * new event updates the totals and raises BikeCadenceMessageEvent, which is posted to the
 * synchronization context when there is one. A timeout raises args that carry only the device
 * number, with cadence 0.
 */
using System;
using System.Threading;

namespace CalreVex.WaspClassLibrary
{
	public class BikeCadenceMessageEventArgs : BikeSpeedCadenceMessage
	{
		const string StrCategory = "Bike Cadence Sensor";

		[System.ComponentModel.Description("Instantaneous cadence in RPM.")]
		[System.ComponentModel.Category(StrCategory)]
		public double InstantaneousCadence
		{ get; internal set; }

		internal BikeCadenceMessageEventArgs(AntData antData, int offset, int previousEventTime, int previousCount)
			: base(antData, offset, previousEventTime, previousCount)
		{
			if (deltaEventTime != 0)
			{
				// The event time counts 1/1024 s, so 2 revolutions over a delta of 1024 give 60 *
				// 2 * 1024 / 1024 = 120 RPM. When the delta is 0, cadence stays at its default of
				// 0 and no division happens.
				this.InstantaneousCadence = 60.0 * deltaCount * 1024 / deltaEventTime;
			}
		}

		internal BikeCadenceMessageEventArgs(uint extendedDeviceNumber)
			: base(extendedDeviceNumber)
		{
		}
	}

	public class BikeCadenceSensor : BikeSensor
	{
		public event EventHandler<BikeCadenceMessageEventArgs> BikeCadenceMessageEvent;

		[System.ComponentModel.Description("Accumulated revolution count.")]
		public uint AccumulatedRevolutionCount { get; private set; }
		[System.ComponentModel.Description("Instantaneous cadence in RPM.")]
		public double InstantaneousCadence { get; private set; }

		internal BikeCadenceSensor(SynchronizationContext ctx, AntData antData)
			: base(ctx, antData)
		{
		}

		protected override void TimeoutHandler()
		{
			base.TimeoutHandler();

			// Setting firstDataPage makes the next page a fresh baseline, so no delta is taken
			// across the gap. The overflow flag set here is passed on to the next event that is
			// raised.
			this.timestampOverflow = true;
			this.prevEventTime = 0;
			this.firstDataPage = true;
			this.InstantaneousCadence = 0;
			Raise(new BikeCadenceMessageEventArgs(ExtendedDeviceNumber));
		}

		public override void Parse(AntData antData)
		{
			base.Parse(antData);
			// A cadence-only sensor sends its event time and revolution count at payload offset 4.
			Parse(antData, 4);
		}

		/// <summary>
		/// Reads the cadence event time and revolution count at the given payload offset (0 in a
		/// combined speed and cadence page).
		/// </summary>
		public void Parse(AntData antData, int offset)
		{
			BikeCadenceMessageEventArgs cadenceArgs = new BikeCadenceMessageEventArgs(antData, offset, (int)this.prevEventTime, (int)this.prevCount);

			// The first page gives no cadence; it only stores the count and time that later deltas
			// are measured from.
			if (firstDataPage)
			{
				this.firstDataPage = false;
				this.prevCount = cadenceArgs.currentCount;
				this.prevEventTime = cadenceArgs.EventTime;
				this.AccumulatedRevolutionCount = cadenceArgs.currentCount;
			}
			else if (cadenceArgs.IsNewEvent)
			{
				this.prevCount = cadenceArgs.currentCount;
				this.prevEventTime = cadenceArgs.EventTime;
				this.AccumulatedRevolutionCount += (uint)cadenceArgs.deltaCount;
				this.InstantaneousCadence = cadenceArgs.InstantaneousCadence;
				cadenceArgs.AccumulatedRevolutionCount = this.AccumulatedRevolutionCount;
				// A pending overflow from a timeout is added to exactly one event and then
				// cleared.
				cadenceArgs.TimestampOverflow |= this.timestampOverflow;
				this.timestampOverflow = false;
				Raise(cadenceArgs);
			}
			else
			{
				// A repeated page with no new event is filled with the last known values but is
				// not raised.
				cadenceArgs.InstantaneousCadence = this.InstantaneousCadence;
				cadenceArgs.AccumulatedRevolutionCount = this.AccumulatedRevolutionCount;
			}
		}

		private void Raise(BikeCadenceMessageEventArgs args)
		{
			EventHandler<BikeCadenceMessageEventArgs> handler = this.BikeCadenceMessageEvent;
			if (null != handler)
			{
				// Post queues the handler on the context's thread, usually the UI thread; with no
				// context the handler runs on the receiving thread.
				if (null != this.syncCtx)
					this.syncCtx.Post(delegate { handler(this, args); }, null);
				else
					handler(this, args);
			}
		}
	}
}
