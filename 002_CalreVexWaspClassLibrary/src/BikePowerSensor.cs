/*
 * Turns incoming bike power payloads into typed events. Parse dispatches on the first payload byte
 * to per-page decoders held as fields, and each decoder keeps its own running state across pages.
 * Every event is posted to the synchronization context when one is set, or raised inline on the
 * caller's thread otherwise. Schwinn Echelon pages are rewritten into the standard power-only
 * layout and fed through the same decoder, but only until a standard power-only page has reached a
 * subscriber. The public command methods queue eight-byte calibration or parameter pages back to
 * the sensor.
 */
namespace CalreVex.WaspClassLibrary
{
    using System;
    using System.Threading;

    public class BikePowerSensor : AntDevice
    {
        private enum DataPages
        {
            CalibrationDataPage = 0x01,
            GetSetParameters = 0x02,
            MeasurementOutput = 0x03,
            PowerOnlyDataPage = 0x10,
            WheelTorqueDataPage = 0x11,
            CrankTorqueDataPage = 0x12,
            TorquesEffectivenessPedalSmoothness = 0x13,
            CrankTorqueFrequencyDataPage = 0x20,
            SchwinnEchelonGearPage = 112,
            SchwinnEchelonDataPage1 = 0xF0,
            SchwinnEchelonDataPage2 = 0xF1,
        }

        public event EventHandler<PowerOnlyEventArgs> BikePowerOnlyEvent;
        public event EventHandler<WheelTorqueEventArgs> BikeWheelTorqueEvent;
        public event EventHandler<CrankTorqueEventArgs> BikeCrankTorqueEvent;
        public event EventHandler<CalibrationResponseEventArgs> CalibrationResponseEvent;
        public event EventHandler<MeasurementOutputDataEventArgs> MeasurementOutputDataEvent;
        public event EventHandler<CrankParametersEventArgs> CrankParametersEvent;
        public event EventHandler<TorqueEffectivenessAndPedalSmoothnessEventArgs> TorqueEffectivenessAndPedalSmoothnessEvent;
        public event EventHandler<CrankTorqueFrequencyEventArgs> CrankTorqueFrequencyEvent;

        /// <summary>
        /// The decoders live as long as the sensor, so their state carries over between pages.
        /// ClearAccumulatedData resets only the crank torque and wheel torque ones.
        /// </summary>
        private PowerOnly powerOnly;
        private WheelTorque wheelTorque;
        private CrankTorque crankTorque;
        private CrankTorqueFrequency CTFSensor;
        private TorqueEffectivenessAndPedalSmoothness teps;

        /// <summary>
        /// Set once a standard power-only page reaches a subscriber and never cleared. After that,
        /// Echelon pages are no longer converted.
        /// </summary>
        private bool _antPlusPowerOnlyDataPageReceived;
        /// <summary>
        /// Set by the first Echelon data page 2. Echelon data page 1 is converted only after this.
        /// </summary>
        private bool _schwinnPageReceived;

        /// <summary>
        /// Taken from the low nibble of byte 3 of the Echelon gear page and copied onto standard
        /// power-only events.
        /// </summary>
        public byte Gear { get; internal set; }
        /// <summary>
        /// Passed into every wheel torque decode, so a new value applies from the next wheel torque
        /// page.
        /// </summary>
        public double WheelCircumference { get; set; }

        internal BikePowerSensor(SynchronizationContext ctx, AntData antData)
            : base(ctx, antData)
        {
            this.powerOnly = new PowerOnly();
            this.wheelTorque = new WheelTorque();
            this.crankTorque = new CrankTorque();
            this.CTFSensor = new CrankTorqueFrequency();
            this.teps = new TorqueEffectivenessAndPedalSmoothness();
            Gear = 0;

            WheelCircumference = 2.07;
        }

