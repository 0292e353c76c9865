using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using CalreVex.WaspClassLibrary;
using WaspBridge;
using Xunit;

// WaspCollection and NetworkManager keep their sockets and bridges in static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WaspClassLibrary.Tests
{
    /// <summary>A WaspCollection on the loopback adapter and a free port, with a stand-in bridge.</summary>
    internal sealed class Loopback : IDisposable
    {
        public static NetworkInterface Adapter =>
            NetworkInterface.GetAllNetworkInterfaces().First(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback);

        public static int FreePort()
        {
            using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public WaspCollection Wasps { get; }
        public NetworkBridge Bridge { get; }
        public BridgeCore Core => Bridge.Core;

        public Loopback(BridgeCore core = null, int intervalMs = 250, SynchronizationContext context = null)
        {
            // Without a context the library raises its events on the receiving thread, in order.
            SynchronizationContext.SetSynchronizationContext(context);
            int port = FreePort();
            Bridge = new NetworkBridge(core ?? new BridgeCore(), IPAddress.Loopback, port, 0, intervalMs);
            Wasps = new WaspCollection(Adapter, IPAddress.Parse(WaspCollection.DefaultMulticastAddress), port);
        }

        public Wasp Found()
        {
            Assert.True(WaitFor(() => Wasps.Count == 1), "the stand-in bridge is not found");
            return Wasps[0];
        }

        /// <summary>The bridge stops first, so that no datagram is being handled while the
        /// collection closes its sockets.</summary>
        public void Dispose()
        {
            Bridge.Dispose();
            Thread.Sleep(100);
            Wasps.Dispose();
        }
    }
}
