/*
 * Tracks heart rate zone thresholds and time in each zone for a monitor reached through its owning
 * HeartRateMonitor, and builds command payloads that it hands to that owner's QueueMessage. Parse
 * reads configuration-page payloads into two 14-entry arrays and returns a copied snapshot of
 * both. The setter and request methods only queue bytes; the arrays change only when Parse later
 * sees a matching page. The static helpers sort manufacturer and model pairs into the Rhythm Plus
 * and Rhythm24 variants.
 */
using System.Diagnostics;
using System.Linq;

// ReSharper disable InconsistentNaming

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// Heart rate monitor ANT class.
    /// </summary>
    public class RhythmPlusHeartRateMonitor
    {
        /// <summary>
        /// Owning heart rate monitor.
        /// </summary>
        protected HeartRateMonitor _parent;

        #region PROPERTIES
        /// <summary>
        /// Rhythm Plus Heart Rate Monitor Event
        /// </summary>
        public RhythmPlusMessageEventArgs
            RhythmPlusMessageEvent
            { get; private set; }

        /// <summary>
        /// Number of zones.
        /// </summary>
        public static int NumberOfZones = 14;

        /// <summary>
        /// Time in each zone.
        /// </summary>
        public int[] TimeInZone { get; private set; } = new int[NumberOfZones];

        /// <summary>
        /// Configured zone limits.
        /// </summary>
        public int[] ZoneSetpoint { get; private set; } = new int[NumberOfZones];

        /// <summary>
        /// Heart rate monitor commands.
        /// </summary>
        internal enum Commands
        {
            /// <summary>
            /// Set and get share base 0, so command byte n both writes and reports the threshold
            /// for zone n.
            /// </summary>
            HeartRateCommandSetThresholdBase = 0x00,
            HeartRateCommandGetThresholdBase = HeartRateCommandSetThresholdBase,
            HeartRateCommandResetTimeInZone = 0x10,
            HeartRateCommandResetInterval = 0x11,
            HeartRateCommandRequestPowerDown = 0x12,
            HeartRateCommandSaveThresholds = 0x13,
            HeartRateCommandResponseButtonPressEvent = 0x14,
            /// <summary>
            /// Request and response share base 0x80, so zone n's time is both asked for and
            /// reported under 0x80 + n.
            /// </summary>
            HeartRateCommandResponseTimeInZoneBase = 0x80,
            HeartRateCommandRequestTimeInZoneBase = 0x80
        }

        /// <summary>
        /// Data pages.
        /// </summary>
        internal enum DataPages
        {
            /// <summary>
            /// 0x70 is the first payload byte of every command built here and the only page Parse
            /// accepts.
            /// </summary>
            Configuration = 0x70,
        }
        #endregion

        /// <summary>
        /// Usage of the threshold value.
        /// </summary>
        private enum ThresholdUsage
        {
            /// <summary>
            /// SetZoneThreshold always sends AccumulateTimeInZone (2) as its fourth byte.
            /// </summary>
            DisplaySetting = 1,
            AccumulateTimeInZone = 2,
        }

        /// <summary>
        /// Perform initializations.
        /// </summary>
        /// <param name="parent"></param>
        internal RhythmPlusHeartRateMonitor(HeartRateMonitor parent)
        {
            _parent = parent;
            // -1 marks a zone with no reported value, and snapshots carry -1 for zones the device
            // has not reported yet.
            for (var i = 0; i < NumberOfZones; i += 1)
            {
                ZoneSetpoint[i] = -1;
                TimeInZone[i] = -1;
            }
        }

        /// <summary>
        /// Parse ANT events.
        /// </summary>
        /// <param name="antData"></param>
        /// <returns></returns>
        public RhythmPlusMessageEventArgs Parse(AntData antData)
        {
            RhythmPlusMessageEventArgs msg = null;
            // Any other page returns null, so callers must handle a null result.
            if (antData.Payload[0] == (byte) DataPages.Configuration)
            {
                var zoneSel = antData.Payload[1];
                // The byte subtraction wraps: 0x83 gives zone 3, while a threshold byte such as
                // 0x05 gives 0x85 (133), which fails the range test below.
                var zoneSelMask = (byte) (zoneSel - 0x80);
                // Bytes 0 to 13 are threshold reports, and payload byte 2 holds that zone's
                // setpoint.
                if (zoneSel < NumberOfZones)
                {
                    // Threshold value.
                    ZoneSetpoint[zoneSel] = antData.Payload[2];

                    Trace.WriteLine(
                        $"Zone setpoint[{zoneSel}] = {ZoneSetpoint[zoneSel]}",
                        System.DateTime.Now.ToString("HH:mm:ss.ffff"));
                }
                else if (zoneSel !=
                         (byte) Commands.HeartRateCommandResetTimeInZone 
                         && 
                         zoneSelMask < NumberOfZones)
                {
                    // Time response.
                    TimeInZone[zoneSelMask] =
                        System.BitConverter.ToUInt16(
                            antData.Payload.Skip(2).ToArray(),
                            0);
                    // Time reply example: payload 70 83 2C 01 gives zone 3 and, read low byte
                    // first on a little-endian host, 0x012C = 300.
                    Trace.WriteLine(
                        $"Time In Zone {zoneSelMask} = {TimeInZone[zoneSelMask]}",
                        System.DateTime.Now.ToString("HH:mm:ss.ffff"));
                }

                // A snapshot is built for every 0x70 page, even one matching neither branch, and
                // it copies the arrays so that later parses leave it unchanged.
                msg = new RhythmPlusMessageEventArgs(antData, TimeInZone, ZoneSetpoint);
            }

            return msg;
        }

        /// <summary>
        /// Manufacturer 83 with model 0 or 2 is the Rhythm Plus.
        /// </summary>
        internal static bool IsRhythmPlus(ushort mfr, ushort model)
        {
            const byte RhythmModel1 = 0x00;
            const byte RhythmModel2 = 0x02;
            return mfr == 83 && (model == RhythmModel1 || model == RhythmModel2);
        }

        /// <summary>
        /// Manufacturer 83 with model 1 is the Rhythm24.
        /// </summary>
        internal static bool IsRhythm24(ushort mfr, ushort model)
        {
            const byte Rhythm24Model = 0x01;
            return mfr == 83 && model == Rhythm24Model;
        }

        internal static bool IsRhythmPlusOr24(ushort mfr, ushort model)
        {
            return IsRhythm24(mfr, model) || IsRhythmPlus(mfr, model);
        }

        /// <summary>
        /// This function clears the accumulated time in each of the 14 zones.
        /// </summary>
        public void ResetTimeInZone()
        {
            // Sends 70 10 00 00 and leaves the local TimeInZone values as they are until new time
            // replies arrive.
            _parent.QueueMessage(new byte[]
            {
                (byte) DataPages.Configuration,
                (byte) Commands.HeartRateCommandResetTimeInZone,
                0x00,
                0x00
            });
        }

        /// <summary>
        /// Set the zone heart rate threshold.
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="hr"></param>
        /// <returns></returns>
        public bool SetZoneThreshold(byte zone, byte hr)
        {
            // Zones above 13 are rejected without queueing anything, and byte input cannot be
            // negative.
            if (zone > NumberOfZones - 1)
                return false;

            // Example: zone 5 at 150 bpm queues 70 05 96 02.
            _parent.QueueMessage(new byte[]
            {
                (byte) DataPages.Configuration,
                (byte) ((byte) Commands.HeartRateCommandSetThresholdBase + zone),
                hr,
                (byte)ThresholdUsage.AccumulateTimeInZone
            });

            return true;
        }

        /// <summary>
        /// This function requests the time in zone 0-13.
        /// </summary>
        /// <param name="zone"></param>
        /// <returns></returns>
        public virtual bool RequestTimeInZone(byte zone)
        {
            if (zone > NumberOfZones - 1)
                return false;
            
            // This base form differs from the Rhythm24 override: for zone 2 it queues 46 FF FF 82
            // 00 04 70 01.
            _parent.QueueMessage(new byte[] {
                0x46,
                0xFF,
                0xFF,
                (byte)((byte)Commands.HeartRateCommandRequestTimeInZoneBase + zone),
                0x00,
                0x04,
                (byte)DataPages.Configuration,
                (byte)1
            });

            // True means only that the request was queued, not that a reply arrived.
            return true;
        }

    }
}
