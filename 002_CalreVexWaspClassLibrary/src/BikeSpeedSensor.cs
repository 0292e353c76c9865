/*
 * Decodes wheel revolution count and event time at payload offset 4 and turns their deltas into
 * speed in meters per second using the wheel circumference. The first page after start or timeout
 * only stores the reference values. Later pages with a new event update the running revolution
 * total, merge any pending overflow flag and raise BikeSpeedMessageEvent. Pages without a new
 * event raise nothing. TimeoutHandler returns the sensor to its first-page state and raises an
 * event carrying only the device number.
 */
using System;
using System.Threading;

namespace CalreVex.WaspClassLibrary
{
	public class BikeSpeedMessageEventArgs : BikeSpeedCadenceMessage
	{
		const string StrCategory = "Bike Speed Sensor";

		[System.ComponentModel.Description("Instantaneous speed in meters/sec.")]
		[System.ComponentModel.Category(StrCategory)]
		public double InstantaneousSpeed
		{ get; internal set; } 

		internal BikeSpeedMessageEventArgs(AntData antData, int offset, int previousEventTime, int previousCount, double wheelCircumference)
			: base(antData, offset, previousEventTime, previousCount)
		{
			// With no elapsed event time the speed stays at its default of 0.
			if (deltaEventTime != 0)
			{
				// Event time counts 1024 ticks per second, e.g. circumference 2.07, deltaCount 2
				// and deltaEventTime 1024 give 2.07 * 2 * 1024 / 1024 = 4.14 m/s.
				this.InstantaneousSpeed =  wheelCircumference * deltaCount * 1024 / deltaEventTime;
			}
		}

		/// <summary>
		/// Empty message carrying only the device number, used to report a timeout.
		/// </summary>
		internal BikeSpeedMessageEventArgs(uint extendedDeviceNumber)
			: base(extendedDeviceNumber)
		{
		}
	}
	
	public class BikeSpeedSensor : BikeSensor
	{
		public event EventHandler<BikeSpeedMessageEventArgs> BikeSpeedMessageEvent;

		[System.ComponentModel.Description("Accumulated revolution count.")]
		public uint AccumulatedRevolutionCount { get; private set; }
		[System.ComponentModel.Description("Instantaneous speed in meters/sec.")]
		public double InstantaneousSpeed { get; private set; }
		public double WheelCircumference { get; set; }

		internal BikeSpeedSensor(SynchronizationContext ctx, AntData antData)
			: base (ctx, antData)
		{
			// Default circumference in meters, matching the meters per second speed unit.
			this.WheelCircumference = 2.07;
		}

		protected override void TimeoutHandler()
		{
			base.TimeoutHandler();

			// Stays set until the next new event, which then reports TimestampOverflow.
			this.timestampOverflow = true;
			this.prevEventTime = 0;
			// The next page reseeds the previous count and time instead of taking a delta across
			// the gap.
			this.firstDataPage = true;

			EventHandler<BikeSpeedMessageEventArgs> handler = this.BikeSpeedMessageEvent;
			if (null != handler)
			{
				if (null != this.syncCtx)
        		{
        			this.syncCtx.Post(delegate { handler(this, new BikeSpeedMessageEventArgs(ExtendedDeviceNumber)); }, null);
				}
				else
				{
					handler(this, new BikeSpeedMessageEventArgs(ExtendedDeviceNumber));
				}
			}
		}

		public override void Parse(AntData antData)
		{
			base.Parse(antData);

			BikeSpeedMessageEventArgs bikeSpeedArgs = new BikeSpeedMessageEventArgs(antData, 4, (int)this.prevEventTime, (int)this.prevCount, this.WheelCircumference);

			if (firstDataPage)
			{
				this.firstDataPage = false;
				// The first page only seeds the references, so it raises no event and computes no
				// speed.
				this.prevCount = bikeSpeedArgs.currentCount;
				this.prevEventTime = bikeSpeedArgs.EventTime;
				this.AccumulatedRevolutionCount = bikeSpeedArgs.currentCount;
			}
			else if (bikeSpeedArgs.IsNewEvent) 
			{
				this.prevCount = bikeSpeedArgs.currentCount;
				this.prevEventTime = bikeSpeedArgs.EventTime;
				// The total grows by each delta, and the raw currentCount is kept only as the base
				// for the next delta.
				this.AccumulatedRevolutionCount += (uint)bikeSpeedArgs.deltaCount;
				this.InstantaneousSpeed = bikeSpeedArgs.InstantaneousSpeed;
				bikeSpeedArgs.AccumulatedRevolutionCount = this.AccumulatedRevolutionCount;
				// An overflow left over from a timeout is ORed into this event and then cleared,
				// so only one event reports it.
				bikeSpeedArgs.TimestampOverflow |= this.timestampOverflow;
				this.timestampOverflow = false;
			
				EventHandler<BikeSpeedMessageEventArgs> handler = this.BikeSpeedMessageEvent;
				if (null != handler)
				{
					if (null != this.syncCtx)
					{
						this.syncCtx.Post(delegate { handler(this, bikeSpeedArgs); }, null);
					}
					else
					{
						handler(this, bikeSpeedArgs);
					}
				}
			}
			else
			{
				bikeSpeedArgs.InstantaneousSpeed = this.InstantaneousSpeed;
				bikeSpeedArgs.AccumulatedRevolutionCount = this.AccumulatedRevolutionCount;
			}           
		}
    }
}
