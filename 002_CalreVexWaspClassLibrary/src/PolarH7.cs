/*
 * Tracks PolarH7 monitors by peer address. The collection's dictionary compares byte-array keys by
 * their content through PeerAddressComparer. New monitors are added to the observable collection
 * on the context captured when it was built, while Update and HandleScanResponse only refresh
 * monitors already known. PolarH7.Parse reads the heart rate from advertising data before the base
 * parse runs.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using CalreVex.WaspClassLibrary.Bluetooth;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// A Polar H7 heart-rate monitor seen by its advertisements. Its manufacturer-specific data is
    /// <c>[6B 00][status][heart rate]</c>: the company bytes, a status byte, and the heart rate in
    /// beats per minute.
    /// </summary>
    public class PolarH7 : GenericBle
    {
        /// <summary>
        /// The offset counts the two company-ID bytes that Decode keeps. For example, 6B 00 xx 48
        /// gives 72 bpm.
        /// </summary>
        private const int HeartRateOffset = 3;

        public int FirstHeartRate { get; private set; }

        internal PolarH7(BluetoothMessage data, Wasp wasp, SynchronizationContext syncCtx) : base(data, wasp, syncCtx) { }

        public override void Parse(BluetoothMessage data, Wasp wasp)
        {
            // A dynamic ExpandoObject throws when a member is missing, so the key is checked
            // first.
            if (!data.ScanResponse && ((IDictionary<string, object>)data.AdvertisingData).ContainsKey("ManufacturerSpecificData"))
            {
                byte[] manufacturerData = data.AdvertisingData.ManufacturerSpecificData;
                // Data that is too short leaves the previous heart rate unchanged.
                if (manufacturerData.Length > HeartRateOffset)
                    FirstHeartRate = manufacturerData[HeartRateOffset];
            }
            base.Parse(data, wasp);
        }
    }

    public class PolarH7Collection : ObservableCollection<PolarH7>
    {
        private SynchronizationContext synchronizationContext;
        /// <summary>
        /// Without the comparer, arrays would compare by reference and every advertisement would
        /// look like a new address.
        /// </summary>
        private readonly Dictionary<byte[], PolarH7> polarH7s = new Dictionary<byte[], PolarH7>(new PeerAddressComparer());

        /// <summary>
        /// This captures the constructing thread's context, or null if that thread has none.
        /// </summary>
        public PolarH7Collection() : base() { synchronizationContext = SynchronizationContext.Current; }

        public void HandleAdvertisement(BluetoothMessage data, Wasp wasp)
        {
            if (!polarH7s.TryGetValue(data.PeerAddress, out PolarH7 hrm))
            {
                hrm = new PolarH7(data, wasp, synchronizationContext);
                hrm.Parse(data, wasp);
                polarH7s.Add(data.PeerAddress, hrm);
                // The dictionary is updated at once, so repeated advertisements create no
                // duplicates, while Add is posted so that CollectionChanged is raised on the
                // context's thread.
                if (synchronizationContext != null) synchronizationContext.Post(_ => Add(hrm), null);
                else Add(hrm);
            }
            else hrm.Parse(data, wasp);
        }

        /// <summary>
        /// An advertisement without a manufacturer ID: it updates a known monitor only.
        /// </summary>
        public void Update(BluetoothMessage data, Wasp wasp)
        { if (polarH7s.TryGetValue(data.PeerAddress, out PolarH7 hrm)) hrm.Parse(data, wasp); }

        public void HandleScanResponse(BluetoothMessage data, Wasp wasp)
        { if (polarH7s.TryGetValue(data.PeerAddress, out PolarH7 hrm)) hrm.Parse(data, wasp); }
    }
}
