/*
 * Merges a bike speed sensor and a bike cadence sensor that decode the same ANT data into one
 * combined event. The combined sensor owns one inner sensor of each kind, and their event handlers
 * only store the latest message and set a shared newEvent flag. Parse clears that flag, runs the
 * cadence parse and then the speed parse, and, once both sides have produced a message, builds the
 * combined args and raises BikeSpeedAndCadenceMessageEvent if either side flagged new data.
 * WheelCircumference is passed straight through to the inner speed sensor.
 */
using System;
using System.Threading;

namespace CalreVex.WaspClassLibrary
{
	/// <summary>
	/// Snapshot of both halves of a combined speed and cadence reading; all values are set once by
	/// the constructor and are read-only outside it.
	/// </summary>
	public class BikeSpeedAndCadenceMessageEventArgs : MessageEventArgs
	{
		/// <summary>
		/// Shared category name, so property grids group these properties under one heading.
		/// </summary>
		const string StrCategory = "Bike Speed and Cadence Sensor";

		[System.ComponentModel.Description("Cadence Event Time.")]
		[System.ComponentModel.Category(StrCategory)]
		public ushort CadenceEventTime
		{ get; private set; }
		[System.ComponentModel.Description("Accumulated Cadence Revolution Count.")]
		[System.ComponentModel.Category(StrCategory)]
		public uint AccumulatedCadenceRevolutionCount
		{ get; private set; }
		[System.ComponentModel.Description("Instantaneous cadence.")]
		[System.ComponentModel.Category(StrCategory)]
		public double InstantaneousCadence
		{ get; private set; }
		[System.ComponentModel.Description("Cadence Timestamp.")]
		[System.ComponentModel.Category(StrCategory)]
		public double CadenceTimestamp
		{ get; private set; }
		[System.ComponentModel.Description("Cadence Timestamp overflow.")]
		[System.ComponentModel.Category(StrCategory)]
		public bool CadenceTimestampOverflow
		{ get; private set; }

		[System.ComponentModel.Description("Speed Event Time.")]
		[System.ComponentModel.Category(StrCategory)]
		public ushort SpeedEventTime
		{ get; private set; }
		[System.ComponentModel.Description("Accumulated Speed Revolution Count.")]
		[System.ComponentModel.Category(StrCategory)]
		public uint AccumulatedSpeedRevolutionCount
		{ get; private set; }
		[System.ComponentModel.Description("Instantaneous speed in meters/sec.")]
		[System.ComponentModel.Category(StrCategory)]
		public double InstantaneousSpeed
		{ get; private set; }
		[System.ComponentModel.Description("Speed Timestamp.")]
		[System.ComponentModel.Category(StrCategory)]
		public double SpeedTimestamp
		{ get; private set; }
		[System.ComponentModel.Description("Speed Timestamp overflow.")]
		[System.ComponentModel.Category(StrCategory)]
		public bool SpeedTimestampOverflow
		{ get; private set; }

		/// <summary>
		/// The parameter order differs from the property order (counts, times and rates first,
		/// timestamps last), so callers must match the parameters by position, not by property
		/// layout.
		/// </summary>
		internal BikeSpeedAndCadenceMessageEventArgs(AntData antData,
					uint accumulatedCadenceCount,
					ushort cadenceEventTime,
					double instantCadence,
					uint accumulatedSpeedCount,
					ushort speedEventTime,
					double instantSpeed,
					double cadenceTimeStamp,
					bool cadenceTimeStampOverflow,
					double speedTimeStamp,
					bool speedTimeStampOverflow)
			: base(antData)
		{
			this.AccumulatedCadenceRevolutionCount = accumulatedCadenceCount;
			this.CadenceEventTime = cadenceEventTime;
			this.InstantaneousCadence = instantCadence;
			this.AccumulatedSpeedRevolutionCount = accumulatedSpeedCount;
			this.SpeedEventTime = speedEventTime;
			this.InstantaneousSpeed = instantSpeed;
			this.CadenceTimestamp = cadenceTimeStamp;
			this.CadenceTimestampOverflow = cadenceTimeStampOverflow;
			this.SpeedTimestamp = speedTimeStamp;
			this.SpeedTimestampOverflow = speedTimeStampOverflow;
		}
	}

