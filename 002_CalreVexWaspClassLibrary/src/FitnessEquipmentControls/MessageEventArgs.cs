/*
 * Decodes received ANT fitness equipment pages into event argument objects, one class per page
 * kind. Each message class passes its AntData to FitnessEquipmentMessage, which takes state and
 * lap toggle from payload byte 7, then reads its own fields at fixed offsets. The two calibration
 * classes derive straight from EventArgs and skip that step. BitConverter.ToUInt16 follows the
 * machine byte order, and each constructor reaches byte 7, so the payload needs eight bytes or the
 * read throws. Properties with internal setters that a constructor skips stay at their defaults
 * until code in this assembly sets them.
 */
using System;
using System.ComponentModel;

namespace CalreVex.WaspClassLibrary.FitnessEquipmentControls
{
    /// <summary>
    /// Decodes the team fight page. The base reads byte 7, and this constructor reads bytes 1 to 5.
    /// </summary>
    public class TeamFightMessageEventArgs : FitnessEquipmentMessage
    {
        public ushort AccumulatedPunchIntensity { get; }
        public double PreviousStrikeTime { get; }
        public ushort AccumulatedPunchCount { get; }
        internal TeamFightMessageEventArgs(AntData data) : base(data)
        {
            AccumulatedPunchIntensity = BitConverter.ToUInt16(data.Payload, 1);
            // The raw 16-bit value counts in 1/1024 units, so 1536 gives 1.5.
            PreviousStrikeTime = BitConverter.ToUInt16(data.Payload, 3) / 1024.0;
            // Only byte 5 is read, so the count ranges from 0 to 255 even though the property is a
            // ushort.
            AccumulatedPunchCount = data.Payload[5];
        }
    }

	//---------------------------------------------------------------------------------------------

	public class BikeMessageEventArgs : FitnessEquipmentMessage
	{
		/// <summary>
		/// The category text groups these properties under one heading in a property grid.
		/// </summary>
		private const string CATEGORY_STR = "Stationary Bike";

        [Category(CATEGORY_STR)]
        public int InstantaneousCadence { get; private set; }
        [Category(CATEGORY_STR)]
        public int InstantaneousPower { get; private set; }

        /// <summary>
        /// Cadence is byte 4, and power is bytes 5 and 6 read as one unsigned 16-bit value.
        /// </summary>
        internal BikeMessageEventArgs(AntData antData) : base(antData) 
		{
            //Instantaneous cadence is directly equal to the raw ANT+ hardware data.
            InstantaneousCadence = antData.Payload[4];

			//Instantaneous power is an absolute power value in watts.
            InstantaneousPower = BitConverter.ToUInt16(antData.Payload, 5);
        }
    }

	//---------------------------------------------------------------------------------------------

	public class CalibrationResponseEventArgs : EventArgs
	{
		public bool ZeroOffsetStatus { get; private set; }
		public bool SpinDownStatus { get; private set; }
		public double Temperature { get; private set; }
		public ushort ZeroOffset { get; private set; }
		public ushort SpindownTime { get; private set; }
		/// <summary>
		/// Bit 6 of byte 1 is the zero-offset flag and bit 7 the spin-down flag. Byte 3 counts half
		/// steps from -25, with 255 meaning not available, so 90 gives 20.0 and the range is -25.0
		/// to 102.0. Bytes 4 to 5 and 6 to 7 are raw counts.
		/// </summary>
		internal CalibrationResponseEventArgs(AntData antData)
		{
			ZeroOffsetStatus = ((antData.Payload[1] & 0x40) == 0x40);
			SpinDownStatus = ((antData.Payload[1] & 0x80) == 0x80);
			Temperature = (antData.Payload[3] != 255) ? -25.0 + antData.Payload[3] * 0.5 : double.NaN;
			ZeroOffset = BitConverter.ToUInt16(antData.Payload, 4);
			SpindownTime = BitConverter.ToUInt16(antData.Payload, 6);
		}
	}

	//---------------------------------------------------------------------------------------------

	public class CalibrationInProgressEventArgs : EventArgs
	{
		public FitnessEquipment.Calibration Pending { get; private set; }
		public TemperatureCondition Temperature { get; private set; }
		public SpeedCondition Speed { get; private set; }
		public double CurrentTemperature { get; private set; }
		public double TargetSpeed { get; private set; }
		public ushort TargetSpindownTime { get; private set; }

