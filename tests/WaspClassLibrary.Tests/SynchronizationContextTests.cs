using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;
using CalreVex.WaspClassLibrary;
using WaspBridge;
using Xunit;

namespace WaspClassLibrary.Tests
{
    /// <summary>The library created on a thread with a context, as a UI thread has: what it posts
    /// there runs later, when the thread gets to it.</summary>
    public class SynchronizationContextTests
    {
        /// <summary>Runs posted callbacks only when pumped, as a busy UI thread would; Send runs at once.</summary>
        private sealed class QueuedContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));

            public void Run()
            {
                while (posted.TryDequeue(out var item))
                    item.Callback(item.State);
            }
        }

        [Fact]
        public void EventsForTheCallersContextMatchWhatTheyReport()
        {
            QueuedContext context = new QueuedContext();
            BridgeCore core = new BridgeCore();
            core.Sensors.Add(new AntSensor("mox", 31, 1250, 60, 12));
            core.Sensors.Add(new AntSensor("mox", 31, 1251, 61, 12));
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                // A progress handler cleared before its report runs.
                CalreVex.WaspClassLibrary.Programming.Progress<int> progress = new CalreVex.WaspClassLibrary.Programming.Progress<int>();
                progress.ProgressChanged = (p, value) => { };
                progress.Report(1);
                progress.ProgressChanged = null;
                context.Run();

                using (Loopback net = new Loopback(core, context: context))
                {
                    Wasp wasp = net.Found();
                    AntPlusDevices devices = new AntPlusDevices(net.Wasps);
                    AntDevice found = null;
                    devices.AntPlusDeviceEvent += (s, e) => found = e.Device as BikeSpeedAndCadenceSensor ?? found;

                    // Monitors added together: each change is reported with the list as it was then.
                    bool matches = true;
                    int added = 0;
                    devices.MuscleOxygenMonitors.CollectionChanged += (s, e) => { added++; matches &= devices.MuscleOxygenMonitors.Count == e.NewStartingIndex + 1; };
                    Assert.True(Loopback.WaitFor(() => devices.MuscleOxygenMonitors.Count == 2));
                    context.Run();
                    Assert.Equal(2, added);
                    Assert.True(matches);

                    // A subscriber that leaves before the posted change runs.
                    PropertyChangedEventHandler handler = (s, e) => { };
                    wasp.Diagnostics.PropertyChanged += handler;
                    Thread.Sleep(600);
                    wasp.Diagnostics.PropertyChanged -= handler;
                    context.Run();

                    // Each combined speed and cadence event carries its own page.
                    AntSensor sensor = new AntSensor("speedcadence", 121, 1252);
                    void Feed(params byte[] page) => net.Bridge.Send("AN", net.Core.Packet(0x12, sensor.Frame(page)));
                    Feed(0x00, 0x04, 0, 0, 0x00, 0x04, 0, 0);
                    Assert.True(Loopback.WaitFor(() => { context.Run(); return found != null; }));
                    BikeSpeedAndCadenceMessageEventArgs reading = null;
                    ((BikeSpeedAndCadenceSensor)found).BikeSpeedAndCadenceMessageEvent += (s, e) => reading = e;
                    Feed(0x00, 0x08, 1, 0, 0x00, 0x08, 1, 0);
                    Assert.True(Loopback.WaitFor(() => { context.Run(); return reading != null; }));
                    Assert.Equal(60, reading.InstantaneousCadence, 3);
                    Feed(0x00, 0x0C, 3, 0, 0x00, 0x0C, 3, 0);
                    Assert.True(Loopback.WaitFor(() => { context.Run(); return reading.InstantaneousCadence != 60; }));
                    Assert.Equal(120, reading.InstantaneousCadence, 3);
                    Assert.Equal(2 * 2.07, reading.InstantaneousSpeed, 3);
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(null);
            }
        }
    }
}
