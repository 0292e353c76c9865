/*
 * Defines enumerations for Bluetooth Low Energy advertising and scanning: advertising flag bits,
 * AD type codes, advertising and address types, scan modes, 16-bit service UUIDs, appearance
 * codes, manufacturer identifiers and internal command bytes. Most members carry explicit numbers,
 * so a cast to or from the raw byte or 16-bit field gives the value directly.
 */
using System;

namespace CalreVex.WaspClassLibrary.Bluetooth
{
	/// <summary>
	/// Each member is one bit of the flags AD structure, so members combine with bitwise OR. For
	/// example, LEGeneral | BR_EDRNotSupported is 0x06.
	/// </summary>
	[Flags]
	public enum AdTypeFlags
	{
		LELimited = 0x01,
		LEGeneral = 0x02,
		BR_EDRNotSupported = 0x04,
		ControllerLE_BR_EDR = 0x08,
		HostLE_BR_EDR = 0x10
	}

	/// <summary>
	/// Each value is the AD type byte that follows the length byte in an advertising-data
	/// structure. Codes such as 0x0B, 0x0C, 0x13, 0x1F and 0x22 to 0x3C have no member, so casting
	/// such a byte gives an unnamed value.
	/// </summary>
	public enum GapAdTypes
	{
		NONE = 0x00,
		FLAGS = 0x01,
		_16BIT_SERVICE_UUID_MORE_AVAILABLE = 0x02,
		_16BIT_SERVICE_UUID_COMPLETE = 0x03,
		_32BIT_SERVICE_UUID_MORE_AVAILABLE = 0x04,
		_32BIT_SERVICE_UUID_COMPLETE = 0x05,
		_128BIT_SERVICE_UUID_MORE_AVAILABLE = 0x06,
		_128BIT_SERVICE_UUID_COMPLETE = 0x07,
		SHORT_LOCAL_NAME = 0x08,
		COMPLETE_LOCAL_NAME = 0x09,
		TX_POWER_LEVEL = 0x0A,
		CLASS_OF_DEVICE = 0x0D,
		SIMPLE_PAIRING_HASH_C = 0x0E,
		SIMPLE_PAIRING_RANDOMIZER_R = 0x0F,
		SECURITY_MANAGER_TK_VALUE = 0x10,
		SECURITY_MANAGER_OOB_FLAGS = 0x11,
		SLAVE_CONNECTION_INTERVAL_RANGE = 0x12,
		SOLICITED_SERVICE_UUIDS_16BIT = 0x14,
		SOLICITED_SERVICE_UUIDS_128BIT = 0x15,
		SERVICE_DATA = 0x16,
		PUBLIC_TARGET_ADDRESS = 0x17,
		RANDOM_TARGET_ADDRESS = 0x18,
		APPEARANCE = 0x19,
		ADVERTISING_INTERVAL = 0x1A,
		LE_BLUETOOTH_DEVICE_ADDRESS = 0x1B,
		LE_ROLE = 0x1C,
		SIMPLE_PAIRING_HASH_C256 = 0x1D,
		SIMPLE_PAIRING_RANDOMIZER_R256 = 0x1E,
		SERVICE_DATA_32BIT_UUID = 0x20,
		SERVICE_DATA_128BIT_UUID = 0x21,

		_3D_INFORMATION_DATA = 0x3D,
		MANUFACTURER_SPECIFIC_DATA = 0xFF,
	};

	/// <summary>
	/// The command bytes run from 0xB0 upward, and 0xB3 has no member.
	/// </summary>
	internal enum Commands
	{
		SetScanMode = 0xB0,
		SetWhiteList = 0xB1,
		GetWhiteList = 0xB2,
		GetMACAddress = 0xB4,
	};

	public enum AdvertisingTypes
	{
		ConnectableUndirected = 0x00,
		ConnectableDirected = 0x01,
		ScannableUndirected = 0x02,
		NonconnectableUndirected = 0x03
	};

	public enum AddressTypes
	{
		Public,
		RandomStatic,
		RandomPrivateResolvable,
		RandomPrivateNonresolvable
	};

