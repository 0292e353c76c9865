/*
 * Defines beacon advertisement-rate choices and beacon kinds. BeaconType values run 0, 1, 2, then
 * skip to 4.
 */
namespace CalreVex.WaspClassLibrary.Beacon
{
	public enum AdvertisementRate
	{
		Interval152,
		Interval211,
		Interval318,
		Interval417,
		Interval546,
		Interval760,
		Interval852,
		Interval1022,
		Interval1285,
	}

	public enum BeaconType
	{
		None,
		iBeacon,
		EddystoneUid,
		EddystoneUrl = 4
	};
}