		/// <summary>
		/// Bits 6 to 7 of byte 1 give the pending calibration. Bits 4 to 5 and 6 to 7 of byte 2
		/// give the temperature and speed conditions. Each is masked but not shifted, so the nested
		/// enums use those same bit values. Temperature uses the half-step formula of
		/// CalibrationResponseEventArgs.
		/// </summary>
		internal CalibrationInProgressEventArgs(AntData antData)
		{
			Pending = (FitnessEquipment.Calibration)(antData.Payload[1] & 0xC0);
			Temperature = (TemperatureCondition)(antData.Payload[2] & 0x30);
			Speed = (SpeedCondition)(antData.Payload[2] & 0xC0);
			CurrentTemperature = (antData.Payload[3] != 255) ? -25.0 + antData.Payload[3] * 0.5 : double.NaN;
			ushort tmp = BitConverter.ToUInt16(antData.Payload, 4);
			// 0xFFFF means not available and becomes NaN. Otherwise the raw value is divided by
			// 1000, so 2500 gives 2.5.
			TargetSpeed = (tmp != 0xFFFF) ? tmp * 0.001 : double.NaN;
			TargetSpindownTime = BitConverter.ToUInt16(antData.Payload, 6);
		}
		/// <summary>
		/// The values are bits 4 and 5 of byte 2 in place: 0x00, 0x10, 0x20 and 0x30.
		/// </summary>
		public enum TemperatureCondition
		{
			NotApplicable = 0x00,
			TooLow = 0x10,
			OK = 0x20,
			TooHigh = 0x30
		}
		/// <summary>
		/// The values are bits 6 and 7 of byte 2 in place. 0xC0 has no member, so that pattern
		/// casts to an unnamed value.
		/// </summary>
		public enum SpeedCondition
		{
			NotApplicable = 0x00,
			TooLow = 0x40,
			OK = 0x80
		}
	}

	//---------------------------------------------------------------------------------------------

	public class ClimberMessageEventArgs : FitnessEquipmentMessage
	{
		private const string CATEGORY_STR = "Climber";

        /// <summary>
        /// The constructor does not set this property, so it stays 0 until code in this assembly
        /// assigns it.
        /// </summary>
        [Category(CATEGORY_STR)]
        public int AccumulatedStrideCycles { get; internal set; }
        [Category(CATEGORY_STR)]
        public int InstantaneousCadence { get; private set; }
        [Category(CATEGORY_STR)]
        public int InstantaneousPower { get; private set; }
        [Category(CATEGORY_STR)]
        public bool AccumulatedStrideCyclesIsValid { get; private set; }

        internal ClimberMessageEventArgs(AntData antData) : base(antData) 
		{
            //Instantaneous cadence is directly equal to the raw ANT+ hardware data.
            InstantaneousCadence = antData.Payload[4];

			//Instantaneous power is an absolute power value in watts.
            InstantaneousPower = BitConverter.ToUInt16(antData.Payload, 5);

            // Bit 0 of byte 7 marks the stride count as valid. The base class reads bits 4 to 7 of
            // the same byte.
            if ((antData.Payload[7] & 0x01) != 0) AccumulatedStrideCyclesIsValid = true;
            else AccumulatedStrideCyclesIsValid = false;
        }
    }

	//---------------------------------------------------------------------------------------------

	public class EllipticalMessageEventArgs : FitnessEquipmentMessage
	{
		private const string CATEGORY_STR = "Elliptical";

        [Category(CATEGORY_STR)]
        public byte InstantaneousCadence { get; private set; }
        [Category(CATEGORY_STR)]
        public double AccumulatedPositiveVerticalDistance { get; internal set; }
        [Category(CATEGORY_STR)]
        public int AccumulatedStrideCount { get; internal set; }
        [Category(CATEGORY_STR)]
        public ushort InstantaneousPower { get; private set; }
        [Category(CATEGORY_STR)]
        public EllipticalCapabilities Capabilities { get; private set; }

        /// <summary>
        /// Capabilities come from bits 0 and 1 of byte 7, matching the EllipticalCapabilities bits.
        /// The accumulated values keep their defaults here.
        /// </summary>
        internal EllipticalMessageEventArgs(AntData antData) : base(antData)
        {
            //Instantaneous cadence is directly equal to the raw ANT+ hardware data.
            InstantaneousCadence = antData.Payload[4];

			//Instantaneous power is an absolute power value in watts.
            InstantaneousPower = BitConverter.ToUInt16(antData.Payload, 5);

			//Capabilities flags.
			Capabilities = (EllipticalCapabilities)(antData.Payload[7] & 0x03);
        }
    }

	//---------------------------------------------------------------------------------------------

