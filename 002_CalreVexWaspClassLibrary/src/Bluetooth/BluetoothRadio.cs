/*
 * Sends commands to one Bluetooth radio of a Wasp: each method builds a small byte message and
 * passes it to Wasp.Write, together with the select command looked up for this radio's index.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CalreVex.WaspClassLibrary.Bluetooth
{
    public class BluetoothRadio
    {
        private Wasp wasp;
        private Wasp.WaspControlCmd radioCommand;
        private int radioIndex;

        public BluetoothRadio(Wasp wasp, int radioIndex)
        {
            this.radioCommand = Wasp.RadioModuleSelectMessages[radioIndex];
            this.radioIndex = radioIndex;
            this.wasp = wasp;
        }

        public void Reset()
        {
            byte[] message = new byte[] { 0x01, 0x4A, 0 };
            wasp.Write(message, radioCommand);
        }

        public void SetScanMode(ScanMode scanMode, ushort timeout)
        {
            byte[] message = new byte[] { 0x04, 0xB0, 0x00, (byte)scanMode, 0, 0 };
            // The timeout fills bytes 4 and 5 in machine byte order; on a little-endian host, 300
            // (0x012C) becomes 0x2C, 0x01.
            BitConverter.GetBytes(timeout).CopyTo(message, 4);
            wasp.Write(message, radioCommand);
        }
    }
}
