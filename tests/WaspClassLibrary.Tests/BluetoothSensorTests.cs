/*
 * Checks how AntPlusDevices turns Bluetooth LE advertisements and scan responses, sent by the
 * Loopback bridge in "BL" frames, into heart-rate monitors, Keiser bikes and generic BLE devices.
 * Each test starts a Loopback, waits for the bridge to be found, builds AntPlusDevices over its
 * collection, then calls Advertise and polls with Loopback.WaitFor, because frames are handled on
 * the library's receiving thread. Repeated reports from one address must update the device already
 * listed rather than add another, and a scan response only names a device whose address has
 * already advertised.
 */
using System.Collections.Generic;
using System.Linq;
using CalreVex.WaspClassLibrary;
using WaspBridge;
using Xunit;

namespace WaspClassLibrary.Tests
{
    /// <summary>Bluetooth LE devices through AntPlusDevices, fed by "BL" frames of the stand-in bridge.</summary>
    public class BluetoothSensorTests
    {
        private static void Advertise(Loopback net, params byte[][] reports)
        {
            // The payload is a count byte, the character 'N' and the reports back to back; with
            // two reports it starts 2, 'N'. Core.Packet builds the frame from 0x01 and this
            // payload before the bridge sends it as "BL".
            net.Bridge.Send("BL", net.Core.Packet(0x01, new byte[] { (byte)reports.Length, (byte)'N' }.Concat(reports.SelectMany(r => r)).ToArray()));
        }

        /// <summary>
        /// Only the first address byte varies, so each test keeps its devices apart by it; the
        /// fixed bytes 0x22 to 0x66 decide the ids checked below.
        /// </summary>
        private static BleDevice Device(string kind, byte first, double value = 0) => new BleDevice(kind, new byte[] { first, 0x22, 0x33, 0x44, 0x55, 0x66 }, value);

        [Fact]
        public void SuuntoAndPolarMonitorsShowTheHeartRateSentAndItsChange()
        {
            using (Loopback net = new Loopback())
            {
                net.Found();
                AntPlusDevices devices = new AntPlusDevices(net.Wasps);
                Advertise(net, Device("suunto", 1, 71).Report(false), Device("polar", 2, 81).Report(false));
                Assert.True(Loopback.WaitFor(() => devices.SuuntoHeartRateMonitors.Count == 1 && devices.PolarH7HeartRateMonitors.Count == 1));
                SuuntoHRM suunto = devices.SuuntoHeartRateMonitors[0];
                PolarH7 polar = devices.PolarH7HeartRateMonitors[0];
                Assert.Equal(71, suunto.FilteredHeartRate);
                Assert.Equal(81, polar.FirstHeartRate);
                // The id is the first three address bytes read little-endian: 0x02, 0x22, 0x33
                // gives 0x332202.
                Assert.Equal(0x332202u, polar.DeviceId);

                // The same addresses with new values change the objects already held, so both
                // lists stay at one entry.
                Advertise(net, Device("suunto", 1, 72).Report(false), Device("polar", 2, 82).Report(false));
                Assert.True(Loopback.WaitFor(() => suunto.FilteredHeartRate == 72 && polar.FirstHeartRate == 82));
                Assert.Single(devices.SuuntoHeartRateMonitors);
                Assert.Single(devices.PolarH7HeartRateMonitors);
            }
        }

