/*
 * Decodes ANT+ fitness equipment data pages from one radio channel into typed message objects, and
 * builds and sends the control pages that set resistance, target power, wind, track and user
 * configuration. Parse reads the state bits and dispatches on the page number. General pages go to
 * the shared GeneralData and GeneralMetabolic trackers, and equipment-specific pages go to one
 * nested tracker chosen from the equipment type in the first General Data page. Each tracker turns
 * rolling byte or word counters into running totals, seeded by the first page after a reset and
 * cleared when the state moves from ready or asleep into use or pause. Outgoing commands share
 * lastMessage, retries and a one-shot request timer with SendMessageComplete and the page 71
 * handler, which resend the last command while retries remain.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CalreVex.WaspClassLibrary.FitnessEquipmentControls
{
    /// <summary>
    /// One instance owns one radio channel; every page received on it passes through Parse, which
    /// keeps both the state history and the lap toggle across calls.
    /// </summary>
    public class FitnessEquipment : AntDevice
    {
        /// <summary>
        /// Keeps the latest strike time, punch count and punch intensity from each team fight page;
        /// unlike the other trackers it copies the device's values instead of summing differences
        /// between pages.
        /// </summary>
        public class TeamFight
        {
            ushort _accumulatedPunchIntensity;
            double _previousStrikeTimeMs;
            byte _accumulatedPunchCount;
            /// <summary>
            /// The message is returned unchanged; the punch count is narrowed to a byte, so only
            /// its low eight bits are kept in the field.
            /// </summary>
            internal FitnessEquipmentMessage Parse(AntData data)
            {
                TeamFightMessageEventArgs teamFightMessage = new TeamFightMessageEventArgs(data);
                _previousStrikeTimeMs = teamFightMessage.PreviousStrikeTime;
                _accumulatedPunchCount = (byte)teamFightMessage.AccumulatedPunchCount;
                _accumulatedPunchIntensity = teamFightMessage.AccumulatedPunchIntensity;
                return teamFightMessage;
            }

            /// <summary>
            /// Found by name through reflection in the outer ClearAccumulatedData with non-public
            /// binding flags, so renaming it or making it public makes that lookup fail with a
            /// missing member error.
            /// </summary>
            [Obfuscation(Exclude = true)]
            internal void ClearAccumulatedData()
            {
                _accumulatedPunchCount = 0;
                _previousStrikeTimeMs = 0.0;
                _accumulatedPunchIntensity = 0;
            }
        }

        /// <summary>
        /// Sums stride cycles from the one-byte counter at payload byte 3.
        /// </summary>
        private class Climber
        {
            private bool firstDataPage = true;
            private int strideCycles;
            private int prevStrideCycles;

            public ClimberMessageEventArgs Parse(AntData antData)
            {
                var climberMessage = new ClimberMessageEventArgs(antData);

                // The first page after creation or a clear only records the counter as a baseline,
                // so that message carries no accumulated value from this class.
                if (firstDataPage)
                {
                    firstDataPage = false;
                    prevStrideCycles = antData.Payload[3];
                }
                else
                {
                    // Accumulate
                    strideCycles += AccumulateCounts(ref prevStrideCycles, antData.Payload[3], 256);
                    // AccumulateCounts updates the stored previous value through its ref argument,
                    // and its result is added as the increment since the last page, with 256
                    // passed as the span of the one-byte counter.
                    climberMessage.AccumulatedStrideCycles = strideCycles;
                }
                return climberMessage;
            }
            [Obfuscation(Exclude = true)]
            internal void ClearAccumulatedData()
            {
                // Only the total and the first-page flag are reset; the old baseline is replaced
                // by the next page because the flag is set again.
                firstDataPage = true;
                strideCycles = 0;
            }
        }
        /// <summary>
        /// Sums stride count from payload byte 3 and positive vertical distance from payload byte
        /// 2, each a one-byte rolling counter.
        /// </summary>
        private class Elliptical
        {
            private bool firstDataPage = true;
            private int strideCount;
            private int prevStrideCount;
            private int vertDistance;
            private int prevVertDistance;

            public EllipticalMessageEventArgs Parse(AntData antData)
            {
                var ellipticalMessage = new EllipticalMessageEventArgs(antData);

                if (firstDataPage)
                {
                    firstDataPage = false;
                    // Both baselines are taken from the same first page, so the two totals always
                    // start together.
                    prevStrideCount = antData.Payload[3];
                    prevVertDistance = antData.Payload[2];
                }
                else
                {
                    // Accumulate
                    strideCount += AccumulateCounts(ref prevStrideCount, antData.Payload[3], 256);
                    ellipticalMessage.AccumulatedStrideCount = strideCount;
                    vertDistance += AccumulateCounts(ref prevVertDistance, antData.Payload[2], 256);
                    // The vertical counter is scaled by 0.1, so 25 accumulated counts are reported
                    // as 2.5.
                    ellipticalMessage.AccumulatedPositiveVerticalDistance = vertDistance * 0.1d;
                }
                return ellipticalMessage;
            }
            [Obfuscation(Exclude = true)]
            internal void ClearAccumulatedData()
            {
                firstDataPage = true;
                strideCount = 0;
                vertDistance = 0;
            }
        }
        /// <summary>
        /// Tracks elapsed time from payload byte 2 and distance from payload byte 3 for every
        /// equipment type.
        /// </summary>
        private class GeneralData
        {
            private bool firstDataPage = true;
            private int accumTime = 0;
            private int prevTime = 0;
            private int accumDistance = 0;
            private int prevDistance = 0;

            internal GeneralDataMessageEventArgs Parse(AntData antData)
            {
                var generalDataMessage = new GeneralDataMessageEventArgs(antData);

                // Unlike the other trackers, the first page seeds the totals with the raw counter
                // values, so the totals continue from the device's own reading instead of starting
                // at zero.
                if (firstDataPage)
                {
                    firstDataPage = false;
                    prevTime = antData.Payload[2];
                    prevDistance = antData.Payload[3];

                    accumTime = prevTime;
                    accumDistance = prevDistance;
                }
                else
                {
                    // Accumulate
                    accumTime += AccumulateCounts(ref prevTime, antData.Payload[2], 256);
                    // Time counts in quarter units: an accumulated value of 40 is reported as
                    // 10.0.
                    generalDataMessage.AccumulatedElapsedTime = accumTime * 0.25;
                    accumDistance += AccumulateCounts(ref prevDistance, antData.Payload[3], 256);
                    generalDataMessage.AccumulatedDistanceTraveled = accumDistance;
                }
                return generalDataMessage;
            }
            [Obfuscation(Exclude = true)]
            internal void ClearAccumulatedData()
            {
                // Previous values are left in place; the restored first-page flag makes the next
                // page reseed both baselines and totals.
                firstDataPage = true;
                accumDistance = 0;
                accumTime = 0;
            }
        }
        /// <summary>
        /// Sums calories from the one-byte counter at payload byte 6.
        /// </summary>
        private class GeneralMetabolic
        {
            private bool firstDataPage = true;
            private int accumCalories;
            private int prevCalories;

            public GeneralMetabolicMessageEventArgs Parse(AntData antData)
            {
                var generalMetabolicMessage = new GeneralMetabolicMessageEventArgs(antData);

                if (firstDataPage)
                {
                    firstDataPage = false;
                    prevCalories = antData.Payload[6];
                }
                else
                {
                    // Only pages after the first one carry AccumulatedCaloriesBurned, counted from
                    // the baseline taken on the first page.
                    accumCalories += AccumulateCounts(ref prevCalories, antData.Payload[6], 256);
                    generalMetabolicMessage.AccumulatedCaloriesBurned = accumCalories;
                }
                return generalMetabolicMessage;
            }
            [Obfuscation(Exclude = true)]
            internal void ClearAccumulatedData()
            {
                firstDataPage = true;
                accumCalories = 0;
            }
        }
        /// <summary>
        /// Sums stride count from the one-byte counter at payload byte 3.
        /// </summary>
        private class NordicSkier
        {
            private bool firstDataPage = true;
            private int strideCount = 0;
            private int prevStrideCount = 0;

            public NordicSkierMessageEventArgs Parse(AntData antData)
            {
                var nordicSkierMessage = new NordicSkierMessageEventArgs(antData);

                if (firstDataPage)
                {
                    firstDataPage = false;
                    prevStrideCount = antData.Payload[3];
                }
                else
                {
                    // Accumulate
                    strideCount += AccumulateCounts(ref prevStrideCount, antData.Payload[3], 256);
                    nordicSkierMessage.AccumulatedStrideCount = strideCount;
                }
                return nordicSkierMessage;
            }
            [Obfuscation(Exclude = true)]
            internal void ClearAccumulatedData()
            {
                firstDataPage = true;
                strideCount = 0;
            }
        }
        /// <summary>
        /// Sums stroke count from payload byte 3, but only while the message marks that count as
        /// valid.
        /// </summary>
        private class Rower
        {
            private bool firstDataPage = true;
            private int prevStrokeCount = 0;
            private int accumStrokeCount = 0;

            public RowerMessageEventArgs Parse(AntData antData)
            {
                var rowerMessage = new RowerMessageEventArgs(antData);

                // As with GeneralData, the first page seeds the total with the raw counter value.
                if (firstDataPage)
                {
                    firstDataPage = false;
                    prevStrokeCount = antData.Payload[3];
                    accumStrokeCount = prevStrokeCount;
                }
                else if (rowerMessage.AccumulatedStrokeCountIsValid)
                {
                    // The baseline advances only on valid pages, so a run of invalid pages is
                    // bridged by the difference to the next valid one.
                    accumStrokeCount += AccumulateCounts(ref prevStrokeCount, antData.Payload[3], 256);
                    rowerMessage.AccumulatedStrokeCount = accumStrokeCount;
                }
                else
                {
                    // Invalid pages report zero and leave both the baseline and the running total
                    // untouched.
                    rowerMessage.AccumulatedStrokeCount = 0;
                }
                return rowerMessage;
            }
            [Obfuscation(Exclude = true)]
            internal void ClearAccumulatedData()
            {
                firstDataPage = true;
                accumStrokeCount = 0;
            }
        }
        /// <summary>
        /// Passes the page through without accumulating anything; its empty ClearAccumulatedData
        /// still has to exist so the reflective reset finds a member.
        /// </summary>
        private class StationaryBike
        {
            public BikeMessageEventArgs Parse(AntData antData)
            {
                var bikeMessage = new BikeMessageEventArgs(antData);

                return bikeMessage;
            }

            [MethodImpl(MethodImplOptions.NoOptimization)]
            [Obfuscation(Exclude = true)]
            internal void ClearAccumulatedData()
            {
            }
        }
        /// <summary>
        /// Handles two independent page streams, the trainer page and the torque page, each with
        /// its own first-page flag, event counter and baselines.
        /// </summary>
        private class Trainer
        {
            private bool firstTrainerDataPage = true;
            private int prevTrainerEventCount;
            private int accumulatedTrainerEventCount;
            private int prevAccumPower;
            private int accumulatedPower;
            private bool firstTorqueDataPage = true;
            private int prevTorqueEventCount;
            private int accumulatedTorqueEventCount;
            private int prevTicks;
            private int prevPeriod;
            private int accumulatedPeriod;
            private int prevTorque;
            private int accumulatedTorque;
            private double accumulatedDistance;

            public TrainerMessageEventArgs ParseTrainerMessage(AntData antData)
            {
                var trainerMessage = new TrainerMessageEventArgs(antData);
                // Shared
                trainerMessage.InstantaneousCadence = antData.Payload[2];
                // Power is the low 12 bits of the 16-bit value read at bytes 5 and 6; on a
                // little-endian host bytes 0x2C and 0x31 give 0x312C, masked to 0x12C, which is
                // 300.
                trainerMessage.InstantaneousPower = (short)(BitConverter.ToUInt16(antData.Payload, 5) & 0x0FFF);
                // Byte 6 is shared with power: its low nibble belongs to the power value and its
                // high nibble is the status, so 0x31 yields status 0x30.
                trainerMessage.TrainerStatus = (TrainerMessageEventArgs.Status)(antData.Payload[6] & 0xF0);
                trainerMessage.TargetPowerLimits = (TrainerMessageEventArgs.Limits)(antData.Payload[7] & 0x03);

                // The first page only records the event counter and the 16-bit accumulated power
                // as baselines.
                if (firstTrainerDataPage)
                {
                    firstTrainerDataPage = false;
                    prevTrainerEventCount = antData.Payload[1];
                    prevAccumPower = BitConverter.ToUInt16(antData.Payload, 3);
                }
                else
                {
                    // An unchanged event count returns null, so the outer Parse raises no event
                    // and does not test the lap toggle for a repeated page.
                    var evtCount = AccumulateCounts(ref prevTrainerEventCount, antData.Payload[1], 256);
                    if (evtCount == 0)
                    {
                        return null;
                    }
                    accumulatedTrainerEventCount += evtCount;
                    trainerMessage.AccumulatedEventCount = accumulatedTrainerEventCount;
                    // Accumulated power is a 16-bit counter, so 65536 is passed as its span.
                    int accumPwr = AccumulateCounts(ref prevAccumPower, BitConverter.ToUInt16(antData.Payload, 3), 65536);
                    accumulatedPower += accumPwr;
                    trainerMessage.AccumulatedPower = accumulatedPower;
                    // Integer division: 450 added power over 2 events gives an average of 225.
                    trainerMessage.AveragePower = accumPwr / evtCount;
                }
                return trainerMessage;
            }
            /// <summary>
            /// The default circumference is used only when a caller omits it; the outer Parse
            /// always passes cycleLength.
            /// </summary>
            public TrainerTorqueMessageEventArgs ParseTrainerTorqueMessage(AntData antData, double wheelCircumference = 2.07)
            {
                var trainerTorqueMessage = new TrainerTorqueMessageEventArgs(antData);

                // Records event count, wheel ticks, 16-bit period and 16-bit torque as baselines,
                // with no totals on this first page.
                if (firstTorqueDataPage)
                {
                    firstTorqueDataPage = false;
                    prevTorqueEventCount = antData.Payload[1];
                    prevTicks = antData.Payload[2];
                    prevPeriod = BitConverter.ToUInt16(antData.Payload, 3);
                    prevTorque = BitConverter.ToUInt16(antData.Payload, 5);
                }
                else
                {
                    var evtCount = AccumulateCounts(ref prevTorqueEventCount, antData.Payload[1], 256);
                    // A repeated page is dropped only while the equipment is in use; in other
                    // states it is returned with unchanged totals and without the averages below.
                    if ((evtCount == 0) && (trainerTorqueMessage.State == FitnessEquipmentState.InUse))
                    {
                        return null;
                    }
                    accumulatedTorqueEventCount += evtCount;
                    trainerTorqueMessage.AccumulatedEventCount = accumulatedTorqueEventCount;
                    // Ticks, period and torque differences are all computed before any total is
                    // updated, so each baseline advances on every non-dropped page.
                    int accTicks = AccumulateCounts(ref prevTicks, antData.Payload[2], 256);
                    int accPeriod = AccumulateCounts(ref prevPeriod, BitConverter.ToUInt16(antData.Payload, 3), 65536);
                    int accTorque = AccumulateCounts(ref prevTorque, BitConverter.ToUInt16(antData.Payload, 5), 65536);
                    accumulatedPeriod += accPeriod;
                    trainerTorqueMessage.AccumulatedPeriod = accumulatedPeriod;
                    accumulatedTorque += accTorque;
                    trainerTorqueMessage.AccumulatedTorque = accumulatedTorque;
                    // Distance grows by one circumference per wheel tick: 3 ticks at 2.07 add
                    // 6.21.
                    accumulatedDistance += wheelCircumference * accTicks;
                    trainerTorqueMessage.Distance = accumulatedDistance;
                    // The guard keeps the divisions below from dividing by zero when no events or
                    // no period elapsed.
                    if ((accPeriod != 0) && (evtCount != 0))
                    {
                        // Period counts in 1/2048 units: 2 events over 4096 counts span 2 time
                        // units, so velocity is 2π·2/2 ≈ 6.28.
                        trainerTorqueMessage.AverageAngularVelocity = (2.0 * Math.PI) * evtCount / (accPeriod / 2048.0);
                        // Torque counts in 1/32 units: 640 counts over 2 events give 640/64 = 10.
                        trainerTorqueMessage.AverageTorque = accTorque / (32.0 * evtCount);
                        // Power is velocity times torque, so the example above gives about 62.8.
                        trainerTorqueMessage.AveragePower = trainerTorqueMessage.AverageAngularVelocity * trainerTorqueMessage.AverageTorque;
                        // The factor 3.6 converts metres per second to kilometres per hour; with
                        // 2.07 circumference, 2 events and 4096 counts this gives 3.6·2.07·2/2 ≈
                        // 7.45.
                        trainerTorqueMessage.AverageSpeed = 3.6 * wheelCircumference * evtCount / (accPeriod / 2048.0);
                    }
                }
                return trainerTorqueMessage;
            }
            [Obfuscation(Exclude = true)]
            internal void ClearAccumulatedData()
            {
                // Both first-page flags are set so the next trainer and torque pages each take
                // fresh baselines instead of measuring from stale ones.
                firstTorqueDataPage = true;
                firstTrainerDataPage = true;
                accumulatedTrainerEventCount = 0;
                accumulatedPower = 0;
                accumulatedTorqueEventCount = 0;
                accumulatedPeriod = 0;
                accumulatedTorque = 0;
                accumulatedDistance = 0.0;
            }
        }
        /// <summary>
        /// Sums negative vertical distance from payload byte 5 and positive vertical distance from
        /// payload byte 6.
        /// </summary>
        internal class Treadmill
        {
            bool firstDataPage = true;
            int accumPos = 0;
            int prevPos = 0;
            int accumNeg = 0;
            int prevNeg = 0;

            public TreadmillMessageEventArgs Parse(AntData antData)
            {
                var treadmillMessage = new TreadmillMessageEventArgs(antData);

                if (firstDataPage)
                {
                    firstDataPage = false;
                    prevNeg = antData.Payload[5];
                    prevPos = antData.Payload[6];
                }
                else
                {
                    accumNeg += AccumulateCounts(ref prevNeg, antData.Payload[5], 256);
                    // Both directions are scaled by 0.1, so 12 accumulated counts are reported as
                    // 1.2.
                    treadmillMessage.AccumulatedNegativeVerticalDistance = accumNeg * 0.1d;
                    accumPos += AccumulateCounts(ref prevPos, antData.Payload[6], 256);
                    treadmillMessage.AccumulatedPositiveVerticalDistance = accumPos * 0.1d;
                }
                return treadmillMessage;
            }
            [Obfuscation(Exclude = true)]
            internal void ClearAccumulatedData()
            {
                firstDataPage = true;
                accumNeg = 0;
                accumPos = 0;
            }
        }

        /// <summary>
        /// Fills fec for equipment types with no dedicated tracker, so CreateFEType runs only once;
        /// no case in Parse tests for this type, so its pages produce no message.
        /// </summary>
        private class UnknownEquipmentType
        {
            [MethodImpl(MethodImplOptions.NoOptimization)]
            public FitnessEquipmentMessage Parse(AntData antData)
            {
                return null;
            }

            [MethodImpl(MethodImplOptions.NoOptimization)]
            [Obfuscation(Exclude = true)]
            internal void ClearAccumulatedData()
            {
            }
        }

        /// <summary>
        /// Calibration enum.
        /// </summary>
        [Flags]
        public enum Calibration
        {
            /// <summary>
            /// None.
            /// </summary>
            None = 0x00,
            /// <summary>
            /// Zero offset.
            /// </summary>
            ZeroOffset = 0x40,
            /// <summary>
            /// Spin down.
            /// </summary>
            SpinDown = 0x80
        }

        /// <summary>
        /// Values are the page numbers read from payload byte 0; the request and response names
        /// share 0x01, so a single case in Parse handles that page.
        /// </summary>
        internal enum DataPages
        {
            CalibrationRequest = 0x01,
            CalibrationResponse = 0x01,
            CalibrationInProgress = 0x02,
            GeneralData = 0x10,
            GeneralSettings = 0x11,
            GeneralMetabolic = 0x12,
            Treadmill = 0x13,
            Elliptical = 0x14,
            StationaryBike = 0x15,
            Rower = 0x16,
            Climber = 0x17,
            NordicSkier = 0x18,
            Trainer = 0x19,
            TrainerTorque = 0x1A,
            BasicResistance = 0x30,
            TargetPower = 0x31,
            WindResistance = 0x32,
            TrackResistance = 0x33,
            FECapabilities = 0x36,
            UserConfiguration = 0x37,
            CommonDP71 = 0x47,
            TeamFight = 0xF4
        };

        const string CATEGORY_STR = "Fitness Equipment";

        /// <summary>
        /// An object that can be casted to the cooresponding class.
        /// </summary>
        object fec = null;

        /// <summary>
        /// Holds the state from the end of the previous Parse call, so IsOkToClear sees a
        /// transition only on the first page after it happens.
        /// </summary>
        private FitnessEquipmentState _previousState;
        /// <summary>
        /// Called only for page numbers not handled by the switch in Parse.
        /// </summary>
        private Parser defaultParser;

        [Category(CATEGORY_STR)]
        public FitnessEquipmentState State { get; private set; }
        [Category("Fitness Equipment")]
        public int Laps
        {
            get; private set;
        }

        /// <summary>
        /// Lets a caller decode pages this class does not know; a null result means no event is
        /// raised.
        /// </summary>
        public delegate FitnessEquipmentMessage Parser(FitnessEquipment sender, AntData antData);

        /// <summary>
        /// FitnessEquipmentEvent that returns a FitnessEquipmentMessage.
        /// </summary>
        public event EventHandler<FitnessEquipmentMessage> FitnessEquipmentEvent;
        /// <summary>
        /// CalibrationInProgressEvent that is returned when calibration is underway.
        /// </summary>
        public event EventHandler<CalibrationInProgressEventArgs> CalibrationInProgressEvent;
        /// <summary>
        /// CalibrationResponseEvent returns a CalibrationResponseEventArgs when calibration is complete.
        /// </summary>
        public event EventHandler<CalibrationResponseEventArgs> CalibrationResponseEvent;

        /// <summary>
        /// lapToggle holds the last seen toggle bit, and firstMsg makes the first message only seed
        /// it instead of counting a lap.
        /// </summary>
        bool lapToggle = false;
        bool firstMsg = true;

        /// <summary>
        /// Byte index of the state field in general and equipment pages.
        /// </summary>
        private const int FE_STATE = 0x07;
        /// <summary>
        /// These two trackers exist for every instance, unlike fec, which is created only after the
        /// equipment type is known.
        /// </summary>
        GeneralData generalData = new GeneralData();
        GeneralMetabolic generalMetabolic = new GeneralMetabolic();

        [Category("Fitness Equipment")]
        public ushort MaximumResistance { get; private set; }
        [Category("Fitness Equipment")]
        public SupportedTrainingModes Capabilities { get; private set; }
        /// <summary>
        /// Circumference used for trainer distance and speed, replaced by the value from each
        /// General Settings page.
        /// </summary>
        double cycleLength = 2.07;

        /// <summary>
        /// Fitness equipment device constructor.
        /// </summary>
        /// <param name="ctx">Synchronization context.</param>
        /// <param name="antData">ANT device setting information.</param>
        /// <param name="parserDelegate">Vendor specific parser.</param>
        public FitnessEquipment(SynchronizationContext ctx, AntData antData, Parser parserDelegate = null) : base(ctx, antData)
        {
            // MaximumResistance starts at 0xFFFF and Capabilities at None until a capabilities
            // page reports real values.
            Laps = 0;
            MaximumResistance = 0xFFFF;
            Capabilities = SupportedTrainingModes.None;
            radio = antData.WASP.GetAntRadio(antData.AntRadioIndex);
            channel = radio.AssignChannelToAnt();
            // The timer is created disabled (due time and period both -1); SendMessageComplete
            // arms it as a one-shot after a command is sent.
            requestTimer = new Timer(new TimerCallback(RequestTimerCallback), this, -1, -1);
            defaultParser = parserDelegate;
        }

        /// <summary>
        /// Leaves radio, channel, timer and trackers other than the field initialisers unset, so
        /// Parse and the send methods cannot be used on an instance built this way.
        /// </summary>
        internal FitnessEquipment()
        {
        }

        /// <summary>
        /// This method is used to determine if accumulated data should be cleared based on state transition.
        /// </summary>
        /// <returns></returns>
        internal bool IsOkToClear()
        {
            //
            // Use while state is ready or asleep to indicate a new "run" and clear accumlated data
            //
            if (_previousState == FitnessEquipmentState.Asleep || _previousState == FitnessEquipmentState.Ready)
                if (State == FitnessEquipmentState.FinishedOrPause || State == FitnessEquipmentState.InUse)
                {
                    // Only the step out of Asleep or Ready into FinishedOrPause or InUse counts as
                    // a new run; for example Ready to InUse clears, while InUse to FinishedOrPause
                    // does not.
                    Trace.WriteLine($"Going from {_previousState} to {State}. Reset accumulated data", DateTime.Now.ToString("HH:mm:ss.ffff"));
                    ClearAccumulatedData();
                    return true;
                }

            // Clearing happens inside this check, so callers that also clear a tracker afterwards
            // are repeating part of the same reset.
            return false;
        }

        /// <summary>
        /// Parse function for ANT device messages. Returns FitnessEquipmentMessages through FitnessEquipmentEvent.
        /// </summary>
        /// <param name="antData">ANT message data.</param>
        public override void Parse(AntData antData)
        {
            // Stays null for calibration, settings-only and unmatched pages, which skips the lap
            // and event step at the end.
            FitnessEquipmentMessage message = null;
            // The base class sees every page before it is decoded here.
            base.Parse(antData);
            // State is read only from pages below 0x30; control and common pages leave it
            // unchanged. Byte 7 of 0x35 gives state 0x30.
            if (antData.Payload[0] < 0x30)
            {
                State = (FitnessEquipmentState)(antData.Payload[FE_STATE] & 0x70);
            }

            switch ((DataPages)antData.Payload[0])
            {
                case DataPages.CalibrationRequest:
                    // Any calibration response stops the retry timer so the request is not sent
                    // again.
                    requestTimer.Change(-1, -1);
                    // The handler is copied to a local so an unsubscribe between the null check
                    // and the call cannot leave it null.
                    var calDone = CalibrationResponseEvent;
                    if (calDone != null)
                    {
                        if (syncCtx != null)
                        {
                            // With a synchronization context the event is posted, so handlers run
                            // on that context after Parse returns; without one they run on the
                            // radio's calling thread.
                            syncCtx.Post(delegate (object _)
                            {
                                calDone(this, new CalibrationResponseEventArgs(antData));
                            }, null);
                        }
                        else
                        {
                            calDone(this, new CalibrationResponseEventArgs(antData));
                        }
                    }
                    break;
                // An in-progress page also stops the retry timer, since it shows the calibration
                // request arrived.
                case DataPages.CalibrationInProgress:
                    requestTimer.Change(-1, -1);
                    var inProgress = CalibrationInProgressEvent;
                    if (inProgress != null)
                    {
                        if (syncCtx != null)
                        {
                            syncCtx.Post(delegate (object _)
                            {
                                inProgress(this, new CalibrationInProgressEventArgs(antData));
                            }, null);
                        }
                        else
                        {
                            inProgress(this, new CalibrationInProgressEventArgs(antData));
                        }
                    }
                    break;
                case DataPages.GeneralData:
                    message = generalData.Parse(antData);

                    // Create FE type message
                    if (fec == null)
                    {
                        // The equipment tracker is chosen once, from the first General Data page;
                        // later pages with another equipment type do not replace it.
                        CreateFEType((message as GeneralDataMessageEventArgs).Equipment);
                    }
                    // Runs before _previousState is updated at the end of Parse, so this is the
                    // page on which the transition is seen.
                    if (State != _previousState)
                    {
                        OnPropertyChanged(nameof(State));
                        if (IsOkToClear())
                        {
                            // The page was already parsed before the clear, so this message still
                            // carries the earlier totals and the next General Data page reseeds
                            // the baselines.
                            generalData.ClearAccumulatedData();
                        }
                    }
                    break;
                case DataPages.GeneralSettings:
                    message = new GeneralSettingsMessageEventArgs(antData);
                    // A NaN cycle length from the page falls back to 2.07.
                    cycleLength = double.IsNaN((message as GeneralSettingsMessageEventArgs).CycleLength) ? 2.07 : (message as GeneralSettingsMessageEventArgs).CycleLength;
                    break;
                case DataPages.GeneralMetabolic:
                    // Clearing before parsing makes this page the first page of the new run, so it
                    // only reseeds the calorie baseline.
                    if (IsOkToClear())
                    {
                        generalMetabolic.ClearAccumulatedData();
                    }
                    message = generalMetabolic.Parse(antData);
                    break;
                case DataPages.Treadmill:
                    // Equipment pages are ignored until a General Data page has created fec, or
                    // when they do not match the created tracker.
                    if (fec != null && fec is Treadmill)
                    {
                        if (IsOkToClear())
                        {
                            this.ClearAccumulatedData();
                        }
                        message = (fec as Treadmill).Parse(antData);
                    }
                    break;
                case DataPages.Elliptical:
                    if (fec != null && fec is Elliptical)
                    {
                        if (IsOkToClear())
                        {
                            this.ClearAccumulatedData();
                        }
                        message = (fec as Elliptical).Parse(antData);
                    }
                    break;
                // The bike tracker keeps no totals, so no reset check is made here.
                case DataPages.StationaryBike:
                    if (fec != null && fec is StationaryBike)
                    {
                        message = (fec as StationaryBike).Parse(antData);
                    }
                    break;
                case DataPages.Rower:
                    if (fec != null && fec is Rower)
                    {
                        if (IsOkToClear())
                        {
                            this.ClearAccumulatedData();
                        }
                        message = (fec as Rower).Parse(antData);
                    }
                    break;
                case DataPages.Climber:
                    if (fec != null && fec is Climber)
                    {
                        if (IsOkToClear())
                        {
                            this.ClearAccumulatedData();
                        }
                        message = (fec as Climber).Parse(antData);
                    }
                    break;
                case DataPages.NordicSkier:
                    if (fec != null && fec is NordicSkier)
                    {
                        if (IsOkToClear())
                        {
                            this.ClearAccumulatedData();
                        }
                        message = (fec as NordicSkier).Parse(antData);
                    }
                    break;
                case DataPages.Trainer:
                    if (fec != null && fec is Trainer)
                    {
                        if (IsOkToClear())
                        {
                            this.ClearAccumulatedData();
                        }
                        message = (fec as Trainer).ParseTrainerMessage(antData);
                    }
                    break;
                // Torque pages share the Trainer tracker with trainer pages and use the
                // circumference from the last settings page.
                case DataPages.TrainerTorque:
                    if (fec != null && fec is Trainer)
                    {
                        if (IsOkToClear())
                        {
                            this.ClearAccumulatedData();
                        }
                        message = (fec as Trainer).ParseTrainerTorqueMessage(antData, cycleLength);
                    }
                    break;
                case DataPages.FECapabilities:
                    // A capabilities page answers RequestCapabilites, so the retry timer is
                    // stopped.
                    requestTimer.Change(-1, -1);
                    ushort newMaxResistance = BitConverter.ToUInt16(antData.Payload, 5);
                    // Only the low three bits of byte 7 are kept as training modes.
                    SupportedTrainingModes capabilities = (SupportedTrainingModes)(antData.Payload[7] & 0x07);
                    // Property changes are raised only when a value actually changes.
                    if (MaximumResistance != newMaxResistance)
                    {
                        MaximumResistance = newMaxResistance;
                        OnPropertyChanged(nameof(MaximumResistance));
                    }
                    if (Capabilities != capabilities)
                    {
                        Capabilities = capabilities;
                        OnPropertyChanged(nameof(Capabilities));
                    }
                    break;
                case DataPages.CommonDP71:
                    // Page 71 is the command status reply, so it stops the retry timer before the
                    // reply is checked.
                    requestTimer.Change(-1, -1);
                    //
                    // Call base class to parse common data pages
                    //
                    base.ParseCommonDataPages(antData);
                    //
                    // Check to see if response is to this device
                    //
                    if (lastSequenceNumber != Status.SequenceNumber)
                    {
                        // A repeated sequence number means this status was already handled, so
                        // nothing is resent.
                        lastSequenceNumber = Status.SequenceNumber;
                        // Only commands with page numbers 48 to 51 (basic resistance, target
                        // power, wind and track) are checked against the status reply.
                        if (lastMessage != null && lastMessage[0] is var cmd && cmd >= 48 && cmd <= 51)
                        {
                            // A resend is needed when the device reports another command, or when
                            // bytes 4 onward of the sent page differ from the reported response
                            // data.
                            if (cmd != Status.LastCommandReceived || !lastMessage.Skip(4).SequenceEqual(Status.ResponseData))
                            {
                                // retries is shared with the timer callback, so both paths draw
                                // from the same budget set by the command method.
                                if (--retries > 0)
                                {
                                    // The command is queued again together with a fresh page 71
                                    // request, so its result is checked again on the next status
                                    // reply.
                                    AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, channel, lastMessage));
                                    AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, channel, RequestDataPage(4, (byte)DataPages.CommonDP71)));
                                    radio.StartOrQueueChannel(channel, this);
                                }
                            }
                        }
                    }
                    break;
                case DataPages.TeamFight:
                    if (fec != null && fec is TeamFight)
                    {
                        if (IsOkToClear())
                        {
                            ClearAccumulatedData();
                        }
                        message = (fec as TeamFight).Parse(antData);
                    }
                    break;
                default:
                    // Unknown pages are also offered to the base class's common page handling
                    // before the vendor parser.
                    base.ParseCommonDataPages(antData);
                    message = (defaultParser != null) ? defaultParser(this, antData) : null;
                    break;
            }
            if (message != null)
            {
                // The first message only records the toggle; each later flip counts one lap, e.g.
                // toggles 0, 0, 1, 0 give two laps.
                if (firstMsg)
                {
                    lapToggle = message.LapToggle;
                    firstMsg = false;
                }
                else if (lapToggle != message.LapToggle)
                {
                    lapToggle = message.LapToggle;
                    Laps++;
                    OnPropertyChanged(nameof(Laps));
                }
                // Same copy-and-post pattern as the calibration events.
                var tmp = FitnessEquipmentEvent;
                if (tmp != null)
                {
                    if (syncCtx != null)
                    {
                        syncCtx.Post(delegate (object _)
                        {
                            tmp(this, message);
                        }, null);
                    }
                    else
                    {
                        tmp(this, message);
                    }
                }
            }
            // Updated for every page, including ones that produced no message.
            _previousState = State;
        }
        /// <summary>
        /// Reset the lap counter.
        /// </summary>
        public void ResetLapCounter()
        {
            // Only the count is reset; lapToggle keeps its value, so the next flip still counts as
            // a lap, and no property change is raised here.
            Laps = 0;
        }
        private void CreateFEType(EquipmentType equipment)
        {
            // Any equipment type not listed falls back to UnknownEquipmentType, so fec is never
            // left null once this runs.
            switch (equipment)
            {
                case EquipmentType.Treadmill:
                    fec = new Treadmill();
                    break;
                case EquipmentType.Elliptical:
                    fec = new Elliptical();
                    break;
                case EquipmentType.StationaryBike:
                    fec = new StationaryBike();
                    break;
                case EquipmentType.Rower:
                    fec = new Rower();
                    break;
                case EquipmentType.Climber:
                    fec = new Climber();
                    break;
                case EquipmentType.NordicSkier:
                    fec = new NordicSkier();
                    break;
                case EquipmentType.Trainer:
                    fec = new Trainer();
                    break;
                case EquipmentType.TeamFight:
                    fec = new TeamFight();
                    break;
                default:
                    fec = new UnknownEquipmentType();
                    break;
            }
        }

        public override void ClearAccumulatedData()
        {
            generalData.ClearAccumulatedData();
            generalMetabolic.ClearAccumulatedData();
            // Calls the non-public instance ClearAccumulatedData of whichever tracker fec holds;
            // each nested tracker defines one, and a missing member would make InvokeMember throw.
            fec?.GetType().InvokeMember(nameof(ClearAccumulatedData),
                                        BindingFlags.NonPublic | BindingFlags.InvokeMethod | BindingFlags.Instance,
                                        null,
                                        fec,
                                        null
                                        );
        }

        private void RequestTimerCallback(object state)
        {
            // state is the instance passed when the timer was created, so fe is this object.
            FitnessEquipment fe = state as FitnessEquipment;
            // Each timer firing uses one retry; when the count reaches zero the command is dropped
            // silently.
            if (--retries > 0)
            {
                if (fe.lastMessage != null)
                {
                    fe.AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, fe.channel, fe.lastMessage));
                    // For control pages 48 to 51 a page 71 request follows the resend so the
                    // result can be checked again.
                    if (fe.lastMessage[0] is var cmd && cmd >= 48 && cmd <= 51)
                    {
                        fe.AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, channel, RequestDataPage(4, (byte)DataPages.CommonDP71)));
                    }
                    // Sending is started or queued on the radio for this channel; its completion
                    // arrives through SendMessageComplete.
                    radio.StartOrQueueChannel(fe.channel, fe);
                }
            }
        }
        public override void SendMessageComplete(AntRadioChannel antRadioChannel, bool status)
        {
            base.SendMessageComplete(antRadioChannel, status);
            // Remaining queued messages are sent first; the timer is armed only once the queue is
            // empty.
            bool isData = AntMessageQueue.Count() > 0;
            if (isData)
            {
                radio.StartOrQueueChannel(channel, this);
            }
            else if (lastMessage[0] != 0x37)
            {
                // Arms a single firing after 1000 ms; a user configuration page (0x37) never arms
                // it, so it gets no timed resend.
                requestTimer.Change(1000, -1);
            }
        }

        /// <summary>
        /// Request calibration.
        /// </summary>
        /// <param name="calibrationRequest">Calibration.</param>
        public void RequestCalibration(Calibration calibrationRequest)
        {
            // Resets the shared retry budget before the new command becomes lastMessage.
            retries = CommandRetries;
            //
            // Create message
            //
            lastMessage = new byte[] { (byte)DataPages.CalibrationRequest, (byte)calibrationRequest, 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            // Byte 1 carries the requested calibration flags: ZeroOffset 0x40, SpinDown 0x80, or
            // both as 0xC0.
            AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, channel, lastMessage));
            radio.StartOrQueueChannel(channel, this);
        }
        /// <summary>
        /// Request fitness equipment capabilities.
        /// </summary>
        public void RequestCapabilites()
        {
            retries = CommandRetries;
            // lastMessage is the page request itself, so a timer resend repeats the request until
            // the capabilities page arrives.
            lastMessage = RequestDataPage(4, (byte)DataPages.FECapabilities);
            AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, channel, lastMessage));
            radio.StartOrQueueChannel(channel, this);
        }
        /// <summary>
        /// User configuration.
        /// </summary>
        /// <param name="userWeight">User weight in kg.</param>
        /// <param name="bicycleWeight">Bicycle weight in kg.</param>
        /// <param name="wheelCircumference">Wheel circumference.</param>
        /// <param name="gearRatio">Gear ratio.</param>
        public void SetUserConfiguration(double userWeight, double bicycleWeight, double wheelCircumference, double gearRatio)
        {
            // Bicycle weight is in 0.05 kg steps, so 10 kg gives 200 (0xC8).
            ushort bikeWeightTicks = Convert.ToUInt16(bicycleWeight / 0.05d);
            // Convert.ToUInt16 rounds to the nearest whole number and throws if the result does
            // not fit 16 bits.
            ushort wheelCircumferenceMM = Convert.ToUInt16(wheelCircumference / Math.PI);
            //
            // Create message
            //
            lastMessage = new byte[] {
                (byte)DataPages.UserConfiguration,
                0xFF,
                0xFF,
                0xFF,
                (byte)((wheelCircumferenceMM % 10) + ((bikeWeightTicks & 0x000F) << 4)),
                (byte)(bikeWeightTicks >> 4),
                (byte)(wheelCircumferenceMM / 10),
                Convert.ToByte(gearRatio / 0.03d)
            };
            // User weight in 0.01 kg steps overwrites bytes 1 and 2, e.g. 75 kg gives 7500. Byte 4
            // holds the value modulo 10 of wheelCircumferenceMM in its low nibble and the low
            // nibble of the bike weight in its high nibble; byte 5 holds the remaining bike weight
            // bits and byte 6 holds wheelCircumferenceMM divided by 10. With 200 ticks, byte 4's
            // high nibble is 0x8 and byte 5 is 12. Gear ratio is in 0.03 steps, so 2.0 gives 67.
            BitConverter.GetBytes(Convert.ToUInt16(userWeight / 0.01d)).CopyTo(lastMessage, 1);
            // retries is not reset here, so any resend of this page draws on whatever budget is
            // left from an earlier command.
            AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, channel, lastMessage));
            radio.StartOrQueueChannel(channel, this);
        }
        /// <summary>
        /// Set basic resistance.
        /// </summary>
        /// <param name="totalResistance">Total resistance (0-100 percent).</param>
        public void SetBasicResistance(double totalResistance)
        {
            // The retry budget is reset before the range check, so an out-of-range value still
            // resets it.
            retries = CommandRetries;
            if (totalResistance < 0.0 || totalResistance > 100.0)
            {
                throw new ArgumentOutOfRangeException(nameof(totalResistance));
            }
            //
            // Create message
            //
            lastMessage = new byte[] { (byte)DataPages.BasicResistance, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, Convert.ToByte(totalResistance / 0.5d) };
            // Resistance is in 0.5 percent steps in byte 7: 50 percent gives 100, and the allowed
            // range 0 to 100 gives 0 to 200.
            AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, channel, lastMessage));
            // A page 71 request follows each control command so the device's status reply can
            // confirm it or trigger a resend.
            AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, channel, RequestDataPage(4, (byte)DataPages.CommonDP71)));
            radio.StartOrQueueChannel(channel, this);
        }
        /// <summary>
        /// Set the target power.
        /// </summary>
        /// <param name="targetPower">Target power (0-4000W).</param>
        public void SetTargetPower(double targetPower)
        {
            retries = CommandRetries;
            if (targetPower < 0.0 || targetPower > 4000.0)
            {
                throw new ArgumentOutOfRangeException(nameof(targetPower));
            }
            //
            // Create message
            //
            lastMessage = new byte[] { (byte)DataPages.TargetPower, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0x00 };
            // Power is in 0.25 W steps at bytes 6 and 7: 250 W gives 1000, and the 4000 W limit
            // gives 16000, which fits 16 bits.
            BitConverter.GetBytes(Convert.ToUInt16(targetPower / 0.25d)).ToArray().CopyTo(lastMessage, 6);
            AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, channel, lastMessage));
            AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, channel, RequestDataPage(4, (byte)DataPages.CommonDP71)));
            radio.StartOrQueueChannel(channel, this);
        }

        /// <summary>
        /// Calculate wind resitance coefficient.
        /// </summary>
        /// <param name="frontalSurfaceArea">Frontal surface area (m^2).</param>
        /// <param name="dragCoefficient">Drag coefficient.</param>
        /// <param name="airDensity">Air density.</param>
        /// <returns></returns>
        public static double CalculateWindResistanceCoefficient(double frontalSurfaceArea = 0.4d, double dragCoefficient = 1.0d, double airDensity = 1.275d)
        {
            // The defaults give 0.4 × 1.0 × 1.275 = 0.51, the same value SetWindResistance uses
            // when no coefficient is passed.
            return frontalSurfaceArea * dragCoefficient * airDensity;
        }
        /// <summary>
        /// Set wind resistance.
        /// </summary>
        /// <param name="windSpeed">Wind speed (m/s).</param>
        /// <param name="draftingFactor">Drafting factor (0-1).</param>
        /// <param name="windResistanceCoefficient">Wind resistance coefficient (kg/m).</param>
        public void SetWindResistance(sbyte windSpeed, double draftingFactor, double windResistanceCoefficient = 0.51d)
        {
            retries = CommandRetries;
            if (windResistanceCoefficient < 0.0 || windResistanceCoefficient > 1.86)
            {
                throw new ArgumentOutOfRangeException(nameof(windResistanceCoefficient));
            }
            if (draftingFactor < 0.0 || draftingFactor > 1.0)
            {
                throw new ArgumentOutOfRangeException(nameof(draftingFactor));
            }
            //
            // Create message
            //
            lastMessage = new byte[] { (byte)DataPages.WindResistance, 0xFF, 0xFF, 0xFF, 0xFF, Convert.ToByte(windResistanceCoefficient / 0.01d), (byte)(windSpeed + 127), Convert.ToByte(draftingFactor / 0.01d) };
            // Byte 5 is the coefficient in 0.01 steps (0.51 gives 51, limit 1.86 gives 186); byte
            // 6 is the wind speed offset by 127 (-10 gives 117); byte 7 is the drafting factor in
            // 0.01 steps (0.5 gives 50).
            AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, channel, lastMessage));
            AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, channel, RequestDataPage(4, (byte)DataPages.CommonDP71)));
            radio.StartOrQueueChannel(channel, this);
        }
        /// <summary>
        /// Set the track resistance.
        /// </summary>
        /// <param name="grade">Grade (-200 to +200 percent).</param>
        /// <param name="coefficientRollingResistance">Rolling resistance coefficient (0-0.0127)</param>
        public void SetTrackResistance(double grade, double coefficientRollingResistance = 0.004d)
        {
            retries = CommandRetries;
            if (grade < -200.0 || grade > 200.0)
            {
                throw new ArgumentOutOfRangeException(nameof(grade));
            }
            if (coefficientRollingResistance < 0.0 || coefficientRollingResistance > 0.0127d)
            {
                throw new ArgumentOutOfRangeException(nameof(coefficientRollingResistance));
            }
            //
            // Calculate values
            //
            ushort gradeValue = Convert.ToUInt16((grade + 200.0) / 0.01);
            // Rolling resistance is in 5e-5 steps: 0.004 gives 80 and the 0.0127 limit gives 254.
            byte crrValue = Convert.ToByte(coefficientRollingResistance / (5.0E-05));
            //
            // Create message
            //
            lastMessage = new byte[] { (byte)DataPages.TrackResistance, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, crrValue };
            // The two grade bytes overwrite payload bytes 5 and 6; byte 7 keeps the rolling
            // resistance value.
            BitConverter.GetBytes(gradeValue).ToArray().CopyTo(lastMessage, 5);
            AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, channel, lastMessage));
            AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, channel, RequestDataPage(4, (byte)DataPages.CommonDP71)));
            radio.StartOrQueueChannel(channel, this);
        }
    }
}
