/*
 * Defines measurement and product type codes. ProductTypes is bound to a type converter, and each
 * of its members carries an EnumString display text.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using CalreVex.TypeConverters;

namespace CalreVex.WaspClassLibrary
{
	/// <summary>
	/// The values sit on bits 4 and 5 but are not combined as flags.
	/// </summary>
	[SuppressMessage("Microsoft.Design", "CA1027:MarkEnumsWithFlags")]
	public enum MeasurementType
	{
		None = 0x00,
		AP2 = 0x10,
		C7 = 0x20
	};

	[TypeConverter(typeof(EnumToStringConverter<ProductTypes>))]
	public enum ProductTypes
	{
		[EnumString("WASP-B")]
		WASP_B = 0,
		[EnumString("WASP-PoE")]
		WASP_POE = 1,
		[EnumString("WASP-N")]
		WASP_N = 2,
		[EnumString("WASP-N Garmin")]
		WASP_N_GARMIN = 3,
		[EnumString("WASP-PoE N548 Radio")]
		WASP_POE_VER2 = 4, //WASP-PoE Tether for N548 devices
		[EnumString("WASP-N N550 Radio")]
		WASP_N_N550 = 5, //WASP-N for N550 devices
		[EnumString("WASP-PoE N550 Radio")]
		WASP_POE_N550 = 6, //WASP-PoE Tether for N550 devices
		[EnumString("WASP-N1 N550 Radio")]
		WASP_N1_N550 = 7, //WASP-N1 devices that use the N550 radio
		/// <summary>
		/// Product codes 0 to 7 run consecutively, while the special entries take 0xFC to 0xFF at
		/// the top of the byte range. Unknown is 0xFF, and the codes between are free.
		/// </summary>
		[EnumString("PoE Bootloader Only")]
		BOOTLOADER_ONLY = 0xFC,
		[EnumString("WASP Simulator")]
		WASP_SIMULATOR = 0xFD,
		[EnumString("Keiser Multi-bike Receiver")]
		KEISER_MULTIBIKE_RECEIVER = 0xFE,
		[EnumString("Unknown")]
		Unknown = 0xFF
	};
}
