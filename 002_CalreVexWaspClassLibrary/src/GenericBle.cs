/*
 * Tracks one Bluetooth Low Energy peer seen by a Wasp. The constructor fixes its identity from the
 * peer address. Each later Parse call refreshes the signal strength, the raw advertising or
 * scan-response bytes, the local name and the 16-bit service from a received message. It then
 * raises PropertyChanged, sent synchronously through the synchronization context when one is set.
 * Instances compare equal by their address bytes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.ComponentModel;
using CalreVex.WaspClassLibrary.Bluetooth;

namespace CalreVex.WaspClassLibrary
{
    public class GenericBle : INotifyPropertyChanged
    {
        private byte[] _peerAddress = new byte[0];
        private byte[] _rawAdvData = new byte[0];
        private byte[] _rawScanResponse = new byte[0];

        protected SynchronizationContext syncContext;

        public event PropertyChangedEventHandler PropertyChanged;

        public EventHandler<GenericBleEventArgs> BluetoothDeviceEvent { get; set; }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                if (syncContext != null)
                   syncContext.Send(_ => { handler(this, new PropertyChangedEventArgs(name)); }, null);
                else
                    handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public ServiceUUID16Bit Service { get; private set; }

        public UInt32 DeviceId { get; private set; }

        public UInt32 Address { get; private set; }

        public byte[] PeerAddress
        {
            // Getters return copies so callers cannot change the stored bytes; the private setters
            // keep the array they are given.
            get { return (byte[])_peerAddress.Clone(); }
            private set { _peerAddress = value; }
        }

        public string LocalName { get; private set; }

        public SByte RSSI { get; private set; }

        public Wasp WASP { get; private set; }

        public byte[] RawAdvertisingData
        {
            get { return (byte[])_rawAdvData.Clone(); }
            private set { _rawAdvData = value; }
        }

        public byte[] RawScanResponse
        {
            get { return (byte[])_rawScanResponse.Clone(); }
            private set { _rawScanResponse = value; }
        }

        internal GenericBle(BluetoothMessage data, Wasp wasp, SynchronizationContext syncCtx)
        {
            WASP = wasp;
            syncContext = syncCtx;
            PeerAddress = data.PeerAddress;
            // Needs at least four address bytes; Address is the first four, read in machine byte
            // order.
            Address = BitConverter.ToUInt32(PeerAddress, 0);
            DeviceId = GetIdFromPeerAddress(PeerAddress);
        }

        public static UInt32 GetIdFromPeerAddress(byte[] address)
        {
            if (address != null)
            {
                byte[] id = new byte[4];
                // The first three bytes fill the low end of a zeroed four-byte buffer. On a
                // little-endian machine, bytes 11 22 33 give 0x00332211; a null address gives 0.
                Array.Copy(address, 0, id, 0, 3);
                return BitConverter.ToUInt32(id, 0);
            }
            return 0;
        }

        public virtual void Parse(BluetoothMessage data, Wasp wasp)
        {
            WASP = wasp;
            RSSI = data.RSSI;
            PeerAddress = data.PeerAddress;
            if (data.ScanResponse)
            {
                RawScanResponse = data.RawScanResponse;
                // Each field is tested as a dictionary key before it is read, so fields absent
                // from the message are skipped and their earlier values stay.
                if (((IDictionary<string, object>)data.ScanResponseData).ContainsKey("LocalName"))
                    LocalName = data.ScanResponseData.LocalName;
                RawAdvertisingData = data.RawAdvertisingData;

                // A scan response without a service list keeps the previous Service, whereas an
                // advertisement without one resets it to None.
                if (((IDictionary<string, object>)data.ScanResponseData).ContainsKey("ServiceUUID16BitComplete"))
                    Service = data.ScanResponseData.ServiceUUID16BitComplete;
            }
            else
            {
                RawAdvertisingData = data.RawAdvertisingData;
                if (((IDictionary<string, object>)data.AdvertisingData).ContainsKey("ServiceUUID16BitComplete"))
                    Service = data.AdvertisingData.ServiceUUID16BitComplete;
                else
                    Service = ServiceUUID16Bit.None;
            }

            // The name passed is the address in hyphenated hex, such as "11-22-33-44-55-66",
            // rather than the name of a property.
            OnPropertyChanged(BitConverter.ToString(data.PeerAddress, 0));
        }

        public override bool Equals(object obj)
        {        
            if ((obj == null) || GetType() != obj.GetType())
            {
                return false;
            }
            return ((GenericBle)obj).PeerAddress.SequenceEqual(PeerAddress);
        }

        public override int GetHashCode()
        {
            // Uses the first four address bytes, so equal addresses hash alike; an address shorter
            // than four bytes makes this throw.
            return BitConverter.ToInt32(PeerAddress, 0);
        }
    }
}
