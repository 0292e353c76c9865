/*
 * Defines shared constants for the ANT side of the library: device types, message IDs, channel
 * event and response codes, common data page numbers, radio and status codes, connection and
 * workout states, and calibration identifiers. IAwe is the one interface here. It pairs read-only
 * workout values with setter methods and exposes an AutoResetEvent for command status. Most enums
 * carry explicit numbers, so a cast to byte gives the raw code.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace CalreVex.WaspClassLibrary
{
	//-----------------------------------------------------------------------------------------------

	public enum AntDeviceType
	{
		/// <summary>
		/// Members are listed out of numeric order. UnknownSensor is 0, and AudioControl is written
		/// in hex as 0x10, which is 16.
		/// </summary>
		BikePowerSensor = 11,
		UnknownSensor = 0,
		SarisPowerTapHub = 8,
		AudioControl = 0x10,
		FitnessEquipment = 17,
		BloodPressure = 18,
		Geocache = 19,
		ActivityMonitor = 21,
		SarisPowerBeam = 24,
		EnvironmentSensor = 25,
		RunningDynamicsSensor = 30,
		MuscleOxygenMonitor = 31,
		PairingPod = 49,
		Pedometer = 50,
		WeightScale = 119,
		HeartRateMonitor = 120,
		CombinedBikeSpeedCadence = 121,
		BikeCadenceSensor = 122,
		BikeSpeedSensor = 123,
		StrideSpeedDistance = 124
	};

	//-----------------------------------------------------------------------------------------------

	public enum AntMessageID
	{
		/// <summary>
		/// Message IDs are single-byte codes listed out of numeric order, so check for a clash by
		/// value before adding one.
		/// </summary>
		Capabilities = 0x54,
		SetChannelId = 0x51,
		SerialNumber = 0x61,
		StartupMessage = 0x6F,
		BroadcastData = 0x4E,
		ChannelEventMessage = 0x40,
		AssignChannel = 0x42,
		UnassignChannel = 0x41,
		OpenChannel = 0x4B,
		CloseChannel = 0x4C,
		RequestMessage = 0x4D,
		SetNetworkKey = 0x46,
		SetChannelSearchWaveform = 0x49,
		SystemReset = 0x4A,
		SetChannelPeriod = 0x43,
		SetChannelSearchTimeout = 0x44,
		SetChannelRFFrequency = 0x45,
		SetTransmitPower = 0x47,
		VersionNumber = 0x3E,
		LibConfig = 0x6E,
		AcknowledgedData = 0x4F,
		BurstTransferData = 0x50,
		OpenScanChannel = 0x5B,
		EnableExtendedRx = 0x66,
		SetLowPrioritySearchTimeout = 0x63,
		ExtendedBroadcastData = 0x5D,
		ExtendedAcknowledgedData = 0x5E,
		ExtendedBurstData = 0x5F,
		ConfigureAdvancedBurst = 0x78,
		ChannelStatus = 0x52,
		ConfigureHighDutySearh = 0x77,
		SetProximitySearch = 0x71,
		SetSearchSharingCycles = 0x81
	};

	//-----------------------------------------------------------------------------------------------

	public enum MessageCodes
	{
		/// <summary>
		/// The numbering has gaps, such as 11 to 14 and 17 to 20, so casting an unlisted byte gives
		/// an unnamed value rather than an error.
		/// </summary>
		ResponseNoError = 0,
		EventRxSearchTimeout = 1,
		EventRxFail = 2,
		EventTx = 3,
		EventTransferRxFailed = 4,
		EventTransferTxCompleted = 5,
		EventTransferTxFailed = 6,
		EventChannelClosed = 7,
		EventRxFailGoToSearch = 8,
		EventChannelCollision = 9,
		EventTransferTxStart = 10,
		EventChannelActive = 15,
		EventTransferTxCompletedRssi = 16,
		ChannelInWrongState = 21,
		ChannelNotOpened = 22,
		ChannelIdNotSet = 24,
		CloseAllChannels = 25,
		TransferInProgress = 31,
		TransferSequenceNumberError = 32,
		TransferInError = 33,
		MessageSizeExceedsLimit = 39,
		InvalidMessage = 40,
		InvalidNetworkNumber = 41,
		InvalidListId = 48,
		InvalidScanTxChannel = 49,
		InvalidParameterProvided = 51
	};

	//-----------------------------------------------------------------------------------------------

	public enum CommonDataPages
	{
		/// <summary>
		/// Page numbers start at 0x46 and None is 0. Values such as 0x54 and 0x55 have no member.
		/// </summary>
		None = 0x00,
		DataPageRequest = 0x46,
		CommandStatus = 0x47,
		CommandBurst = 0x48,
		ManufacturerInfo = 0x50,
		ProductInfo = 0x51,
		BatteryStatus = 0x52,
		DateTime = 0x53,
		PairedDevices = 0x56
	};

	//-----------------------------------------------------------------------------------------------

	public enum RadioTypes
	{
		/// <summary>
		/// Undefined is 0xFF, at the top of the byte range, well clear of the codes 0 to 3.
		/// </summary>
		BLE = 0x00,
		ANT = 0x01,
		NotPopulated = 0x02,
		Beacon = 0x03,
		Undefined = 0xFF
	};

	//-----------------------------------------------------------------------------------------------

	public enum StatusCodes
	{
		Success = 0x00,
		InvalidRadioIndex = 0x01,
		AlreadyStarted = 0x02,
		NotInUpdateMode = 0x03,
		InvalidParameter = 0x04,
		NotErased = 0x05,
		EnterSWDModeFailed = 0x06
	};

	//-----------------------------------------------------------------------------------------------

	public enum ConnectionState
	{
		/// <summary>
		/// Values are implicit, 0 to 3 in declaration order, so reordering the members changes
		/// their numbers.
		/// </summary>
		NotConnected,
		Connecting,
		Connected,
		ConnectRequested
	};

	//-----------------------------------------------------------------------------------------------

	public enum UserAlerts
	{
		/// <summary>
		/// These values 0 to 3 go to SetUserAlert together with a byte parameter, while the
		/// UserAlert property reads back a plain byte.
		/// </summary>
		ContactTrainer,
		ContactDesk,
		MoveToStation,
		DisplayIndex
	};

	//-----------------------------------------------------------------------------------------------

	public enum WorkoutStates
	{
		Active,
		Paused,
		Inactive
	};

	//-----------------------------------------------------------------------------------------------

	public interface IAwe
	{
		/// <summary>
		/// Read-only properties report workout values, and each Set method supplies a new one.
		/// SetHrThreshold takes a threshold plus a separate type byte.
		/// </summary>
		void Shutoff();
		WorkoutStates WorkoutStatus { get; }
		byte UserAlert { get; }
		ushort UserRequest { get; }
		ushort Calories { get; }
		ushort SplatPoints { get; }
		byte HrThreshold { get; }
		int AccumulatedStrides { get; }
		void SetWorkoutStatus(WorkoutStates s);
		void SetUserAlert(UserAlerts alert, byte parameter);
		void SetUserRequest(ushort request);
		void SetCalories(ushort cal);
		void SetSplatPoints(ushort points);
		void SetHrThreshold(byte threshold, byte thresholdType);
		int AccumulatedDistance { get; }
		double Speed { get; }
		byte StridesPerMinute { get; }
		bool VerifyCommands { get; set; }
		/// <summary>
		/// An AutoResetEvent lets one waiting thread through per Set and then resets itself, so two
		/// threads waiting on one signal do not both wake.
		/// </summary>
		System.Threading.AutoResetEvent CommandStatusEvent { get; }
	};

	//-----------------------------------------------------------------------------------------------

	public enum CalibrationID
	{
		/// <summary>
		/// Identifiers are single-byte codes, mostly from 0xAA to 0xBD, with 0x10 and 0x12 below
		/// that range.
		/// </summary>
		None = 0,
		CTFMessage = 0x10,
		AutoZeroSupport = 0x12,
		ManualZeroRequest = 0xAA,
		AutoZeroConfiguration = 0xAB,
		ManualZeroSucceeded = 0xAC,
		CalibrationFailed = 0xAF,
		CustomParameterRequest = 0xBA,
		CustomParameterResponse = 0xBB,
		CustomParameterUpdate = 0xBC,
		CustomParameterUpdateResponse = 0xBD
	};

	//-----------------------------------------------------------------------------------------------

	public enum AutoZero
	{
		/// <summary>
		/// NotSupported is 0xFF, kept apart from Off and On at 0 and 1.
		/// </summary>
		Off = 0,
		On = 1,
		NotSupported = 0xFF
	};

	//-----------------------------------------------------------------------------------------------

	public enum CTFDefinedID
	{
		/// <summary>
		/// These are CTF identifier values, unrelated to the number of AntMessageID.SerialNumber.
		/// </summary>
		None = 0,
		Offset = 1,
		Slope = 2,
		SerialNumber = 3
	};
}
