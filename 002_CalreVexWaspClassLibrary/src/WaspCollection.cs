/*
 * Keeps an observable list of Wasp devices found over UDP, plus any connected through USB, and
 * turns their datagrams into .NET events. The network constructors join the multicast group on
 * each adapter and work out one subnet broadcast address per adapter. They then start a one-second
 * timer that broadcasts query requests while the list is empty, and start an asynchronous receive
 * that StreamingDataCallback re-arms after every datagram. Each datagram is sorted by its
 * two-character prefix and decrypted if needed, then passed to StreamingDataHandler or
 * BluetoothDataHandler. Query responses from devices that WaspGate allows are added both to the
 * list and to a static endpoint map, which all instances share, along with the timer and both
 * locks. When a network address changes, the network side is torn down and rebuilt.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// Collection-change notifications are posted to the synchronization context captured at
    /// construction, while every other event is raised on the thread that runs the receive
    /// callback.
    /// </summary>
    public class WaspCollection : ObservableCollection<Wasp>, IDisposable
    {
        public const int DefaultMulticastPort = 51113;
        public const string DefaultMulticastAddress = "239.78.80.1";
        /// <summary>
        /// Static, so one lock serializes Add and Remove calls for every instance, from receive
        /// callbacks and from the address-change handler alike.
        /// </summary>
        static internal object ThreadLock = new object();
        /// <summary>
        /// Static lock held for the whole of StreamingDataHandler, so the rate counters and event
        /// raising never interleave across packets or instances.
        /// </summary>
        static internal object _dataHandlerLock = new object();
        /// <summary>
        /// Every constructor sets this back to false, and because it is static that affects every
        /// existing instance as well.
        /// </summary>
        static public bool ResetOnTimeout { get; set; }
        /// <summary>
        /// Counts RawAntMessageEvent raisings; StreamingDataHandler resets it to zero each time it
        /// logs the rate at Verbose or above.
        /// </summary>
        public long EventCount { get; set; }
        /// <summary>
        /// Incremented for each AN or AM datagram from a known endpoint, valid or not, and reset
        /// together with EventCount.
        /// </summary>
        public long PacketCount { get; set; }
        /// <summary>
        /// Forwards to a static field on Wasp, so setting it on one collection changes the log
        /// level for all devices and collections.
        /// </summary>
        public Wasp.WaspLogLevel CollectionVerbosity
        {
            get { return Wasp._logVerbosity; }
            set { Wasp._logVerbosity = value; }
        }
        /// <summary>
        /// Write-only; the value is simply handed to NetworkManager.OversizeRxBuffer.
        /// </summary>
        public static int AdditionalReceiveBuffer
        {
            set { NetworkManager.OversizeRxBuffer = value; }
        }

        /// <summary>
        /// Raised synchronously inside _dataHandlerLock, so a slow subscriber delays processing of
        /// all later datagrams.
        /// </summary>
        public event EventHandler<RawAntMessageEventArgs> RawAntMessageEvent;
        public event EventHandler<QueryResponseEventArgs> QueryResponseEvent;
        public event EventHandler<Bluetooth.BluetoothMessageEventArgs> BluetoothMessageEvent;

        /// <summary>
        /// The adapters, address and port from construction are kept so that
        /// NetworkChange_NetworkAddressChanged can rebuild the same setup after an address change.
        /// </summary>
        private List<NetworkInterface> _originalAdapters = new List<NetworkInterface>();
        private IPAddress _originalMulticastAddress;
        private int _originalPort;
        /// <summary>
        /// Next time the rate line may be logged; it starts one second after construction and moves
        /// forward one second on each log.
        /// </summary>
        private DateTime _eventCountStart = DateTime.Now.AddMilliseconds(1000);
        private DateTime _packetCountStart = DateTime.Now.AddMilliseconds(1000);
        /// <summary>
        /// One subnet broadcast address per adapter that InitializeNetwork accepted; the timer and
        /// the address-change handler send queries to each of them.
        /// </summary>
        private List<IPAddress> broadcastAddresses = new List<IPAddress>();
        /// <summary>
        /// Two-character prefix of plain incoming packets, and the first two bytes of every query
        /// that SendWaspQuery sends.
        /// </summary>
        internal const string StreamingDataPacketID = "AN";
        /// <summary>
        /// Static, so each constructor replaces the single shared timer and Dispose closes it for
        /// every instance.
        /// </summary>
        internal static System.Timers.Timer timer;
        /// <summary>
        /// Captured from the constructing thread; it is null on a thread without a context, and
        /// then OnCollectionChanged raises notifications inline.
        /// </summary>
        internal SynchronizationContext syncCtx;
        private bool _disposed = false;
        private object collectionLock = new object();
        /// <summary>
        /// Static map from the sending endpoint to its device, shared by all instances.
        /// StreamingDataCallback looks up incoming datagrams here, and RemoveItem and ClearItems
        /// remove entries.
        /// </summary>
        static private ConcurrentDictionary<IPEndPoint, Wasp> wasps = new ConcurrentDictionary<IPEndPoint, Wasp>();
        /// <summary>
        /// Value of the first byte of a packet once its prefix has been removed or it has been
        /// decrypted; StreamingDataPacket casts that byte to this type.
        /// </summary>
        internal enum WaspStatusMessage
        {
            Invalid = 0,
            AntAsyncMessage = 0x12,
            PacketSaver = 0x13,
            AntMessageWithRadio = 0x15,
            QueryResponse = 0x43,
            ExtendedQueryResponse = 0x47,
        };

        /// <summary>
        /// Written into byte 2 of the four-byte query datagram built by SendWaspQuery.
        /// </summary>
        internal enum WaspStatusCmd
        {
            QueryRequest = 0x42,
            ExtendedQueryRequest = 0x46,
        };
        
        /// <summary>
        /// Construct a WaspCollection with class defaults. This will attempt to discover and
        /// connect to WASPs on all the network adapters on the host PC. This method also handles connecting to WASPs 
        /// via a USB connection.
        /// </summary>
        /// <param name="handle">
        /// The Window handle, if any, where the WASP is connected via USB.
        /// </param>
        public WaspCollection(IntPtr handle, bool connectNow = true)
        {
            // This constructor sets up no network adapters, broadcast addresses or listening, so
            // the timer it starts has nowhere to send queries and only USB devices can be found.
            syncCtx = SynchronizationContext.Current;
            timer = new System.Timers.Timer(1000); //1 second
            timer.Elapsed += timer_Elapsed;
            timer.Start();
            // Unlike the network constructors, the connector is created even when handle is
            // IntPtr.Zero.
            _usbConnector = new USB.USBConnector(handle);
            if(connectNow)
            _usbConnector.Connect(this);
            LogSystemInfo();
        }

        /// <summary>
        /// Connect to any USB WASPs connected to the PC.
        /// </summary>
        public void USBConnect()
        {
            // _usbConnector stays null when a network constructor was given a zero handle, so the
            // call then does nothing.
            if (_usbConnector != null)
                _usbConnector.Connect(this);
        }

        /// <summary>
        /// Connect to any USB WASPs connected to the PC.
        /// </summary>
        public void USBConnect(EventHandler<ConnectionEventArgs> connectionEventHandler)
        {
            if (_usbConnector != null)
            {
                // The handler is stored on the connector before Connect, so it is already in place
                // for this connection attempt.
                _usbConnector.ConfigurationEventHandler = connectionEventHandler;
                _usbConnector.Connect(this);
            }
        }

        /// <summary>
        /// Construct a WaspCollection with class defaults. This will attempt to discover and
        /// connect to WASPs on all the network adapters on the host PC.
        /// </summary>
        public WaspCollection() : this(DefaultMulticastPort)
        {
            // The chain runs through this(port) and then the address constructor, so system info
            // is logged once by each of the three constructors, three times in all.
            LogSystemInfo();
            ResetOnTimeout = false;
        }

        /// <summary>
        /// Construct a WaspCollection with a user-specified port. This will attempt to discover and
        /// connect to WASPs on all the network adapters on the host PC. This method also handles connecting to WASPs 
        /// via a USB connection.
        /// </summary>
        /// <param name="port">
        /// The port number to use for communication with the WASP.
        /// </param>
        /// <param name="handle">
        /// The Window handle, if any, where the WASP is connected via USB.
        /// </param>
        public WaspCollection(int port, [Optional] IntPtr handle)
            : this(IPAddress.Parse(DefaultMulticastAddress), port, handle)
        {
            // With the [Optional] handle left out it is IntPtr.Zero, so the chained constructor
            // creates no USB connector.
            ResetOnTimeout = false;
            LogSystemInfo();
        }

        /// <summary>
        /// Construct a WaspCollection with user-specified multicast address and port. This will 
        /// attempt to discover and connect to WASPs on all the network adapters on the host PC. This method 
        /// also handles connecting to WASPs via a USB connection.
        /// </summary>
        /// <param name="multicastAddress">
        /// The multicast address to use for communication with the WASP.
        /// </param>
        /// <param name="port">
        /// The port number to use for communication with the WASP.
        /// </param>
        /// <param name="handle">
        /// The Window handle, if any, where the WASP is connected via USB.
        /// </param>
        public WaspCollection(IPAddress multicastAddress, int port, [Optional] IntPtr handle, bool connect = true)
        {
            ResetOnTimeout = false;
            LogSystemInfo();
            syncCtx = SynchronizationContext.Current;
            _originalMulticastAddress = multicastAddress;
            _originalPort = port;
            // InitializeNetwork throws InvalidOperationException for an adapter with no IPv4
            // address; nothing here catches it, so such an adapter makes construction fail.
            foreach (NetworkInterface adapter in NetworkManager.GetNetworks())
            {
                InitializeNetwork(adapter, multicastAddress, port);
                _originalAdapters.Add(adapter);
            }
            // Both subscriptions are removed again in Dispose; the address handler rebuilds the
            // whole network side.
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
            timer = new System.Timers.Timer(1000); //1 second
            timer.Elapsed += timer_Elapsed;
            timer.Start();
            // A USB connector exists only for a non-zero handle, and connect decides whether it
            // connects right away or waits for USBConnect.
            if (!handle.Equals(IntPtr.Zero))
            {
                _usbConnector = new USB.USBConnector(handle);
                if(connect)
                _usbConnector.Connect(this);
            }
            // Listening starts last, once every adapter has joined the group; from here
            // StreamingDataCallback re-arms itself after each datagram.
            NetworkManager.StartListening(new AsyncCallback(StreamingDataCallback));
        }

        /// <summary>
        /// Construct a WaspCollection with the given network adapter. This method also handles connecting to WASPs 
        /// via a USB connection.
        /// </summary>
        /// <param name="nic">
        /// The NetworkInterface object that represents the network adapter on the host PC to use.
        /// </param>
        /// <param name="port">
        /// The port number to use for communication with the WASP.
        /// </param>
        /// <param name="handle">
        /// The Window handle, if any, where the WASP is connected via USB.
        /// </param>
        public WaspCollection(NetworkInterface nic, IPAddress multicastAddress, int port, [Optional] IntPtr handle)
        {
            // Same as the all-adapter constructor but for a single adapter, and here a non-zero
            // handle always connects USB at once.
            LogSystemInfo();
            ResetOnTimeout = false;
            syncCtx = SynchronizationContext.Current;
            _originalMulticastAddress = multicastAddress;
            _originalPort = port;
            InitializeNetwork(nic, multicastAddress, port);
            _originalAdapters.Add(nic);
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
            timer = new System.Timers.Timer(1000); //1 second
            timer.Elapsed += timer_Elapsed;
            timer.Start();
            if (!handle.Equals(IntPtr.Zero))
            {
                _usbConnector = new USB.USBConnector(handle);
                _usbConnector.Connect(this);
            }
            NetworkManager.StartListening(new AsyncCallback(StreamingDataCallback));
        }

        /// <summary>
        /// Only logs the change; the rebuild is driven by the address-change event.
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            Trace.WriteLine(string.Format("Network Availability: {0}", e.IsAvailable), DateTime.Now.ToString("HH:mm:ss.ffff"));
        }

        /// <summary>
        /// Reads the four-part version of the executing assembly for the start-up log line.
        /// </summary>
        private string GetDllVersion()
        {
            Version dllVersion = Assembly.GetExecutingAssembly().GetName().Version;
            return string.Format("WASP .NET Class Library Version {0}.{1}.{2}.{3}", dllVersion.Major, 
                dllVersion.Minor, dllVersion.Build, dllVersion.Revision);
        }

        private USB.USBConnector _usbConnector;
        /// <summary>
        /// Stops the timer and closes the network, then drops every device whose WaspIPAddress is
        /// not IPAddress.None. It re-initializes the original adapters by name and, if any gave a
        /// broadcast address, restarts listening and the timer and queries each subnet at once. If
        /// none did, listening and the timer stay stopped until the next address change.
        /// </summary>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            Trace.WriteLine("Network address changed", DateTime.Now.ToString("HH:mm:ss.ffff"));
            // A snapshot is taken because Remove changes the collection while this loop walks the
            // devices.
            Wasp[] _hold = new Wasp[this.Count];
            this.CopyTo(_hold, 0);
            if (timer != null)
                timer.Close();
            else
                Trace.WriteLine("Null timer object in NetworkChange_NetworkAddressChanged", DateTime.Now.ToString("HH:mm:ss.ffff"));
            NetworkManager.Close();
            broadcastAddresses.Clear();
            for (int i = 0; i < _hold.Length; i++)
            {
                if (!_hold[i].WaspIPAddress.Equals(IPAddress.None))
                {
                    lock (ThreadLock)
                    {
                        try
                        {
                            // Remove goes through RemoveItem, which also takes the device out of
                            // the static map and closes it.
                            Remove(_hold[i]);
                        }
                        catch (InvalidOperationException ex)
                        {
                            Trace.WriteLine(string.Format("Exception adding {0}: {1}", BitConverter.ToString(_hold[i].MAC).Replace('-', ':'), ex));
                        }
                    }
                    _hold[i] = null;
                }
            }
            foreach (NetworkInterface adapter in NetworkManager.GetNetworks())
            {
                try
                {
                    // Adapters are matched by Name, so an adapter that was not used at
                    // construction is never initialized here.
                    if (_originalAdapters.Any(x => x.Name.Equals(adapter.Name)))
                    {
                        Trace.WriteLine(string.Format("Initializing network adapter {0}", adapter.Name), DateTime.Now.ToString("HH:mm:ss.ffff"));
                        InitializeNetwork(adapter, _originalMulticastAddress, _originalPort);
                    }
                }
                catch (Exception ex) when (ex is SocketException || ex is InvalidOperationException)
                {
                    // InvalidOperationException: the adapter has no IPv4 address for now.
                    Trace.WriteLine("NetworkChange_NetworkAddressChanged: " + ex.Message);
                }
            }
            // broadcastAddresses was cleared above, so it is non-empty only if at least one
            // adapter initialized successfully.
            if (broadcastAddresses.Count != 0)
            {
                NetworkManager.StartListening(new AsyncCallback(StreamingDataCallback));
                timer = new System.Timers.Timer(1000); //1 second
                timer.Elapsed += timer_Elapsed;
                timer.Start();
                foreach (IPAddress broadcastAddr in broadcastAddresses)
                    SendWaspQuery(broadcastAddr);
            }
        }

        private void InitializeNetwork(NetworkInterface nic, IPAddress multicastAddress, int port)
        {
            // First throws if the adapter has no IPv4 unicast address. Callers rebuilding after an
            // address change catch that as well as SocketException.
            UnicastIPAddressInformation unicast = nic.GetIPProperties().UnicastAddresses.First(address => address.Address.AddressFamily == AddressFamily.InterNetwork);
            byte[] localAddr = unicast.Address.GetAddressBytes();
            if (localAddr.Length == 4)
            {
                NetworkManager.Join(nic, multicastAddress, port);
                //limit broadcast discovery to current subnet: the host bits of its mask all set
                byte[] mask = unicast.IPv4Mask.GetAddressBytes();
                for (int i = 0; i < 4; i++)
                    localAddr[i] |= (byte)~mask[i];
                IPAddress bcast = new IPAddress(localAddr);
                broadcastAddresses.Add(bcast);
            }
        }

        /// <summary>
        /// Empties the static map for all instances, copies the items before the base clear, then
        /// closes each copied device after it has left the list.
        /// </summary>
        protected override void ClearItems()
        {
            wasps.Clear();
            List<Wasp> list = Items.ToList();
            base.ClearItems();
            foreach (Wasp wasp in list)
                wasp.Close();
        }        

        /// <summary>
        /// Finds the map key by reference to the removed device, which is a linear scan. A device
        /// that is not in the map leaves the list but is not closed here.
        /// </summary>
        protected override void RemoveItem(int index)
        {
            Wasp wasp = Items[index];
            base.RemoveItem(index);
            IPEndPoint key = wasps.FirstOrDefault(kvp => kvp.Value == wasp).Key;
            if (key != null && wasps.TryRemove(key, out wasp))
                wasp.Close();
        }

        /// <summary>
        /// Post is asynchronous, so a subscriber may run after later changes and see the list in a
        /// newer state than e describes; the lock covers only the posting.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            lock (collectionLock)
            {
                if (syncCtx != null)
                    syncCtx.Post(delegate { base.OnCollectionChanged(e); }, null);
                else
                    base.OnCollectionChanged(e);
            }
        }

        /// <summary>
        /// Matches on address only and ignores the port; if several endpoints share the address,
        /// whichever the map yields first is returned.
        /// </summary>
        public static bool TryGetWasp(IPAddress ipAddress, out Wasp wasp)
        {
            wasp = wasps.FirstOrDefault(kvp => kvp.Key.Address.Equals(ipAddress)).Value;
            return wasp != null;
        }

        public static void SendExtendedWaspQuery(IPAddress ipAddress)
        {
            SendWaspQuery(ipAddress, true);
        }

        /// <summary>
        /// Builds a four-byte datagram: the ASCII bytes of "AN", then the query or extended-query
        /// command byte, then zero.
        /// </summary>
        public static void SendWaspQuery(IPAddress ipAddress, bool extended = false)
        {
            byte[] txData = new byte[4];
            Encoding.ASCII.GetBytes(StreamingDataPacketID).CopyTo(txData, 0);
            txData[2] = extended ? (byte)WaspStatusCmd.ExtendedQueryRequest : (byte)WaspStatusCmd.QueryRequest;
            txData[3] = 0x00;
            NetworkManager.Send(txData, ipAddress);
        }
        /// <summary>
        /// Splits a packet laid out as message byte, sequence byte, then content. A 6-byte packet
        /// gives Message from byte 0, SequenceNumber from byte 1 and a 4-byte Content. Packets
        /// under 4 bytes are invalid, and a packet of exactly 4 is valid but has null Content,
        /// which every caller skips.
        /// </summary>
        internal struct StreamingDataPacket
        {
            public bool IsValid;
            public WaspStatusMessage Message;
            public byte SequenceNumber;
            public MemoryStream Content;
            public StreamingDataPacket(byte[] packet)
            {
                IsValid = false;
                Message = WaspStatusMessage.Invalid;
                SequenceNumber = 0;
                Content = null;
                if (packet.Length < 4)
                    return; //Streaming data packets must have a length greater than or equal to 4
                Message = (WaspStatusMessage)packet[0];
                SequenceNumber = packet[1];
                if (packet.Length > 4)
                    Content = new MemoryStream(packet, 2, packet.Length - 2);
                IsValid = true;
            }
        }

        /// <summary>
        /// Runs for each completed receive; ep comes back filled with the sender, and that endpoint
        /// is the key for the device lookup. Each path, early returns included, must call
        /// BeginReceive again or this client stops receiving.
        /// </summary>
        private void StreamingDataCallback(IAsyncResult ar)
        {
            byte[] packet;
            UdpState state = (UdpState)ar.AsyncState;
            UdpClient client = state.client;
            IPEndPoint ep = state.ep;
            Wasp wasp;
            try
            {
                packet = client.EndReceive(ar, ref ep);
                // Datagrams of four bytes or fewer are ignored, but receive is still re-armed at
                // the end.
                if (packet.Length > 4)
                {
                    string id = Encoding.Default.GetString(packet, 0, 2);
                    if (CollectionVerbosity > Wasp.WaspLogLevel.Verbose)
                        Trace.WriteLine(string.Format(" Raw Stream = {0}", BitConverter.ToString(packet)), DateTime.Now.ToString("HH:mm:ss.ffff"));
                    if (wasps.TryGetValue(ep, out wasp))
                    {
                        // For a known device, AM and BM packets are decrypted with that device's
                        // key, AN and BL packets only lose their prefix, and any other prefix is
                        // dropped.
                        if (id.Equals("AM") || id.Equals("BM"))//Message => Encrypted
                        {
                            // Encrypted packets need at least 36 bytes, otherwise they are
                            // dropped.
                            if (packet.Length >= 32 + 4)//Encrypted stream too short
                            {
                                // Skips the four leading bytes and leaves off the last one: from a
                                // 40-byte datagram, bytes 4 to 38, 35 bytes in all, are decrypted.
                                byte[] _decrypted = wasp.Decrypt(packet.Skip(4).Take((int)packet.Length - 5).ToArray());
                                if (_decrypted.Length > 4) //Bad key, returns a zero length array
                                {
                                    // After this the packet starts with the message byte, just
                                    // like a plain packet with its prefix removed, so both reach
                                    // StreamingDataPacket in the same layout.
                                    packet = _decrypted.Take(_decrypted.Length - 4).ToArray();//Decrypted character padded on the end is ignored
                                    if (CollectionVerbosity > Wasp.WaspLogLevel.Verbose)
                                        Trace.WriteLine(string.Format(" Decrypted Stream = {0}", BitConverter.ToString(packet)), DateTime.Now.ToString("HH:mm:ss.ffff"));
                                }
                                else
                                {   //Bad key
                                    client.BeginReceive(new AsyncCallback(StreamingDataCallback), state);
                                    return;
                                }
                            }
                            else
                            {   //Bad packet
                                client.BeginReceive(new AsyncCallback(StreamingDataCallback), state);
                                return;
                            }
                        }
                        else if (id.Equals(StreamingDataPacketID) || id.Equals("BL"))//Plain text
                            packet = packet.Skip(2).ToArray();
                        else
                        {
                            client.BeginReceive(new AsyncCallback(StreamingDataCallback), state);
                            return; //Invalid ID
                        }
                        // The original prefix picks the handler: BM and BL go to Bluetooth
                        // handling, AN and AM go to the streaming handler.
                        if (id == "BM" || id == "BL")
                        {
                            BluetoothDataHandler(packet, wasp);
                        }
                        else if (id.Equals(StreamingDataPacketID) || id.Equals("AM"))//Ignore the rest
                        {
                            StreamingDataPacket sdPacket = new StreamingDataPacket(packet);
                            PacketCount++;
                            if (sdPacket.IsValid && sdPacket.Content != null)
                            {
                                // The sequence number goes to diagnostics before the packet is
                                // handled.
                                wasp.Diagnostics.Update(sdPacket.SequenceNumber);
                                StreamingDataHandler(sdPacket, ep, wasp);
                            }
                        }
                    }
                    else//A new WASP
                    {
                        // An unknown endpoint is accepted only with prefix AM, AN or CA; Bluetooth
                        // prefixes from it are dropped.
                        StreamingDataPacket sdPacket;
                        if (id == "AM")
                        {
                            // A new OEMCryptoClass uses its default key, so a device set to
                            // another key gives a short result here and its packet is dropped.
                            OEMCryptoClass cryptoProvider = new OEMCryptoClass();// Default key, fails if real key is different
                            byte[] _decrypted = cryptoProvider.Decrypt(packet.Skip(4).Take((int)packet.Length - 5).ToArray());
                            if (_decrypted.Length > 4)
                                packet = _decrypted.Take(_decrypted.Length - 4).ToArray();//Decrypted character padded on the end is ignored
                            else
                            {   //Bad key
                                client.BeginReceive(new AsyncCallback(StreamingDataCallback), state);
                                return;
                            }
                        }
                        else if (id.Equals(StreamingDataPacketID))
                            packet = packet.Skip(2).ToArray();
                        else if (id.Equals("CA"))
                        {
                            // A CA packet builds a bootloader-only device from the whole datagram
                            // and puts it in the map before WaspGate is checked.
                            wasp = wasps.GetOrAdd(ep, key => new Wasp(ProductTypes.BOOTLOADER_ONLY, packet, ep, syncCtx, this));
                            if (WaspGate.IsAllowed(wasp.MAC))
                            {
                                lock (ThreadLock)
                                {
                                    try
                                    {
                                        Add(wasp);
                                    }
                                    catch (InvalidOperationException ex)
                                    {
                                        Trace.WriteLine(string.Format("Exception adding {0}: {1}", BitConverter.ToString(wasp.MAC).Replace('-', ':'), ex));
                                    }
                                }
                            }
                            // A disallowed device is not kept in the map either.
                            else if (wasps.TryRemove(ep, out wasp))
                                wasp.Close();
                            // A CA packet is finished once the gate has been checked; it never
                            // reaches StreamingDataPacket.
                            client.BeginReceive(new AsyncCallback(StreamingDataCallback), state);
                            return;
                        }
                        else
                        {   //Invalid ID
                            client.BeginReceive(new AsyncCallback(StreamingDataCallback), state);
                            return;
                        }
                        // From an unknown endpoint only a QueryResponse creates a device, and
                        // StreamingDataHandler decides whether to keep it.
                        sdPacket = new StreamingDataPacket(packet);
                        if (sdPacket.IsValid && sdPacket.Content != null) //Called only if wasp not in the collection
                            if (sdPacket.Message == WaspStatusMessage.QueryResponse)//QueryResponse should be the only possible message
                                StreamingDataHandler(sdPacket, ep, new Wasp(ep, syncCtx, this));
                    }
                }
                client.BeginReceive(new AsyncCallback(StreamingDataCallback), state);
            }
            catch (SocketException se)
            {
                // Other socket errors re-arm the receive, so a single bad datagram does not end
                // listening.
                Trace.WriteLine(string.Format("WaspCollection SocketException: {0}, SocketError = {1}", se, se.SocketErrorCode), DateTime.Now.ToString("HH:mm:ss.ffff"));
                // A receive aborted by Close is not re-armed: the socket is gone.
                if (se.SocketErrorCode != SocketError.OperationAborted)
                    client.BeginReceive(new AsyncCallback(StreamingDataCallback), state);
            }
            catch (ObjectDisposedException ode)
            {
                // Not re-armed: this client has been disposed, as happens after
                // NetworkManager.Close.
                Trace.WriteLine(string.Format("Wasps: {0} ", ode), DateTime.Now.ToString("HH:mm:ss.ffff"));
            }
            catch (NullReferenceException nre)
            {
                Trace.WriteLine(string.Format("StreamingDataCallback exception {0} ", nre), DateTime.Now.ToString("HH:mm:ss.ffff"));
                // Re-armed only while the socket is still bound.
                if(client.Client.IsBound)
                    client.BeginReceive(new AsyncCallback(StreamingDataCallback), state);
            }
            catch (ArgumentOutOfRangeException aore) //Hack for Bluetooth
            {
                Trace.WriteLine(string.Format("StreamingDataCallback exception {0} ", aore), DateTime.Now.ToString("HH:mm:ss.ffff"));
                client.BeginReceive(new AsyncCallback(StreamingDataCallback), state);
            }
        }

        /// <summary>
        /// Runs under the static _dataHandlerLock and raises every event on the calling thread. At
        /// Verbose or above it first logs the event rate, packet rate and device packet rate, at
        /// most once per second.
        /// </summary>
        internal void StreamingDataHandler(StreamingDataPacket packet, IPEndPoint ipEndPoint, Wasp wasp)
        {
            lock (_dataHandlerLock)
            {
                // Copied once so the null check and the calls further down use the same delegate
                // even if a subscriber leaves meanwhile.
                EventHandler<RawAntMessageEventArgs> handler = RawAntMessageEvent;
                if (CollectionVerbosity >= Wasp.WaspLogLevel.Verbose)
                {
                    DateTime now = DateTime.Now;
                    if (now >= _eventCountStart)
                    {
                        _eventCountStart = now.AddMilliseconds(1000);
                        Trace.WriteLine(string.Format("Event rate, Packet rate, WASP PPS, {0},{1},{2}", EventCount, PacketCount, wasp.Diagnostics.UDPPacketsPerSecond)
                            , now.ToString("HH:mm:ss.ffff"));
                        EventCount = 0;
                        PacketCount = 0;
                    }
                }
                switch (packet.Message)
                {
                    // One ANT message: it is raised only when someone is subscribed and its RSSI
                    // is at least the device's RSSIFilter, and EventCount counts only raised
                    // events.
                    case WaspStatusMessage.AntAsyncMessage:
                        if (handler != null && AntData.GetRSSI(packet.Content, wasp.ProductType) >= wasp.RSSIFilter)
                        {
                            handler(this, new RawAntMessageEventArgs(packet.Content, ipEndPoint, wasp));
                            EventCount++;
                        }
                        break;
                    case WaspStatusMessage.ExtendedQueryResponse:
                        wasp.Update(packet.Content, WaspStatusMessage.ExtendedQueryResponse);
                        break;
                    // MacUpdate comes first so the MAC is known before WaspGate is checked. A new
                    // allowed device is updated, mapped, added and has its timer started, while a
                    // disallowed one is closed. QueryResponseEvent is raised in every case.
                    case WaspStatusMessage.QueryResponse:
                        wasp.MacUpdate(packet.Content);
                        if (!Contains(wasp))
                        {
                            if (WaspGate.IsAllowed(wasp.MAC))
                            {
                                wasp.Update(packet.Content, WaspStatusMessage.QueryResponse);
                                wasps.GetOrAdd(ipEndPoint, key => wasp);
                                lock (ThreadLock)
                                {
                                    try
                                    {
                                        Add(wasp);
                                    }
                                    catch (InvalidOperationException ex) 
                                    {
                                        Trace.WriteLine(string.Format("Exception adding {0}: {1}", BitConverter.ToString(wasp.MAC).Replace('-', ':'), ex));
                                    }
                                    wasp.ConnectTimer();
                                }
                                Trace.WriteLine(string.Format("Adding MAC:{0} F/W:{1}.{2}.{3} [{4:X}] at {5}", BitConverter.ToString(wasp.MAC).Replace('-', ':'), wasp.VersionMajor, wasp.VersionMinor, wasp.ProductVersion, wasp.GetHashCode(), ipEndPoint),
                                    DateTime.Now.ToString("HH:mm:ss.ffff"));
                            }
                            else
                                wasp.Close();//True socket close should occur when WASP kicks us
                        }
                        else
                            wasp.Update(packet.Content, WaspStatusMessage.QueryResponse);
                        EventHandler<QueryResponseEventArgs> respHandler = QueryResponseEvent;
                        if (respHandler != null)
                            respHandler(this, new QueryResponseEventArgs(packet.Content, ipEndPoint));
                        break;
                    // Content holds a run of frames, each a length byte L followed by L+1 more
                    // bytes. For content 3,a,b,c,x,2,d,e,y the first frame takes bytes 0 to 4 and
                    // the second bytes 5 to 8, and then i is 9 and the loop ends. A zero length
                    // byte also ends it, and content must be longer than 12 bytes.
                    case WaspStatusMessage.PacketSaver:
                        if(12 < packet.Content.Length)
                        {
                            byte[] data = packet.Content.ToArray();
                            for (int i = 0; i < data.Length && 0 < data[i]; i += data[i] + 2)
                            {
                                // A trailing frame that runs past the end is counted as discarded,
                                // and the rest of the packet is skipped.
                                if ((i + data[i] + 2) <= data.Length)
                                {
                                    if (handler != null && AntData.GetRSSI(data, i, data[i] + 2, wasp.ProductType) >= wasp.RSSIFilter)
                                    {
                                        handler(this, new RawAntMessageEventArgs(data, i, data[i] + 2, ipEndPoint, wasp));
                                        EventCount++;
                                    }
                                }
                                else//Skip out if the last frame is incomplete
                                {
                                    wasp.Diagnostics.DiscardedMessage();
                                    break;
                                }
                            }
                        }
                        break;
                    // Same framing as PacketSaver, except each frame is L+3 bytes long, one byte
                    // more per frame.
                    case WaspStatusMessage.AntMessageWithRadio:
                        if (12 < packet.Content.Length)
                        {
                            byte[] data = packet.Content.ToArray();
                            for (int i = 0; i < data.Length && 0 < data[i]; i += data[i] + 3)
                            {
                                if ((i + data[i] + 3) <= data.Length)
                                {
                                    if (handler != null && AntData.GetRSSI(data, i, data[i] + 3, wasp.ProductType) >= wasp.RSSIFilter)
                                    {
                                        handler(this, new RawAntMessageEventArgs(data, i, data[i] + 3, ipEndPoint, wasp));
                                        EventCount++;
                                    }
                                }
                                else//Skip out if the last frame is incomplete
                                {
                                    wasp.Diagnostics.DiscardedMessage();
                                    break;
                                }
                            }
                        }
                        break;
                    default:
                        // Callers pass only packets with non-null Content, so ToArray is safe to
                        // call here.
                        Trace.WriteLine("StreamingDataHandler: Unknown packet. Sequence = " + packet.SequenceNumber + " Message = " + packet.Message + " Content = " + BitConverter.ToString(packet.Content.ToArray()));
                        break;
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread every second. Once the list holds any device, USB devices
        /// included, broadcasting stops, and it resumes when the list is empty again.
        /// </summary>
        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {//Broadcasts WASP query every second when we don't have any WASPs to talk to.
            if (Count == 0)
            {
                if (broadcastAddresses != null)
                    foreach (var broadcastAddr in broadcastAddresses)
                        SendWaspQuery(broadcastAddr);
            }
        }

        /// <summary>
        /// Takes a packet that already lacks its prefix. It needs more than 3 bytes, byte 2 no
        /// larger than length minus 4, and byte 3 equal to 'N'. For a 10-byte packet, byte 2 must
        /// be 6 or less. Packets that fail the check are ignored without a log line.
        /// </summary>
        internal void BluetoothDataHandler(byte[] packet, Wasp wasp)
        {
            int length = packet.Length;
            if (length > 3 && packet[2] <= (length - 4) && packet[3] == (byte)'N')
            {
                var messages = Bluetooth.BluetoothDevice.Parse(packet);
                if (messages.Count > 0)
                {
                    EventHandler<Bluetooth.BluetoothMessageEventArgs> btHandler = BluetoothMessageEvent;
                    if (btHandler != null)
                        btHandler(this, new Bluetooth.BluetoothMessageEventArgs(messages, wasp));
                    // The sequence number of the first parsed message updates diagnostics after
                    // the event has been raised.
                    wasp.Diagnostics.Update(messages[0].SequenceNumber);
                }
                else
                    Trace.WriteLine("Bad BLE packet", DateTime.Now.ToString("HH:mm:ss.ffff"));
            }
        }

        /// <summary>
        /// Writes the library version and the OS version to the trace.
        /// </summary>
        private void LogSystemInfo()
        {
            Trace.WriteLine(GetDllVersion(), DateTime.Now.ToString("HH:mm:ss.ffff"));
            Trace.WriteLine(Environment.OSVersion.VersionString);
        }
        #region IDisposable
        // Public implementation of Dispose pattern callable by consumers.
        public void Dispose()
        {
            Dispose(true);
        }
        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            // _disposed makes repeated Dispose calls do nothing.
            if (!_disposed)
            {
                if (disposing)
                {
                    if (timer != null)
                    {
                        // The timer is static, so this stops the one timer that every instance
                        // shares.
                        timer.Close();
                        timer = null;
                    }
                    // dispose managed state (managed objects).
                    NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
                    NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
                    // Closing the sockets ends pending receives with ObjectDisposedException or an
                    // aborted SocketException, and the callback does not re-arm either.
                    NetworkManager.Close();
                    if(_usbConnector != null)
                    {
                        _usbConnector.Dispose();
                        _usbConnector = null;
                    }
                    // Clear goes through ClearItems, which empties the static map and closes every
                    // device in the list.
                    this.Clear();
                }
                _disposed = true;
            }
        }
        #endregion
    }
}