	public class BikeSpeedAndCadenceSensor : AntDevice
	{
		/// <summary>
		/// Raised only from Parse, and only after both inner sensors have reported at least once.
		/// </summary>
		public event EventHandler<BikeSpeedAndCadenceMessageEventArgs> BikeSpeedAndCadenceMessageEvent;

		BikeCadenceSensor cadence;
		/// <summary>
		/// Null until the inner cadence sensor has raised its event at least once.
		/// </summary>
		BikeCadenceMessageEventArgs bikeCadenceMsg;

		BikeSpeedSensor speed;
		/// <summary>
		/// Null until the inner speed sensor raises its event; the speed sensor's TimeoutHandler
		/// also raises that event, so this can hold the bare device-number-only message it builds.
		/// </summary>
		BikeSpeedMessageEventArgs bikeSpeedMsg;

		/// <summary>
		/// Stored only in the inner speed sensor, which defaults it to 2.07, and used there to turn
		/// revolutions into speed.
		/// </summary>
		public double WheelCircumference
		{
			get
			{
				return this.speed.WheelCircumference;
			}

			set
			{
				this.speed.WheelCircumference = value;
			}
		}

		/// <summary>
		/// Both inner sensors get the same data but no context, so their own events run at once
		/// within Parse and only cache the latest message here.
		/// </summary>
		internal BikeSpeedAndCadenceSensor(SynchronizationContext ctx, AntData antData) 
			: base (ctx, antData)
		{
			// A null context makes the inner sensor call this class's handler directly instead of
			// posting it.
			this.cadence = new BikeCadenceSensor(null, antData);
			this.cadence.BikeCadenceMessageEvent += this.cadence_BikeCadenceMessageEvent;

			this.speed = new BikeSpeedSensor(null, antData);
			this.speed.BikeSpeedMessageEvent += this.speed_BikeSpeedMessageEvent;
		}

		// Set by an inner event during this Parse.
		bool newEvent;

		void speed_BikeSpeedMessageEvent(object sender, BikeSpeedMessageEventArgs e)
		{
			this.bikeSpeedMsg = e;
			this.newEvent = true;
		}

		void cadence_BikeCadenceMessageEvent(object sender, BikeCadenceMessageEventArgs e)
		{
			this.bikeCadenceMsg = e;
			this.newEvent = true;
		}

		public override void Parse(AntData antData)
		{
			base.Parse(antData);
			// Cleared before the inner parses so that only events raised by this page count as
			// new.
			this.newEvent = false;
			// Cadence is decoded from offset 0, while the speed sensor's Parse reads its fields
			// from offset 4 of the same payload.
			cadence.Parse(antData, 0);
			this.speed.Parse(antData);

			// No combined event is possible until each side has cached a message, so early pages
			// that update only one side are dropped.
			if (this.bikeCadenceMsg != null && this.bikeSpeedMsg != null)
			{
				// Top it off with a new event, if it is a new event.
				var combinedMsg = new BikeSpeedAndCadenceMessageEventArgs(antData,
					this.bikeCadenceMsg.AccumulatedRevolutionCount,
					this.bikeCadenceMsg.EventTime,
					this.bikeCadenceMsg.InstantaneousCadence,
					this.bikeSpeedMsg.AccumulatedRevolutionCount,
					this.bikeSpeedMsg.EventTime,
					this.bikeSpeedMsg.InstantaneousSpeed,
					this.bikeCadenceMsg.Timestamp,
					this.bikeCadenceMsg.TimestampOverflow,
					this.bikeSpeedMsg.Timestamp,
					this.bikeSpeedMsg.TimestampOverflow);

				// Raised when either side has a new event in this page, so an unchanged side
				// repeats its previous values.
				if (this.newEvent)
				{
					// Copied to a local so an unsubscribe between the null check and the call
					// cannot leave a null delegate.
					EventHandler<BikeSpeedAndCadenceMessageEventArgs> handler = this.BikeSpeedAndCadenceMessageEvent;
					if (null != handler)
					{
						if (null != this.syncCtx)
						{
							// Posting runs the handlers on the context's thread, and the lambda
							// captures this page's combinedMsg.
							this.syncCtx.Post(delegate { handler(this, combinedMsg); }, null);
						}
						else
						{
							handler(this, combinedMsg);
						}
					}
				}
			}
		}
	}
}
