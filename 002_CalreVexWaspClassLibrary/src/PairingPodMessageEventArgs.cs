/*
 * Decodes a pairing-pod message and extends its 8-bit event counter into a running total through a
 * counter owned by the caller.
 */
using System;

namespace CalreVex.WaspClassLibrary
{
    public class PairingPodMessageEventArgs : MessageEventArgs
    {
        public int EventCount { get; private set; }
        public byte FdDeviceType { get; private set; }
        public UInt32 FdDeviceNumber { get; private set; }
        public byte TransmissionType { get; private set; }
        public sbyte FdRssi { get; private set; }

        internal PairingPodMessageEventArgs(AntData antData, ref int prevEventCount)
            : base(antData)
        {
            // A lower low byte than last time means the counter wrapped. With a previous count of
            // 0x1FE and a byte of 0x03, the result is 0x100 + 0x100 + 3 = 0x203. An equal byte is
            // not treated as a wrap.
            if (antData.Payload[1] < (byte)(prevEventCount & 0xFF))
            {
                EventCount = 0x100 + (prevEventCount & (~0xFF)) + antData.Payload[1];
            }
            else
            {
                EventCount = (prevEventCount & (~0xFF)) + antData.Payload[1];
            }
            // Writing back through the ref lets the next message continue from this total.
            prevEventCount = EventCount;

            FdDeviceType = antData.Payload[2];
            // The mask keeps three bytes, so byte 6 is left for TransmissionType.
            FdDeviceNumber = BitConverter.ToUInt32(antData.Payload, 3) & 0xFFFFFF;
            TransmissionType = antData.Payload[6];
            FdRssi = (sbyte)antData.Payload[7];
        }
    }
}
