/*
 * Tracks one ANT device that has been heard through one or more Wasps, starting from the AntData
 * that first reported it. Each received packet goes through Parse, which records the reporting
 * Wasp and its RSSI, feeds a four-slot RSSI ring buffer and resets a tick counter. A one-second
 * timer advances that counter and marks the device Stale once it reaches TimeoutInterval. Outgoing
 * requests are built as eight-byte data-page payloads, framed with the channel ID by
 * FormatExtendedDataMessage, enqueued on AntMessageQueue and handed to an AntRadio through
 * StartOrQueueChannel. The single-argument QueueMessage needs GetStrongestWasp to have chosen a
 * radio and channel first. Static helpers count steps between readings of counters that roll over.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// Two devices are equal only when their runtime types match and their ExtendedDeviceNumber
    /// values match, so a hash set or dictionary keeps one instance per device.
    /// </summary>
    public abstract class AntDevice : IDisposable, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        #region Timeout Members
        /// <summary>
        /// Ticks since the last packet. Parse zeroes it and timer_Elapsed increments it, both
        /// through Interlocked because the timer callback runs on another thread. With the 1000 ms
        /// timer and the default TimeoutInterval of 64, a silent device goes stale after about 64
        /// seconds.
        /// </summary>
        private int timeoutTimer;
        private const int DEFAULT_TX_TIMEOUT = 2500;
        private const int DEFAULT_RETRIES = 5;
        #endregion

        #region Designer Descriptive Member Info

        // The Category's used to specify how a member shows up in the Properties view
        private const string CategoryAnt = "ANT Device";
        private const string CategoryTXStats = "Tx Statistics";

        #endregion

        /// <summary>
        /// One Wasp's view of this device: the RSSI it last reported and the index of the ANT radio
        /// that received the packet, which GetStrongestWasp passes to GetAntRadio.
        /// </summary>
        public struct Radio
        {
            public sbyte RSSI;
            public int RadioIndex;

            public Radio(sbyte rssi, int radioIndex)
            {
                this.RSSI = rssi;
                this.RadioIndex = radioIndex;
            }
        }

        #region Properties

        public BatteryStatus Battery { get; private set; }

        public PairedDevice PeripheralDevice { get; private set; }

        /// <summary>
        /// Every QueueMessage variant and RequestCommandStatus enqueue a fully framed message here
        /// and then call StartOrQueueChannel on the radio, passing this device.
        /// </summary>
        [Browsable(false)]
        public ConcurrentQueue<Byte[]> AntMessageQueue { get; private set; }

        /// <summary>
        /// Copied into retries each time RequestCommandStatus runs.
        /// </summary>
        [Category(CategoryAnt)]
        public Int32 CommandRetries { get; set; }

        [Category(CategoryAnt)]
        public AntDeviceType DeviceType { get; set; }

        /// <summary>
        /// Set once in the constructor and used as the device's identity by Equals and GetHashCode.
        /// </summary>
        [Category(CategoryAnt)]
        public UInt32 ExtendedDeviceNumber { get; private set; }

        [Category(CategoryTXStats)]
        public Int32 Failed { get; private set; }

        public ManufacturerInfo Manufacturer { get; private set; }

        public ProductInfo Product { get; private set; }

        public CommandStatus Status { get; private set; }

        public AntDeviceDiagnostics Diagnostics { get; private set; }

        /// <summary>
        /// The instantaneous RSSI from the strongest WASP
        /// </summary>
        [Category(CategoryAnt)]
        public sbyte RSSI { get; private set; }

        /// <summary>
        /// Moving average of RSSI from the strongest WASP
        /// </summary>
        [Category(CategoryAnt)]
        public double AverageRSSI { get { return RssiValues.Average(); } }

        /// <summary>
        /// Set by TimeoutHandler and cleared by the next Parse, which also restarts the timer.
        /// </summary>
        [Category(CategoryAnt)]
        public bool Stale { get; private set; }

        [Category(CategoryTXStats)]
        public Int32 Succeeded { get; private set; }

        /// <summary>
        /// Number of one-second timer ticks without a packet before TimeoutHandler runs.
        /// </summary>
        [Category(CategoryAnt)]
        public Int32 TimeoutInterval { get; set; }

        [Category(CategoryAnt)]
        public byte TransmissionType { get; private set; }

        [Category(CategoryAnt)]
        public Int32 TransmitTimeout { get; set; }

        /// <summary>
        /// Collection of strength measurements seen on the WASP devices
        /// </summary>
        [Browsable(false)]
        public ConcurrentDictionary<Wasp, AntDevice.Radio> Wasps { get; private set; }
        #endregion

        #region Protected Members

        /// <summary>
        /// Null when the parameterless constructor is used, in which case OnPropertyChanged calls
        /// handlers on the current thread.
        /// </summary>
        protected SynchronizationContext syncCtx;
        /// <summary>
        /// The four channel ID bytes from the first packet's payload, written after the channel
        /// byte in every extended message. They stay zero if that packet did not have the 0x80
        /// extended flag.
        /// </summary>
        protected UInt32 channelID;
        /// <summary>
        /// wasp, radio and channel are chosen by GetStrongestWasp. QueueMessage(byte[]) treats a
        /// null radio or channel 0 as "not chosen yet".
        /// </summary>
        protected Wasp wasp;
        protected AntRadio radio;
        /// <summary>
        /// lastMessage and retries are set by RequestCommandStatus to the raw request page and the
        /// CommandRetries value.
        /// </summary>
        protected Byte[] lastMessage;
        protected System.Threading.Timer requestTimer;
        protected int retries;
        protected byte channel;
        /// <summary>
        /// Drives both the packets-per-second sampling in Diagnostics and the staleness count.
        /// </summary>
        protected System.Timers.Timer timer = new System.Timers.Timer(1000);
        protected Int32 lastSequenceNumber = -1;

        #endregion

        /// <summary>
        /// Slot in RssiValues that the next Parse overwrites. It wraps modulo the window size.
        /// </summary>
        private int RssiIndex;
        /// <summary>
        /// Slots not yet written stay zero, and AverageRSSI averages all four. After one packet at
        /// -60, the average is -15 until the window fills.
        /// </summary>
        protected int[] RssiValues = new int[AvgRssiWindow];
        private const int AvgRssiWindow = 4;
        #region Constructors

        /// <summary>
        /// The first packet seeds identity, RSSI state and the Wasps table, then the timer starts.
        /// antData.WASP is used as a dictionary key, so it must not be null.
        /// </summary>
        protected AntDevice(SynchronizationContext ctx, AntData antData)
        {
            syncCtx = ctx;
            Diagnostics = new AntDeviceDiagnostics(this, ctx);
            CommandRetries = DEFAULT_RETRIES;
            TimeoutInterval = 64;
            TransmitTimeout = DEFAULT_TX_TIMEOUT;
            ExtendedDeviceNumber = antData.ExtendedDeviceNumber;
            DeviceType = antData.DeviceType;
            TransmissionType = antData.TransmissionType;
            // Payload[8] is the extended-flags byte. Bit 0x80 means the channel ID sits at indexes
            // 9 through 12, so at least 13 bytes are needed for ToUInt32.
            if (antData.Payload.Length >= 13)
            {
                if ((antData.Payload[8] & 0x80) != 0)
                {
                    channelID = BitConverter.ToUInt32(antData.Payload, 9);
                }
            }
            AntMessageQueue = new ConcurrentQueue<Byte[]>();
            // Add or update the WASP that saw this device and the RSSI it saw
            Wasps = new ConcurrentDictionary<Wasp, AntDevice.Radio>();
            // Both factories build the same Radio, so the latest packet from a Wasp always
            // replaces its earlier entry.
            Wasps.AddOrUpdate(antData.WASP, key => { return new AntDevice.Radio(antData.RssiValue, antData.AntRadioIndex); },
                (key, old) =>
                {
                    return new AntDevice.Radio(antData.RssiValue, antData.AntRadioIndex);
                });
            RSSI = antData.RssiValue;
            // Slot 0 holds the first reading, so the next Parse writes slot 1.
            RssiValues[0] = antData.RssiValue;
            RssiIndex = 1;
            timer.Elapsed += timer_Elapsed;
            timer.Start();
        }

        /// <summary>
        /// Only Diagnostics is created here. Wasps, AntMessageQueue and syncCtx stay null, and the
        /// timer is not started.
        /// </summary>
        protected AntDevice() 
        {
            Diagnostics = new AntDeviceDiagnostics(this, null);
        }
        #endregion

        #region Methods

        /// <summary>
        /// First prunes Wasps: for every entry whose Wasp has a non-null wasps list, it removes
        /// each key not found in that list. It then picks the Wasp with the highest stored RSSI,
        /// looks up its radio by the stored index and asks that radio for a channel. With entries
        /// at -70 and -55, the -55 Wasp wins. If Wasps is empty, the previously chosen wasp is
        /// returned unchanged.
        /// </summary>
        public Wasp GetStrongestWasp()
        {
            foreach (var wsp in Wasps)
            {
                if (wsp.Key.wasps != null)
                {
                    foreach (var w in Wasps.Keys)
                    {
                        if (wsp.Key.wasps.IndexOf(w) < 0)
                        {
                            AntDevice.Radio radio;
                            // ConcurrentDictionary allows removal while it is being enumerated, so
                            // pruning inside these loops does not throw.
                            Wasps.TryRemove(w, out radio);
                        }
                    }
                }
            }
            if (Wasps.Count > 0)
            {
                wasp = Wasps.OrderByDescending(entry => entry.Value.RSSI).FirstOrDefault().Key;
                if (wasp != null)
                {
                    radio = wasp.GetAntRadio(Wasps[wasp].RadioIndex);
                    // Every call requests a channel again and overwrites channel, so later sends
                    // go to whatever this returns.
                    channel = radio.AssignChannelToAnt();
                }
            }
            return wasp;
        }

        #endregion Methods

        #region Virtual Methods

        /// <summary>
        /// Refreshes liveness and signal data for each packet addressed to this device.
        /// </summary>
        public virtual void Parse(AntData antData)
        {
            Interlocked.Exchange(ref timeoutTimer, 0);
            Diagnostics.ReceivedPacket();
            // Add or update the WASP that saw this device and the RSSI it saw
            Wasps.AddOrUpdate(antData.WASP, key => { return new AntDevice.Radio(antData.RssiValue, antData.AntRadioIndex); },
                (key, old) =>
                {
                    return new AntDevice.Radio(antData.RssiValue, antData.AntRadioIndex);
                });
            RSSI = antData.RssiValue;
            // Ring buffer step. With RssiIndex at 3, slot 3 is written and the index wraps to 0.
            RssiValues[RssiIndex] = antData.RssiValue;
            RssiIndex = (RssiIndex + 1) % RssiValues.Length;


            // TimeoutHandler stopped the timer, so it must be restarted here or the device could
            // never go stale again.
            if (Stale)
            {
                // it was stale and now we just received a packet, so resume timer and clear stale flag
                timer.Start();
                Stale = false;
                OnPropertyChanged("Stale");
            }
        }
        // Parse common data pages
        public virtual void ParseCommonDataPages(AntData antData)
        {
            // An empty or null payload has no page number and is ignored.
            if (antData.Payload == null || antData.Payload.Length == 0)
            {
                return;
            }
            // Byte 0 is the data page number. DateTime pages and any unlisted page are ignored.
            switch ((CommonDataPages)antData.Payload[0])
            {
                case CommonDataPages.CommandStatus:
                    Status = new CommandStatus(antData);
                    OnPropertyChanged("Status");
                    break;
                case CommonDataPages.ManufacturerInfo:
                    Manufacturer = new ManufacturerInfo(antData);
                    OnPropertyChanged("Manufacturer");
                    break;
                case CommonDataPages.ProductInfo:
                    Product = new ProductInfo(antData);
                    OnPropertyChanged("Product");
                    break;
                case CommonDataPages.BatteryStatus:
                    Battery = new BatteryStatus(antData);
                    OnPropertyChanged("Battery");
                    break;
                case CommonDataPages.PairedDevices:
                    PeripheralDevice = new PairedDevice(antData);
                    OnPropertyChanged("PeripheralDevice");
                    break;
                case CommonDataPages.DateTime:
                    break;
            }
        }
        /// <summary>
        /// Calls GetStrongestWasp first so the radio and channel exist before QueueMessage checks
        /// them. 0x4 becomes the requested-transmission-response byte of the request.
        /// </summary>
        public virtual void RequestBatteryStatus()
        {
            GetStrongestWasp();
            QueueMessage(RequestDataPage(0x4, (byte)CommonDataPages.BatteryStatus));
        }
        /// <summary>
        /// Unlike RequestBatteryStatus, this does not select a Wasp. It throws
        /// InvalidOperationException unless GetStrongestWasp has already run.
        /// </summary>
        public virtual void RequestProductInformation()
        {
            // Manufacturer and Product pages are separate requests
            byte[] productPage = RequestDataPage(0x4, (byte)CommonDataPages.ProductInfo);
            byte[] manufacturerPage = RequestDataPage(0x4, (byte)CommonDataPages.ManufacturerInfo);
            QueueMessage(productPage);
            QueueMessage(manufacturerPage);
        }
        // Request the last command status
        public void RequestCommandStatus()
        {
            // Resets the retry budget and keeps the raw request before it is framed.
            retries = this.CommandRetries;
            lastMessage = RequestDataPage(0x4, (byte)CommonDataPages.CommandStatus);
            // This overload writes the assigned channel into the frame, where QueueMessage writes
            // 0. There is no check here, so radio must already be set.
            AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, channel, lastMessage));
            radio.StartOrQueueChannel(channel, this);
        }

        /// <summary>
        /// Channel 0 counts as unassigned. The frame carries channel byte 0, and the real channel
        /// goes to StartOrQueueChannel separately.
        /// </summary>
        public virtual void QueueMessage(byte[] message)
        {
            if (radio != null && channel != 0)
            {
                AntMessageQueue.Enqueue(FormatExtendedDataMessage(AntMessageID.ExtendedAcknowledgedData, message));
                radio.StartOrQueueChannel(channel, this);
            }
            else
            {
                throw new InvalidOperationException("Call GetStrongestWasp() before invoking this method.");
            }
        }

        public virtual void QueueMessage(int radioIndex, byte[] message)
        {
            QueueMessage(AntMessageID.ExtendedAcknowledgedData, radioIndex, message);
        }

        /// <summary>
        /// Replaces radio with the given radio on the current wasp, so wasp must be set. It uses
        /// the StartOrQueueChannel overload that takes no channel.
        /// </summary>
        public virtual void QueueMessage(AntMessageID msgId, int radioIndex, byte[] message)
        {
            radio = wasp.GetAntRadio(radioIndex);
            AntMessageQueue.Enqueue(FormatExtendedDataMessage(msgId, message));
            radio.StartOrQueueChannel(this);
        }

        /// <summary>
        /// Frame layout is length, message ID, channel, payload. The length counts the channel byte
        /// plus payload, so an 8-byte payload gives 9 and an 11-byte frame.
        /// </summary>
        public static byte[] FormatDataMessage(AntMessageID messageId, byte channel, byte[] payload)
        {
            byte[] message;
            using (BinaryWriter w = new BinaryWriter(new MemoryStream()))
            {
                w.Write((byte)(1 + payload.Length));
                w.Write((byte)messageId);
                w.Write(channel);
                w.Write(payload);
                message = ((MemoryStream)w.BaseStream).ToArray();
            }
            return message;
        }

        /// <summary>
        /// Like FormatDataMessage, but four channel ID bytes follow the channel. The length counts
        /// channel, ID and payload: 1 + 4 + 8 = 13 for an 8-byte page, making a 15-byte frame.
        /// BinaryWriter writes channelID little-endian.
        /// </summary>
        protected byte[] FormatExtendedDataMessage(AntMessageID messageId, byte channel, byte[] payload)
        {
            byte[] message;
            using (BinaryWriter w = new BinaryWriter(new MemoryStream()))
            {
                w.Write((byte)(1 + 4 + payload.Length));
                w.Write((byte)messageId);
                w.Write(channel);
                w.Write(channelID);
                w.Write(payload);
                message = ((MemoryStream)w.BaseStream).ToArray();
            }
            return message;
        }

        /// <summary>
        /// Same frame as the overload above, with the channel byte fixed at 0.
        /// </summary>
        protected byte[] FormatExtendedDataMessage(AntMessageID messageId, byte[] payload)
        {
            byte[] message;
            using (BinaryWriter w = new BinaryWriter(new MemoryStream()))
            {
                w.Write((byte)(1 + 4 + payload.Length));
                w.Write((byte)messageId);
                w.Write((byte)0);
                w.Write(channelID);
                w.Write(payload);
                message = ((MemoryStream)w.BaseStream).ToArray();
            }
            return message;
        }

        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType()) return false;

            AntDevice device = (AntDevice)obj;

            return device.ExtendedDeviceNumber == ExtendedDeviceNumber;
        }
        /// <summary>
        /// Consistent with Equals, because both depend only on ExtendedDeviceNumber.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)(ExtendedDeviceNumber);
        }

        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate keeps the null check and the call on the same subscriber list.
            // With a context, Post runs the handler later on that context instead of on the timer
            // or receive thread.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                if (syncCtx != null)
                {
                    syncCtx.Post(_ => handler(this, new PropertyChangedEventArgs(name)), null);
                }
                else
                {
                    handler(this, new PropertyChangedEventArgs(name));
                }
            }
        }
        /// <summary>
        /// Builds a DateTime page and sends it through QueueMessage, so GetStrongestWasp must run
        /// first.
        /// </summary>
        public void SetDateTime(DateTime value)
        {
            // Day goes in the low five bits and day of week (Sunday = 0) goes in the upper three.
            // Wednesday the 15th gives 15 + 3 * 32 = 111.
            byte dayAndMonth = (byte)(value.Day + ((int)value.DayOfWeek * 32));
            // Year is stored as an offset from 2000, and earlier years become 0.
            byte year = (byte)((value.Year >= 2000) ? (value.Year - 2000) : 0);
            byte[] request = new byte[]
            {
                (byte)CommonDataPages.DateTime,
                0xFF, // reserved
                (byte)value.Second,
                (byte)value.Minute,
                (byte)value.Hour,
                dayAndMonth,
                (byte)value.Month,
                year
            };
            this.QueueMessage(request);
        }

        /// <summary>
        /// Uses the default requested response of 0x1.
        /// </summary>
        public void RequestDevicePage(byte pageNumber)
        {
            QueueMessage(RequestDataPage(pageNumber));
        }

        /// <summary>
        /// Common request for data (TX Response shall be sent in Broadcast)
        /// </summary>
        /// <param name="pageNumber">Requested data page number</param>
        /// <returns>Component of message to be sent from the WASP in response</returns>
        protected static byte[] RequestDataPage(byte pageNumber)
        {
            return RequestDataPage(0x1, pageNumber);
        }

        /// <summary>
        /// Common request for data
        /// </summary>
        protected static byte[] RequestDataPage(byte requestedTXResponse, byte pageNumber)
        {
            return RequestDataPage(0xFF, 0xFF, requestedTXResponse, pageNumber);
        }

        /// <summary>
        /// Common request for data
        /// </summary>
        protected static byte[] RequestDataPage(byte descriptor1, byte descriptor2, byte requestedTXResponse, byte pageNumber)
        {
            // Eight-byte request page. Bytes 1 and 2 are 0xFF, descriptors default to 0xFF, byte 5
            // is the requested response and byte 6 is the page wanted.
            byte[] request = new byte[]
            {
                /* Data[0] */ (byte)CommonDataPages.DataPageRequest,
                /* Data[1] */ 0xFF,
                /* Data[2] */ 0xFF,
                /* Data[3] */ descriptor1,
                /* Data[4] */ descriptor2,
                /* Data[5] */ requestedTXResponse,
                /* Data[6] */ pageNumber,
                /* Data[7] */ 0x01 // not used, so default placeholder     
            };

            return request;
        }
        #endregion
        /// <summary>
        /// Called when the send message completes, to determine if it was successful
        /// </summary>
        /// <param name="antRadioChannel"></param>
        /// <param name="status"></param>
        public virtual void SendMessageComplete(AntRadioChannel antRadioChannel, bool status)
        {
            // Running tallies of send outcomes. They are never reset here.
            if (status)
            {
                Succeeded++;
            }
            else
            {
                Failed++;
            }
        }
        /// <summary>
        /// Called when a timeout occurs
        /// </summary>
        /// <param name="antRadioChannel"></param>
        public virtual void ChannelResponseTimeout(AntRadioChannel antRadioChannel)
        {
        }
        #region Timeout
        /// <summary>
        /// Stopping the timer freezes the tick count until Parse restarts it, so Stale is raised
        /// once per silence.
        /// </summary>
        protected virtual void TimeoutHandler()
        {
            timer.Stop();
            Stale = true;
            OnPropertyChanged("Stale");
        }
        /// <summary>
        /// Event handler for tracking the timeout of devices
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Diagnostics.TimerElapsed();
            // Increment returns the new count, so the handler fires on the tick that reaches
            // TimeoutInterval, for example the 64th.
            if (Interlocked.Increment(ref timeoutTimer) >= TimeoutInterval)
            {
                TimeoutHandler();
            }
        }
        #endregion

        public virtual void ClearAccumulatedData()
        { 
        }

        /// <summary>
        /// Returns how far a wrapping counter moved from previous to current, and stores the raw
        /// current in previous. With previous 250, current 4 and rollover 256: 4 + 128 &lt; 250, so
        /// current becomes 260, and 260 &gt; 250 gives a count of 10 with previous set to 4. A jump
        /// of more than half the rollover, or no forward movement, returns 0 and leaves previous
        /// unchanged.
        /// </summary>
        internal static int AccumulateCounts(ref int previous, int current, int rolloverValue = 0x100)
        {
            int count = 0;
            int trialCurrent = current;
            if (current + rolloverValue / 2 < previous)
            {
                current += rolloverValue;
            }
            if (current - rolloverValue / 2 > previous)
            { // out of range 
                return count;
            }
            if (current > previous)
            {
                count = current - previous;
                previous = trialCurrent;
            }
            return count;
        }

        /// <summary>
        /// Floating-point form of the same rollover logic, for counters with fractional values.
        /// </summary>
        internal static double AccumulateCounts(ref double previous, double current, double rolloverValue = 0x100)
        {
            double count = 0d;
            double trialCurrent = current;
            if (current + rolloverValue / 2 < previous)
            {
                current += rolloverValue;
            }
            if (current - rolloverValue / 2 > previous)
            { // out of range 
                return count;
            }
            if (current > previous)
            {
                count = current - previous;
                previous = trialCurrent;
            }
            return count;
        }

        /// <summary>
        /// Gives the same result as the int AccumulateCounts, including returning 0 for
        /// out-of-range or non-advancing readings.
        /// </summary>
        internal static int Delta(ref int previous, int current, int rolloverValue = 0x100)
        {
            // Computes the number of steps one must take, starting at "previous", to arrive at "current", where one can roll over after rolloveValue
            int delta = 0;
            int trialCurrent = current;
            if (current + rolloverValue / 2 < previous)
            {
                current += rolloverValue;
            }
            if (current - rolloverValue / 2 > previous)
            { // out of range
                return 0;
            }
            if (current > previous)
            {
                delta = current - previous;
                previous = trialCurrent;
                return delta;
            }
            return 0;
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Unhooks and closes the timer only once. Later calls do nothing because disposedValue is
        /// already set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    timer.Elapsed -= timer_Elapsed;
                    timer.Close();
                }

                disposedValue = true;
            }
        }
        public void Dispose()
        {

            Dispose(true);
        }
        #endregion
        #region Enums
        public enum CommandType
        {
            DataPage = 0x01,
            AntFsSession = 0x02
        }
        #endregion
    }
}
