/*
 * Counts received packets for one AntDevice and derives a packets-per-second figure.
 * ReceivedPacket increments a total and an interval counter. TimerElapsed, called by AntDevice on
 * each one-second tick, moves the interval counter into a list of the last ten samples, and
 * PacketsPerSecond is their mean. counterLock guards that list, and change events are posted
 * through the SynchronizationContext when one is given. A converter shows both figures as one
 * summary line in a property grid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// The converter makes this object expandable in a property grid and gives it a one-line
    /// summary.
    /// </summary>
    [TypeConverter(typeof(AntDeviceDiagnosticsConverter))]
    public class AntDeviceDiagnostics : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        #region Attributes
        /// <summary>
        /// Mean of up to ten per-tick samples. Samples of 3, 5 and 4 give 4.0, and it is 0 before
        /// the first tick.
        /// </summary>
        public float PacketsPerSecond
        {
            get
            {
                lock (counterLock)
                {
                    if (packetsPerSecondList.Count > 0)
                    {
                        return (float)packetsPerSecondList.Average();
                    }
                    return 0.0f;
                }
            }
        }
        private object counterLock = new object();
        public int TotalPacketsReceived{get { return totalPackets;}private set{totalPackets = value;}}
        private int totalPackets = 0;
        #endregion Attributes

        #region Protected Member Data

        private SynchronizationContext syncCtx;
        #endregion Protected Member Data

        public AntDeviceDiagnostics(AntDevice device, SynchronizationContext ctx)
        {
            syncCtx = ctx;
        }

        #region Public Methods
        private int packetsPerSecondCounter;
        List<Int32> packetsPerSecondList = new List<Int32>();
     
        internal void TimerElapsed()
        {
            lock (counterLock)
            {
                // Reads and zeroes the counter atomically, so packets counted by ReceivedPacket on
                // other threads are not lost between the read and the reset.
                int pps = Interlocked.Exchange(ref packetsPerSecondCounter, 0);
                packetsPerSecondList.Add(pps);

                // Keeps a sliding window of the ten most recent samples by dropping the oldest.
                if (packetsPerSecondList.Count > 10)
                {
                    packetsPerSecondList.RemoveAt(0);
                }
            }
            OnPropertyChanged("PacketsPerSecond");            
        }

        #endregion Public Methods

        #region Private methods

        private void OnPropertyChanged(String name)
        {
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

        public void ReceivedPacket()
        {
            // Both counters use Interlocked because packets can arrive on a different thread from
            // the timer tick.
            Interlocked.Increment(ref totalPackets);
            Interlocked.Increment(ref packetsPerSecondCounter);
            OnPropertyChanged("TotalPacketsReceived");
        }
       
        #endregion Private methods

        /// <summary>
        /// Clears all counters under the lock. An empty property name tells listeners that every
        /// property changed.
        /// </summary>
        public void Reset()
        {
            lock (counterLock)
            {
                totalPackets = 0;
                packetsPerSecondCounter = 0;
                packetsPerSecondList.Clear();
            }
            OnPropertyChanged(string.Empty);
        }
    }

    /// <summary>
    /// A class to show the diagnostic statistics on the properties tab of the designer
    /// </summary>
    public class AntDeviceDiagnosticsConverter : ExpandableObjectConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is AntDeviceDiagnostics)
            {
                AntDeviceDiagnostics diagnostics = value as AntDeviceDiagnostics;

                // Summary text shown for the collapsed diagnostics entry in the property grid.
                return string.Format("PPS: {0}, Total packets: {1}", diagnostics.PacketsPerSecond, diagnostics.TotalPacketsReceived);
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