	/// <summary>
	/// Active is 3, so the values are 0, 1 and 3, and a cast from 2 gives no named member.
	/// </summary>
	public enum ScanMode
	{
		Stop,
		Passive,
		Active = 3
	};

	/// <summary>
	/// None is 0, and every other member is a 16-bit service UUID, listed out of numeric order.
	/// EddystoneBeacon is the only one outside the 0x18xx range.
	/// </summary>
	public enum ServiceUUID16Bit
	{
		None,
		AlertNotificationService = 0x1811,
		BatteryService = 0x180F,
		BloodPressure = 0x1810,
		BodyComposition = 0x181B,
		BondManagement = 0x181E,
		GlucoseContinuous = 0x181F,
		CurrentTime = 0x1805,
		CyclingPower = 0x1818,
		CyclingSpeedCadence = 0x1816,
		DeviceInformation = 0x180A,
		Environmental = 0x181A,
		GenericAccess = 0x1800,
		GenericAttribute = 0x1801,
		Glucose = 0x1808,
		HealthThermometer = 0x1809,
		HeartRate = 0x180D,
		HumanInterfaceDevice = 0x1812,
		ImmediateAlert = 0x1802,
		InternetProtocolSupport = 0x1820,
		LossLink = 0x1803,
		LocationNavigation = 0x1819,
		NextDSTChangeService = 0x1807,
		PhoneAlertStatusService = 0x180E,
		ReferenceTimeUpdate = 0x1806,
		RunningSpeedCadence = 0x1814,
		ScanParameters = 0x1813,
		TXPower = 0x1804,
		UserData = 0x181C,
		WeightScale = 0x181D,
		EddystoneBeacon = 0xFEAA
	};

	/// <summary>
	/// An appearance value packs a category above the low six bits and a sub-type in them, so value
	/// / 64 is the category and value % 64 the sub-type. For example, 193 is category 3, sub-type
	/// 1, and 192 is that category's generic form.
	/// </summary>
	public enum Appearance
	{
		Unknown = 0,
		GenericPhone = 64,
		GenericComputer = 128,
		GenericWatch = 192,
		WatchSportsWatch = 193,
		GenericClock = 256,
		GenericDisplay = 320,
		GenericRemoteControl = 384,
		GenericEyeGlasses = 448,
		GenericTag = 512,
		GenericKeyring = 576,
		GenericMediaPlayer = 640,
		GenericBarcodeScanner = 704,
		GenericThermometer = 768,
		ThermometerEar = 769,
		GenericHeartRateSensor = 832,
		HeartRateSensorBelt = 833,
		GenericBloodPressure = 896,
		BloodPressureArm = 897,
		BloodPressureWrist = 898,
		HIDDevice = 960,
		Keyboard = 961,
		Mouse = 962,
		Joystick = 963,
		GamePad = 964,
		DigitizerTablet = 965,
		CardReader = 966,
		DigitalPen = 967,
		BarcodeScanner = 968,
		GenericGlucoseMeter = 1024,
		GenericRunningWalkingSensor = 1088,
		RunningWalkingSensorInShoe = 1089,
		RunningWalkingSensorOnShoe = 1090,
		RunningWalkingSensorOnHip = 1091,
		GenericCycling = 1152,
		CyclingComputer = 1153,
		CyclingSpeedSensor = 1154,
		CyclingCadenceSensor = 1155,
		CyclingPowerSensor = 1156,
		CyclingSpeedCadenceSensor = 1157,
		GenericPulseOximeter = 3136,
		PulseOximeterFingerTip = 3137,
		PulseOximeterWristWorn = 3138,
		GenericOutdoor = 5184,
		OutdoorLocationDisplay = 5185,
		OutdoorLocationNavigationDisplay = 5186,
		LocationPOD = 5187,
		LocationNavigationPOD = 5188
	};

	/// <summary>
	/// Holds manufacturer identifiers as 16-bit values, with Unknown at 0.
	/// </summary>
	public enum CompanyIds
	{
		Apple = 0x004c,
		Keiser = 0x0102,
		PolarElectro = 0x006b,
		PolarElectroEurope = 0x00d1,
		Suunto = 0x009f,
		Unknown = 0x0000
	};
}