        public override void Parse(AntData antData)
        {
            // Base parsing runs for every page, before the page dispatch.
            base.Parse(antData);

            switch ((DataPages)antData.Payload[0])
            {
                case DataPages.CalibrationDataPage:
                    var calibrationResponse = new CalibrationResponseEventArgs(antData);
                    if (0x10 == antData.Payload[1]) // This is a CTF sensor auto-zero
                    {
                        // The offset is stored on the CTF decoder before any subscriber sees the
                        // calibration response.
                        CTFSensor.Offset = calibrationResponse.Offset;
                    }
                    // The handler is copied to a local before the null check so that a concurrent
                    // unsubscribe cannot null it between the check and the call. The same pattern
                    // repeats in every case.
                    var handler1 = CalibrationResponseEvent;
                    if (handler1 != null)
                    {
                        if (syncCtx != null)
                            syncCtx.Post(_ => handler1(this, calibrationResponse), null);
                        else
                            handler1(this, calibrationResponse);
                    }
                    break;
                case DataPages.GetSetParameters:
                    var cp = new CrankParametersEventArgs(antData);
                    var handler2 = CrankParametersEvent;
                    if (handler2 != null)
                    {
                        if (syncCtx != null)
                            syncCtx.Post(_ => handler2(this, cp), null);
                        else
                            handler2(this, cp);
                    }
                    break;
                case DataPages.MeasurementOutput:
                    var mod = new MeasurementOutputDataEventArgs(antData);
                    var handler3 = MeasurementOutputDataEvent;
                    if (handler3 != null)
                    {
                        if (syncCtx != null)
                            syncCtx.Post(_ => handler3(this, mod), null);
                        else
                            handler3(this, mod);
                    }
                    break;
                case DataPages.PowerOnlyDataPage:
                    var powerOnlyData = this.powerOnly.Parse(antData, false);
                    // A null result ends processing of this page with no event.
                    if (powerOnlyData == null) return;
                    var handler4 = BikePowerOnlyEvent;
                    if (handler4 != null)
                    {
                        // The flag is set only inside this branch, so with no subscriber, Echelon
                        // pages keep being converted.
                        _antPlusPowerOnlyDataPageReceived = true;
                        powerOnlyData.Gear = Gear;
                        if (syncCtx != null)
                            syncCtx.Post(_ => handler4(this, powerOnlyData), null);
                        else
                            handler4(this, powerOnlyData);
                    }
                    break;
                case DataPages.WheelTorqueDataPage:
                    var wheelTorqueData = this.wheelTorque.Parse(antData, this.WheelCircumference);
                    if (wheelTorqueData == null) return;
                    var handler5 = BikeWheelTorqueEvent;
                    if (handler5 != null)
                    {
                        if (syncCtx != null)
                            syncCtx.Post(_ => handler5(this, wheelTorqueData), null);
                        else
                            handler5(this, wheelTorqueData);
                    }
                    break;
                case DataPages.CrankTorqueDataPage:
                    var crankTorqueData = this.crankTorque.Parse(antData);
                    if (crankTorqueData == null) return;
                    var handler6 = BikeCrankTorqueEvent;
                    if (handler6 != null)
                    {
                        if (syncCtx != null)
                            syncCtx.Post(_ => handler6(this, crankTorqueData), null);
                        else
                            handler6(this, crankTorqueData);
                    }
                    break;
                case DataPages.TorquesEffectivenessPedalSmoothness:
                    var tepsData = this.teps.Parse(antData);
                    var handler7 = TorqueEffectivenessAndPedalSmoothnessEvent;
                    // The TEPS result is computed either way, but the event fires only when the
                    // decoder marks the page as a new event.
                    if (handler7 != null && teps.IsNewEvent)
                    {
                        if (syncCtx != null)
                            syncCtx.Post(_ => handler7(this, tepsData), null);
                        else
                            handler7(this, tepsData);
                    }
                    break;
                case DataPages.CrankTorqueFrequencyDataPage:
                    var ctf = this.CTFSensor.Parse(antData);
                    if (ctf == null) return;
                    var handler8 = CrankTorqueFrequencyEvent;
                    if (handler8 != null)
                    {
                        if (syncCtx != null)
                            syncCtx.Post(_ => handler8(this, ctf), null);
                        else
                            handler8(this, ctf);
                    }
                    break;
                case DataPages.SchwinnEchelonGearPage:
                    Gear = (byte)(antData.Payload[3] & 0x0F);

                    // Unlike data page 1, the gear page itself is converted and raised as power
                    // data.
                    if (!_antPlusPowerOnlyDataPageReceived)
                        SendEchelonData(antData);
                    break;
                case DataPages.SchwinnEchelonDataPage1:
                    // Requires a page 2 to have been seen first.
                    if (!_antPlusPowerOnlyDataPageReceived && _schwinnPageReceived)
                        SendEchelonData(antData);
                    break;

                case DataPages.SchwinnEchelonDataPage2:
                    _schwinnPageReceived = true;
                    break;
                default:
                    // Pages not listed fall through to the base class's common-page handling.
                    base.ParseCommonDataPages(antData);
                    break;
            }
        }