	public class GeneralDataMessageEventArgs : FitnessEquipmentMessage
	{
		private const string CATEGORY_STR = "General";

		[Category(CATEGORY_STR)]
		public EquipmentType Equipment { get; private set; }
		[Category(CATEGORY_STR)]
		public double AccumulatedElapsedTime { get; internal set; }
		[Category(CATEGORY_STR)]
		public int AccumulatedDistanceTraveled { get; internal set; }
		[Category(CATEGORY_STR)]
		public bool IsDistanceEnabled { get; private set; }
		[Category(CATEGORY_STR)]
		public bool IsRealSpeed { get; private set; }
		[Category(CATEGORY_STR)]
		public double InstantaneousSpeed { get; private set; }
		[Category(CATEGORY_STR)]
		public int InstantaneousHeartRate { get; private set; }
		[Category(CATEGORY_STR)]
		public HRMDataSource HeartRateSource { get; private set; }

		internal GeneralDataMessageEventArgs(AntData antData) : base(antData) 
		{
			//Type of equipment can change with each message.
			Equipment = (EquipmentType)(antData.Payload[1] & 0x1F);

			//Convert to m/s from mm/s.
			ushort tmp = BitConverter.ToUInt16(antData.Payload, 4);
			// 0xFFFF becomes NaN, and any other value is divided by 1000, so 2780 gives 2.78.
			InstantaneousSpeed = (tmp != 0xFFFF) ? tmp * 0.001 : double.NaN;

			//Update heart rate info.
			InstantaneousHeartRate = antData.Payload[6];
			// Bits 0 and 1 of byte 7 give 0 Unknown, 1 AntHRM, 2 EM or 3 HandSensor.
			HeartRateSource = (HRMDataSource)((byte)(antData.Payload[7] & (byte)HRMDataSource.HRMDataSourceMask));

            // The flag is the inverse of bit 3: a clear bit means real speed.
            if ((antData.Payload[7] & 0x08) == 0) IsRealSpeed = true;
            else IsRealSpeed = false;

            // Bit 2 set enables distance. Elapsed time and distance traveled are left for other
            // code to fill.
            if ((antData.Payload[7] & 0x04) == 0x04) IsDistanceEnabled = true;
            else IsDistanceEnabled = false;
        }
    }

	//---------------------------------------------------------------------------------------------

	public class GeneralMetabolicMessageEventArgs : FitnessEquipmentMessage
	{
		private const string CATEGORY_STR = "General Metabolic";

		[Category(CATEGORY_STR)]
		public double InstantaneousMETs { get; private set; }
		[Category(CATEGORY_STR)]
		public double InstantaneousCaloricBurnRate { get; private set; }
        [Category(CATEGORY_STR)]
        public int AccumulatedCaloriesBurned { get; internal set; }
        [Category(CATEGORY_STR)]
        public bool AccumulatedCaloriesBurnedIsValid { get; private set; }

        internal GeneralMetabolicMessageEventArgs(AntData antData) : base(antData)
        {
            //METs scaled by 100.
            ushort tmp = BitConverter.ToUInt16(antData.Payload, 2);
            // 0xFFFF becomes NaN. Otherwise the raw value is divided by 100, so 850 gives 8.5.
            InstantaneousMETs = (tmp != 0xFFFF) ? tmp * 0.01 : double.NaN;

            //Caloric burn rate in kilocalories/hour, scaled by 10.
            tmp = BitConverter.ToUInt16(antData.Payload, 4);
            // The same NaN rule applies, then the raw value is divided by 10, so 4500 gives 450.0
            // kilocalories per hour.
            InstantaneousCaloricBurnRate = (tmp != 0xFFFF) ? tmp * 0.1 : double.NaN;

            //Accumulated calories.
            if ((antData.Payload[7] & 0x01) != 0)
            {
                // Only the validity bit is decoded. The accumulated calorie count is not read from
                // this payload and keeps its default.
                AccumulatedCaloriesBurnedIsValid = true;
            }
            else
            {
                AccumulatedCaloriesBurnedIsValid = false;
            }
        }
    }

	//---------------------------------------------------------------------------------------------

	public class GeneralSettingsMessageEventArgs : FitnessEquipmentMessage
	{
		private const string CATEGORY_STR = "General Settings";

		[Category(CATEGORY_STR)]
		public double CycleLength { get; private set; }
		[Category(CATEGORY_STR)]
		public double Incline { get; private set; }
		[Category(CATEGORY_STR)]
		public double ResistanceLevel { get; private set; }