        [Fact]
        public void ScanResponseAndPlainAdvertisementReachKnownMonitorsOnly()
        {
            using (Loopback net = new Loopback())
            {
                net.Found();
                AntPlusDevices devices = new AntPlusDevices(net.Wasps);
                // Scan responses from addresses 3 and 4 come before any advertisement from them
                // and create no monitor, so the counts below come only from addresses 5 and 6.
                Advertise(net, Device("suunto", 3).Report(true), Device("polar", 4).Report(true));
                Advertise(net, Device("suunto", 5, 60).Report(false), Device("polar", 6, 61).Report(false));
                Assert.True(Loopback.WaitFor(() => devices.SuuntoHeartRateMonitors.Count == 1 && devices.PolarH7HeartRateMonitors.Count == 1));
                SuuntoHRM suunto = devices.SuuntoHeartRateMonitors[0];
                PolarH7 polar = devices.PolarH7HeartRateMonitors[0];
                // The scan responses so far came from other addresses, so the monitor at address 5
                // has no name yet.
                Assert.Null(suunto.LocalName);

                Advertise(net, Device("suunto", 5).Report(true), Device("polar", 6).Report(true));
                // Each name arrives only with the scan response from the monitor's own address and
                // ends in its first address byte as two hex digits.
                Assert.True(Loopback.WaitFor(() => suunto.LocalName == "suunto-05" && polar.LocalName == "polar-06"));

                bool touched = false;
                polar.PropertyChanged += (s, e) => touched = true;
                // An Eddystone advertisement from a new address goes first; the one from address 6
                // then reaches the Polar monitor, turns its Service to EddystoneBeacon and raises
                // PropertyChanged without adding a second Polar entry.
                Advertise(net, Device("eddystone", 7).Report(false));
                Advertise(net, Device("eddystone", 6).Report(false));
                Assert.True(Loopback.WaitFor(() => touched));
                Assert.Equal(CalreVex.WaspClassLibrary.Bluetooth.ServiceUUID16Bit.EddystoneBeacon, polar.Service);
                Assert.Single(devices.PolarH7HeartRateMonitors);
            }
        }

        [Fact]
        public void KeiserBikeAndBeaconsBecomeTheirClassAreAnnouncedOnceAndTakeTheirScanResponse()
        {
            using (Loopback net = new Loopback())
            {
                net.Found();
                AntPlusDevices devices = new AntPlusDevices(net.Wasps);
                List<GenericBleEventArgs> keiser = new List<GenericBleEventArgs>(), generic = new List<GenericBleEventArgs>();
                devices.KeiserM3Bikes.BluetoothNewDeviceEvent += (s, e) => keiser.Add(e);
                devices.GenericBleDevices.BluetoothNewDeviceEvent += (s, e) => generic.Add(e);
                // The last lists a complete 16-bit service (heart rate) other than Eddystone.
                byte[] service = { 0x00, 12, 0x22, 0x33, 0x44, 0x55, 0x66, 0xC4, 1, 4, 3, 0x03, 0x0D, 0x18 };
                // The last report is built by hand: address byte 12 followed by a complete 16-bit
                // service list; every report is sent twice below.
                byte[][] reports = { Device("keiser", 8).Report(false), Device("ibeacon", 9).Report(false), Device("eddystone", 10).Report(false), Device("other", 11).Report(false), service };
                Advertise(net, reports);
                Advertise(net, reports);
                Assert.True(Loopback.WaitFor(() => keiser.Count == 1 && generic.Count == 4));
                // The pause after the counts are reached gives any event for the repeated reports
                // time to arrive, so the exact counts prove that each address is announced once.
                System.Threading.Thread.Sleep(200);
                Assert.Single(keiser);
                Assert.Equal(4, generic.Count);
                // GetData keys are the first four address bytes little-endian: 0x0C, 0x22, 0x33,
                // 0x44 gives 0x4433220C, the hand-built report, which stays a GenericBle despite
                // its service.
                Assert.IsType<GenericBle>(devices.GenericBleDevices.GetData(0x4433220C));
                Assert.IsType<IBeacon>(devices.GenericBleDevices.GetData(0x44332209));
                Assert.IsType<Eddystone>(devices.GenericBleDevices.GetData(0x4433220A));
                GenericBle other = Assert.IsType<GenericBle>(devices.GenericBleDevices.GetData(0x4433220B));

                // A scan response from address 11 names the GenericBle already created, just as it
                // does for the monitors.
                Advertise(net, Device("other", 11).Report(true));
                Assert.True(Loopback.WaitFor(() => other.LocalName == "other-0B"));
            }
        }
    }
}