        /// <summary>
        /// Compares wrapping 8-bit event counters. A higher count is new, and a lower one is new
        /// only when the forward distance across the wrap is under 127. For example, previous 250
        /// and current 3 gives 256 + 3 - 250 = 9, so true, while previous 10 and current 5 gives
        /// 251, so false. Equal counts are never new.
        /// </summary>
        internal static bool IsNewEvent(byte eventCount, byte previousEventCount)
        {
            if (eventCount > previousEventCount) return true;

            if (eventCount < previousEventCount)
            {
                if (((256 + eventCount) - previousEventCount) < 127) return true;
            }

            return false;
        }

        private void SendEchelonData(AntData antData)
        {
            // The caller's payload is overwritten in place, so this copy keeps the original
            // Echelon bytes for the cadence, power and gear reads below.
            var c = (byte[])antData.Payload.Clone();
            // Echelon byte 4 becomes the cadence at byte 3, and Echelon bytes 1 and 2 fill bytes 4
            // to 7 twice, so both power fields carry the same value. The event count is 0 for
            // every converted page.
            antData.Payload[0] = (byte)DataPages.PowerOnlyDataPage;
            antData.Payload[1] = 0; // Event Count
            antData.Payload[2] = 0xFF; // Pedal Power
            antData.Payload[3] = c[4]; // Instantaneous Cadence
            antData.Payload[4] = c[1]; // Byte swap power data
            antData.Payload[5] = c[2]; // Byte swap power data (LSB)
            antData.Payload[6] = c[1]; // Byte swap power data
            antData.Payload[7] = c[2];

            var echelonPowerData = this.powerOnly.Parse(antData, true);
            if (echelonPowerData != null)
            {
                // The gear comes from the copied byte 3 of this page, not from the Gear property.
                echelonPowerData.Gear = (byte)(c[3] & 0x0F);
                var handler4 = BikePowerOnlyEvent;
                if (handler4 != null)
                {
                    // Trace output is written only when someone is subscribed.
                    System.Diagnostics.Trace.WriteLine(string.Format("Schwinn Echelon power={0} cadence={1} gear={2}",
                        echelonPowerData.InstantaneousPower, echelonPowerData.InstantaneousCadence, echelonPowerData.Gear),
                        DateTime.Now.ToString("HH:mm:ss.ffff"));
                    if (syncCtx != null)
                        syncCtx.Post(_ => handler4(this, echelonPowerData), null);
                    else
                        handler4(this, echelonPowerData);
                }
            }
        }

        public void ManualZero()
        {
            // Queued as a calibration page with sub-page 0xAA and 0xFF in the remaining six bytes.
            QueueMessage(0x00, new Byte[] {
                (byte)DataPages.CalibrationDataPage, // Data page
				0xAA, // Sub page
				0xFF,
                0xFF,
                0xFF,
                0xFF,
                0xFF,
                0xFF
            });
        }

        public void AutoZeroConfiguration(AutoZero configuration)
        {
            // The AutoZero value is sent as the third byte, truncated to one byte by the cast.
            QueueMessage(0x00, new Byte[] { (byte)DataPages.CalibrationDataPage,
                0xAB,
                (byte)configuration,
                255,
                255,
                255,
                255,
                255
                });
        }