		/// <summary>
		/// Cycle length is byte 3, with 0xFF meaning not available, so 216 gives 2.16. Resistance
		/// is byte 6 in half-percent steps, and every byte value is scaled, so 200 gives 100.0 and
		/// 255 gives 127.5.
		/// </summary>
		internal GeneralSettingsMessageEventArgs(AntData antData) : base(antData) 
		{
			//Cycle length is in meters scaled by 100 (e.g. 2.16 meters, not cm).
			CycleLength = (antData.Payload[3] != 0xFF) ? antData.Payload[3] * 0.01 : double.NaN;

			//Incline is a percentage scaled by 100.
			ushort tmp = BitConverter.ToUInt16(antData.Payload, 4);
			// Signed, with 0x7FFF as the not-available value, so 0x7FFF becomes NaN, 500 gives
			// 5.00 percent and -500 a decline of 5.00 percent.
			Incline = (tmp != 0x7fff) ? (short)tmp * 0.01 : double.NaN;

			//Resistance is a percentage scaled by 2.
			ResistanceLevel = antData.Payload[6] * 0.5;
		}
	}

	//---------------------------------------------------------------------------------------------

	internal class NordicSkierMessageEventArgs : FitnessEquipmentMessage
	{
		/// <summary>
		/// The class is internal, so unlike the other page classes here it is not visible outside
		/// this assembly.
		/// </summary>
		private const string CATEGORY_STR = "Nordic Skier";

        [Category(CATEGORY_STR)]
        public int AccumulatedStrideCount { get; internal set; }
        [Category(CATEGORY_STR)]
        public int InstantaneousCadence { get; private set; }
        [Category(CATEGORY_STR)]
        public int InstantaneousPower { get; private set; }
        [Category(CATEGORY_STR)]
        public bool AccumulatedStrideCountIsValid { get; private set; }

        /// <summary>
        /// Uses the same layout as the rower and climber pages: cadence in byte 4, power in bytes 5
        /// and 6, and validity in bit 0 of byte 7.
        /// </summary>
        internal NordicSkierMessageEventArgs(AntData antData) : base(antData)
        {
            //Instantaneous cadence is directly equal to the raw ANT+ hardware data.
            InstantaneousCadence = antData.Payload[4];

			//Instantaneous power is an absolute power value in watts.
            InstantaneousPower = BitConverter.ToUInt16(antData.Payload, 5);

            if ((antData.Payload[7] & 0x01) != 0) AccumulatedStrideCountIsValid = true;
            else AccumulatedStrideCountIsValid = false;
        }
    }

	//---------------------------------------------------------------------------------------------

	public class RowerMessageEventArgs : FitnessEquipmentMessage
	{
		private const string CATEGORY_STR = "Rower";

        [Category(CATEGORY_STR)]
        public int AccumulatedStrokeCount { get; internal set; }
        [Category(CATEGORY_STR)]
        public int InstantaneousCadence { get; private set; }
        [Category(CATEGORY_STR)]
        public int InstantaneousPower { get; private set; }
        [Category(CATEGORY_STR)]
        public bool AccumulatedStrokeCountIsValid { get; private set; }

        internal RowerMessageEventArgs(AntData antData) : base(antData) 
		{
            //Instantaneous cadence is directly equal to the raw ANT+ hardware data.
            InstantaneousCadence = antData.Payload[4];

			//Instantaneous power is an absolute power value in watts.
            InstantaneousPower = BitConverter.ToUInt16(antData.Payload, 5);

            // Bit 0 of byte 7 marks the stroke count as valid. The count itself stays 0 here.
            if ((antData.Payload[7] & 0x01) != 0) AccumulatedStrokeCountIsValid = true;
            else AccumulatedStrokeCountIsValid = false;
        }
    }

	//---------------------------------------------------------------------------------------------

	public class TrainerMessageEventArgs : FitnessEquipmentMessage
	{
		private const string CATEGORY_STR = "Trainer";

		[Flags]
		public enum Status
		{
			/// <summary>
			/// The status bits sit in bits 4 to 6 in place. Complete is 0, the absence of every
			/// flag, so HasFlag(Complete) is always true.
			/// </summary>
			Complete = 0x00,
			BicyclePowerCalibrationRequired = 0x10,
			ResistanceCalibrationRequired = 0x20,
			UserConfigurationRequired = 0x40
		}

		public enum Limits
		{
			/// <summary>
			/// Holds two-bit values, 0 to 3, each of them named.
			/// </summary>
			AtTargetPower = 0x00,
			SpeedTooLow = 0x01,
			SpeedTooHigh = 0x02,
			Undetermined = 0x03
		}

