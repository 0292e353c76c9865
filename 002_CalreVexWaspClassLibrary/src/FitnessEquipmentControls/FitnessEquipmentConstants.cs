/*
 * Defines enumerations for decoding fitness equipment pages: equipment types, equipment state,
 * training modes, heart-rate source and capability flags. Each Mask member gives the bits its
 * field takes within a byte.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace CalreVex.WaspClassLibrary.FitnessEquipmentControls
{
	//-----------------------------------------------------------------------------------------------

	public enum EquipmentType
	{
		None = 0,
		TeamFight = 1,
		General = 0x10,
		Treadmill = 19,
		Elliptical = 20,
		StationaryBike = 21,
		Rower = 22,
		Climber = 23,
		NordicSkier = 24,
		Trainer = 25,
		/// <summary>
		/// Mask is 0x1F, the low five bits of the type byte. General is written in hex as 0x10,
		/// which is 16.
		/// </summary>
		Mask = 31
	};

	//-----------------------------------------------------------------------------------------------

	[SuppressMessage("Microsoft.Design", "CA1027:MarkEnumsWithFlags")]
	public enum FitnessEquipmentState
	{
		None = 0x00,
		Asleep = 0x10,
		Ready = 0x20,
		InUse = 0x30,
		FinishedOrPause = 0x40,
		/// <summary>
		/// The state sits in bits 4 to 6, so masking with 0x70 picks it without shifting. For
		/// example, 0xB4 gives 0x30, InUse.
		/// </summary>
		Mask = 0x70,
	};

	//-----------------------------------------------------------------------------------------------

	[Flags]
	public enum SupportedTrainingModes
	{
		None = 0x00,
		BasicResistance = 0x01,
		TargetPower = 0x02,
		Simulation = 0x04
	};

	//-----------------------------------------------------------------------------------------------

	public enum HRMDataSource
	{
		Unknown = 0x00,
		AntHRM = 0x01,
		EM = 0x02,
		HandSensor = 0x03,
		/// <summary>
		/// HRMDataSourceMask shares the value 3 with HandSensor, so a value of 3 may print as
		/// either name.
		/// </summary>
		HRMDataSourceMask = 0x03
	};

	//-----------------------------------------------------------------------------------------------

	[Flags]
	public enum TreadmillCapabilities
	{
		PositiveVerticalDistanceValid = 1,
		NegativeVerticalDistanceValid = 2
	};

	//-----------------------------------------------------------------------------------------------

	[Flags]
	public enum EllipticalCapabilities
	{
		AccumulatedStrideCountValid = 1,
		PositiveVerticalDistanceValid = 2
	};
}
