/*
 * Event data that carries a batch of received Bluetooth messages together with the Wasp they came
 * from; only code inside this library can construct it.
 */
using System;
using System.Collections.Generic;

namespace CalreVex.WaspClassLibrary.Bluetooth
{
    public class BluetoothMessageEventArgs : EventArgs
    {
        public List<BluetoothMessage> BLEPackets { get; private set; }
        public Wasp WASP { get; private set; }

        internal BluetoothMessageEventArgs(List<BluetoothMessage> blePackets, Wasp wasp) 
        {
            this.BLEPackets = blePackets;
            this.WASP = wasp;
        }
    }
}
