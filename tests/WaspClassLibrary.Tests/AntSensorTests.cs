/*
 * Runs each ANT+ profile end to end: a BridgeCore holds one or more AntSensor entries, a Loopback
 * connects the library's WASP objects to it, and AntPlusDevices turns the traffic into typed
 * devices whose events and properties the tests check. Most tests let the bridge stream sensor
 * pages on its own, while Feed pushes chosen raw pages so that counter wraps, repeats, signed
 * fields and timeouts can be traced exactly. The geocache test shares one cache between two hosts
 * and switches the process time zone, restoring it in a finally block.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using CalreVex.WaspClassLibrary;
using CalreVex.WaspClassLibrary.FitnessEquipmentControls;
using WaspBridge;
using Xunit;

namespace WaspClassLibrary.Tests
{
    /// <summary>ANT+ profiles through AntPlusDevices, fed by the stand-in bridge.</summary>
    public class AntSensorTests
    {
        /// <summary>
        /// Builds a bridge that knows only the given sensor and returns the device of type T that
        /// ControlChannelTests.Announced yields. The Loopback comes back through out, so the caller
        /// disposes it with using.
        /// </summary>
        private static T Streamed<T>(AntSensor sensor, out Loopback net) where T : AntDevice
        {
            BridgeCore core = new BridgeCore();
            core.Sensors.Add(sensor);
            net = new Loopback(core);
            return ControlChannelTests.Announced<T>(net, out _);
        }

        private static void Feed(Loopback net, AntSensor sensor, byte[] page)
        {
            // Wraps one hand-built 8-byte page in the sensor's frame and a core packet, then sends
            // it over the "AN" channel. The sensor does not have to be registered with the core,
            // so tests can inject exact pages.
            net.Bridge.Send("AN", net.Core.Packet(0x12, sensor.Frame(page)));
        }

        [Fact]
        public void HeartRateAndPreviousBeatTime()
        {
            // At 72 beats per minute one beat lasts 60/72 s, which is 853.33 in 1/1024 s units.
            // That is why the beat-time difference may land on 853 or 854.
            HeartRateMonitor monitor = Streamed<HeartRateMonitor>(new AntSensor("hr", 120, 500, 72), out Loopback net);
            using (net)
            {
                HeartRateMonitorPage4MessageEventArgs page4 = null;
                // The handler keeps the last page-4 event and ignores other page types, because a
                // plain assignment would overwrite it with null.
                monitor.HeartRateMessageEvent += (s, e) => page4 = e as HeartRateMonitorPage4MessageEventArgs ?? page4;
                Assert.True(Loopback.WaitFor(() => page4 != null));
                Assert.Equal(72, page4.ComputedHeartrate);
                // The difference is cast to ushort so the check still holds when BeatTime has
                // wrapped past PreviousBeatTime.
                Assert.InRange((ushort)(page4.BeatTime - page4.PreviousBeatTime), 853, 854);
            }
        }

        [Fact]
        public void RhythmMonitorsKeepZoneThresholdsAndTimesInZone()
        {
            BridgeCore core = new BridgeCore();
            core.Sensors.Add(new AntSensor("hr", 120, 1700, 72, 83, 0));
            core.Sensors.Add(new AntSensor("hr", 120, 1701, 72, 83, 1));
            core.Sensors.Add(new AntSensor("hr", 120, 1702, 72));
            // Three monitors are registered: two with extra arguments (83 with 0, and 83 with 1)
            // and one plain. The test expects the first two to expose different RhythmPlus types
            // and the third none.
            using (Loopback net = new Loopback(core, 50))
            {
                net.Found();
                AntPlusDevices devices = new AntPlusDevices(net.Wasps);
                devices.AntPlusDeviceEvent += (s, e) => { };
                Assert.True(Loopback.WaitFor(() => devices.HeartRateMonitors.Count == 3));
                // Sorting by ExtendedDeviceNumber links monitors[0..2] to sensors 1700, 1701 and
                // 1702, whatever order discovery took.
                HeartRateMonitor[] monitors = devices.HeartRateMonitors.Values.OrderBy(m => m.ExtendedDeviceNumber).ToArray();
                foreach (HeartRateMonitor monitor in monitors)
                {
                    monitor.GetStrongestWasp();
                    monitor.RequestProductInformation();
                }
                // RhythmPlus is checked only after every monitor has a Manufacturer, meaning the
                // product-information replies have arrived.
                Assert.True(Loopback.WaitFor(() => monitors.All(m => m.Manufacturer != null)));
                // The test compares GetType with typeof so that the exact class must match and a
                // subclass fails.
                Assert.Equal(typeof(RhythmPlusHeartRateMonitor), monitors[0].RhythmPlus.GetType());
                Assert.IsType<Rhythm24HeartRateMonitor>(monitors[1].RhythmPlus);
                Assert.Null(monitors[2].RhythmPlus);

                foreach (RhythmPlusHeartRateMonitor rhythm in monitors.Take(2).Select(m => m.RhythmPlus))
                {
                    Assert.True(rhythm.SetZoneThreshold(2, 60));
                    Assert.True(Loopback.WaitFor(() => rhythm.ZoneSetpoint[2] == 60));
                    // The sleep lets time build up in zone 2 after the threshold is set, so at
                    // least one unit is counted. Zone 3 is expected to stay at zero.
                    Thread.Sleep(2500);
                    rhythm.RequestTimeInZone(2);
                    rhythm.RequestTimeInZone(3);
                    Assert.True(Loopback.WaitFor(() => rhythm.TimeInZone[2] >= 1 && rhythm.TimeInZone[3] == 0));
                    int before = rhythm.TimeInZone[2];
                    rhythm.ResetTimeInZone();
                    rhythm.RequestTimeInZone(2);
                    // After the reset, a fresh zone-2 request must report less than before, which
                    // shows the reset reached the sensor and not just the local copy.
                    Assert.True(Loopback.WaitFor(() => rhythm.TimeInZone[2] < before));
                }
            }
        }

        [Fact]
        public void PowerOnlyAveragePowerAndCadence()
        {
            BikePowerSensor power = Streamed<BikePowerSensor>(new AntSensor("power", 11, 600, 215, 88), out Loopback net);
            using (net)
            {
                PowerOnlyEventArgs reading = null;
                // Events with a zero AccumulatedEventCount are skipped, so the asserts read a page
                // that reports real power and cadence.
                power.BikePowerOnlyEvent += (s, e) => { if (e.AccumulatedEventCount > 0) reading = e; };
                Assert.True(Loopback.WaitFor(() => reading != null));
                Assert.Equal(215, reading.AveragePower);
                Assert.Equal(88, reading.InstantaneousCadence);
                Assert.False(reading.IsStopped);

                // Measurement output: scale factor and value are signed (-100 x 2^-3).
                MeasurementOutputDataEventArgs measurement = null;
                power.MeasurementOutputDataEvent += (s, e) => measurement = e;
                // The value bytes 0x9C,0xFF are little-endian 0xFF9C, which is -100 as a signed
                // number, and 0xFD is a scale of -3. The result is -100 × 2^-3 = -12.5, so both
                // fields must be read as signed.
                Feed(net, new AntSensor("power", 11, 600), new byte[] { 0x03, 0x01, 0x08, 0xFD, 0x00, 0x04, 0x9C, 0xFF });
                Assert.True(Loopback.WaitFor(() => measurement != null));
                Assert.Equal(-3, measurement.ScaleFactor);
                Assert.Equal(-12.5, measurement.MeasuredValue, 3);
            }
        }

        [Fact]
        public void CadenceAndSpeedFromTwoFramesAcrossARollover()
        {
            AntSensor sensor = new AntSensor("speedcadence", 121, 700);
            using (Loopback net = new Loopback())
            {
                net.Found();
                AntDevice found = null;
                AntPlusDevices devices = new AntPlusDevices(net.Wasps);
                devices.AntPlusDeviceEvent += (s, e) => found = e.Device;
                BikeSpeedAndCadenceMessageEventArgs reading = null;
                int readings = 0;
                // Each page holds a cadence time and count, then a speed time and count, all
                // little-endian. The first page sets the baseline: time 0xFDE8 (65000), cadence
                // count 0xFFFF, speed count 100. It also makes the device known.
                Feed(net, sensor, new byte[] { 0xE8, 0xFD, 0xFF, 0xFF, 0xE8, 0xFD, 100, 0 });
                Assert.True(Loopback.WaitFor(() => found != null));
                ((BikeSpeedAndCadenceSensor)found).BikeSpeedAndCadenceMessageEvent += (s, e) => { reading = e; readings++; };
                // Time 0x01E8 (488) follows 65000 across the 16-bit wrap, so 488 + 65536 − 65000 =
                // 1024 ticks, which is one second. Cadence goes from 0xFFFF to 0 (one revolution,
                // 60 rpm) and speed goes from 100 to 102 (2 × 2.07 per second).
                Feed(net, sensor, new byte[] { 0xE8, 0x01, 0x00, 0x00, 0xE8, 0x01, 102, 0 });
                Assert.True(Loopback.WaitFor(() => reading != null));
                Assert.Equal(60, reading.InstantaneousCadence, 3);
                Assert.Equal(2 * 2.07, reading.InstantaneousSpeed, 3);
                Assert.Equal(0x01E8 / 1024.0, reading.CadenceTimestamp, 6);
                // Both overflow flags report that the new timestamps are lower than the previous
                // ones.
                Assert.True(reading.CadenceTimestampOverflow && reading.SpeedTimestampOverflow);

                // A repeated page raises nothing; the next new event does.
                Feed(net, sensor, new byte[] { 0xE8, 0x01, 0x00, 0x00, 0xE8, 0x01, 102, 0 });
                Feed(net, sensor, new byte[] { 0xE8, 0x05, 0x02, 0x00, 0xE8, 0x05, 104, 0 });
                Assert.True(Loopback.WaitFor(() => readings >= 2));
                // After the wait the test sleeps 200 ms and then requires exactly two readings. A
                // late event from the repeated page would therefore still fail the test.
                System.Threading.Thread.Sleep(200);
                Assert.Equal(2, readings);
                // The new time 0x05E8 is above 0x01E8, so this step has no wrap.
                Assert.False(reading.CadenceTimestampOverflow);
            }
        }

        [Fact]
        public void SpeedSensorKeepsTheSpeed()
        {
            BikeSpeedSensor sensor = Streamed<BikeSpeedSensor>(new AntSensor("speed", 123, 750, 18), out Loopback net);
            using (net)
                Assert.True(Loopback.WaitFor(() => sensor.InstantaneousSpeed > 4 && sensor.InstantaneousSpeed < 6));
        }

        [Fact]
        public void StrideSpeed()
        {
            SdmPod pod = Streamed<SdmPod>(new AntSensor("stride", 124, 800, 3.5, 84), out Loopback net);
            using (net)
                Assert.True(Loopback.WaitFor(() => pod.InstantaneousSpeed == 3.5));
        }

        [Fact]
        public void FitnessEquipmentGeneralData()
        {
            FitnessEquipment trainer = Streamed<FitnessEquipment>(new AntSensor("fe", 17, 900, 36), out Loopback net);
            using (net)
            {
                GeneralDataMessageEventArgs general = null;
                trainer.FitnessEquipmentEvent += (s, e) => general = e as GeneralDataMessageEventArgs ?? general;
                Assert.True(Loopback.WaitFor(() => general != null));
                Assert.Equal(10.0, general.InstantaneousSpeed, 3);
                Assert.Equal(EquipmentType.Trainer, general.Equipment);

                // Calories counted across the counter's wrap; a decline is a negative incline.
                GeneralMetabolicMessageEventArgs metabolic = null;
                GeneralSettingsMessageEventArgs settings = null;
                trainer.FitnessEquipmentEvent += (s, e) => { metabolic = e as GeneralMetabolicMessageEventArgs ?? metabolic; settings = e as GeneralSettingsMessageEventArgs ?? settings; };
                AntSensor fe = new AntSensor("fe", 17, 900);
                // Byte 6 is the calorie counter: 250, then 4. A one-byte counter that wraps gives
                // 4 + 256 − 250 = 10 calories, which is the value asserted below.
                Feed(net, fe, new byte[] { 0x12, 0xFF, 0x52, 0x03, 0x94, 0x11, 250, 0x31 });
                Feed(net, fe, new byte[] { 0x12, 0xFF, 0x52, 0x03, 0x94, 0x11, 4, 0x31 });
                // Incline bytes 0x0C,0xFE form little-endian 0xFE0C. Read as signed, that is -500,
                // which gives -5.0 in hundredths.
                Feed(net, fe, new byte[] { 0x11, 0xFF, 0xFF, 0xD8, 0x0C, 0xFE, 0x10, 0x30 });
                // The wait is on the settings page alone, since it is the last page fed.
                Assert.True(Loopback.WaitFor(() => settings != null));
                Assert.Equal(10, metabolic.AccumulatedCaloriesBurned);
                Assert.Equal(-5.0, settings.Incline, 3);
            }
        }

        [Fact]
        public void EnvironmentTemperature()
        {
            EnvironmentSensor sensor = Streamed<EnvironmentSensor>(new AntSensor("env", 25, 1000, 23.5), out Loopback net);
            using (net)
            {
                TemperatureEventArgs temperature = null;
                sensor.TemperatureEvent += (s, e) => temperature = e;
                Assert.True(Loopback.WaitFor(() => temperature != null));
                Assert.Equal(23.5, temperature.CurrentTemperature, 3);
            }
        }

        [Fact]
        public void GeocacheId()
        {
            Geocache cache = Streamed<Geocache>(new AntSensor("geocache", 19, 1100, 123456789), out Loopback net);
            using (net)
                Assert.True(Loopback.WaitFor(() => cache.ID == "123456789"));
        }

        /// <summary>One host programs the cache (south and west, a hint longer than its pages);
        /// another, knowing nothing of it, reads it, logs a visit in a zone east of UTC and asks
        /// for a token; the first reads the visit back.</summary>
        [Fact]
        public void GeocacheIsProgrammedReadVisitedAndAuthenticated()
        {
            BridgeCore core = new BridgeCore();
            core.Sensors.Add(new AntSensor("geocache", 19, 1110, 1));
            // The previous TZ value is saved so the finally block can restore it, even if it was
            // unset.
            string zone = Environment.GetEnvironmentVariable("TZ");
            // In POSIX naming "Etc/GMT-3" is three hours east of UTC. ClearCachedData makes
            // TimeZoneInfo read TZ again instead of keeping the cached local zone.
            Environment.SetEnvironmentVariable("TZ", "Etc/GMT-3");
            TimeZoneInfo.ClearCachedData();
            try
            {
                using (Loopback net = new Loopback(core, 50))
                {
                    Geocache owner = ControlChannelTests.Announced<Geocache>(net, out _);
                    owner.GetStrongestWasp();
                    owner.ID = "TREE42";
                    owner.PIN = 4711;
                    owner.NextStageLatitudeCoordinate = -45.5;
                    owner.NextStageLongitudeCoordinate = -7.25;
                    // Pages 5 to 31 hold 162 characters of it.
                    string hint = string.Concat(Enumerable.Repeat("Under the old bridge. ", 8));
                    owner.Hint = hint;
                    owner.Program(true);
                    // The finder starts once the cache broadcasts its new ID page: a geocache
                    // parses a page again only after another page came between.
                    Assert.True(Loopback.WaitFor(() => core.Received.Any(r => r.Code == 1 && r.Data.Length > 7 && r.Data[1] == 0x5E && r.Data[7] == 0)));
                    Thread.Sleep(200);

                    Geocache finder = ControlChannelTests.Announced<Geocache>(net, out _);
                    // The finder reads the ID padded with spaces to nine characters, and it may
                    // take up to 10 s to see it.
                    Assert.True(Loopback.WaitFor(() => finder.ID == "TREE42   ", 10000));
                    finder.GetStrongestWasp();
                    finder.RequestPinPage();
                    Assert.True(Loopback.WaitFor(() => finder.PIN == 4711));
                    // Pages 0 through 31 are counted, and the next assert checks that nothing with
                    // byte 7 between 32 and 63 reached the bridge.
                    Assert.Equal(32, finder.PagesProgrammed);
                    Assert.DoesNotContain(core.Received, r => r.Code == 1 && r.Data.Length > 7 && r.Data[1] == 0x5E && r.Data[7] is > 31 and < 0x40);
                    finder.RequestProgrammedPages();
                    // Only the first 162 characters come back, which matches what pages 5 to 31
                    // can hold.
                    Assert.True(Loopback.WaitFor(() => finder.Hint == hint.Substring(0, 162), 10000));
                    Assert.Equal(-45.5, finder.NextStageLatitudeCoordinate, 6);
                    Assert.Equal(-7.25, finder.NextStageLongitudeCoordinate, 6);
                    // The count is zero before LogVisit, so the later count of 1 on the owner can
                    // only come from the finder's visit.
                    Assert.Equal(0, finder.NumberOfVisits);

                    finder.LogVisit();
                    AuthenticationTokenEventArgs token = null;
                    // The handler is attached before the request so the reply cannot be missed.
                    finder.AuthenticationTokenEvent += (s, e) => token = e;
                    finder.RequestAuthenticationToken(0x1234, 0xCAFEF00D);
                    Assert.True(Loopback.WaitFor(() => token != null));
                    // The expected token is SHA-256 over the little-endian bytes of 0x1234 and
                    // 0xCAFEF00D, cut to 7 bytes and padded with one zero byte, then read as a
                    // little-endian ulong.
                    byte[] expected = SHA256.HashData(new byte[] { 0x34, 0x12, 0x0D, 0xF0, 0xFE, 0xCA }).Take(7).Concat(new byte[1]).ToArray();
                    Assert.Equal(BitConverter.ToUInt64(expected, 0), token.AuthenticationToken);

                    // The owner asks for the PIN page again and waits for 32 programmed pages
                    // before it requests the pages. This keeps it from reading the visit data too
                    // early.
                    owner.RequestPinPage();
                    Assert.True(Loopback.WaitFor(() => owner.PagesProgrammed == 32));
                    owner.RequestProgrammedPages();
                    Assert.True(Loopback.WaitFor(() => owner.NumberOfVisits == 1, 10000));
                    // The visit is taken in a zone three hours off UTC and compared with UtcNow
                    // within 10 s. The test passes only if the stored time converts back to UTC
                    // correctly.
                    Assert.Equal(DateTime.UtcNow, owner.TimeOfLastVisit, TimeSpan.FromSeconds(10));
                }
            }
            finally
            {
                // Restoring TZ and clearing the cache again keeps the changed zone from reaching
                // other tests in the same process.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void MuscleOxygen()
        {
            MuscleOxygenMonitor monitor = Streamed<MuscleOxygenMonitor>(new AntSensor("mox", 31, 1200, 62.5, 12.34), out Loopback net);
            using (net)
            {
                Assert.True(Loopback.WaitFor(() => monitor.CurrentSaturatedHemoglobin > 0));
                Assert.Equal(62.5f, monitor.CurrentSaturatedHemoglobin, 3);
                Assert.Equal(12.34f, monitor.TotalHemoglobinConcentration, 3);
            }
        }

        [Fact]
        public void RunningDynamicsCadence()
        {
            RunningDynamics dynamics = Streamed<RunningDynamics>(new AntSensor("dynamics", 30, 1300, 170, 9), out Loopback net);
            using (net)
                Assert.True(Loopback.WaitFor(() => dynamics.Cadence == 170));
        }

        [Fact]
        public void PowerSensorWithTransmissionTypeAIsAKickr()
        {
            BridgeCore core = new BridgeCore();
            core.Sensors.Add(new AntSensor("kickr", 11, 1400, 250, 90));
            core.Sensors.Add(new AntSensor("power", 11, 1401, 250, 90));
            using (Loopback net = new Loopback(core))
            {
                AntPlusDevices devices = new AntPlusDevices(net.Wasps);
                AntPlusDeviceEventArgs kickr = null, power = null;
                // Any device that is not a WFKickr counts as the plain power sensor, so the two
                // announcements are told apart by type alone.
                devices.AntPlusDeviceEvent += (s, e) => { if (e.Device is WFKickr) kickr = e; else power = e; };
                Assert.True(Loopback.WaitFor(() => kickr != null && power != null));
                Assert.Equal(AntDeviceType.BikePowerSensor, kickr.DeviceType);
                // The kickr's extended number carries 0xA above its 16-bit device number, so 1400
                // becomes 0xA0000 + 1400.
                Assert.Equal(0xA0000u + 1400, kickr.Device.ExtendedDeviceNumber);
                Assert.IsType<BikePowerSensor>(power.Device);
            }
        }

        [Fact]
        public void UnknownDeviceType()
        {
            UnknownDevice device = Streamed<UnknownDevice>(new AntSensor("unknown", 77, 1500), out Loopback net);
            using (net)
                Assert.Equal((AntDeviceType)77, device.DeviceType);
        }

        [Fact]
        public void StaleAfterTheTimeoutReportsNoHeartRate()
        {
            AntSensor sensor = new AntSensor("hr", 120, 1600, 65);
            using (Loopback net = new Loopback())
            {
                net.Found();
                HeartRateMonitor monitor = null;
                AntPlusDevices devices = new AntPlusDevices(net.Wasps);
                devices.AntPlusDeviceEvent += (s, e) => monitor = (HeartRateMonitor)e.Device;
                // A single page is fed, and after that no page arrives, so the monitor can go
                // stale.
                Feed(net, sensor, sensor.NextPage(1));
                Assert.True(Loopback.WaitFor(() => monitor != null));
                HeartRateMonitorMessageEventArgs last = null;
                monitor.HeartRateMessageEvent += (s, e) => last = e;
                // The timeout is cut to 2 so Stale turns true within the wait.
                monitor.TimeoutInterval = 2;
                Assert.True(Loopback.WaitFor(() => monitor.Stale));
                Assert.True(Loopback.WaitFor(() => last != null));
                // The event raised on going stale reports zero heart rate. It still carries the
                // sensor's number 1600 without any upper bits.
                Assert.Equal(0, last.ComputedHeartrate);
                Assert.Equal(1600u, last.ExtendedDeviceNumber);
            }
        }
    }
}
