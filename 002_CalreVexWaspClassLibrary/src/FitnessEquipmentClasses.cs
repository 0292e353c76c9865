/*
 * Decodes fitness equipment data pages from ANT messages into typed event-argument objects and
 * raises them to subscribers. FitnessEquipment.Parse reads the state from payload byte 7 and picks
 * a message class from the page number in byte 0. It passes its own running counters by reference,
 * so each constructor can extend totals that outlive a single message. A page's counters are
 * zeroed when the state moves from Asleep or Ready to InUse or FinishedOrPause, and each flip of
 * the lap bit increments Laps. Events are posted to the synchronization context when one is
 * present, otherwise invoked on the calling thread.
 */
using System;

namespace CalreVex.WaspClassLibrary
{
    public class FitnessEquipment : AntDevice
    {
        /// <summary>
        /// Running totals and last raw byte values for the accumulating pages; the message
        /// constructors receive them by reference and update them, so the totals carry from one
        /// message to the next.
        /// </summary>
        private int accumTime = 0;
        private int prevTime = 0;
        private int accumDistance = 0;
        private int prevDistance = 0;
        private int accumCalories = 0;
        private int prevCalories = 0;
        private int accumPos = 0;
        private int prevPos = 0;
        private int accumNeg = 0;
        private int prevNeg = 0;
        private int strideCount = 0;
        private int prevStrideCount = 0;
        private int vertDistance = 0;
        private int prevVertDistance = 0;
        private int strokeCount = 0;
        private int prevStrokeCount = 0;
        private int accumulatedStrokes = 0;
        private int strideCycles = 0;
        private int prevStrideCycles = 0;
        /// <summary>
        /// Last seen lap bit; Laps counts only changes of it.
        /// </summary>
        private bool lapToggle;

        public FitnessEquipmentState State { get; private set; }

        public int Laps { get; private set; }

        /// <summary>
        /// Index of the payload byte that holds the state bits, the lap bit and page-specific flag
        /// bits.
        /// </summary>
        const int FE_STATE = 7;

        /// <summary>
        /// Page numbers read from payload byte 0; a value not listed matches no case, so no message
        /// or event is produced, though _previousState is still updated.
        /// </summary>
        enum DataPages
        {
            GeneralData = 0x10,
            GeneralSettings = 0x11,
            GeneralMetabolic = 0x12,
            Treadmill = 0x13,
            Elliptical = 0x14,
            Bike = 0x15,
            Rower = 0x16,
            Climber = 0x17
        }

        /// <summary>
        /// State of the preceding parsed message of any page, written at the end of Parse.
        /// </summary>
        FitnessEquipmentState _previousState;

        public event EventHandler<FitnessEquipmentMessage> FitnessEquipmentEvent;

        private bool firstMsg = true;  //use in case lap toggle is already on 

        internal FitnessEquipment(System.Threading.SynchronizationContext ctx, AntData antData) : base(ctx, antData)
        {
            Laps = 0;
        }

        /// <summary>
        /// True only for a move from Asleep or Ready into FinishedOrPause or InUse. Because
        /// _previousState is rewritten after every message, it holds for the one message that
        /// arrives at that transition.
        /// </summary>
        internal bool IsOkToClear()
        {
            if (_previousState == FitnessEquipmentState.Asleep || _previousState == FitnessEquipmentState.Ready)
            {
                if (State == FitnessEquipmentState.FinishedOrPause || State == FitnessEquipmentState.InUse)
                {
                    return true;
                }
            }
            return false;
        }

