/*
 * Event data for a detected ANT device, holding the device object, the packet that revealed it and
 * identifiers taken from that packet.
 */
using System;

namespace CalreVex.WaspClassLibrary
{
    public class AntPlusDeviceEventArgs : EventArgs
    {
        public AntDeviceType DeviceType { get; private set; }
        public UInt16 DeviceNumber { get; private set; }
        public UInt32 ExtendedDeviceNumber { get; private set; }
        public AntDevice Device { get; private set; }
        public AntData Data { get; private set; }

        /// <summary>
        /// DeviceType comes from the caller, while both device numbers are read from antData.
        /// </summary>
        internal AntPlusDeviceEventArgs(AntDeviceType deviceType, AntDevice device, AntData antData)
        {
            this.DeviceType = deviceType;
            this.Device = device;
            this.DeviceNumber = antData.DeviceNumber;
            this.ExtendedDeviceNumber = antData.ExtendedDeviceNumber;
            Data = antData;
        }
    }
}
