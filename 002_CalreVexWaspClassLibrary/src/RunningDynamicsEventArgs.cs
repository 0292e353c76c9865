// ReSharper disable InconsistentNaming

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// Message Event arguments for Running Dynamics Pod messages.
    /// </summary>
    public class RunningDynamicsEventArgs : MessageEventArgs
    {
        /// <summary>
        /// Running dynamics for Garmin HRM-RUN HRM/strap cadence sensor.
        /// </summary>
        public double Cadence { get; internal set; }
        /// <summary>
        /// These are copies of the sensor values taken when the event is raised; they are
        /// documented on RunningDynamics.
        /// </summary>
        public bool Walking { get; internal set; }
        public bool RightSideUp { get; internal set; }
        public double VerticalOscillation { get; internal set; }
        public double GroundContactTime { get; internal set; }
        public double StanceTime { get; internal set; }
        public double GroundContactBalance { get; internal set; }
        public double VerticalRatio { get; internal set; }
        public int StepLength { get; internal set; }
        public int Steps { get; internal set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="data"></param>
        public RunningDynamicsEventArgs(AntData data) : base(data)
        {
        }
    }
}
