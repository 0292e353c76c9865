/*
 * Decodes stride-based speed and distance pages from an ANT sensor into properties, routing on
 * payload byte 0. Distance, strides and calories are running totals: the first page of each
 * counter sets the total to the sensor's raw value, and later pages add the change that
 * AccumulateCounts derives against a 256 rollover. Main, base and calorie pages raise
 * PropertyChanged for all properties, while the reset-count and capability pages update silently.
 * Unknown pages fall through to the common page parser. ClearAccumulatedData rearms the first-page
 * seeding, and the two request methods queue page requests whose answers come back through Parse.
 */
using System;
using System.ComponentModel;
using System.Threading;
using CalreVex.WaspClassLibrary;

// ReSharper disable InconsistentNaming

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// Stride based speed and distance class.
    /// </summary>
    public class SdmPod : AntDevice, INotifyPropertyChanged
    {
        #region PROPERTIES

        private const string StrCategory = "Stride Based Speed and Distance Monitor";

        /// <summary>
        /// Current time.
        /// </summary>
        [Category(StrCategory)]
        public double Timestamp { get; private set; }

        /// <summary>
        /// Processing delay of the transmitted data in seconds.
        /// </summary>
        [Category(StrCategory)]
        public double UpdateLatency { get; private set; }

        /// <summary>
        /// Distance traveled in meters.
        /// </summary>
        [Category(StrCategory)]
        public double AccumulatedDistance { get; private set; }

        /// <summary>
        /// Speed in meters/second.
        /// </summary>
        [Category(StrCategory)]
        public double InstantaneousSpeed { get; private set; }

        /// <summary>
        /// Stride count.
        /// </summary>
        [Category(StrCategory)]
        public int AccumulatedStrideCount { get; private set; }

        /// <summary>
        /// Cadence in strides/minute.
        /// </summary>
        [Category(StrCategory)]
        public double Cadence { get; private set; }

        /// <summary>
        /// Calories.
        /// </summary>
        [Category(StrCategory)]
        public int AccumulatedCalories { get; private set; }

        /// <summary>
        /// Location of the sensor attachment point.
        /// </summary>
        [Category(StrCategory)]
        public eLocation Location { get; private set; }

        /// <summary>
        /// Battery status.
        /// </summary>
        [Category(StrCategory)]
        public eBatteryStatus BatteryStatus { get; private set; }

        /// <summary>
        /// Pod health.
        /// </summary>
        [Category(StrCategory)]
        public eHealth Health { get; private set; }

        /// <summary>
        /// Pod state.
        /// </summary>
        [Category(StrCategory)]
        public eState State { get; private set; }

        /// <summary>
        /// Strides since last reset.
        /// </summary>
        [Category(StrCategory)]
        public UInt32 StridesSinceReset { get; private set; }

        /// <summary>
        /// Distance since last reset.
        /// </summary>
        [Category(StrCategory)]
        public double DistanceSinceReset { get; private set; }

        /// <summary>
        /// Features supported on the sensor.
        /// </summary>
        [Category(StrCategory)]
        public eCapabilities Capabilities { get; private set; }

        #region SENSOR DATA PAGES
        /// <summary>
        /// Payload byte 0 values; pages 16 and 22 are the ones the two request methods ask for.
        /// </summary>
        private enum DataPages
        {
            Main = 1,
            Base = 2,
            Calories = 3,
            DistanceStridesSinceReset = 16,
            Capabilities = 22
        }
        #endregion

        #region STATE AND STATUS
        /// <summary>
        /// State of the pod.
        /// </summary>
        public enum eState
        {
            /// <summary>
            /// Taken from bits 0 to 1 of payload byte 7, so only these four values can occur.
            /// </summary>
            Inactive = 0,
            Active,
            Reserved,
            Reserved1
        }

        /// <summary>
        /// Health of the pod.
        /// </summary>
        public enum eHealth
        {
            /// <summary>
            /// Taken from bits 2 to 3 of payload byte 7.
            /// </summary>
            OK = 0,
            Error,
            Warning,
            Reserved
        }

        /// <summary>
        /// Battery status of the pod, EOL/CHECK.
        /// </summary>
        public enum eBatteryStatus
        {
            /// <summary>
            /// Taken from bits 4 to 5 of payload byte 7.
            /// </summary>
            New = 0,
            Good,
            OK,
            Low
        }

        /// <summary>
        /// Pod attachment locations.
        /// </summary>
        public enum eLocation
        {
            /// <summary>
            /// Taken from bits 6 to 7 of payload byte 7.
            /// </summary>
            Laces = 0,
            Midsole,
            Other,
            Ankle
        }
        #endregion

        /// <summary>
        /// Capabilities of the SDM
        /// </summary>
        [Flags]
        public enum eCapabilities
        {
            /// <summary>
            /// Six single-bit flags that Parse reads from payload byte 1 masked with 0x3F, so any
            /// combination can appear.
            /// </summary>
            Unknown = 0,
            TimeIsValid = 1,
            DistanceIsValid = 2,
            SpeedIsValid = 4,
            LatencyIsValid = 8,
            CadenceIsValid = 16,
            CaloriesIsValid = 32
        }

        #endregion


        /// <summary>
        /// The first-page flags make the next main or calorie page seed its totals rather than add
        /// to them.
        /// </summary>
        private bool _firstMainPage = true;
        private int _previousStrideCount = 0;
        private bool _firstCaloriePage = true;
        private int _previousCalories = 0;
        /// <summary>
        /// Kept as a double so that sixteenth-metre fractions take part in the change calculation.
        /// </summary>
        private double _previousDistance = 0;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="antData"></param>
        public SdmPod(SynchronizationContext ctx, AntData antData) : base(ctx, antData)
        {
        }

        /// <summary>
        /// Clear the accumulated data.
        /// </summary>
        public override void ClearAccumulatedData()
        {
            // Zeroing the totals and setting both first-page flags makes the next main and calorie
            // pages seed the totals again from the sensor's raw values.
            AccumulatedCalories = 0;
            AccumulatedDistance = 0;
            AccumulatedStrideCount = 0;
            _previousCalories = 0;
            _previousDistance = 0;
            _previousStrideCount = 0;
            _firstCaloriePage = true;
            _firstMainPage = true;
            base.ClearAccumulatedData();
        }

        /// <summary>
        /// Parse the SDM data page.
        /// </summary>
        /// <param name="antData"></param>
        public override void Parse(AntData antData)
        {
            // The base class parses first, before this class's page handling.
            base.Parse(antData);
            switch ((DataPages) antData.Payload[0])
            {
                case DataPages.Main:
                    if (_firstMainPage)
                    {
                        // Distance is byte 3 plus the upper nibble of byte 4 in sixteenths: byte 3
                        // = 100 and byte 4 = 0x35 give 100.1875 m.
                        AccumulatedDistance = antData.Payload[3] + (antData.Payload[4] >> 4) / 16.0;
                        _previousDistance = AccumulatedDistance;
                        AccumulatedStrideCount = antData.Payload[6];
                        _previousStrideCount = AccumulatedStrideCount;
                        _firstMainPage = false;
                    }
                    else
                    {
                        // Later pages add the change from the previous raw value, with both
                        // counters treated as wrapping at 256.
                        AccumulatedDistance += AccumulateCounts(
                            ref _previousDistance,
                            antData.Payload[3] + (antData.Payload[4] >> 4) / 16.0,
                            256);
                        AccumulatedStrideCount += AccumulateCounts(
                            ref _previousStrideCount,
                            antData.Payload[6],
                            256);
                    }

                    // Whole seconds in byte 2 plus byte 1 in 1/200 s: 10 and 100 give 10.5 s.
                    Timestamp = antData.Payload[2] + antData.Payload[1] / 200.0;
                    // Speed is the lower nibble of byte 4 plus byte 5 in 1/256 m/s: byte 4 = 0x35
                    // and byte 5 = 128 give 5.5 m/s.
                    InstantaneousSpeed = (antData.Payload[4] & 0x0F) +
                                         antData.Payload[5] / 256.0;
                    // A latency byte of 0 leaves the previous UpdateLatency in place.
                    if (antData.Payload[7] != 0)
                    {
                        // In 1/32 second unis.
                        UpdateLatency = antData.Payload[7] / 32.0;
                    }

                    // An empty property name tells listeners that all properties may have changed.
                    OnPropertyChanged(string.Empty);
                    break;
                case DataPages.Base:
                    InstantaneousSpeed = (antData.Payload[4] & 0x0F) +
                                         antData.Payload[5] / 256.0;
                    // Cadence is byte 3 plus the upper nibble of byte 4 in sixteenths: 90 and 0x80
                    // give 90.5 strides per minute.
                    Cadence = antData.Payload[3] + (antData.Payload[4] >> 4) / 16.0;
                    State = (eState)(antData.Payload[7] & 0x03);
                    Health = (eHealth)((antData.Payload[7] >> 2) & 0x03);
                    BatteryStatus = (eBatteryStatus)((antData.Payload[7] >> 4) & 0x03);
                    Location = (eLocation)((antData.Payload[7] >> 6) & 0x03);
                    OnPropertyChanged(string.Empty);
                    break;
                case DataPages.Calories:
                    // Calories use the same first-page seeding and rollover accumulation as
                    // distance and strides.
                    if (_firstCaloriePage)
                    {
                        AccumulatedCalories = antData.Payload[6];
                        _previousCalories = AccumulatedCalories;
                        _firstCaloriePage = false;
                    }
                    else
                    {
                        AccumulatedCalories += AccumulateCounts(
                            ref _previousCalories,
                            antData.Payload[6],
                            256);
                    }

                    InstantaneousSpeed = (antData.Payload[4] & 0x0F) +
                                         antData.Payload[5] / 256.0;
                    Cadence = antData.Payload[3] + (antData.Payload[4] >> 4) / 16.0;
                    State = (eState)(antData.Payload[7] & 0x03);
                    Health = (eHealth)((antData.Payload[7] >> 2) & 0x03);
                    BatteryStatus = (eBatteryStatus)((antData.Payload[7] >> 4) & 0x03);
                    Location = (eLocation)((antData.Payload[7] >> 6) & 0x03);
                    OnPropertyChanged(string.Empty);
                    break;
                case DataPages.DistanceStridesSinceReset:
                    // The 24-bit stride count comes from bytes 1 to 3, with byte 4 masked off.
                    StridesSinceReset = BitConverter.ToUInt32(antData.Payload, 1) & 0x00ffffff;
                    // This is integer division before the conversion to double, so a raw 1000
                    // gives 3.
                    DistanceSinceReset = BitConverter.ToUInt32(antData.Payload, 4) / 256;
                    break;
                case DataPages.Capabilities:
                    // Only the six defined flag bits are kept.
                    Capabilities = (eCapabilities)(antData.Payload[1] & 0x3F);
                    break;
                default:
                    // Any other page number, including a non-enum value, goes to the shared parser
                    // without raising PropertyChanged here.
                    ParseCommonDataPages(antData);
                    break;
            }
        }

        /// <summary>
        /// Send the distance/strides since reset request.
        /// </summary>
        public void RequestDistanceStridesSinceReset()
        {
            // 0x10 is the DistanceStridesSinceReset page (16), and the reply is handled by Parse.
            QueueMessage(RequestDataPage(4, 0x10));
        }

        /// <summary>
        /// Send the capabilities request.
        /// </summary>
        public void RequestCapabilities()
        {
            // 22 is the Capabilities page, and the reply sets Capabilities in Parse.
            QueueMessage(RequestDataPage(4, 22));
        }
    }
}