        public override void Parse(AntData antData)
        {
            FitnessEquipmentMessage msg = null;
            base.Parse(antData);

            // State is set before the switch so that IsOkToClear compares this message's state
            // with the previous message's state; moving it later would compare two older states.
            // Only bits 4-6 hold the state; the lap toggle and capability bits are masked off.
            State = (FitnessEquipmentState)(antData.Payload[FE_STATE] & 0x70);

            switch ((DataPages)antData.Payload[0])
            {
                case DataPages.GeneralData:

                    // Resets this page's totals and previous values so counting restarts from
                    // zero; other pages' counters are not touched here.
                    if (IsOkToClear())
                    {
                        accumTime = 0;
                        accumDistance = 0;
                        prevTime = 0;
                        prevDistance = 0;
                    }

                    // The constructor adds the new counts to accumTime and accumDistance through
                    // the refs, so these fields have changed when the call returns.
                    msg = new GeneralDataMessageEventArgs(antData, ref accumTime, ref accumDistance, ref prevTime, ref prevDistance);
                    break;

                case DataPages.GeneralSettings:
                    // Settings carry no counters, so nothing is passed by reference.
                    msg = new GeneralSettingsMessageEventArgs(antData);
                    break;

                case DataPages.GeneralMetabolic:

                    if (IsOkToClear())
                    {
                        accumCalories = 0;
                        prevCalories = 0;
                    }

                    msg = new GeneralMetabolicMessageEventArgs(antData, ref accumCalories, ref prevCalories);
                    break;

                case DataPages.Treadmill:

                    if (IsOkToClear())
                    {
                        accumPos = 0;
                        accumNeg = 0;
                        prevPos = 0;
                        prevNeg = 0;
                    }

                    msg = new TreadmillMessageEventArgs(antData, ref accumPos, ref accumNeg, ref prevPos, ref prevNeg);
                    break;

                case DataPages.Elliptical:

                    if (IsOkToClear())
                    {
                        strideCount = 0;
                        prevStrideCount = 0;
                        vertDistance = 0;
                        prevVertDistance = 0;
                    }

                    msg = new EllipticalMessageEventArgs(antData, ref strideCount, ref prevStrideCount, ref vertDistance, ref prevVertDistance);
                    break;

                case DataPages.Bike:

                    // Bike pages carry only instantaneous values and keep no running totals.
                    msg = new BikeMessageEventArgs(antData);
                    break;

                case DataPages.Rower:

                    if (IsOkToClear())
                    {
                        strokeCount = 0;
                        prevStrokeCount = 0;
                        accumulatedStrokes = 0;
                    }

                    // strokeCount receives the raw byte, prevStrokeCount the last raw value and
                    // accumulatedStrokes the running total.
                    msg = new RowerMessageEventArgs(antData, ref strokeCount, ref prevStrokeCount, ref accumulatedStrokes);
                    break;

                case DataPages.Climber:

                    if (IsOkToClear())
                    {
                        strideCycles = 0;
                        prevStrideCycles = 0;
                    }

                    msg = new ClimberMessageEventArgs(antData, ref strideCycles, ref prevStrideCycles);
                    break;
            }

            if (msg != null)
            {
                // The first message only records the lap bit, so a bit already set when listening
                // starts is not counted as a lap.
                if (firstMsg)
                {
                    lapToggle = msg.LapToggle;
                    firstMsg = false;
                }
                else if (lapToggle != msg.LapToggle)
                {
                    lapToggle = msg.LapToggle;
                    // Each change counts once: lap bits false, true, true, false on successive
                    // messages give Laps = 2.
                    Laps++;
                }

                // A local copy means a handler removed after the null check is still invoked
                // without a null reference.
                var handler = FitnessEquipmentEvent;

                if (handler != null)
                {
                    if (syncCtx != null)
                    {
                        // Post queues the call on the context and returns at once; handler and msg
                        // are captured by the lambda.
                        syncCtx.Post(_ =>
                        {
                            handler(this, msg);
                        }, null);
                    }
                    else
                    {
                        handler(this, msg);
                    }
                }
            }

            // Stored after dispatch so IsOkToClear on the next message compares against this
            // message's state.
            _previousState = State;
        }

        public void ResetLapCounter()
        {
            // lapToggle is left as it is, so the next flip after a reset counts as lap 1.
            Laps = 0;
        }
    }// class FitnessEquip

    /// <summary>
    /// Base for every page message; decodes the state and lap bit shared by all pages from payload
    /// byte 7.
    /// </summary>
    public abstract class FitnessEquipmentMessage : MessageEventArgs
    {
        public FitnessEquipmentState State { get; private set; }
        public bool LapToggle { get; private set; }

        internal FitnessEquipmentMessage(AntData antData) : base(antData)
        {
            // Same mask as FitnessEquipment.Parse: bits 4 to 6.
            State = (FitnessEquipmentState)(antData.Payload[7] & 0x70);
            // Bit 7 holds the lap toggle.
            LapToggle = (antData.Payload[7] & 0x80) != 0;
        }
    }

    public class GeneralDataMessageEventArgs : FitnessEquipmentMessage
    {
        public EquipmentType Equipment { get; private set; }
        public double AccumulatedElapsedTime { get; private set; }
        public int AccumulatedDistanceTraveled { get; private set; }
        public bool IsDistanceValid { get; private set; }
        public double InstantaneousSpeed { get; private set; }
        public int InstantaneousHeartRate { get; private set; }
        public HRMDataSource HeartRateSource { get; private set; }

