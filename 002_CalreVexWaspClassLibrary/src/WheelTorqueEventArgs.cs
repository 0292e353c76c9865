/*
 * Wheel-torque result that adds average speed and total distance to the torque values.
 * WheelTorque.Parse fills both through the internal setters.
 */
using System.ComponentModel;

namespace CalreVex.WaspClassLibrary
{
    public class WheelTorqueEventArgs : TorqueMessage
    {
        private const string StrCategory = "Wheel Torque";

        [Description("Average speed.")]
        [Category(StrCategory)]
        public double AverageSpeed { get; internal set; }

        [Description("Distance traveled.")]
        [Category(StrCategory)]
        public double Distance { get; internal set; }

        internal WheelTorqueEventArgs(AntData antData)
            : base(antData)
        {
        }
    }
}
