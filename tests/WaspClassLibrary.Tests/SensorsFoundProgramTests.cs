/*
 * Runs the sensor-finding program's helper and checks it against the program's own build. One test
 * walks up to the solution folder, reads the StartupUri from the program's App.xaml, and requires
 * the matching .baml entry in the helper assembly's compiled resources. The other test sends ANT
 * power pages, heart-rate pages and BLE reports through a Loopback bridge into AntPlusDevices.
 * WASPHelper then reports its per-kind device tables through a ProgressChanged handler. The test
 * checks that devices sending zero cadence or zero rate drop out, while the BLE device stays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Xml.Linq;
using CalreVex.WaspClassLibrary;
using NorbeDor.WaspSensorsFound.Classes;
using WaspBridge;
using Xunit;

namespace WaspClassLibrary.Tests
{
    /// <summary>The program's WASPHelper, joined to AntPlusDevices as the main window joins it.</summary>
    public class SensorsFoundProgramTests
    {
        /// <summary>
        /// Frames the page for this sensor, wraps it in a bridge packet with code 0x12, and sends
        /// it on the "AN" channel.
        /// </summary>
        private static void Feed(Loopback net, AntSensor sensor, params byte[] page) =>
            net.Bridge.Send("AN", net.Core.Packet(0x12, sensor.Frame(page)));

        /// <summary>
        /// The event count goes in byte 1 and cadence in byte 3. The accumulated value goes
        /// little-endian in bytes 4 and 5, so 300 becomes 0x2C, 0x01.
        /// </summary>
        private static byte[] PowerPage(byte events, ushort accumulated, byte cadence) =>
            new byte[] { 0x10, events, 0xFF, cadence, (byte)accumulated, (byte)(accumulated >> 8), 0x00, 0x01 };

        /// <summary>
        /// The count is written to both byte 4 and byte 6, and the rate is the last byte.
        /// </summary>
        private static byte[] HeartRatePage(byte count, byte rate) =>
            new byte[] { 0x04, 0xFF, 0x00, 0x00, count, 0x00, count, rate };

        [Fact]
        public void StartupUriNamesACompiledPage()
        {
            DirectoryInfo root = new DirectoryInfo(AppContext.BaseDirectory);
            // The test binary must sit below the folder that holds WaspSensors.slnx. Otherwise
            // Parent eventually becomes null and the loop throws.
            while (!File.Exists(Path.Combine(root.FullName, "WaspSensors.slnx")))
                root = root.Parent;
            string uri = (string)XDocument.Load(Path.Combine(root.FullName, "001_NorbeDorWaspSensorsFound", "src", "App.xaml"))
                .Root.Attribute("StartupUri");
            var program = typeof(WASPHelper).Assembly;
            // Compiled XAML pages are stored under lowercase .baml keys in the assembly's
            // .g.resources stream, hence the extension change and ToLowerInvariant.
            using (ResourceReader reader = new ResourceReader(program.GetManifestResourceStream(program.GetName().Name + ".g.resources")))
                Assert.Contains(Path.ChangeExtension(uri, ".baml").ToLowerInvariant(),
                    reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key));
        }

        [Fact]
        public void HelperReportsPowerMeanAndHeartRatesAndDropsStoppedDevices()
        {
            Loopback net = new Loopback();
            net.Found();
            List<Dictionary<string, DeviceInfo>> tables = null;
            ProgressChangedEventHandler handler = (s, e) =>
                tables = ((List<object>)e.UserState).Cast<Dictionary<string, DeviceInfo>>().ToList();
            // This static field is set before Start so the helper reports often enough for the
            // timed waits below.
            WASPHelper._updateInterval = 100;
            WASPHelper.Start(handler, new AntPlusDevices(net.Wasps));
            // The later wait indexes tables directly, so at least one report must have arrived
            // before any data is fed.
            Assert.True(Loopback.WaitFor(() => tables != null));

            AntSensor power = new AntSensor("power", 11, 600), heart = new AntSensor("hr", 120, 4321);
            ushort accumulated = 0;
            for (byte events = 1; events <= 5; events++)
            {
                // Over events 1 to 5, accumulated runs 0, 100, 300, 600, 1000, so each step adds
                // 100 more than the one before.
                accumulated += (ushort)(100 * (events - 1));
                Feed(net, power, PowerPage(events, accumulated, 90));
                Thread.Sleep(50);
            }
            Feed(net, heart, HeartRatePage(1, 70));
            Feed(net, heart, HeartRatePage(2, 70));
            byte[] polar = new BleDevice("polar", new byte[] { 2, 0x22, 0x33, 0x44, 0x55, 0x66 }, 81).Report(false);
            for (int i = 0; i < 2; i++)
                net.Bridge.Send("BL", net.Core.Packet(0x01, new byte[] { 1, (byte)'N' }.Concat(polar).ToArray()));

            // tables[0] holds power meters and tables[1] holds heart-rate sources, both ANT and
            // BLE, keyed by device number as text.
            Assert.True(Loopback.WaitFor(() => tables[0].ContainsKey("600") && tables[1].Count == 2));
            Assert.Equal("300", tables[0]["600"].DeviceValue);
            Assert.Equal("70", tables[1]["4321"].DeviceValue);
            Assert.Equal("81", tables[1]["3351042"].DeviceValue);

            // These pages send zero cadence to the power meter and zero rate to the heart strap.
            // Both are expected to leave their tables, while the BLE device, which sent nothing
            // new, remains.
            Feed(net, power, PowerPage(6, (ushort)(accumulated + 500), 0));
            Feed(net, heart, HeartRatePage(3, 0));
            Assert.True(Loopback.WaitFor(() => !tables[0].ContainsKey("600") && !tables[1].ContainsKey("4321")));
            Assert.True(tables[1].ContainsKey("3351042"));

            // The bridge is closed first so no more traffic arrives while the helper is being
            // stopped.
            net.Bridge.Dispose();
            Thread.Sleep(100);
            WASPHelper.Stop();
            net.Dispose();
        }
    }
}
