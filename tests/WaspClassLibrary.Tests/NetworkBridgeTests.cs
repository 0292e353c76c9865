/*
 * Checks discovery and the receive path of WaspCollection against a NetworkBridge on loopback. It
 * covers how a bridge is listed or refused, how "AN" datagrams of ANT frames are split, sequenced
 * and counted, how the bridge's key decides whether anything is raised, and how a "BL" frame
 * becomes BluetoothMessageEventArgs. Datagrams are built by hand with Datagram and PowerFrame, so
 * each test fixes the exact bytes received.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CalreVex.WaspClassLibrary;
using CalreVex.WaspClassLibrary.Bluetooth;
using WaspBridge;
using Xunit;

namespace WaspClassLibrary.Tests
{
    public class NetworkBridgeTests
    {
        [Fact]
        public void BridgeIsFoundAndListedWithMacAndName()
        {
            using (Loopback net = new Loopback(new BridgeCore { Name = "Garage" }))
            {
                Wasp wasp = net.Found();
                // With no Mac set, the core answers with this address, and the name comes from the
                // BridgeCore.
                Assert.Equal(new byte[] { 0x00, 0x1D, 0xC9, 0x00, 0x00, 0x01 }, wasp.MAC);
                Assert.Equal("Garage", wasp.Name);
                Assert.Equal(ProductTypes.WASP_N, wasp.ProductType);
            }
        }

        [Fact]
        public void BridgeWithMacOutsideTheGateIsRefused()
        {
            using (Loopback net = new Loopback(new BridgeCore { Mac = new byte[] { 0x02, 0x00, 0x00, 0x00, 0x00, 0x01 } }))
            {
                int responses = 0;
                net.Wasps.QueryResponseEvent += (s, e) => responses++;
                // Two query responses show the bridge was heard more than once, yet a MAC starting
                // with 0x02 never enters the collection.
                Assert.True(Loopback.WaitFor(() => responses >= 2));
                Assert.Empty(net.Wasps);
            }
        }
    
        /// <summary>
        /// The ASCII id, such as "AN" or "BL", comes first and is followed by the raw body.
        /// </summary>
        internal static byte[] Datagram(string id, params byte[] body) => Encoding.ASCII.GetBytes(id).Concat(body).ToArray();

        /// <summary>
        /// One frame built from the power sensor's page, used whole in the batch and cut short as a
        /// truncated tail.
        /// </summary>
        private static readonly byte[] PowerFrame = new AntSensor("power", 11, 7, 150, 85).Frame(new byte[] { 0x10, 1, 0xFF, 85, 150, 0, 150, 0 });

        [Fact]
        public void PacketSaverBatchRaisesOneEventPerFrameAndCountsATruncatedTail()
        {
            using (Loopback net = new Loopback())
            {
                Wasp wasp = net.Found();
                List<byte[]> raised = new List<byte[]>();
                // ToArray copies the stream's bytes; the lock is needed because the handler runs
                // on the receiving thread.
                net.Wasps.RawAntMessageEvent += (s, e) => { lock (raised) raised.Add(((System.IO.MemoryStream)e.RawAntMessage).ToArray()); };
                // Two whole frames and then six bytes of a third should give two events and one
                // discarded message.
                byte[] batch = PowerFrame.Concat(PowerFrame).Concat(PowerFrame.Take(6)).ToArray();
                net.Bridge.SendDatagram(Datagram("AN", new byte[] { 0x13, 0x50 }.Concat(batch).ToArray()));
                Assert.True(Loopback.WaitFor(() => wasp.Diagnostics.DiscardedMessages == 1));
                Assert.Equal(2, raised.Count);
                Assert.All(raised, frame => Assert.Equal(PowerFrame, frame));
            }
        }

        [Fact]
        public void GapInTheSequenceCountsInDiagnostics()
        {
            using (Loopback net = new Loopback())
            {
                Wasp wasp = net.Found();
                // The header is 0x12 and a sequence byte, then one frame; the loop rewrites only
                // the sequence byte.
                byte[] single = new byte[] { 0x12 }.Concat(new byte[1]).Concat(PowerFrame).ToArray();
                foreach (byte sequence in new byte[] { 10, 11, 13 })
                {
                    single[1] = sequence;
                    net.Bridge.SendDatagram(Datagram("AN", single));
                }
                Assert.True(Loopback.WaitFor(() => wasp.Diagnostics.TotalUDPPacketsReceived == 3));
                // The sequence 10, 11, 13 skips 12, so one of the three packets counts as out of
                // sequence.
                Assert.Equal(1, wasp.Diagnostics.OutOfSequenceUDPPackets);
            }
        }

        [Fact]
        public void EncryptedStreamBecomesSensorsUnderTheDefaultKeyOnly()
        {
            BridgeCore core = new BridgeCore();
            core.Sensors.Add(new AntSensor("hr", 120, 501, 64));
            core.BleDevices.Add(new BleDevice("polar", new byte[] { 7, 2, 3, 4, 5, 6 }, 83));
            using (Loopback net = new Loopback(core))
            {
                // While the bridge uses the key of bytes 1 to 16, neither ANT nor Bluetooth events
                // are raised in the 600 ms that follow.
                net.Bridge.Key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
                net.Found();
                AntPlusDevices devices = new AntPlusDevices(net.Wasps);
                devices.AntPlusDeviceEvent += (s, e) => { };
                int raised = 0;
                net.Wasps.RawAntMessageEvent += (s, e) => raised++;
                net.Wasps.BluetoothMessageEvent += (s, e) => raised++;
                System.Threading.Thread.Sleep(600);
                Assert.Equal(0, raised);

                // Once the key changes, the same sensors come through and both monitors appear.
                net.Bridge.Key = new byte[16];
                Assert.True(Loopback.WaitFor(() => devices.HeartRateMonitors.Count == 1 && devices.PolarH7HeartRateMonitors.Count == 1));
                Assert.Equal(83, devices.PolarH7HeartRateMonitors[0].FirstHeartRate);
            }
        }

        [Fact]
        public void BluetoothFrameRaisesTheDecodedAdvertisingData()
        {
            using (Loopback net = new Loopback())
            {
                Wasp wasp = net.Found();
                BluetoothMessageEventArgs args = null;
                net.Wasps.BluetoothMessageEvent += (s, e) => args = e;
                BleDevice polar = new BleDevice("polar", new byte[] { 1, 2, 3, 4, 5, 6 }, 77);
                // The body is 0x01, 0x00, a report count of 1 and 'N', followed by the Polar
                // report.
                net.Bridge.SendDatagram(Datagram("BL", new byte[] { 0x01, 0x00, 1, (byte)'N' }.Concat(polar.Report(false)).ToArray()));
                Assert.True(Loopback.WaitFor(() => args != null));
                BluetoothMessage message = Assert.Single(args.BLEPackets);
                Assert.Same(wasp, args.WASP);
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, message.PeerAddress);
                Assert.Equal((sbyte)-60, message.RSSI);
                Assert.Equal(CompanyIds.PolarElectro, (CompanyIds)message.AdvertisingData.ManufacturerID);
                // The manufacturer data ends in the heart rate 77 given to BleDevice.
                Assert.Equal(new byte[] { 0x6B, 0x00, 0x01, 77 }, (byte[])message.AdvertisingData.ManufacturerSpecificData);
                // A plain advertisement carries no scan response, so that data is empty.
                Assert.Empty((IDictionary<string, object>)message.ScanResponseData);
            }
        }
    }
}