        public override void ClearAccumulatedData()
        {
            this.crankTorque.ClearAccumulatedValues();
            this.wheelTorque.ClearAccumulatedValues();
        }

        public void GetBicycleParameters()
        {
            // The reply arrives later through Parse, as a CrankParametersEvent.
            QueueMessage(0x00, RequestDataPage(0x01, 0xFF, 0x04, (byte)DataPages.GetSetParameters));
        }

        public void SetCrankLength(double crankLength)
        {
            // The range check keeps the encoded byte between 0 and 253.
            if (crankLength < 110.0 || crankLength > 236.5)
                throw new ArgumentOutOfRangeException("crankLength", "The crank length is invalid. It must be between 110mm and 236.5mm.");

            // The encoding is (length - 110) / 0.5, truncated: 172.5 mm sends 125, and 172.7 mm
            // also sends 125. CrankParametersEventArgs decodes it back as byte * 0.5 + 110.
            QueueMessage(0x00, new byte[] {
                (byte)DataPages.GetSetParameters,
                0x01, // Subpage = 1
				0xFF, // Reserved
				0xFF, // Reserved
				(byte)((crankLength - 110.0) / 0.5), // Crank length (resolution of 0.5mm)
				0x00, // Reserved
				0x00, // Reserved
				0xFF
            });
        }

        public void GetCustomCalibrationParameters()
        {
            QueueMessage(0x00, new Byte[] {
                (byte)DataPages.CalibrationDataPage,
                0xBA, // Subpage = 0xBA
				0xFF, // Reserved
				0xFF, // Reserved
				0xFF, // Reserved
				0xFF, // Reserved
				0xFF, // Reserved
				0xFF // Reserved
            });
        }

        public void SetCustomCalibrationParameters(byte[] parameters)
        {
            // The six bytes follow the page byte and sub-page 0xBC, in order.
            if (parameters.Length != 6)
                throw new ArgumentException("The length of the parameters must be 6 bytes.");

            QueueMessage(0x00, new Byte[] {
                (byte)DataPages.CalibrationDataPage,
                0xBC,
                parameters[0],
				parameters[1],
				parameters[2],
				parameters[3],
				parameters[4],
				parameters[5]
            });
        }

        protected override void TimeoutHandler()
        {
            base.TimeoutHandler();
            // Base timeout handling runs first. The power-only decoder then builds a timeout
            // message for this device, which is raised through the normal power-only event.
            var message = this.powerOnly.Timeout(base.ExtendedDeviceNumber);
            var handler = BikePowerOnlyEvent;
            if (handler != null)
            {
                if (syncCtx != null)
                    syncCtx.Post(_ => handler(this, message), null);
                else
                    handler(this, message);
            }
        }

        /// <summary>
        /// Returns how far a rolling counter advanced, and moves previous to the raw current only
        /// when an advance or a large backward step is accepted. With rollover 256: previous 250
        /// and current 5 lifts current to 261, returns 11 and sets previous to 5. Previous 10 and
        /// current 200 returns 0 and leaves previous unchanged. Previous 100 and current 98 returns
        /// 0 and keeps 100. Previous 100 and current 90 returns 0 and resets previous to 90.
        /// </summary>
        internal static int AccumulateCounts(ref int previous, int current, int rolloverValue = 256)
        {
            int delta = 0;
            // The raw value is kept because current may be lifted by a roll below, while previous
            // must store the raw count.
            var old = current;

            if (current + (rolloverValue / 2) < previous)// Adding a half roll to see if it helps the rollover confusion in chainless mode
                current += rolloverValue;

            if (current - (rolloverValue / 2) > previous)// Adding a half roll to see if it helps the rollover confusion in chainless mode
                return delta;
            else if (current > previous || (previous - current) > 4)
            {
                delta = (previous > current) ? 0 : (current - previous);
                previous = old;
            }

            return delta;
        }
    }
}
