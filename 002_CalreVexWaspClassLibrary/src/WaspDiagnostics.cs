/*
 * Counts received UDP packets, out-of-sequence packets by their 8-bit sequence number, discarded
 * messages and a rolling packets-per-second average, raising PropertyChanged as they change.
 * Update is called for each packet and TimerElapsed closes one rate sample. Counters change either
 * through Interlocked or under counterLock, so either path may run on its own thread.
 * Notifications go through the SynchronizationContext passed in when one is given; otherwise they
 * are raised on the calling thread.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace CalreVex.WaspClassLibrary
{
    public class WaspDiagnostics : INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public Wasp WASP { get; private set; }

        /// <summary>
        /// Set while no packet has yet been seen, so there is no earlier sequence number to compare
        /// against.
        /// </summary>
        bool firstPacket;
        int sequence;
        int totalPackets;

        SynchronizationContext syncCtx;

        object counterLock = new object();

        //Packet counts of the last 10 seconds. This allows the UDPPacketsPerSecond to return an average of the last 10 seconds
        //of packetsPerSecond.
        List<int> packetsPerSecondList = new List<int>();
        int packetsPerSecondCounter;
        int outOfSequence;

        public int TotalUDPPacketsReceived
        {
            get { return totalPackets; }
            private set { totalPackets = value; }
        }

        public float UDPPacketsPerSecond
        {
            get
            {
                lock(counterLock)
                {
                    if (packetsPerSecondList.Count > 0)
                    {
                        // Averages up to ten samples; samples 10, 20 and 30 give 20.
                        return (float)packetsPerSecondList.Average();
                    }
                    else
                        return (float)0.0;
                }
            }
        }

        public int OutOfSequenceUDPPackets
        {
            get { return outOfSequence; }
            private set { outOfSequence = value; }
        }

        [Description("Watchdog reset count since the last power on or pin reset.")]
        public byte WatchDogResetCount { get; internal set; }

        int discardedMessages;
        public int DiscardedMessages
        {
            get { return discardedMessages; }
            set { discardedMessages = value; }
        }

        void OnPropertyChanged(string name)
        {
            // A copy, so a subscriber leaving before a posted call runs cannot make it null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                if (syncCtx is null)
                {
                    handler(this, new PropertyChangedEventArgs(name));
                }
                else
                {
                    // Post returns at once, and the handler runs later on the context's thread.
                    syncCtx.Post(delegate
                    {
                        handler(this, new PropertyChangedEventArgs(name));
                    }, null);
                }
            }
        }

        public WaspDiagnostics(Wasp wasp, SynchronizationContext ctx)
        {
            syncCtx = ctx;
            this.WASP = wasp;
            firstPacket = true;
        }

        internal void TimerElapsed()
        {
            // Reads and zeroes the counter in one step, so an increment from Update that lands
            // between the read and the reset is not lost.
            int value = Interlocked.Exchange(ref packetsPerSecondCounter, 0);
            lock (counterLock)
            {
                //add the PacketsPerSecond to the PacketsPerSecondList
                packetsPerSecondList.Add(value);

                //remove the first value once more than ten have been accumulated
                if (packetsPerSecondList.Count > 10)
                {
                    // Drops the oldest sample, keeping at most ten.
                    packetsPerSecondList.RemoveAt(0);
                }
            }
            OnPropertyChanged(nameof(UDPPacketsPerSecond));
        }

        public void Update(byte sequenceNumber)
        {
            Interlocked.Increment(ref totalPackets);
            Interlocked.Increment(ref packetsPerSecondCounter);
            lock (counterLock)
            {
                if (!firstPacket)
                {
                    // The byte cast makes the check wrap: after 255, a sequence number of 0 gives
                    // (byte)(0 - 1) = 255, a match. A skipped or repeated number adds one.
                    if (sequence != (byte)(sequenceNumber - 1))
                    {
                        outOfSequence++;
                    }
                }
                else
                {
                    firstPacket = false;
                }
                sequence = sequenceNumber;
            }
            // An empty name tells listeners that all properties may have changed.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Leaves the rate samples and the discarded count as they are, and raises no notification.
        /// </summary>
        public void Reset()
        {
            lock (counterLock)
            {
                totalPackets = 0;
                outOfSequence = 0;
                // The next packet then starts a new sequence and is not compared with a stale
                // number.
                firstPacket = true;
            }
        }

        internal void DiscardedMessage()
        {
            Interlocked.Increment(ref discardedMessages);
            OnPropertyChanged(nameof(DiscardedMessages));
        }
    }
}
