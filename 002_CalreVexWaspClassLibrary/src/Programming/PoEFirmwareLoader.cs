/*
 * Uploads firmware, configuration data or an OEM key to a networked device over a command protocol
 * on port 55441, and also reads its status, resets it, erases its NVM and pings it. A nested
 * communicator wraps either a TCP connection or a UDP socket. SendCommand frames each request with
 * a marker, a command code and a sequence number, and ReceiveResponse checks the reply against the
 * last command and that sequence before it keeps the payload. Program runs a state machine on a
 * background task: it sends a start command, streams the image in 1024-byte packets, confirms the
 * flash CRC, resets the device and waits for it to come back in application state. The sequence
 * counter, the last command and the communicator are shared, so each request must get its reply
 * before the next one is sent; a static lock holds that order for status, erase and programming.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace CalreVex.WaspClassLibrary.Programming
{
    /// <summary>
    /// One instance talks to one device address. The public properties are filled in only by a
    /// successful GetStatus and keep their last values after that.
    /// </summary>
    public class PoEFirmwareLoader
    {
        #region Protected members

        #region NetworkCommunicator sub-class
        /// <summary>
        /// Hides the choice between a connected TCP client and an unconnected UDP client. Send and
        /// Receive pick whichever of the two exists, and the TCP client takes precedence.
        /// </summary>
        internal class NetworkCommunicator
        {
            private UdpClient _udpCommunicatorClient;
            private TcpClient _tcpCommunicatorClient;
            /// <summary>
            /// Goes up by one on a successful TCP connect and down by one in Disconnect, and only
            /// while the TCP client is still connected.
            /// </summary>
            private int _connectCounter;

            public int Timeout { get; set; }
            public IPEndPoint ResponseEndpoint { get; private set; }
            /// <summary>
            /// Set only when the TCP connect succeeds. Callers test it to know that a device reset
            /// has broken the connection and they must build a new communicator.
            /// </summary>
            public bool IsTcpCommunicator { get; private set; }

            public NetworkCommunicator(IPAddress adrs, bool forceUdp = true)
            {
                // The timeout is set on the socket here and again before each receive, so
                // setting Timeout later changes the current socket too.
                Timeout = _defaultReceiveTimeoutMs;
                IsTcpCommunicator = false;
                _tcpCommunicatorClient = null;
                // With the default forceUdp=true, no TCP connect is attempted and the UDP branch
                // below always runs.
                if(!forceUdp)
                {
                    //Try to create a TCP connection
                    try
                    {
                        _tcpCommunicatorClient = new TcpClient();
                        _tcpCommunicatorClient.Connect(new IPEndPoint(adrs, COMMAND_PORT));
                        _tcpCommunicatorClient.Client.ReceiveTimeout = Timeout;

                        IsTcpCommunicator = true;

                        _connectCounter++;
                    }
                    catch(Exception){
                        // A failed connect leaves the client null, which selects the UDP fallback
                        // below.
                        _tcpCommunicatorClient.Close();
                        _tcpCommunicatorClient = null; }
                }
                if(_tcpCommunicatorClient == null)
                {
                    //TCP connection failed so fall back to UDP
                    _udpCommunicatorClient = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
                    _udpCommunicatorClient.Client.ReceiveTimeout = Timeout;
                }
            }

            /// <summary>
            /// Closes the sockets if the owner never called Disconnect. Loader code that replaces a
            /// communicator calls Disconnect itself first.
            /// </summary>
            ~NetworkCommunicator()
            {
                Disconnect();
            }

            public void Disconnect()
            {
                // Close runs only while the TCP socket is still connected. Keeping the decrement
                // inside this check stops a second call from counting the same connection twice.
                if(_tcpCommunicatorClient != null &&
                   _tcpCommunicatorClient.Client != null && 
                    _tcpCommunicatorClient.Connected)
                {
                    _connectCounter--;

                    _tcpCommunicatorClient.Close();
                }
                _udpCommunicatorClient?.Close();
            }

            /// <summary>
            /// Returns the byte count the socket reports, or -1 for any exception. SendCommand
            /// turns a negative result into its send-failed flag.
            /// </summary>
            public int Send(byte[] p, int len, IPEndPoint ep)
            {
                int bytesSent = 0;
                try
                {
                    if(_tcpCommunicatorClient != null)
                    {
                        Trace.WriteLine(string.Format("TCP Send to {0}", ep.Address), DateTime.Now.ToString("HH:mm:ss.ffff"));
                        // In TCP mode the whole array goes on the already connected socket, so len
                        // and ep are not used. ep is only written to the trace.
                        bytesSent = _tcpCommunicatorClient.Client.Send(p);
                    }
                    else
                    {
                        Trace.WriteLine(string.Format("UDP Send to {0}", ep.Address), DateTime.Now.ToString("HH:mm:ss.ffff"));
                        bytesSent = _udpCommunicatorClient.Send(p, len, ep);
                    }
                }
                catch(Exception)
                {
                    bytesSent = -1;
                }

                return bytesSent;
            }

            /// <summary>
            /// Returns the received bytes, or null for any exception, including a receive timeout.
            /// On success, ep holds the sender's endpoint.
            /// </summary>
            public byte[] Receive(ref IPEndPoint ep)
            {
                byte[] returnBytes = new byte[1024];
                int bytesReceived = 0;
                try
                {
                    if(_tcpCommunicatorClient != null)
                    {
                        // The timeout is applied again on every receive, so a change to Timeout
                        // after construction, such as the 1000 ms used while waiting for a reset,
                        // takes effect at once.
                        _tcpCommunicatorClient.Client.ReceiveTimeout = Timeout;
                        // A single receive of up to 1024 bytes. A reply split across TCP segments
                        // arrives as a partial message, and the header checks in ReceiveResponse
                        // then reject it.
                        bytesReceived = _tcpCommunicatorClient.Client.Receive(returnBytes);
                        // Trims the 1024-byte buffer to the bytes actually read, so the length
                        // check in ReceiveResponse sees the true message size.
                        returnBytes = returnBytes.Take(bytesReceived).ToArray();
                        ep = _tcpCommunicatorClient.Client.RemoteEndPoint as IPEndPoint;
                        Trace.WriteLine(string.Format("TCP Receive from {0}", ep.Address), DateTime.Now.ToString("HH:mm:ss.ffff"));
                    }
                    else
                    {
                        _udpCommunicatorClient.Client.ReceiveTimeout = Timeout;
                        // UDP gives back exactly one datagram, sized to its content.
                        returnBytes = _udpCommunicatorClient.Receive(ref ep);
                        Trace.WriteLine(string.Format("UDP Receive from {0}", ep.Address), DateTime.Now.ToString("HH:mm:ss.ffff"));                    
                    }
                }
                catch(Exception)
                {
                    returnBytes = null;
                }

                return returnBytes;
            }

            /// <summary>
            /// Only the UDP socket is drained, and only one pending datagram is discarded per call.
            /// A stale reply removed here can't be taken as the answer to the next command.
            /// </summary>
            public void ClearReceiveBuffer()
            {
                if(_udpCommunicatorClient != null && _udpCommunicatorClient.Client.Available > 0)
                {
                    Trace.WriteLine(string.Format("Loader: {0} bytes in buffer", _udpCommunicatorClient.Client.Available), DateTime.Now.ToString("HH:mm:ss.ffff"));

                    // Discard pending data in the UDP buffer
                    var ep = new IPEndPoint(IPAddress.Any, 0);
                    _udpCommunicatorClient.Receive(ref ep);
                }
            }
        }
        #endregion
        #endregion

        #region private members
        /// <summary>
        /// Upper size limit for a bootloader image. Program checks it before sending the bootloader
        /// start command.
        /// </summary>
        private const long BOOTLOADER_MAX_SIZE = 65536;
        private const int COMMAND_PORT = 55441;
        /// <summary>
        /// Receive timeout in ms used at construction and restored after the shorter timeout in
        /// WaitForReset.
        /// </summary>
        private const int _defaultReceiveTimeoutMs = 10000;
        /// <summary>
        /// Throughput used only by EstimateProgrammingTime.
        /// </summary>
        private const double _programmingRateBytesPerSecond = 24576;
        /// <summary>
        /// The device's command endpoint. Its address is reused each time the communicator is
        /// rebuilt.
        /// </summary>
        private IPEndPoint _waspEndPoint;
        /// <summary>
        /// Written into each outgoing command. Only ReceiveResponse advances it, once a reply gets
        /// past the marker and command checks, so a command sent without a matching receive, such
        /// as Reset, leaves it unchanged.
        /// </summary>
        private ushort _sequence;
        private NetworkCommunicator _communicator;
        /// <summary>
        /// Set by each SendCommand, so that the next ReceiveResponse returns a socket error at once
        /// instead of waiting for a reply that was never requested.
        /// </summary>
        private bool _sendFailed;
        #endregion
        #region public properties
        [DisplayName("Bootloader Version")]
        public string BootloaderVersion { get; private set; }
        [DisplayName("Application Version")]
        public string ApplicationVersion { get; private set; }
        [DisplayName("System State")]
        public SystemState State { get; private set; }
        [DisplayName("Bootloader Symbol MD5")]
        public string BootloaderSymbolMD5 { get; private set; }
        [DisplayName("Application Symbol MD5")]
        public string ApplicationSymbolMD5 { get; private set; }
        [DisplayName("Current Watchdog Count")]
        public byte CurrentWatchdogCount { get; private set; }
        [Browsable(false)]
        public Byte[] MACAddress { get; private set; }
        [DisplayName("Total Watchdog Count")]
        public uint TotalWatchdogCount { get; private set; }
        public IPEndPoint ResponseEndPoint { get; private set; }
        /// <summary>
        /// Write-only. It forwards to the current communicator, so a later rebuild of the
        /// communicator goes back to the default timeout.
        /// </summary>
        public int ReceiveTimeout { set { _communicator.Timeout = value; } }
        #endregion

        #region private methods

        /// <summary>
        /// Four-byte ASCII tags: one opens every request, and the other must open every reply.
        /// </summary>
        private byte[] _commandMarker = Encoding.Default.GetBytes("WCMD");
        private byte[] _responseMarker = Encoding.Default.GetBytes("WRSP");
        /// <summary>
        /// The command last framed by SendCommand. A reply whose command field differs from it is
        /// rejected as RESP_WRONG_CMD.
        /// </summary>
        private PoECommand _lastCmd = PoECommand.CMD_INVALID;
        /// <summary>
        /// Holds the payload of the last accepted reply. GetStatus parses it, and each accepted
        /// reply replaces it.
        /// </summary>
        private MemoryStream _responseData = new MemoryStream();
        /// <summary>
        /// Filled by reference on each receive and then copied to the public ResponseEndPoint.
        /// </summary>
        private IPEndPoint _responseEndPoint = new IPEndPoint(IPAddress.Any, 0);

        /// <summary>
        /// Static, so it is shared by every loader instance, and status, erase and programming
        /// requests to different devices run one at a time. Reset and SetOemKey don't take it.
        /// </summary>
        private static object _udpLocker = new object();
        #endregion

        #region public methods

        // Constructor
        public PoEFirmwareLoader(IPAddress ipAddress)
        {
            // Stays at Any:0 until the first reply arrives.
            ResponseEndPoint = new IPEndPoint(IPAddress.Any, 0);
            _waspEndPoint = new IPEndPoint(ipAddress, COMMAND_PORT);
            // Uses the communicator's default forceUdp, so this constructor always talks UDP.
            _communicator = new NetworkCommunicator(ipAddress);
        }

        public PoEFirmwareLoader(IPAddress ipAddress, bool forceUdp)
        {
            ResponseEndPoint = new IPEndPoint(IPAddress.Any, 0);
            _waspEndPoint = new IPEndPoint(ipAddress, COMMAND_PORT);
            _communicator = new NetworkCommunicator(ipAddress, forceUdp);
        }

        public void Disconnect()
        {
            if(_communicator != null)
                _communicator.Disconnect();
        }

        /// <summary>
        /// Reads all but the last two bytes from the start of the stream and returns their CRC16,
        /// leaving the stream positioned after the bytes it read. The stream must be at least 2
        /// bytes long, or the array size is negative.
        /// </summary>
        public ushort CalculateChecksum(Stream binary)
        {
            byte[] b = new byte[binary.Length - 2];
            binary.Seek(0, SeekOrigin.Begin);
            binary.Read(b, 0, b.Length);

            //Calculate the CRC16 over the binary, excluding the trailing checksum
            return HashAlgorithms.Hash.Crc16(ref b, HashAlgorithms.Hash.Crc16Seeds.ROYAL_PIONEERS);
        }

        private bool VerifyFirmwareChecksum(Stream firmware)
        {
            // The first read moves the stream to Length-2, so the two ReadByte calls below pick up
            // the stored checksum.
            byte[] b = new byte[firmware.Length - 2];
            firmware.Seek(0, SeekOrigin.Begin);
            firmware.Read(b, 0, b.Length);
            // read CRC from firmware file
            ushort crc  = (ushort)firmware.ReadByte();
            // The stored checksum is little-endian: trailing bytes 0x34 0x12 give 0x1234.
            crc        |= (ushort)(firmware.ReadByte() << 8);

            // Calculate the CRC from the binary file
            ushort calculated = CalculateChecksum(firmware);

            // Debug
            Trace.WriteLine("Calculated Checksum: " + calculated.ToString("X") + " File Checksum: " + crc.ToString("X"));

            return crc == calculated;
        }

        public bool EraseNVM()
        {
            // SendCommand and ReceiveResponse run under the lock as one pair, so no other request
            // can take this reply.
            lock(_udpLocker)
            {
                SendCommand(PoECommand.CMD_ERASE_NVM);

                return (ReceiveResponse() == PoEResponse.RESP_OK);
            }
        }

        public void RestoreDefaultTimeout()
        {
            // Resets only the current communicator. A new communicator also starts with this
            // default.
            _communicator.Timeout = _defaultReceiveTimeoutMs;
        }

        /// <summary>
        /// Sends RESET command to Wasp
        /// </summary>
        public void Reset()
        {
            // Send the application software reset request. Do not WaitForResetIfNecessary, let the caller 
            // decide what to do after the reset request has been sent.
            SendCommand(PoECommand.CMD_RESET_SYSTEM);
        }

        /// <summary>
        /// Estimates the time, in milleseconds, that the Loader will take to program the applicationFirmware.
        /// </summary>
        public static uint EstimateProgrammingTime(Stream applicationFirmware)
        {
            // Length in bytes divided by bytes per second, times 1000. Example: 49152 / 24576 = 2
            // s, giving 2000 ms. The cast truncates any fraction.
            double estTimeMs = applicationFirmware.Length;
            estTimeMs /= _programmingRateBytesPerSecond;
            estTimeMs *= 1000;

            Trace.WriteLine(string.Format("Estimated programming time {0} ms", estTimeMs), DateTime.Now.ToString("HH:mm:ss.ffff"));

            return (uint)estTimeMs;
        }

        /// <summary>
        /// After the function completes, ResponseData contains a copy of the payload portion of the response packet
        /// </summary>
        public bool GetStatus()
        {
            bool rtn = false;
            lock(_udpLocker)
            {
                // Discards a stale datagram first, so the status reply read below belongs to this
                // request.
                _communicator.ClearReceiveBuffer();

                SendCommand(PoECommand.CMD_GET_SYSTEM_STATUS);

                var resp = ReceiveResponse();

                if(resp == PoEResponse.RESP_OK)
                {
                    // The payload is indexed up to byte 48, so a status reply with fewer than 49
                    // payload bytes is a failed status.
                    byte[] bytes = _responseData.ToArray();
                    if(bytes.Length < 49)
                        return false;

                    // Break out the returned values.
                    BootloaderVersion = string.Format("{0}.{1}", bytes[0], bytes[1]);
                    ApplicationVersion = string.Format("{0}.{1}.{2}", bytes[2], bytes[3], bytes[4]);

                    // Cast the state from an int to an enum to the SystemState.
                    State = (SystemState)bytes[5];
                    MACAddress = bytes.Skip(6).Take(6).ToArray();
                    // BitConverter gives hyphenated hex such as "0A-1B". Removing the hyphens
                    // leaves a plain 32-character string.
                    BootloaderSymbolMD5 = BitConverter.ToString(bytes.Skip(12).Take(16).ToArray()).Replace("-", string.Empty);
                    ApplicationSymbolMD5 = BitConverter.ToString(bytes.Skip(28).Take(16).ToArray()).Replace("-", string.Empty);
                    CurrentWatchdogCount = bytes[44];
                    // The four bytes arrive most significant first. Reversing them gives the order
                    // BitConverter reads on little-endian hosts, so 00 00 01 02 becomes 258.
                    TotalWatchdogCount = BitConverter.ToUInt32(bytes.Skip(45).Take(4).Reverse().ToArray(), 0);

                    rtn = true;
                }
                else if(resp == PoEResponse.RESP_TIMEOUT)
                {
                    // A TCP receive failure usually means the device dropped the connection. The
                    // new communicator takes the default forceUdp, so after this reconnect the
                    // loader talks UDP.
                    if(_communicator.IsTcpCommunicator)
                    {
                        //Communicator is using TCP. When the TCP port goes away, Wasp has likely reset,
                        //reconnect
                        _communicator.Disconnect();
                        _communicator = new NetworkCommunicator(_waspEndPoint.Address);
                    }
                }
            }
            return rtn;
        }

        /// <summary>
        /// Firmware load on a background task. The completion callback is invoked once programming has finished (or failed).
        /// </summary>
        public void Program(Stream firmware, bool programBootloader, IProgress<ProgrammingProgress> progress, CompletionCallback completionCallback, bool programOemKey = false, bool programConfiguration = false)
        {
            // Both variables are captured by the task, and completionCallback receives the last
            // value assigned to status.
            FWUPState fwState = FWUPState.FWUP_INIT;
            ProgrammingStatusCode status = ProgrammingStatusCode.SUCCESS;
            //Reconnect UDP if disconnected after setting OEM key
            if(!_communicator.IsTcpCommunicator && !programOemKey)
            {
                _communicator.Disconnect();
                _communicator = null;
                _communicator = new NetworkCommunicator(_waspEndPoint.Address, false);
            }

            var task = Task.Factory.StartNew(() =>
            {
                // GetStatus and WaitForReset take the same lock again on this thread. Monitor
                // locks are reentrant, so this doesn't block.
                lock(_udpLocker)
                {
                    string message = "Initializing";
                    int percentComplete = 0;

                    // Verify the current status of the Wasp
                    if(!GetStatus())
                    {
                        Trace.WriteLine(string.Format("Loader: GetStatus failed on {0}", _waspEndPoint.Address.ToString()), DateTime.Now.ToString("HH:mm:ss.ffff"));
                        status = ProgrammingStatusCode.COMMAND_TIMEOUT;
                        // Going straight to exit still runs the loop once, so progress is reported
                        // with "Initializing" at 0%.
                        fwState = FWUPState.FWUP_EXIT;
                    }
                    else
                    {
                        Trace.WriteLine(string.Format("Loader: begin install step on {0}", BitConverter.ToString(this.MACAddress).Replace('-', ':')), DateTime.Now.ToString("HH:mm:ss.ffff"));
                    }

                    while(fwState != FWUPState.FWUP_EXIT)
                    {
                        switch(fwState)
                        {
                            case FWUPState.FWUP_INIT:
                                fwState = FWUPState.FWUP_START_CMD;
                                break;

                            case FWUPState.FWUP_START_CMD:
                                {
                                    if(programBootloader)
                                    {
                                        // The break here leaves only the switch. The while loop
                                        // then sees FWUP_EXIT, reports progress and stops.
                                        if(firmware.Length > BOOTLOADER_MAX_SIZE)
                                        {
                                            message = "Bootloader too big.";
                                            percentComplete = 100;
                                            fwState = FWUPState.FWUP_EXIT;
                                            status = ProgrammingStatusCode.POE_BOOTLOADER_ERROR_CODE;
                                            break;
                                        }

                                        SendCommand(PoECommand.CMD_START_BL_UPLOAD);
                                    }
                                    else if(programOemKey)
                                    {
                                        //Proceed to send the aes key
                                        //command has already been sent
                                        fwState = FWUPState.FWUP_SEND_DATA_CMD;
                                        break;
                                    }
                                    else if(programConfiguration)
                                    {
                                        SendCommand(PoECommand.CMD_START_CNF_UPLOAD);
                                    }
                                    else
                                    {
                                        SendCommand(PoECommand.CMD_START_APP_UPLOAD);
                                    }
                                    fwState = FWUPState.FWUP_START_RESP;
                                    break;
                                }

                            case FWUPState.FWUP_START_RESP:
                                {
                                    if(ReceiveResponse() == PoEResponse.RESP_OK)
                                    {
                                        fwState = FWUPState.FWUP_SEND_DATA_CMD;
                                        message = "Programming...";
                                        percentComplete = 5;

                                        // For a bootloader, the device MAC from the earlier
                                        // GetStatus is written into the image and its CRC is
                                        // rebuilt before any data is sent.
                                        if(programBootloader)
                                        {
                                            UpdateBootloaderMACAddress(MACAddress, firmware);
                                        }
                                        else if( !programOemKey &&
                                                 !VerifyFirmwareChecksum(firmware))
                                        {
                                            message = "Firmware checksum is invalid.";
                                            percentComplete = 100;
                                            fwState = FWUPState.FWUP_EXIT;
                                            status = ProgrammingStatusCode.INVALID_CHECKSUM_IN_FW_FILE;
                                        }
                                        // Rewinds after the checksum work, so the data packets
                                        // start from byte 0.
                                        firmware.Seek(0, SeekOrigin.Begin);
                                    }
                                    else
                                    {
                                        message = "Bootloader failed.";
                                        percentComplete = 100;
                                        fwState = FWUPState.FWUP_EXIT;
                                        status = ProgrammingStatusCode.COMMAND_TIMEOUT;
                                    }
                                    break;
                                }

                            case FWUPState.FWUP_SEND_DATA_CMD:
                                {
                                    int numBytes;
                                    byte[] tmpBuff = new byte[1024];

                                    // Reads up to 1024 bytes per step. A read of 0 marks the end
                                    // of the image, and the upload-done command follows.
                                    numBytes = firmware.Read(tmpBuff, 0, tmpBuff.Length);
                                    if(numBytes != 0)
                                    {
                                        if(programBootloader)
                                        {
                                            SendCommand(PoECommand.CMD_BL_DATA_PACKET, new MemoryStream(tmpBuff, 0, numBytes));
                                        }
                                        else if(programOemKey)
                                        {
                                            SendCommand(PoECommand.CMD_SET_OEM_KEY, new MemoryStream(tmpBuff, 0, numBytes));
                                        }
                                        else if(programConfiguration)
                                        {
                                            SendCommand(PoECommand.CMD_CNF_DATA_PACKET, new MemoryStream(tmpBuff, 0, numBytes));
                                        }
                                        else
                                        {
                                            SendCommand(PoECommand.CMD_APP_DATA_PACKET, new MemoryStream(tmpBuff, 0, numBytes));
                                        }
                                        fwState = FWUPState.FWUP_SEND_DATA_RESP;
                                    }
                                    else
                                    {
                                        fwState = FWUPState.FWUP_UPLOAD_DONE_CMD;
                                    }
                                    break;
                                }

                            case FWUPState.FWUP_SEND_DATA_RESP:
                                {
                                    PoEResponse resp = ReceiveResponse();

                                    if(resp == PoEResponse.RESP_OK && !programOemKey) //Note, this prevents us from not quitting by setting the OK when setting the OEM_KEY
                                    {
                                        fwState = FWUPState.FWUP_SEND_DATA_CMD;
                                        message = "Programming...";
                                        // Progress is the fraction of the stream consumed: 3072 of
                                        // 10240 bytes gives 30.
                                        percentComplete = (int)(100 * firmware.Position / firmware.Length);
                                    }
                                    else if(programOemKey && 
                                            (resp == PoEResponse.RESP_OEM_KEY_ALREADY_SET || resp == PoEResponse.RESP_OK))
                                    {
                                        if(resp == PoEResponse.RESP_OEM_KEY_ALREADY_SET)
                                        {
                                            Trace.WriteLine(string.Format("OEM key for {0} already set", BitConverter.ToString(this.MACAddress).Replace('-', ':')), DateTime.Now.ToString("HH:mm:ss.ffff"));
                                        }
                                        else
                                        {
                                            Trace.WriteLine(string.Format("OEM key for {0} set", BitConverter.ToString(this.MACAddress).Replace('-', ':')), DateTime.Now.ToString("HH:mm:ss.ffff"));
                                            // A short pause after a new key is stored, before the
                                            // loader continues.
                                            System.Threading.Thread.Sleep(250);
                                        }

                                        fwState = FWUPState.FWUP_EXIT;
                                        message = "Done.";
                                        percentComplete = 100;
                                        status = ProgrammingStatusCode.SUCCESS;
                                    }
                                    else
                                    {
                                        fwState = FWUPState.FWUP_EXIT;
                                        message = "Programming failed.";
                                        percentComplete = 100;
                                        if(resp == PoEResponse.RESP_TIMEOUT)
                                        {
                                            status = ProgrammingStatusCode.COMMAND_TIMEOUT;
                                        }
                                        else if(resp == PoEResponse.RESP_UNKNOWN_SOCKET_ERR)
                                        {
                                            status = ProgrammingStatusCode.SOCKET_ERROR;
                                        }
                                        else
                                        {
                                            // Any other device response code becomes a status
                                            // offset by 0x00010000. A response value of 5 gives
                                            // 0x00010005.
                                            status = (ProgrammingStatusCode)(0x00010000 + (int)resp);
                                        }
                                    } 
                                    break;
                                }

                            case FWUPState.FWUP_UPLOAD_DONE_CMD:
                                {
                                    if(programBootloader)
                                    {
                                        SendCommand(PoECommand.CMD_BL_UPLOAD_DONE);
                                    }
                                    else if(programConfiguration)
                                    {
                                        SendCommand(PoECommand.CMD_CNF_UPLOAD_DONE);
                                    }
                                    else
                                    {
                                        SendCommand(PoECommand.CMD_APP_UPLOAD_DONE);
                                    }
                                    fwState = FWUPState.FWUP_UPLOAD_DONE_RESP;
                                    break;
                                }

                            case FWUPState.FWUP_UPLOAD_DONE_RESP:
                                {
                                    // After the last packet the device has to report a correct
                                    // flash CRC. Any other reply, including a timeout, ends the
                                    // run.
                                    if(ReceiveResponse() == PoEResponse.RESP_FLASH_CRC_OK)
                                    {
                                        fwState = FWUPState.FWUP_RESET_SYSTEM_CMD;
                                    }
                                    else
                                    {
                                        fwState = FWUPState.FWUP_EXIT;
                                        message = "CRC failed.";
                                        percentComplete = 100;
                                        status = ProgrammingStatusCode.FIRMWARE_CRC_FAILURE;
                                    }
                                    break;
                                }

                            case FWUPState.FWUP_RESET_SYSTEM_CMD:
                                {
                                    // Send the application software reset request. Do not
                                    // WaitForResetIfNecessary, let the retry loop below
                                    // handle this.
                                    SendCommand(PoECommand.CMD_RESET_SYSTEM);
                                    fwState = FWUPState.FWUP_RESET_SYSTEM_RESP;
                                    // Waits one second after sending the reset before the reply is
                                    // read.
                                    System.Threading.Thread.Sleep(1000);
                                    break;
                                }

                            case FWUPState.FWUP_RESET_SYSTEM_RESP:
                                {
                                    if(ReceiveResponse() == PoEResponse.RESP_OK)
                                    {
                                        fwState = FWUPState.FWUP_WAIT_FOR_RESET;
                                        message = "Internal flash copy...";
                                        percentComplete = 100;
                                        status = ProgrammingStatusCode.SUCCESS;
                                    }
                                    else
                                    {
                                        fwState = FWUPState.FWUP_EXIT;
                                        message = "Reset after programming failed.";
                                        percentComplete = 100;
                                        status = ProgrammingStatusCode.RESET_TIMEOUT;
                                    }
                                    break;
                                }  

                            case FWUPState.FWUP_WAIT_FOR_RESET:
                                {
                                    // This is set first so that the loop ends after this step
                                    // whatever WaitForReset returns.
                                    fwState = FWUPState.FWUP_EXIT;

                                    System.Threading.Thread.Sleep(2000);
                                    // Let the retry loop below handle this.
                                    if(WaitForReset(25, out status))
                                    {
                                        message = "Done.";
                                        percentComplete = 100;
                                        status = ProgrammingStatusCode.SUCCESS;
                                    }
                                    else
                                    {
                                        message = "Timeout waiting for Wasp to reset.";
                                        percentComplete = 100;
                                    }                        

                                    break;
                                }

                            case FWUPState.FWUP_EXIT:
                                break;
                        }
                        //Report progress in both cases
                        if(progress != null)
                            progress.Report(new ProgrammingProgress(message, percentComplete));
                    }

                    // MACAddress is null when no status has ever been read, for example when the
                    // first GetStatus failed.
                    if(MACAddress != null)
                        Trace.WriteLine(string.Format("Loader: End firmware install on {0}. Status={1}, status message={2}", BitConverter.ToString(this.MACAddress).Replace('-', ':'), status, message), DateTime.Now.ToString("HH:mm:ss.ffff"));
                }

                // and return
                completionCallback(status);
            });
        }

        // From https://blogs.msdn.microsoft.com/imtk/2011/10/05/pinging-for-network-availability/
        public bool IsPoeAlive(IPAddress adrs, int tries)
        {
            bool status = false;
            using Ping pingObject = new Ping();

            for(int index = 0; index < tries; index++)
            {
                try
                {
                    // Uses Ping's default timeout for each attempt, so a call can take up to tries
                    // times that timeout.
                    if(pingObject.Send(adrs).Status == IPStatus.Success)
                    {
                        status = true;
                        break;
                    }
                }
                catch(PingException pex)
                {
                    // The remote name could not be resolved, or 
                    // there was an error sending the ping.
                    Trace.WriteLine(pex.InnerException.ToString(), DateTime.Now.ToString("HH:mm:ss.ffff"));
                    break;
                }
            }

            if(!status)
            {
                Trace.WriteLine(string.Format("Loader: Ping {0} failed", adrs.ToString()), DateTime.Now.ToString("HH:mm:ss.ffff"));
            }
            
            return status;
        }

        #region private methods
        /// <summary>
        /// Returns a PoEResponse for every outcome instead of throwing. Only a reply that passes
        /// all header checks replaces the payload buffer and the response endpoint.
        /// </summary>
        internal PoEResponse ReceiveResponse()
        {
            byte[] bytes = new byte[1024];
            try
            {
                // A command that could not be sent has no reply to wait for.
                if(_sendFailed)
                    return PoEResponse.RESP_UNKNOWN_SOCKET_ERR;
                // The communicator returns null for any receive failure, and that is reported as a
                // timeout below.
                bytes = _communicator.Receive(ref _responseEndPoint);

                if(bytes == null)
                {
                    return PoEResponse.RESP_TIMEOUT;
                }
                else
                {
                    ResponseEndPoint = _responseEndPoint;

                    // The 12-byte header is the 4-byte marker, then command, sequence, response
                    // code and payload length, each a little-endian ushort.
                    using(BinaryReader msg = new BinaryReader(new MemoryStream(bytes, 0, bytes.Length)))
                    {
                        // Check for response marker
                        if(!_responseMarker.SequenceEqual(msg.ReadBytes(_responseMarker.Length)))
                            return PoEResponse.RESP_INVALID_MESG;

                        // Check for last command
                        if((PoECommand)msg.ReadUInt16() != _lastCmd)
                            return PoEResponse.RESP_WRONG_CMD;

                        // Check for sequences
                        ushort seq = msg.ReadUInt16();
                        // The post-increment advances the sequence once the reply gets here, even
                        // when the numbers don't match. An early return above leaves it unchanged.
                        if(seq != _sequence++)
                            return PoEResponse.RESP_WRONG_SEQUENCE;

                        // Copy response code
                        PoEResponse resp = (PoEResponse)msg.ReadUInt16();

                        // Check for bytes left
                        ushort length = msg.ReadUInt16();
                        // The length field must equal exactly the bytes that follow the header, so
                        // both a truncated reply and extra trailing bytes are rejected.
                        if((long)length != msg.BaseStream.Length - msg.BaseStream.Position)
                            return PoEResponse.RESP_INVALID_LENGTH;

                        // Copy the response payload
                        _responseData = new MemoryStream(msg.ReadBytes(length));

                        return resp;
                    }
                }
            }
            catch(EndOfStreamException)
            {
                // A reply shorter than the 12-byte header.
                return PoEResponse.RESP_INVALID_LENGTH;
            }
            catch(System.Net.Sockets.SocketException sex)
            {
                // Error code 10060 is treated as a receive timeout. The device is logged by MAC
                // once a status has been read, and by IP before that.
                if(sex.ErrorCode == 10060)
                {
                    // Loader timed-out on receive. Wasp IP address is bogus
                    string debugIP = (MACAddress == null) ? "IP " + _waspEndPoint.Address.ToString() : BitConverter.ToString(MACAddress).Replace('-', ':');

                    Trace.WriteLine(string.Format("Loader: GetStatus timeout on {0}", debugIP), DateTime.Now.ToString("HH:mm:ss.ffff"));

                    return PoEResponse.RESP_TIMEOUT;
                }
                else
                {
                    return PoEResponse.RESP_UNKNOWN_SOCKET_ERR;
                }
            }
        }

        /// <summary>
        /// Frames the request: marker, command, the current sequence and, only when data is given,
        /// a ushort length and the payload. The sequence isn't advanced here, so sending twice
        /// without a receive reuses the same number.
        /// </summary>
        private void SendCommand(PoECommand cmd, MemoryStream data = null)
        {
            _lastCmd = cmd;

            // Build the message
            using(var command = new MemoryStream())
            using(var message = new BinaryWriter(command))
            {
                message.Write(_commandMarker);
                message.Write((ushort)cmd);
                message.Write(_sequence);
                if(data != null)
                {
                    // The length is cast to ushort, so a payload of 65536 bytes or more gets a
                    // wrapped length field.
                    message.Write((ushort)data.Length);
                    message.Write(data.ToArray());
                }

                // Every send overwrites the failure flag, so the flag always describes the most
                // recent command.
                _sendFailed = _communicator.Send(command.ToArray(), (int)command.Length, _waspEndPoint) < 0;
            }
        }


        /// <summary>
        /// Changes the caller's stream, which must be writable and seekable. The MAC goes into
        /// bytes 65504–65509, and the checksum is placed after the data it covers.
        /// </summary>
        private static void UpdateBootloaderMACAddress(byte[] macAddress, Stream stream)
        {
            // 65504 + 30 = 65534 bytes, which is everything before the two checksum bytes at 65534
            // and 65535.
            byte[] binary = new byte[65504 + 30];

            // Copy in the MAC address
            stream.Seek(65504, SeekOrigin.Begin);
            stream.Write(macAddress, 0, 6);
            stream.Seek(0, SeekOrigin.Begin);
            stream.Read(binary, 0, binary.Length);

            // Calculate the checksum
            ushort crc = HashAlgorithms.Hash.Crc16(ref binary, HashAlgorithms.Hash.Crc16Seeds.ROYAL_PIONEERS);
            Trace.WriteLine("Calculated CRC: " + crc.ToString());

            // Append the checksum
            stream.Seek(65534, SeekOrigin.Begin);
            // The CRC is stored low byte first, the same order VerifyFirmwareChecksum reads.
            stream.WriteByte((byte)crc);
            stream.WriteByte((byte)(crc >> 8));
        }

        /// <summary>
        /// Returns true only when the device answers a status request and reports APPLICATION
        /// state. Otherwise statusCode holds the offset state code or RESET_TIMEOUT.
        /// </summary>
        public bool WaitForReset(int numSeconds, out ProgrammingStatusCode statusCode)
        {
            // Loop for n seconds
            if(IsPoeAlive(_waspEndPoint.Address, numSeconds / 5))
            {
                //Wasp device is alive. If we were using TCP, the socket would be dead, reconnect
                if(_communicator.IsTcpCommunicator)
                {
                    _communicator.Disconnect();
                    _communicator = null;
                    _communicator = new NetworkCommunicator(_waspEndPoint.Address);
                }

                // A 1-second receive timeout makes each status attempt in the loop take about one
                // second, so the loop roughly matches numSeconds.
                _communicator.Timeout = 1000;
                for(int i = 0; i < numSeconds; i++)
                {
                    if(GetStatus())
                    {
                        _communicator.Timeout = _defaultReceiveTimeoutMs;

                        // We returned from the reset, and the status call was successful, so check the state of 
                        // the system. There's no reason to call GetStatus() again an extra time.
                        if(State == SystemState.APPLICATION)
                        {
                            statusCode = ProgrammingStatusCode.SUCCESS;
                            return true;
                        }
                        else
                        {
                            //Return the custom error code
                            statusCode = (ProgrammingStatusCode)0x00010000 + (int)State;
                            return false;
                        }
                    }
                } 
                // Restores the default timeout when no status attempt succeeds, before the timeout
                // result is returned.
                _communicator.Timeout = _defaultReceiveTimeoutMs;
            }

            statusCode = ProgrammingStatusCode.RESET_TIMEOUT;
            return false;
        }

        public bool SetOemKey(MemoryStream encryptedKey)
        {
            // Runs without the shared lock and doesn't clear the receive buffer first, so it
            // relies on no other request being active at the same time.
            SendCommand(PoECommand.CMD_SET_OEM_KEY, encryptedKey);
            // As in Program, a key already set counts as set.
            PoEResponse resp = ReceiveResponse();

            return resp == PoEResponse.RESP_OK || resp == PoEResponse.RESP_OEM_KEY_ALREADY_SET;
        }
        #endregion
        #endregion
    }
}
