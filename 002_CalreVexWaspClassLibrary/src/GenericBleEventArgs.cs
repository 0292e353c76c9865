/*
 * Carries a device's address as the UInt32 read from its first four peer-address bytes.
 */
using System;

namespace CalreVex.WaspClassLibrary
{
    public class GenericBleEventArgs : EventArgs
    {
        public UInt32 Address { get; private set; }

        public GenericBleEventArgs(GenericBle device)
        {
            Address = BitConverter.ToUInt32(device.PeerAddress, 0);
        }
    }
}
