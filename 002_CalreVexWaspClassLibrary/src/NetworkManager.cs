/*
 * Keeps one UDP client for each adapter joined. Join binds a client and adds it to the list,
 * StartListening starts one async receive per client, Send sends the same datagram through every
 * client, and Close closes and empties the list. Every access to the list is made under
 * clientLock. Join has to come before StartListening, because listening covers only the clients
 * present when it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// The UDP sockets of the collection: one client per joined adapter, bound to the adapter's
    /// IPv4 address on the collection's port.
    /// </summary>
    internal static class NetworkManager
    {
        private static readonly List<UdpClient> clients = new List<UdpClient>();
        private static readonly object clientLock = new object();
        private static int port;

        public static int OversizeRxBuffer { get; set; }

        public static IEnumerable<NetworkInterface> GetNetworks()
        {
            // Only adapters that are up and have an IPv4 unicast address are returned, and ToList
            // makes a snapshot of them.
            return NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.OperationalStatus == OperationalStatus.Up
                && nic.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork)).ToList();
        }

        public static void Join(NetworkInterface nic, IPAddress multicastAddress, int port)
        {
            IPAddress local = nic.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address;
            UdpClient client = new UdpClient(AddressFamily.InterNetwork);
            // ReuseAddress has to be set before Bind so that more than one socket can bind the
            // same port.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Discovery is sent to the subnet's broadcast address.
            client.EnableBroadcast = true;
            client.Client.Bind(new IPEndPoint(local, port));
            if (OversizeRxBuffer > 0)
                client.Client.ReceiveBufferSize += OversizeRxBuffer;
            // Joining through the local address makes the membership apply on this adapter only.
            client.JoinMulticastGroup(multicastAddress, local);
            lock (clientLock)
            {
                // Each Join overwrites the shared port, and Send always uses the one stored last.
                NetworkManager.port = port;
                clients.Add(client);
            }
        }

        public static void StartListening(AsyncCallback callback)
        {
            lock (clientLock)
                foreach (UdpClient client in clients)
                {
                    UdpState state = new UdpState { client = client, ep = (IPEndPoint)client.Client.LocalEndPoint };
                    // The state carries the client and its local endpoint, so the callback can
                    // tell which adapter a datagram came in on.
                    client.BeginReceive(callback, state);
                }
        }

        public static void Send(byte[] data, IPAddress address)
        {
            lock (clientLock)
                foreach (UdpClient client in clients)
                    client.Send(data, data.Length, new IPEndPoint(address, port));
        }

        public static void Close()
        {
            lock (clientLock)
            {
                foreach (UdpClient client in clients)
                    client.Close();
                clients.Clear();
            }
        }
    }
}
