/*
 * Tracks Bluetooth devices seen in advertisements, keyed by a 32-bit number read from the first
 * four bytes of each peer address. HandleAdvertisement builds an IBeacon, Eddystone or GenericBle
 * for an unseen address, stores it and raises BluetoothNewDeviceEvent. Later advertisements and
 * scan responses for a stored address go to that object's Parse. The synchronization context
 * captured at construction is given to every created device and used to raise the event, and a
 * scan response is only used after an advertisement has stored its device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CalreVex.WaspClassLibrary.Bluetooth;

namespace CalreVex.WaspClassLibrary
{
    public class GenericBleCollection
    {
        //Reference to user’s main thread
        protected SynchronizationContext synchronizationContext;

        public event EventHandler<GenericBleEventArgs> BluetoothNewDeviceEvent;

        /// <summary>
        /// Only the first four bytes of the peer address form the key, so addresses that differ
        /// only in later bytes share one entry.
        /// </summary>
        private Dictionary<UInt32, GenericBle> _genericBle = new Dictionary<UInt32, GenericBle>();

        public GenericBleCollection()
        {
            // Captured on the constructing thread; when that thread has none this is null and the
            // event is raised on the calling thread.
            synchronizationContext = SynchronizationContext.Current;
        }

        public GenericBle GetData(UInt32  address)
        {
            // Throws KeyNotFoundException for an address no advertisement has stored yet.
            return _genericBle[address];
        }

        public virtual void HandleAdvertisement(BluetoothMessage data, Wasp wasp)
        {
            GenericBle advData;
            // PeerAddress needs at least four bytes or BitConverter throws.
            UInt32 address = BitConverter.ToUInt32(data.PeerAddress,0);

            //determine if the device is already known
            if (!_genericBle.TryGetValue(address,out advData))
            {
                //create the device based on it's type
                //test for IBeacon
                if (((IDictionary<string, object>)data.AdvertisingData).ContainsKey("ManufacturerID") && data.AdvertisingData.ManufacturerID == CompanyIds.Apple
                    && ((byte[])data.AdvertisingData.ManufacturerSpecificData).Length >= 4)
                {
                    // Apple data whose first three bytes differ from this prefix leaves advData
                    // null, so nothing is stored and the next advertisement from that address is
                    // classified again.
                    if (((byte[])data.AdvertisingData.ManufacturerSpecificData).Take(3).SequenceEqual(new byte[] { 0x4C, 0x00, 0x02}))
                    {
                        advData = new IBeacon(data, wasp, synchronizationContext);
                        ((IBeacon)advData).Parse(data, wasp);
                    }
                }
                //test for Eddystone; any other complete service list is a generic ble device
                else if (((IDictionary<string, object>)data.AdvertisingData).ContainsKey("ServiceUUID16BitComplete")
                    && data.AdvertisingData.ServiceUUID16BitComplete == ServiceUUID16Bit.EddystoneBeacon)
                {
                    advData = new Eddystone(data, wasp, synchronizationContext);
                    ((Eddystone)advData).Parse(data, wasp);
                }
                //generic ble device
                else
                {
                    advData = new GenericBle(data, wasp, synchronizationContext);
                    ((GenericBle)advData).Parse(data, wasp);
                }

                //the device isn't known, store and pass this data
                if (advData != null)
                {
                    try
                    {
                        // A duplicate key makes Add throw ArgumentException, which skips
                        // OnNewDevice, so the event is raised once per stored address.
                        _genericBle.Add(address, advData);
                        OnNewDevice(new GenericBleEventArgs(advData));
                    }
                    catch (ArgumentException)
                    { }
                }
            }

            else
            {
                //device is known, just calls desired handlers

                advData.Parse(data, wasp);
            }
        }

        protected void OnNewDevice(GenericBleEventArgs args)
        {
            EventHandler<GenericBleEventArgs> handler = BluetoothNewDeviceEvent;
            if (handler != null)
            {
                // Post queues the handler on the captured context and returns without waiting for
                // it to run.
                if (synchronizationContext != null)
                    synchronizationContext.Post((_) => handler(this, args), null); //asynchornously post back
                else
                    handler(this, args);
            }
        }

        public void HandleScanResponse(BluetoothMessage data, Wasp wasp)
        {
            GenericBle advData;

            //determine if the device is already known
            if (_genericBle.TryGetValue(BitConverter.ToUInt32(data.PeerAddress,0), out advData))
            {
                // Scan responses from addresses not yet stored are dropped.
                advData.Parse(data, wasp);
            }
        }
    }
}
