using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using CalreVex.WaspClassLibrary.Bluetooth;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>Collection of <see cref="SuuntoHRM"/>s.</summary>
    /// <remarks>Items are added on the <see cref="SynchronizationContext"/> captured at construction, when there is one.</remarks>
    public class SuuntoHRMCollection : ObservableCollection<SuuntoHRM>
    {
        private SynchronizationContext synchronizationContext;
        /// <summary>
        /// Keys are byte arrays, so the comparer is what makes two arrays holding the same peer
        /// address match; default reference equality would add a new monitor for every
        /// advertisement.
        /// </summary>
        private readonly Dictionary<byte[], SuuntoHRM> suuntoHRMs = new Dictionary<byte[], SuuntoHRM>(new PeerAddressComparer());

        /// <summary>Collection constructor.</summary>
        public SuuntoHRMCollection() : base() { synchronizationContext = SynchronizationContext.Current; }

        /// <summary>Handles <see cref="Bluetooth.State.HandlingAdvertisement"/>.</summary>
        /// <param name="data">Bluetooth response.</param>
        /// <param name="wasp">Parent class.</param>
        public void HandleAdvertisement(BluetoothMessage data, Wasp wasp)
        {
            if (!suuntoHRMs.TryGetValue(data.PeerAddress, out SuuntoHRM hrm))
            {
                hrm = new SuuntoHRM(data, wasp, synchronizationContext);
                suuntoHRMs.Add(data.PeerAddress, hrm);
                // The dictionary is updated at once so later advertisements find the monitor,
                // while the observable list itself is only changed on the captured context so
                // bound views see changes on their own thread.
                if (synchronizationContext != null) synchronizationContext.Post(_ => Add(hrm), null);
                else Add(hrm);
            }
            else hrm.Parse(data, wasp);
        }

        /// <summary>Handles <see cref="Bluetooth.State.HandlingScanResponse"/>.</summary>
        /// <param name="data">Bluetooth response.</param>
        /// <param name="wasp">Parent class.</param>
        public void HandleScanResponse(BluetoothMessage data, Wasp wasp)
        { if (suuntoHRMs.TryGetValue(data.PeerAddress, out SuuntoHRM hrm)) hrm.Parse(data, wasp); }
    }
}
