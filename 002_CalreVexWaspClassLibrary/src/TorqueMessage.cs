/*
 * Base for torque-style bike power messages; the constructor reads only the tick count from
 * payload byte 2, while accumulated period, accumulated torque and the two averages have internal
 * setters for derived or parsing code to fill.
 */
using System.ComponentModel;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>Abstraction of Bike Power and Combined Power and Speed & Cadence.</summary>
    public abstract class TorqueMessage : BikePowerMessage
    {
        /// <summary>
        /// One category name groups all these properties together under the Category attribute.
        /// </summary>
        private const string StrCategory = "Torque";

        /// <summary>Wheel/crank ticks.</summary>
        [Description("Wheel/crank ticks."), Category(StrCategory)]
        public byte Ticks { get; private set; }

        /// <summary>Accumulated period.</summary>
        [Description("Accumulated period."), Category(StrCategory)]
        public int AccumulatedPeriod { get; internal set; }

        /// <summary>Accumulated torque.</summary>
        [Description("Accumulated torque."), Category(StrCategory)]
        public int AccumulatedTorque { get; internal set; }

        /// <summary>Average angular velocity.</summary>
        [Description("Average angular velocity."), Category(StrCategory)]
        public double AverageAngularVelocity { get; internal set; }

        /// <summary>Average torque.</summary>
        [Description("Average torque."), Category(StrCategory)]
        public double AverageTorque { get; internal set; }

        /// <summary>
        /// Ticks holds the raw payload byte with no scaling.
        /// </summary>
        internal TorqueMessage(AntData antData) : base(antData) { Ticks = antData.Payload[2]; }
    }
}