		[Category(CATEGORY_STR)]
		public int AccumulatedEventCount { get; internal set; }
		[Category(CATEGORY_STR)]
		public int InstantaneousCadence { get; internal set; }
		[Category(CATEGORY_STR)]
		public short InstantaneousPower { get; internal set; }
		[Category(CATEGORY_STR)]
		public int AccumulatedPower { get; internal set; }
		[Category(CATEGORY_STR)]
		public double AveragePower { get; internal set; }
		[Category(CATEGORY_STR)]
		public Status TrainerStatus { get; internal set; }
		[Category(CATEGORY_STR)]
		public Limits TargetPowerLimits { get; internal set; }

		/// <summary>
		/// Decodes nothing beyond the base state. Every trainer value has an internal setter and
		/// stays at its default until other code assigns it.
		/// </summary>
		internal TrainerMessageEventArgs(AntData antData) : base(antData)
		{
		}
	}

	//---------------------------------------------------------------------------------------------

	public class TrainerTorqueMessageEventArgs : FitnessEquipmentMessage
	{
		private const string CATEGORY_STR = "Trainer Torque";

        [Category(CATEGORY_STR)]
        public int AccumulatedEventCount { get; internal set; }
        [Category(CATEGORY_STR)]
        [Description("Wheel/crank ticks.")]
        public byte Ticks { get; private set; }
        [Category(CATEGORY_STR)]
        [Description("Accumulated period.")]
        public int AccumulatedPeriod { get; internal set; }
        [Category(CATEGORY_STR)]
        [Description("Accumulated torque.")]
        public int AccumulatedTorque { get; internal set; }
        [Category(CATEGORY_STR)]
        [Description("Average angular velocity.")]
        public double AverageAngularVelocity { get; internal set; }
        [Category(CATEGORY_STR)]
        [Description("Average torque.")]
        public double AverageTorque { get; internal set; }
        [Category(CATEGORY_STR)]
        [Description("Average power.")]
        public double AveragePower { get; internal set; }
        [Category(CATEGORY_STR)]
        [Description("Average speed.")]
        public double AverageSpeed { get; internal set; }
        [Category(CATEGORY_STR)]
        [Description("Distance traveled.")]
        public double Distance { get; internal set; }

        /// <summary>
        /// Only Ticks is read, from byte 2. The accumulated and averaged values are left for other
        /// code in this assembly to set.
        /// </summary>
        internal TrainerTorqueMessageEventArgs(AntData antData) : base(antData) 
		{
			Ticks = antData.Payload[2];
        }
    }

	//---------------------------------------------------------------------------------------------

	public class TreadmillMessageEventArgs : FitnessEquipmentMessage
	{
		private const string CATEGORY_STR = "Treadmill";

        [Category(CATEGORY_STR)]
        public int InstantaneousCadence { get; private set; }
        [Category(CATEGORY_STR)]
        public double AccumulatedNegativeVerticalDistance { get; internal set; }
        [Category(CATEGORY_STR)]
        public double AccumulatedPositiveVerticalDistance { get; internal set; }
        [Category(CATEGORY_STR)]
        public TreadmillCapabilities Capabilities { get; private set; }

        /// <summary>
        /// Cadence is byte 4, and capabilities are bits 0 and 1 of byte 7. The vertical distances
        /// stay 0 here.
        /// </summary>
        internal TreadmillMessageEventArgs(AntData antData) : base(antData)
        {
            //Instantaneous cadence is directly equal to the raw ANT+ hardware data.
            InstantaneousCadence = antData.Payload[4];

			//Capabilities flags.
			Capabilities = (TreadmillCapabilities)(antData.Payload[7] & 0x03);
        }
    }

	//---------------------------------------------------------------------------------------------

	public abstract class FitnessEquipmentMessage : MessageEventArgs
	{
		private const string CATEGORY_STR = "State";

		[Category(CATEGORY_STR)]
		public FitnessEquipmentState State { get; private set; }
		[Category(CATEGORY_STR)]
		public bool LapToggle { get; private set; }

        /// <summary>
        /// Byte 7 is split: bits 4 to 6 give the state, bit 7 gives the lap toggle, and bits 0 to 3
        /// are left to each page class. For example, 0xB4 gives InUse, LapToggle true and low bits
        /// 0x4.
        /// </summary>
        public FitnessEquipmentMessage(AntData antData) : base(antData) 
		{
			State = (FitnessEquipmentState)((byte)antData.Payload[7] & (byte)FitnessEquipmentState.Mask);
			LapToggle = ((antData.Payload[7] & 0x80) != 0);
        }
    }
}
