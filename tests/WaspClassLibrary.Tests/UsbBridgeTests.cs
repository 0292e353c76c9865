/*
 * Drives WaspCollection over a simulated USB link. Each test builds a BridgeCore holding a
 * configuration blob and opens a UsbLink on the loopback address. It then points HidIO at that
 * link through an environment variable. The tests check what the collection reports on connection
 * and which control commands the core received: whether the base-station switch was sent, what
 * configuration was written back, and whether ANT frames from the core's sensors reach
 * RawAntMessageEvent. The environment variable is process-wide, so each test clears it when done,
 * and clearing it while the link is open is how device removal is simulated.
 */
using System;
using System.Linq;
using System.Net;
using CalreVex.IO;
using CalreVex.WaspClassLibrary;
using WaspBridge;
using Xunit;

namespace WaspClassLibrary.Tests
{
    public class UsbBridgeTests
    {
        /// <summary>
        /// Clears any synchronization context on this thread. The shared configuration sample is
        /// built for the core's product type and given the requested remote host, then serialized
        /// into the core.
        /// </summary>
        private static UsbLink Plugged(BridgeCore core, string remoteHost)
        {
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            WaspConfiguration configuration = WaspConfigurationTests.Sample((ProductTypes)core.ProductType);
            configuration.RemoteHostIP = remoteHost;
            core.Configuration = configuration.GetBytes();
            UsbLink usb = new UsbLink(core, IPAddress.Loopback);
            // HidIO.SettingName carries the link's endpoint, and the collection finds the
            // simulated device through it.
            Environment.SetEnvironmentVariable(HidIO.SettingName, usb.EndPoint.ToString());
            return usb;
        }

        [Fact]
        public void ConnectionReachesTheHandlerWithTheParsedConfiguration()
        {
            BridgeCore core = new BridgeCore();
            // With false as the second constructor argument, the collection is expected to connect
            // without sending SetUsbBasestationMode.
            using (UsbLink usb = Plugged(core, "192.168.240.1"))
            using (WaspCollection wasps = new WaspCollection(new IntPtr(1), false))
            {
                ConnectionEventArgs connection = null;
                wasps.USBConnect((s, e) => connection = e);
                Assert.True(Loopback.WaitFor(() => connection != null && wasps.Count == 1));
                Assert.Equal(ConnectionState.Connected, connection.Connection);
                Assert.Equal("Bridge", connection.Configuration.Name);
                Assert.Equal(WaspConfiguration.RadioFirmwareType.Ant, connection.Configuration.Radio1FirmwareType);
                Assert.Equal(ProductTypes.WASP_N, wasps[0].ProductType);
                // Connected over USB, the WASP reports IPAddress.None as its address.
                Assert.Equal(IPAddress.None, wasps[0].WaspIPAddress);
                Assert.DoesNotContain(core.Received, r => r.Code == (byte)Wasp.WaspControlCmd.SetUsbBasestationMode);
            }
            Environment.SetEnvironmentVariable(HidIO.SettingName, null);
        }

        [Fact]
        public void BaseStationSwitchWritesHostParametersAndAntFramesFollow()
        {
            BridgeCore core = new BridgeCore();
            // A sensor is needed so the core has ANT frames to deliver to RawAntMessageEvent.
            core.Sensors.Add(new AntSensor("power", 11, 99, 180, 80));
            using (UsbLink usb = Plugged(core, "10.0.0.9"))
            using (WaspCollection wasps = new WaspCollection(new IntPtr(1)))
            {
                RawAntMessageEventArgs raw = null;
                wasps.RawAntMessageEvent += (s, e) => raw = e;
                // Waits up to 8000 for the first ANT frame from the core's sensor.
                Assert.True(Loopback.WaitFor(() => raw != null, 8000));
                Wasp wasp = Assert.Single(wasps);
                Assert.True(wasp.BasestationMode);
                Assert.Same(wasp, raw.WASP);

                byte[] config = Assert.Single(core.Received, r => r.Code == (byte)Wasp.WaspControlCmd.SetConfig).Data;
                WaspConfiguration written = new WaspConfiguration(ProductTypes.WASP_N);
                written.Parse(config, 0);
                Assert.Equal("192.168.240.1", written.RemoteHostIP);
                Assert.Equal(51113, written.RemoteHostPort);
                Assert.StartsWith("Basestation_", written.SSIDName);
                // The switch command carries a single byte, 1.
                Assert.Equal(new byte[] { 1 }, Assert.Single(core.Received, r => r.Code == (byte)Wasp.WaspControlCmd.SetUsbBasestationMode).Data);
            }
            Environment.SetEnvironmentVariable(HidIO.SettingName, null);
        }

        [Fact]
        public void WaspBConnectsWithoutBaseStationSwitchAndStreams()
        {
            BridgeCore core = new BridgeCore { ProductType = (byte)ProductTypes.WASP_B };
            core.Sensors.Add(new AntSensor("hr", 120, 77, 66));
            using (UsbLink usb = Plugged(core, "192.168.240.1"))
            using (WaspCollection wasps = new WaspCollection(new IntPtr(1)))
            {
                RawAntMessageEventArgs raw = null;
                wasps.RawAntMessageEvent += (s, e) => raw = e;
                Assert.True(Loopback.WaitFor(() => raw != null, 8000));
                Wasp wasp = Assert.Single(wasps);
                Assert.Equal(ProductTypes.WASP_B, wasp.ProductType);
                // A WASP_B streams without the base-station switch, yet a SetConfig is still
                // written. In it, packet saving, which is true in the sample, comes back false,
                // and the SSID is unchanged.
                Assert.False(wasp.BasestationMode);
                Assert.DoesNotContain(core.Received, r => r.Code == (byte)Wasp.WaspControlCmd.SetUsbBasestationMode);
                WaspConfiguration written = new WaspConfiguration(ProductTypes.WASP_B);
                written.Parse(Assert.Single(core.Received, r => r.Code == (byte)Wasp.WaspControlCmd.SetConfig).Data, 0);
                Assert.False(written.PacketSaverEnable);
                Assert.Equal("Basestation_0A0B0C0D", written.SSIDName);
            }
            Environment.SetEnvironmentVariable(HidIO.SettingName, null);
        }

        [Fact]
        public void ArrivalConnectsAndRemovalDisconnects()
        {
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
            // Cleared first so the collection starts with no device in view.
            Environment.SetEnvironmentVariable(HidIO.SettingName, null);
            using (WaspCollection wasps = new WaspCollection(new IntPtr(1)))
            {
                Assert.Empty(wasps);
                using (UsbLink usb = Plugged(new BridgeCore(), "192.168.240.1"))
                {
                    Assert.True(Loopback.WaitFor(() => wasps.Count == 1, 8000));
                    // Clearing the setting while the link stays open makes the device disappear,
                    // so the collection must drop it.
                    Environment.SetEnvironmentVariable(HidIO.SettingName, null);
                    Assert.True(Loopback.WaitFor(() => wasps.Count == 0));
                }
            }
        }
    }
}
