/*
 * Tracks KeiserM3 bikes from their advertisements. The collection keys each bike on its peer
 * address. An unknown address creates and parses a new bike and raises a new-device event; a known
 * address only parses again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CalreVex.WaspClassLibrary.Bluetooth;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// A Keiser M3 bike, seen by its advertisements (manufacturer ID Keiser).
    /// </summary>
    public class KeiserM3 : GenericBle
    {
        internal KeiserM3(BluetoothMessage data, Wasp wasp, SynchronizationContext syncCtx) : base(data, wasp, syncCtx) { }
    }

    public class KeiserM3Collection : GenericBleCollection
    {
        private readonly Dictionary<UInt32, KeiserM3> _keiserM3s = new Dictionary<UInt32, KeiserM3>();

        public override void HandleAdvertisement(BluetoothMessage data, Wasp wasp)
        {
            // The key is the first four of the six address bytes, read as one UInt32.
            UInt32 address = BitConverter.ToUInt32(data.PeerAddress, 0);
            if (!_keiserM3s.TryGetValue(address, out KeiserM3 bike))
            {
                bike = new KeiserM3(data, wasp, synchronizationContext);
                // The bike is parsed before the event is raised, so handlers already see its first
                // data.
                bike.Parse(data, wasp);
                _keiserM3s.Add(address, bike);
                OnNewDevice(new KeiserM3EventArgs(bike));
            }
            else
                bike.Parse(data, wasp);
        }
    }
}