        internal GeneralDataMessageEventArgs(AntData antData, ref int accumulatedTime, ref int accumulatedDistance, ref int previousTime, ref int previousDistance)
            : base(antData)
        {
            // Only the low five bits of byte 1 hold the equipment type.
            Equipment = (EquipmentType)(antData.Payload[1] & 0x1F);

            // The return value of AccumulateCounts, with 256 as the range of the one-byte counter,
            // is added to the total, which is scaled by 0.25: a total of 400 counts gives 100.
            accumulatedTime += AccumulateCounts(ref previousTime, antData.Payload[2], 256);
            AccumulatedElapsedTime = accumulatedTime * 0.25;

            // When bit 2 is clear, AccumulatedDistanceTraveled stays 0 and previousDistance is
            // left unchanged for the next valid message.
            if ((antData.Payload[7] & 0x04) != 0)
            {
                var accumulatedDist = antData.Payload[3];
                IsDistanceValid = true;
                accumulatedDistance += AccumulateCounts(ref previousDistance, accumulatedDist, 256);
                AccumulatedDistanceTraveled = accumulatedDistance;
            }
            else
            {
                IsDistanceValid = false;
            }

            // 0xFFFF marks an invalid speed and yields NaN; otherwise the value is scaled by
            // 0.001, so 2500 gives 2.5.
            var instSpeed = BitConverter.ToUInt16(antData.Payload, 4);
            InstantaneousSpeed = (instSpeed != 0xFFFF) ? instSpeed * 0.001 : double.NaN;

            InstantaneousHeartRate = antData.Payload[6];
            // The low two bits of byte 7 give the heart rate source.
            HeartRateSource = (HRMDataSource)(antData.Payload[7] & 0x03);

            // Writes the decoded time and distance to trace output, with the current clock time as
            // the category.
            System.Diagnostics.Trace.WriteLine(String.Format("Time {0}, distance {1}", AccumulatedElapsedTime, AccumulatedDistanceTraveled), DateTime.Now.ToString("HH:mm:ss.ffff"));
        }

    }//class GeneralDataMessageEventArgs

    public class GeneralSettingsMessageEventArgs : FitnessEquipmentMessage
    {
        public double CycleLength { get; private set; }
        public double Incline { get; private set; }
        public byte ResistanceLevel { get; private set; }

        internal GeneralSettingsMessageEventArgs(AntData antData) : base(antData)
        {
            CycleLength = antData.Payload[3] * 0.01;
            // Read as signed: on a little-endian host, bytes 0x38, 0xFF give -200, so Incline is
            // -2.0.
            Incline = BitConverter.ToInt16(antData.Payload, 4) * 0.01;
            ResistanceLevel = antData.Payload[6];
        }

    }//class GeneralSettingsMessageEventArgs

    public class GeneralMetabolicMessageEventArgs : FitnessEquipmentMessage
    {
        public double InstantaneousMETs { get; private set; }
        public double InstantaneousCaloricBurnRate { get; private set; }
        public int AccumulatedCaloriesBurned { get; private set; }
        public bool AccumulatedCaloriesBurnedIsValid { get; private set; }

        internal GeneralMetabolicMessageEventArgs(AntData antData, ref int accumulatedCalories, ref int previousCalories) : base(antData)
        {
            // METs are scaled by 0.01 and the burn rate by 0.1, both from unsigned 16-bit fields.
            InstantaneousMETs = BitConverter.ToUInt16(antData.Payload, 2) * 0.01;
            InstantaneousCaloricBurnRate = BitConverter.ToUInt16(antData.Payload, 4) * 0.1;

            // Bit 0 of byte 7 flags calories as valid; when clear, the calorie counters are not
            // advanced and AccumulatedCaloriesBurned stays 0.
            if ((antData.Payload[7] & 0x01) != 0)
            {
                AccumulatedCaloriesBurnedIsValid = true;
                accumulatedCalories += AccumulateCounts(ref previousCalories, antData.Payload[6], 256);
                AccumulatedCaloriesBurned = accumulatedCalories;
            }
            else
            {
                AccumulatedCaloriesBurnedIsValid = false;
            }
        }
    }


    public class TreadmillMessageEventArgs : FitnessEquipmentMessage
    {
        public int InstantaneousCadence { get; private set; }
        public double AccumulatedNegativeVerticalDistance { get; private set; }
        public double AccumulatedPositiveVerticalDistance { get; private set; }
        public TreadmillCapabilities Capabilities { get; private set; }

