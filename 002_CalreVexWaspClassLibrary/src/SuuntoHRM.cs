namespace CalreVex.WaspClassLibrary
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Threading;
    using CalreVex.WaspClassLibrary.Bluetooth;

    /// <summary>
    /// Represents a Suunto HRM belt.
    /// </summary>
    public class SuuntoHRM : INotifyPropertyChanged
    {
        private SynchronizationContext syncContext;

        /// <summary>
        /// Notifies when something is changed.
        /// Notifications are marshalled onto the synchronization context when one is given.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Propagates notifications through the environment.
        /// </summary>
        /// <param name="name">Lets others know what has changed and what answers to ask for when asking for new values.</param>
        protected void OnPropertyChanged(string name)
        {
            // The handler is copied once so that an unsubscribe on another thread between the null
            // test and the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                if (this.syncContext != null)
                {
                    // Send blocks the parsing thread until every handler has run on the context's
                    // thread, so handlers always see the values this parse just set.
                    this.syncContext.Send(_ =>
                    {
                        handler(this, new PropertyChangedEventArgs(name));
                    }, null);
                }
                else
                {
                    handler(this, new PropertyChangedEventArgs(name));
                }
            }
        }

        /// <summary>
        /// Gets Suunto's custom service identifier.
        /// </summary>
        public ServiceUUID16Bit Service { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the sensor patch is in contact with the user.
        /// </summary>
        public bool SensorContact { get; private set; }

        /// <summary>
        /// Gets the bluetooth low energy peer address, specifically the
        /// six byte MAC address of the sender.
        /// </summary>
        public byte[] PeerAddress { get; private set; }

        /// <summary>
        /// Gets the Suunto's unit's serial number.
        /// </summary>
        public uint SerialNumber { get; private set; }

        /// <summary>
        /// Gets the Suunto's filtered average heart rate over the last 3 ECG beats.
        /// </summary>
        public byte FilteredHeartRate { get; private set; }

        /// <summary>
        /// Gets the Suunto's beat to beat consecutive R wave counter.
        /// </summary>
        public ushort RRValueCounter { get; private set; }

        /// <summary>
        /// Gets the Suunto's array containing the latest 4 R wave to R wave interval
        /// measurements to be used for arrhythmia detection.
        /// </summary>
        public List<ushort> Last4RRValues { get; private set; }

        /// <summary>
        /// Gets the Suunto's indication of battery power remaining.
        /// </summary>
        public int BatteryStatus { get; private set; }

        /// <summary>
        /// Gets the Suunto's custom devie appearance identifier.
        /// </summary>
        public Appearance DeviceAppearance { get; private set; }

        /// <summary>
        /// Gets the Suunto's bluetooth common name string.
        /// </summary>
        public string LocalName { get; private set; }

        /// <summary>
        /// Gets the RSSI value observed after listening for a short time,
        /// or sometimes from a "scan response".
        /// </summary>
        public sbyte RSSI { get; private set; }

        /// <summary>
        /// Gets the WASP receiving the Suunto HRM message.
        /// </summary>
        public Wasp WASP { get; private set; }

        /// <summary>
        /// Gets the bluetooth low energy encoded advertisement packet,
        /// which could be a scan response or the actual requested advertisement.
        /// </summary>
        public byte[] RawAdvertisingData { get; private set; }

        /// <summary>
        /// Gets the bluetooth low energy encoded scan response packet, if any.
        /// </summary>
        public byte[] RawScanResponse { get; private set; }

        /// <summary>
        /// Gets the unique bluetooth low energy object identifier.
        /// </summary>
        public uint DeviceId { get; private set; }

        /// <summary>
        /// Gets the index of the radio that received the HRM advertising beacon.
        /// </summary>
        public int RadioIndex { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SuuntoHRM"/> class.
        /// </summary>
        /// <param name="data">Raw bluetooth data deserves dissection.</param>
        /// <param name="wasp">The wasp that received this device's advertising packet.</param>
        /// <param name="syncCtx">Synchronization context used to raise change notifications.</param>
        internal SuuntoHRM(BluetoothMessage data, Wasp wasp, SynchronizationContext syncCtx)
        {
            this.RadioIndex = data.RadioIndex;
            this.syncContext = syncCtx;
            this.Last4RRValues = new List<ushort>();
            // The RR list must exist before Parse clears it. No listener can be subscribed yet, so
            // the notification raised here reaches no one.
            this.Parse(data, wasp);
            this.PeerAddress = data.PeerAddress;
            this.DeviceId = GenericBle.GetIdFromPeerAddress(data.PeerAddress);
        }

        /// <summary>
        /// Anatomizes the material that coalesced in the receiver.
        /// </summary>
        /// <param name="data">Raw bluetooth data deserves dissection.</param>
        /// <param name="wasp">the wasp that received this device's advertising packet.</param>
        public void Parse(BluetoothMessage data, Wasp wasp)
        {
            this.WASP = wasp;
            this.RSSI = data.RSSI;
            // Scan responses and advertisements arrive separately and each fills only its own
            // fields, so one instance merges both. Absent keys leave earlier values untouched.
            if (data.ScanResponse)
            {
                this.RawScanResponse = data.RawScanResponse;
                var parsedAdData = data.ScanResponseData;
                if (((IDictionary<string, object>)parsedAdData).ContainsKey("LocalName"))
                {
                    this.LocalName = (string)(parsedAdData.LocalName);
                }

                // find appearance in scan response if it exists
                if (((IDictionary<string, object>)parsedAdData).ContainsKey("Appearance"))
                {
                    this.DeviceAppearance = (Appearance)(parsedAdData.Appearance);
                }
            }
            else
            {
                // Fields set before an out-of-range read keep their new values while later ones
                // keep the old, and the notification below still fires.
                try
                {
                    this.RawAdvertisingData = data.RawAdvertisingData;

                    var parsedAdData = data.AdvertisingData;
                    if (((IDictionary<string, object>)parsedAdData).ContainsKey("ServiceUUID16BitMoreAvailable"))
                    {
                        this.Service = (ServiceUUID16Bit)(parsedAdData.ServiceUUID16BitMoreAvailable);
                    }

                    // find manufacturer specific data in advertising data if it exists
                    if (((IDictionary<string, object>)parsedAdData).ContainsKey("ManufacturerSpecificData") && parsedAdData.ManufacturerSpecificData.Length >= 19)
                    {
                        // The length test guarantees bytes 0 to 18 exist. Byte 2 bit 0 is contact,
                        // bytes 3-6 are the serial, 7 is the heart rate, 8-9 the counter, 10-17
                        // four intervals and 18 the battery. BitConverter reads in the machine's
                        // byte order.
                        this.SerialNumber = BitConverter.ToUInt32(parsedAdData.ManufacturerSpecificData, 3);
                        this.SensorContact = (parsedAdData.ManufacturerSpecificData[2] & 0x1) == 1;
                        this.FilteredHeartRate = parsedAdData.ManufacturerSpecificData[7];
                        this.RRValueCounter = (ushort)BitConverter.ToUInt16(parsedAdData.ManufacturerSpecificData, 8);
                        // The same list instance is cleared and refilled, so it always holds
                        // exactly four values and references already handed out see the update.
                        this.Last4RRValues.Clear();
                        for (int i = 0; i < 4; i++)
                        {
                            // Each interval is two bytes; for example, i = 3 reads bytes 16 and
                            // 17.
                            this.Last4RRValues.Add((ushort)BitConverter.ToUInt16(parsedAdData.ManufacturerSpecificData, 10 + (i * 2)));
                        }

                        this.BatteryStatus = parsedAdData.ManufacturerSpecificData[18];
                    }
                }
                catch (ArgumentOutOfRangeException e)
                {
                    Trace.WriteLine(string.Format("Exception {0} occurred parsing Suunto packet", e.ToString()), DateTime.Now.ToString("HH:mm:ss.ffff"));
                }
            }

            // An empty property name tells listeners that every property may have changed. It is
            // raised after every packet, even when nothing was parsed or a read failed.
            this.OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Determines whether the given object represents the same unit.
        /// </summary>
        /// <param name="obj">Object under study.</param>
        /// <returns>True if the objects are the same.</returns>
        public override bool Equals(object obj)
        {
            // Comparing exact types means a derived instance never equals a base one.
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }

            // Identity rests on the serial alone; units seen only through scan responses all keep
            // serial 0 and so compare equal.
            return ((SuuntoHRM)obj).SerialNumber == this.SerialNumber;
        }

        /// <summary>
        /// Gets a hash code for use in hash tables.
        /// </summary>
        /// <returns>Serial number cast to an int.</returns>
        public override int GetHashCode()
        {
            // An unchecked cast wraps large serials, for example 0x80000000 becomes int.MinValue,
            // which stays consistent with Equals.
            return (int)this.SerialNumber;
        }
    }
}
