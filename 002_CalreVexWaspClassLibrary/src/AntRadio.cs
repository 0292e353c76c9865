using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CalreVex.WaspClassLibrary {
    /// <summary>
    /// Drives one radio of a WASP. Configuration commands go out one at a time. Each later command
    /// waits in a queue until the radio answers the one before it. Burst transfers to ANTs run per
    /// channel through AntRadioChannel.
    /// </summary>
    public class AntRadio {
        public int Retries { get; set; }
        public int ChannelResponseTimeout { get; set; }
        public int RequestConnectionTimeout { get; set; }

        /// <summary>
        /// Default key for the scanning-mode overloads that take no key. It is copied into the
        /// SetNetworkKey message as 8 bytes.
        /// </summary>
        private static readonly byte[] AntPlusNetworkKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public enum SearchWaveform {
            Standard = 0x013C,
            Fast = 0x0061
        }
        public enum ChannelType {
            BidirectionalSlaveChannel = 0x00,
            BidirectionalMasterChannel = 0x10,
            SharedBidirectionalSlaveChannel = 0x20,
            SharedBidirectionalMasterChannel = 0x30,
            SlaveReceiveOnlyChannel = 0x40,
            MasterTransmitOnlyChannel = 0x50
        }

        public enum ExtendedAssignment {
            BackgroundScanningEnable = 0x01,
            FrequencyAgilityEnable = 0x04,
            FastChannelInitiationEnable = 0x10,
            AsynchronousTransmissionEnable = 0x20
        }

        /// <summary>
        /// Size of the channel array. Incoming channel numbers index it directly, so a channel
        /// value of 8 or more would throw IndexOutOfRangeException.
        /// </summary>
        private const int numberOfChannels = 8;
        private int radioIndex;
        public AntRadioDiagnostics Diagnostics { get; private set; }

        public Wasp.WaspControlCmd Radio { get; private set; }

        public Wasp WASP { get; private set; }

        private bool initializing;
        private bool radioBusy;
        private byte[] inFlightMessage;
        private bool gotReset;
        /// <summary>
        /// Highest channel in the dynamic burst pool. AllocateDedicatedChannel lowers it and a
        /// startup message puts it back to 7.
        /// </summary>
        private int lastChannel = 7;
        private ConcurrentQueue<byte[]> radioMessageQueue = new ConcurrentQueue<byte[]>();

        private AntRadioChannel[] channels = new AntRadioChannel[numberOfChannels];
        // Channel 0 should not be used for dynamic bursting so start new channel at 1
        private byte availableChannel = 1;
        private object channelAllocationLock = new object();
        private object messageLock = new object();

        public event EventHandler<AntRadioEventArgs> BurstMessageEvent;
        public event EventHandler ResetEvent;
        public event EventHandler<ChannelStatus> StatusEvent;
        public event EventHandler<AntRadioEventArgs> BurstFailedEvent;

        public AntRadio(Wasp wasp, int radioIndex) {

            // Must be a valid index into Wasp.RadioModuleSelectMessages, or the constructor throws
            // before anything is subscribed.
            Radio = Wasp.RadioModuleSelectMessages[radioIndex];
            this.radioIndex = radioIndex;

            WASP = wasp;
            // WASP raises this event for every radio. The handler drops events whose RadioIndex is
            // not this radio's.
            WASP.AntRadioEvent += wasp_AntRadioEvent;
            Retries = 5;
            ChannelResponseTimeout = 5000;
            RequestConnectionTimeout = 30000;
            Diagnostics = new AntRadioDiagnostics();

            // Every channel object is created, including 0, which is kept for scanning and left
            // out of dynamic bursting.
            for (byte x = 0; x < channels.Length; x++) {
                channels[x] = new AntRadioChannel(wasp, this, x);
            }
        }

        /// <summary>
        /// Resets the ANT radio so we know the state we are in internally and in the API. Typically done on applicaiton startup.
        /// </summary>
        public void Reset() {

            // Queued ANTs are dropped before the reset so no channel resumes a burst afterwards.
            for (int i = 0; i < numberOfChannels; i++) {
                channels[i].Flush();
            }

            var resetMessage = new byte[] {
                                0x01,
                                (byte)AntMessageID.SystemReset,
                                0x00
                            };
            inFlightMessage = resetMessage;

            // Written directly instead of through SendMessage, so the reset is not held behind
            // queued commands and radioBusy is left unchanged.
            WASP.Write(resetMessage, Radio);
        }

        /// <summary>
        /// Requests a message from the ANT
        /// </summary>
        /// <param name="channel">Channel to receive the message on</param>
        public void RequestMessage(byte channel, byte requestedMessage) {
            // Every command has the same layout: payload length (bytes after the message ID),
            // message ID, then payload. For example OpenChannel sends 0x01, ID, channel.
            byte[] message = {
                0x02,
                (byte)AntMessageID.RequestMessage,
                channel,
                requestedMessage,                
            };

            SendMessage(message);
        }

        /// <summary>
        /// Opens the specified channel. rf Channel Frequency and ID must be set before the channel open.
        /// </summary>
        /// <param name="channel">Channel to open.</param>
        public void OpenChannel(byte channel) {
            byte[] message = {
                                0x01,
                                (byte)AntMessageID.OpenChannel,
                                channel
                            };
            SendMessage(message);
        }

        /// <summary>
        /// Opens a channel as an "always receive" continuous scanning mode channel. Channel ID and frequency are set to "null" values
        /// which will speicfy 'Wildcad Search'. Network key must be set before the channel is opened.
        /// </summary>
        public void OpenChannelScanMode() {
            // Scan mode always uses channel 0.
            byte[] message = {
                                0x01,
                                (byte)AntMessageID.OpenScanChannel,
                                0x00,
                            };
            SendMessage(message);
        }

        /// <summary>
        /// Closes an open channel. The "Channel Is Closed" event will be received when the process is complete.
        /// </summary>
        /// <param name="channel">Channel to close.</param>
        public void CloseChannel(byte channel) {
            byte[] message = {
                                0x01,
                                (byte)AntMessageID.CloseChannel,
                                channel
                            };
            SendMessage(message);
        }

        /// <summary>
        /// Assigns the channel. A channel must be assigned before it can be used.
        /// </summary>
        /// <param name="channel">Channel to assign</param>
        /// <param name="channelType">Channel Type</param>
        /// <param name="network">Network</param>
        public void AssignChannel(byte channel, ChannelType channelType, byte network) {
            // Length 3 covers channel, type and network. The overload below sends 4 to add the
            // extended flags byte.
            byte[] message = {
                                0x03,
                                (byte)AntMessageID.AssignChannel,
                                channel,
                                (byte)channelType,
                                network
                            };
            SendMessage(message);
        }

        /// <summary>
        /// Asssigns the specified channel.Allows for extended paramaters to be passed in also
        /// </summary>
        /// <param name="channel">Channel to aassign</param>
        /// <param name="channelType">Type of channel</param>
        /// <param name="network">Network</param>
        /// <param name="extended">Extened parameters. Bitwise flags to the ExtendedAssignment.</param>
        public void AssignChannel(byte channel, ChannelType channelType, byte network, byte extended) {
            byte[] message = {
                                0x04,
                                (byte)AntMessageID.AssignChannel,
                                channel,
                                (byte)channelType,
                                network,
                                extended
                            };
            SendMessage(message);
        }

        /// <summary>
        /// Unassignes a channel
        /// </summary>
        /// <param name="channel">Channel to unassign</param>
        public void UnassignChannel(byte channel) {
            byte[] message = {
                                0x01,
                                (byte)AntMessageID.UnassignChannel,
                                channel
                            };
            SendMessage(message);
        }

        /// <summary>
        /// Enables of disables extended messages.
        /// </summary>
        /// <param name="enable">true to enable, false to disable</param>
        public void EnableExtendedRxMessages(bool enable) {
            // Convert.ToUInt16 gives 1 for true and 0 for false.
            byte[] message = {
                                0x02,
                                0x66,
                                0x00, // not used
                                (byte) (Convert.ToUInt16(enable))
                            };
            SendMessage(message);
        }

        /// <summary>
        /// Configures the features for this ANT library instant. It is recommended to issue to an ANT USB 
        /// device because the device always have extended data enabled. This should be configvured prior to 
        /// the channels being configured.
        /// </summary>
        /// <param name="configuration">Bit field where bit specifies feature enabled. ENABLE_LED,
        /// ENABLE_EXT_MESSAGES, ENABLE_SCAN_MODE. For multi channel reception ENABLE_EXT_MESSAGES must be on.
        /// </param>
        public void LibConfig(byte configuration) {
            byte[] message = {
                                0x02,
                                (byte)AntMessageID.LibConfig,
                                0x00, // not used
                                configuration
                            };
            SendMessage(message);
        }

        /// <summary>
        /// Sets the channel ID
        /// </summary>
        /// <param name="channel">Channel to set ID on</param>
        /// <param name="deviceNumber">Device number</param>
        /// <param name="type">Device type (as in Device Type)</param>
        /// <param name="transmissionType">Transmission type</param>
        /// <param name="pair">True to the device pairing feature</param>
        public void SetChannelID(byte channel, ushort deviceNumber, AntDeviceType deviceType, byte transmissionType, bool pair) {

            int deviceTypeInt = (int) deviceType;

            if (pair) {
                // For example device type 11 with pairing becomes 139 (0x8B).
                deviceTypeInt = deviceTypeInt | 0x80; // set high bit for pairing  
            }

            byte[] message = {
                                0x05,
                                (byte)AntMessageID.SetChannelId,
                                channel,
                                0,
                                0,
                                (byte) deviceTypeInt,
                                transmissionType
                            };
            // BitConverter is little-endian here, so 0x1234 lands as 0x34 at index 3 and 0x12 at
            // index 4.
            var bNo = BitConverter.GetBytes(deviceNumber);
            bNo.CopyTo(message, 3);

            SendMessage(message);
        }

        /// <summary>
        /// Sets the channel ID for shared channels. When setting for shared master channels, device number and type
        /// must be cleared (device number = 0, device type = 0)
        /// </summary>
        /// <param name="channel">Channel number for setting id</param>
        /// <param name="channelId">Channel ID</param>
        public void SetChannelID(byte channel, uint channelId) {

            byte[] message = {
                                0x05,
                                (byte)AntMessageID.SetChannelId,
                                channel,
                                0, // LSB
                                0, // MSB
                                0, // Device Type
                                0
                            };

            // The 4-byte uint fills indexes 3 to 6 and overwrites device number, device type and
            // transmission type. For example 0x04030201 gives 01 02 03 04.
            BitConverter.GetBytes(channelId).CopyTo(message, 3);
            SendMessage(message);
        }

        /// <summary>
        /// Sets the channel period.
        /// </summary>
        /// <param name="channel">Channel to set period on.</param>
        /// <param name="period">Period in 32768 seconds</param>
        public void SetChannelPeriod(byte channel, ushort period) {
            byte[] message = {
                                0x03,
                                (byte)AntMessageID.SetChannelPeriod,
                                channel,
                                0x00,
                                0x00,
                            };
            // Little-endian: 8192 (0x2000) becomes 0x00, 0x20.
            BitConverter.GetBytes(period).CopyTo(message, 3);
            SendMessage(message);
        }

        /// <summary>
        /// Configures the channel to go into Proximity Search mode instead of Wildcard search mode
        /// </summary>
        /// <param name="channel">Channel to put into Proximity Search mode.</param>
        /// <param name="searchThreshold">Search threshold in dBm. 0 <= proximity threshold <= 10</param>
        public void SetProximitySearch(byte channel, byte searchThreshold) {
            byte[] message = {
                                0x02,
                                (byte)AntMessageID.SetProximitySearch,
                                channel,
                                searchThreshold
                            };
            SendMessage(message);
        }

        /// <summary>
        /// Configures a channel to used high duty mode during search. Only enables on channels
        /// where the device type is 120 or less.
        /// </summary>
        /// <param name="channel">Channel to configure high duty search on.</param>
        /// <param name="enable">true to enable. false to disable.</param>
        /// <param name="suppressionCycle">Suppression cycle in units of search timeout in seconds.
        /// 0 = do not use cyclic suppression, continue high duty mode until device is found.
        /// 1 - 254 = suppress cycle in search timeouts.
        /// 255 = allows continued search after a device has been found.</param>
        public void ConfigureHighDutySearch(byte channel, bool enable, byte suppressionCycle) {
            byte[] message = {
                                0x03,
                                (byte)AntMessageID.ConfigureHighDutySearh,
                                channel,
                                Convert.ToByte(enable),
                                suppressionCycle
                            };
            SendMessage(message);
        }

        /// <summary>
        /// Sets the search waveform. Can use the preset waveforms or custom.
        /// </summary>
        /// <param name="channel">Channel to set waveform on</param>
        /// <param name="waveform">Search waveform which can bet precomposed waveforms or custom.</param>
        public void SetSearchWaveform(byte channel, SearchWaveform waveform) {
            byte[] message = {
                                0x03,
                                (byte)AntMessageID.SetChannelSearchWaveform,
                                channel,
                                0x00, //LSB
                                0x00  //MSB
                            };
            // Standard (0x013C) goes out as 0x3C, 0x01.
            BitConverter.GetBytes((ushort)waveform).CopyTo(message, 3);
            SendMessage(message);
        }

        /// <summary>
        /// Sets the cycles to wait while sharing a channel used during search operation.
        /// </summary>
        /// <param name="channel">Channel to set cycles on</param>
        /// <param name="cycles">Cycles to wait in the last search cycle</param>
        public void SetSearchSharingCycles(byte channel, byte cycles) {
            byte[] message = {
                                0x02,
                                (byte)AntMessageID.SetSearchSharingCycles,
                                channel,
                                cycles
                            };
            SendMessage(message);
        }

        /// <summary>
        /// Sets the search timeout
        /// </summary>
        /// <param name="channel">Channel to set search timeout on.</param>
        /// <param name="timeout">Search timeout in 2.5s increments.</param>
        public void SetSearchTimeout(byte channel, byte timeout) {

            byte[] message = {
                                0x02,
                                (byte)AntMessageID.SetChannelSearchTimeout,
                                channel,
                                timeout
                            };
            SendMessage(message);
        }

        /// <summary>
        /// Sets the low priority search timeout.
        /// </summary>
        /// <param name="channel">Channel to set the search timeout on.</param>
        /// <param name="timeout">Timeout in 2.5s increments</param>
        public void SetLowPrioritySearchTimeout(byte channel, byte timeout) {
            
            byte[] message = {
                                0x02,
                                (byte)AntMessageID.SetLowPrioritySearchTimeout,
                                channel,
                                timeout
                            };
            
            SendMessage(message);
        }

        /// <summary>
        /// Sets the channel rf frequency
        /// </summary>
        /// <param name="channel">Channel to set frequency on</param>
        /// <param name="rfFrequency">RF Frequency to set. (2400 + n) MHz</param>
        public void SetChannelRFFrequency(byte channel, byte rfFrequency) {
            
            byte[] message = {
                                0x02,
                                (byte)AntMessageID.SetChannelRFFrequency,
                                channel,
                                rfFrequency
                            };
            SendMessage(message);
        }

        /// <summary>
        /// Sets the ANT+ network key
        /// </summary>
        /// <param name="key">64 bit(8 byte) ANT+ network key</param>
        public void SetNetworkKey(byte network, byte[] key) {
            byte[] message = {
                                0x09,
                                (byte)AntMessageID.SetNetworkKey,
                                network,
                                0x00, // key 1
                                0x00, // key 2
                                0x00, // key 3
                                0x00, // key 4
                                0x00, // key 5
                                0x00, // key 6
                                0x00, // key 7
                                0x00, // key 8
                            };
            // Index 3 leaves room for exactly 8 key bytes. A longer key throws ArgumentException,
            // a shorter one leaves the trailing bytes 0, and a null key throws.
            key.CopyTo(message, 3);
            SendMessage(message);
        }

        /// <summary>
        /// Sets the transmit power
        /// </summary>
        /// <param name="power">Power from power level 0-4 (0 = lowest power, 4 = highest power)</param>
        public void SetTransmitPower(byte power) {
            byte[] message = {
                                0x02,
                                (byte)AntMessageID.SetTransmitPower,
                                0x00,
                                power
                            };
            SendMessage(message);
        }

        /// <summary>
        /// Returns a random frequency between 2401 and 2478 exluding EMI channels
        /// </summary>
        /// <returns></returns>
        public static int GetRandomFrequency() {

            Random r = new Random();

            int[] emiList = { 3, 10, 11, 12, 13, 14, 24, 25, 37, 38, 39, 41, 42, 50, 55, 56, 57, 58, 59, 60, 61, 62, 63, 64, 73, 75, 79 };
            int number;

            do {
                // Next's upper bound is exclusive, so candidates are 1 to 79. The value is the n
                // in (2400 + n) MHz that SetChannelRFFrequency takes. The loop ends because most
                // of that range is not in emiList.
                number = r.Next(1, 80);
            } while (emiList.Contains(number));

            return number;
        }

        /// <summary>
        /// Configures the ANT to use the advanced burst protocol
        /// </summary>
        /// <param name="enable">True to enable afvanced burst, fasle to disable.</param>
        /// <param name="maxPacketLength">Maximum burst packet length from 8 - 64. 255 default (0xff) for maximum length.</param>
        public void ConfigureAdvancedBurst(bool enable, byte maxPacketLength) {

            byte[] message = {
                                0x09,
                                (byte)AntMessageID.ConfigureAdvancedBurst,
                                0x00, // reserved
                                Convert.ToByte(enable),
                                maxPacketLength,
                                0x00, // reserved
                                0x00, // reserved, only support Advanced Burst w/no encryption
                                0x00, // reserved, only support Advanced Burst w/no encryption
                                0x00, // reserved, only support Advanced Burst w/no encryption
                                0x00, // reserved, only support Advanced Burst w/no encryption
                                0x00 // reserved, only support Advanced Burst w/no encryption
                            };

            
            SendMessage(message);
        }


        /// <summary>
        /// Status is true when a channel finished its work and false when it gave up after retries.
        /// SendNextMessage reports channel 0 with true once the command queue drains.
        /// </summary>
        public class ChannelStatus : EventArgs {
            public byte Channel;
            public bool Status;
        }

        internal void RadioStatus(byte channel, bool status) {
            
            if (StatusEvent != null) {
                StatusEvent(this, new ChannelStatus() { Channel = channel, Status = status });
            }

            // While initializing, the first status call only sets gotReset. The second one ends
            // initialization.
            if (initializing) {
                if (gotReset) {
                    initializing = false;
                    gotReset = false;

                    for (int i = 1; i < numberOfChannels; i++) {
                        if (inFlightMessage != null) {
                            radioBusy = true;
                            WASP.Write(inFlightMessage, Radio);
                        }
                        else {
                            radioBusy = false;
                        }
                    }
                } else {
                    gotReset = true;
                }
            }
        }

        private void AbortSendMessage(ConcurrentQueue<byte[]> queue) {

            while (queue.TryDequeue(out _)) ;

            radioBusy = false;
        }

        /// <summary>
        /// Only one command is outstanding at a time. radioBusy is cleared only by SendNextMessage
        /// when the queue is empty, so every command after the first waits for a radio response.
        /// </summary>
        private void SendMessage(byte[] message) {
            lock (messageLock) {
                if (radioBusy) {
                    radioMessageQueue.Enqueue(message);
                }
                else {
                    radioBusy = true;
                    inFlightMessage = message;
                    WASP.Write(message, Radio);
                }
            }
        }

        private void SendNextMessage() {

            // On success the dequeued command becomes the in-flight one. On an empty queue
            // TryDequeue sets inFlightMessage to null.
            lock (messageLock) {
                if (radioMessageQueue.TryDequeue(out inFlightMessage)) {
                    WASP.Write(inFlightMessage, Radio);
                }
                else {
                    radioBusy = false;
                    // Set radio status because even though the request connection completes, there's 
                    // a number of ANT events such as unassigned channel that you don't get a response for,
                    // therefore no good way to tell the time out has expired
                    RadioStatus(0, true);
                }
            }
        }

        /// <summary>
        /// Hands out channels 1 to lastChannel in turn. With lastChannel 7 it returns 1, 2, …, 7,
        /// then 1 again. The lock keeps two callers from getting the same number from one
        /// increment.
        /// </summary>
        public byte AssignChannelToAnt() {
            byte t;
            // This is intended to grab a dedicated channel for a particular ANT
            // Typically used prior to adding a channel for discovery and then 
            // using for the dynamic bursting operations.
            lock (channelAllocationLock) {
                t = availableChannel++;
                // Wrapping here means a lowered lastChannel takes effect the next time the counter
                // passes it.
                if (availableChannel > lastChannel) {
                    availableChannel = 1;
                }
            }
            return t;
        }

        /// <summary>
        /// Starts or queue an ANT to be configured and opened on a channel
        /// </summary>
        /// <param name="channel">Chanenl to queue up on</param>
        /// <param name="ant">ANT to start or queue</param>
        public void StartOrQueueChannel(byte channel, AntDevice ant) {
            channels[channel].QueueAntForTransmission(ant);
        }

        public void StartOrQueueChannel(AntDevice ant) {
            // Check if the ANT already exists somewhere in the queue.
            for (int i = 0; i <= lastChannel; i++) {
                if (channels[i].Contains(ant)) {
                    // Return if the ANT already exists. 
                    return;
                }
            }

            // Otherwise find an open channel and start ir
            byte channel = AssignChannelToAnt();
            channels[channel].QueueAntForTransmission(ant);
        }

        /// <summary>
        /// Allocates a dedicated channel from availavle channel pool.
        /// </summary>
        /// <returns>Channel number or 255 if no channels are availale.</returns>
        public int AllocateDedicatedChannel() {

            // Dedicated channels come off the top of the pool: 7, then 6, down to 1. After that
            // the result is 255. Each one also shrinks the range AssignChannelToAnt cycles
            // through.
            int channel = 0xff;
            if (lastChannel != 0) {
                channel = lastChannel;
                lastChannel--;
            }
            return channel;
        }

        public void ConfigureBackgroundScanningMode(AntDeviceType deviceType, byte rfFrequency) {
            ConfigureBackgroundScanningMode(0, AntPlusNetworkKey, deviceType, rfFrequency);
        }

        public void ConfigureBackgroundScanningMode(byte networkNumber, byte[] networkKey, AntDeviceType deviceType, byte rfFrequency) {
            // The key goes first because the channel is assigned on that network. LibConfig goes
            // before channel setup. Since every command is queued, they reach the radio in exactly
            // this order.
            SetNetworkKey(networkNumber, networkKey);
            LibConfig(0xC0);
            AssignChannel(0, ChannelType.SlaveReceiveOnlyChannel, networkNumber, (byte)ExtendedAssignment.BackgroundScanningEnable);
            // Device number 0 and transmission type 0 leave only the device type to match.
            SetChannelID(0, 0, deviceType, 0, false);
            SetChannelRFFrequency(0, rfFrequency);
            SetTransmitPower(4);
            SetLowPrioritySearchTimeout(0, 255);
            SetSearchTimeout(0, 0);
            OpenChannel(0);
        }

        public void ConfigureContinuousScanningMode(AntDeviceType deviceType, byte rfFrequency) {
            ConfigureContinuousScanningMode(0, AntPlusNetworkKey, deviceType, rfFrequency);
        }

        public void ConfigureContinuousScanningMode(byte networkNumber, byte[] networkKey, AntDeviceType deviceType, byte rfFrequency) {
            // Same order as background scanning, but without the extended assignment flag and
            // without search timeouts, and it finishes with OpenChannelScanMode instead of
            // OpenChannel.
            SetNetworkKey(networkNumber, networkKey);
            LibConfig(0xC0);
            AssignChannel(0, ChannelType.SlaveReceiveOnlyChannel, networkNumber);
            SetChannelID(0, 0, deviceType, 0, false);
            SetChannelRFFrequency(0, rfFrequency);
            SetTransmitPower(4);
            OpenChannelScanMode();
        }

       

        private void wasp_AntRadioEvent(object sender, AntRadioEventArgs e) {
            if (e.RadioIndex == radioIndex) {
                
                // The second argument is the trace category, used here to carry the time.
                System.Diagnostics.Trace.WriteLine(string.Format("wasp_AntRadioEvent: WASP = {4} MessageID = {0} Length = {1}  Message = {2} Radio = {3}",
                                                    e.MessageID, e.Length, BitConverter.ToString(e.Message), e.RadioIndex, (Wasp)sender), DateTime.Now.ToString("HH:mm:ss.ffff"));

                // Message[0] is the channel. Message[1] is 0x01 for a channel event, or else the
                // ID of the command being answered. Message[2] is the event or response code.
                byte channel = e.Message[0];
                if (e.MessageID == AntMessageID.ChannelEventMessage) {

                    if (e.Message[1] == 0x01) {
                        switch ((MessageCodes)e.Message[2]) {
                            case MessageCodes.EventTx:
                                // A completed transmit lets the channel send the next message of
                                // the current ANT's burst.
                                channels[channel].SendMessage();
                                break;
                            case MessageCodes.EventTransferRxFailed:
                                if (BurstFailedEvent != null) BurstFailedEvent(this, e);
                                break;
                            case MessageCodes.EventTransferTxCompleted:
                                channels[channel].SendMessage();
                                break;
                            case MessageCodes.EventTransferTxFailed:
                                // A failed transfer resends or, once retries run out, drops the
                                // ANT and moves on.
                                channels[channel].RetryMessage();
                                break;
                            case MessageCodes.EventChannelClosed:
                                // A close is complete only at this event, not at the close
                                // response, so both the command queue and the channel's burst
                                // queue advance here.
                                SendNextMessage();
                                channels[channel].SendMessage();
                                break;
                        }
                    } else if (e.Message[2] == (byte)MessageCodes.ResponseNoError) {

                        // A no-error response releases the next queued command here; an error
                        // response releases it below.
                        switch (e.Message[1]) {
                            case (byte)AntMessageID.UnassignChannel:
                                System.Diagnostics.Trace.WriteLine("UnassignChannel Channel = " + channel.ToString());
                                SendNextMessage();
                                // Channel 0 is the scanning channel and has no ANT queue to
                                // advance.
                                if (channel != 0) channels[channel].NextAntQueue();
                                break;
                            case (byte)AntMessageID.CloseChannel:
                                // These responses do not release the queue. For a close, that
                                // happens when EventChannelClosed arrives.
                                break;
                            case (byte)AntMessageID.ChannelEventMessage:
                                break;
                            case (byte)AntMessageID.VersionNumber:
                                break;
                            default:
                                SendNextMessage();
                                channels[channel].SendMessage();
                                break;
                        }
                    } else {
                        // The radio refused the command, so no later event will release the queue.
                        SendNextMessage();
                    }
                    
                } else if (e.MessageID == AntMessageID.StartupMessage) {
                    // After a radio startup all dedicated channels go back into the dynamic pool.
                    lastChannel = 7;
                    if (ResetEvent != null) ResetEvent(this, new EventArgs());
                } else if (e.MessageID == AntMessageID.BurstTransferData) {
                    if (BurstMessageEvent != null) BurstMessageEvent(this, e);
                }
            }
        }
    }
}