        internal TreadmillMessageEventArgs(AntData antData, ref int accumulatedPositiveDistance, ref int accumulatedNegativeDistance, ref int previousPositiveDistance, ref int previousNegativeDistance) 
            : base(antData)
        {
            InstantaneousCadence = antData.Payload[4];

            // The negative distance keeps its own rollover logic: the total grows by 256 each time
            // the byte falls below its last value. With a previous value of 250 and a new byte of
            // 4, the total becomes 256 and the result (256 + 4) * 0.1 = 26.0.
            if (antData.Payload[5] < previousNegativeDistance)
            {
                // rolled over
                accumulatedNegativeDistance += 0x100;
            }
            previousNegativeDistance = antData.Payload[5];

            AccumulatedNegativeVerticalDistance = (accumulatedNegativeDistance + antData.Payload[5]) * .1;

            // The positive distance instead uses AccumulateCounts and the same 0.1 scale.
            accumulatedPositiveDistance += AccumulateCounts(ref previousPositiveDistance, antData.Payload[6], 256);
            AccumulatedPositiveVerticalDistance = accumulatedPositiveDistance * .1;

            Capabilities = (TreadmillCapabilities)(antData.Payload[7] & 0x03);
        }
    }


    public class EllipticalMessageEventArgs : FitnessEquipmentMessage
    {
        public byte InstantaneousCadence { get; private set; }
        public float AccumulatedPositiveVerticalDistance { get; private set; }
        public int AccumulatedStrideCount { get; private set; }
        public ushort InstantaneousPower { get; private set; }
        public EllipticalCapabilities Capabilities { get; private set; }

        internal EllipticalMessageEventArgs(AntData antData, ref int strideCount, ref int previousStrideCount, ref int verticalDistance, ref int previousVerticalDistance) : base(antData)
        {
            InstantaneousCadence = antData.Payload[4];
            // Power comes from bytes 5 and 6 as an unsigned 16-bit value.
            InstantaneousPower = BitConverter.ToUInt16(antData.Payload, 5);

            Capabilities = (EllipticalCapabilities)(antData.Payload[7] & 0x03);

            // Bit 1 gates vertical distance and bit 0 gates strides; when a bit is clear, its
            // property stays 0 and its counters are not advanced. Vertical distance is stored
            // without scaling.
            if ((antData.Payload[7] & 0x02) != 0)
            {
                verticalDistance += AccumulateCounts(ref previousVerticalDistance, antData.Payload[2], 256);
                AccumulatedPositiveVerticalDistance = verticalDistance;
            }

            if ((antData.Payload[7] & 0x01) != 0)
            {
                strideCount += AccumulateCounts(ref previousStrideCount, antData.Payload[3], 256);
                AccumulatedStrideCount = strideCount;
            }
        }
    }


    public class BikeMessageEventArgs : FitnessEquipmentMessage
    {
        public int InstantaneousCadence { get; private set; }
        public int InstantaneousPower { get; private set; }

        internal BikeMessageEventArgs(AntData antData) : base(antData)
        {
            InstantaneousCadence = antData.Payload[4];
            InstantaneousPower = BitConverter.ToUInt16(antData.Payload, 5);
        }
    }

    public class RowerMessageEventArgs : FitnessEquipmentMessage
    {
        public int AccumulatedStrokeCount { get; private set; }
        public int InstantaneousCadence { get; private set; }
        public int InstantaneousPower { get; private set; }
        public bool AccumulatedStrokeCountIsValid { get; private set; }

        internal RowerMessageEventArgs(AntData antData, ref int strokeCount, ref int previousStrokeCount, ref int accumulatedStrokes) : base(antData)
        {
            InstantaneousCadence = antData.Payload[4];
            InstantaneousPower = BitConverter.ToUInt16(antData.Payload, 5);

            if ((antData.Payload[7] & 0x01) != 0)
            {
                AccumulatedStrokeCountIsValid = true;
                // strokeCount is overwritten with the raw byte each time; the running total is
                // kept in accumulatedStrokes.
                strokeCount = antData.Payload[3];

                accumulatedStrokes += AccumulateCounts(ref previousStrokeCount, strokeCount, 256);
                AccumulatedStrokeCount = accumulatedStrokes;
            }
            else
            {
                AccumulatedStrokeCountIsValid = false;
            }
        }
    }
}
