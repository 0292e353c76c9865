using System;
using System.Threading;

// ReSharper disable InconsistentNaming

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// Class for Garmin HRM-RUN HRM/strap cadence sensor.
    /// </summary>
    public class RunningDynamics : AntDevice
    {
        #region EVENTS
        /// <summary>
        /// Event handler for running dynamics.
        /// </summary>
        public EventHandler<RunningDynamicsEventArgs> RunningDynamicsEvent { get; set; }
        #endregion

        #region PROPERTIES
        private bool _bidirectionalSupport;

        // -1 until a first page gives the counter's starting value.
        private int _previousStepCount = -1;

        /// <summary>
        /// Cadence in strides per minute.
        /// </summary>
        public double Cadence { get; private set; }

        /// <summary>
        /// If cadence value is valid, walking is true. Else, running is true. 
        /// </summary>
        public bool Walking { get; private set; }

        /// <summary>
        /// Distance in centimeters the sensor moved up and down between each strike.
        /// </summary>
        public double VerticalOscillation { get; private set; }

        /// <summary>
        /// The time in milliseconds of how long each foot was on the ground.
        /// </summary>
        public double GroundContactTime { get; private set; }

        /// <summary>
        /// The length of time in milliseconds that the foot spent on the ground during each step.
        /// </summary>
        public double StanceTime { get; private set; }

        /// <summary>
        /// Percent of ground contact time that the left foot was on the ground.
        /// </summary>
        public double GroundContactBalance { get; private set; }

        /// <summary>
        /// Amount of motion in the up and down direction in relation to your forward movement.
        /// </summary>
        public double VerticalRatio { get; private set; }

        /// <summary>
        /// Step length of each stride.
        /// </summary>
        public int StepLength { get; private set; }

        /// <summary>
        /// True when sensor is in correct orientation.
        /// </summary>
        public bool RightSideUp { get; private set; }

        /// <summary>
        /// Step count.
        /// </summary>
        public int Steps { get; private set; }
        #endregion

        internal RunningDynamics(SynchronizationContext ctx, AntData antData) : base(ctx, antData)
        {
        }

        public override void Parse(AntData antData)
        {
            RunningDynamicsEventArgs msg;

            base.Parse(antData);
            switch (antData.Payload[0])
            {
                case 0:
                    // The integer part comes from byte 1 and the fraction from the top five bits
                    // of byte 2 in 1/32 units, e.g. 90 and 0x40 give 90.25.
                    Cadence = antData.Payload[1] + (antData.Payload[2] >> 3) * 0.03125;
                    Walking = (antData.Payload[2] & 0x04) != 0;
                    _bidirectionalSupport = (antData.Payload[2] & 0x02) != 0;
                    // Byte 3 plus the top three bits of byte 4 as the high part, with quarter
                    // units from bits 3-4.
                    VerticalOscillation = antData.Payload[3] + (antData.Payload[4] >> 5) * 256 + 
                        (((antData.Payload[4] >> 3) & 3) * 0.25);
                    // This is an 11-bit value: byte 5 is the high part and the low three bits of
                    // byte 4 the low part.
                    GroundContactTime = (antData.Payload[5] << 3) + (antData.Payload[4] & 0x07);
                    StanceTime = (antData.Payload[6] >> 1) + 
                        (((antData.Payload[6] & 0x01) + (antData.Payload[7] >> 7) * 2) * 0.25);
                    // The seven-bit step counter wraps at 0x80, and AccumulateCounts adds the
                    // delta across the wrap. The first page only sets the starting value.
                    if (_previousStepCount < 0) _previousStepCount = antData.Payload[7] & 0x7F;
                    Steps += AccumulateCounts(ref _previousStepCount, antData.Payload[7] & 0x7F, 0x80);
                    // This repeats the store of the previous count after AccumulateCounts.
                    _previousStepCount = antData.Payload[7] & 0x7F;
                    break;
                case 1:
                    // The fraction joins the low bit of byte 1 with the top nibble of byte 2, in
                    // 1/32 units.
                    GroundContactBalance = (antData.Payload[1] >> 1) + 
                        (((antData.Payload[2] >> 4) * 2 + (antData.Payload[1] & 1)) * 0.03125);
                    VerticalRatio = (antData.Payload[2] & 0x0F) + (antData.Payload[3] >> 5) * 16 + 
                        ((antData.Payload[3] & 0x1F) * 0.03125);
                    StepLength = antData.Payload[4] + (antData.Payload[5] >> 3) * 256;
                    // A clear bit 2 means the sensor is upright.
                    RightSideUp = (antData.Payload[5] & 0x04) == 0;
                    break;
            }

            // The handler is copied first so an unsubscribe between the check and the call cannot
            // null it.
            EventHandler<RunningDynamicsEventArgs> handler = RunningDynamicsEvent;
            if (handler != null)
            {
                // The snapshot is built before posting, so the posted callback sees values from
                // this page even if later pages arrive.
                msg = new RunningDynamicsEventArgs(antData)
                {
                    Cadence = Cadence,
                    Walking = Walking,
                    VerticalOscillation = VerticalOscillation,
                    GroundContactBalance = GroundContactBalance,
                    GroundContactTime = GroundContactTime,
                    StanceTime = StanceTime,
                    Steps = Steps,
                    VerticalRatio = VerticalRatio,
                    StepLength = StepLength,
                    RightSideUp = RightSideUp
                };

                // With a captured context the handler runs there asynchronously; otherwise it runs
                // inline on the receive thread.
                if (syncCtx != null)
                    syncCtx.Post(_ => handler(this, msg), null);
                else
                    handler(this, msg);
            }
        }

        public override void ClearAccumulatedData()
        {
            Steps = 0;
            // The next page sets the counter's starting value again.
            _previousStepCount = -1;
        }
    }
}
