using System;
using System.Linq;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Net;

namespace CalreVex.WaspClassLibrary
{
    public abstract class MessageEventArgs : EventArgs
    {
        [Description("RSSI measurement type.")]
        public MeasurementType RssiType { get; private set; }
        [Description("Device number.")]
        public UInt16 DeviceNumber { get; private set; }
        [Description("Extended device number.")]
        public UInt32 ExtendedDeviceNumber { get; private set; }
        [Description("RSSI value.")]
        public sbyte RssiValue { get; private set; }
        [Description("The threshold configuration value.")]
        public sbyte ThresholdConfigurationValue { get; private set; }

        [Description("The Wasp IP address.")]
        public IPAddress WaspIPAddress { get; private set; }


        /// <summary>
        /// This constructor is called from the derived classes' constructors and populates the base class with the ANT info.
        /// </summary>
        /// <remarks>
        /// The base class' properties are public.
        /// More specific information for each message type is in the derived class' constructors.
        /// </remarks>
        /// <param name="antData"></param>
        public MessageEventArgs(AntData antData)
        {
            RssiType = antData.RssiType;
            RssiValue = antData.RssiValue;

            DeviceNumber = antData.DeviceNumber;
            ExtendedDeviceNumber = antData.ExtendedDeviceNumber;

            ThresholdConfigurationValue = antData.ThresholdConfigurationValue;

            WaspIPAddress = antData.WaspIPAddress;
        }

        /// <summary>
        /// This constructor populates the base class from a device number only, with default RSSI and address values.
        /// </summary>
        /// <remarks>
        /// The base class' properties are public.
        /// More specific information for each message type is in the derived class' constructors.
        /// </remarks>
        /// <param name="extendedDeviceNumber"></param>
        public MessageEventArgs(UInt32 extendedDeviceNumber)
        {
            RssiType = MeasurementType.None;
            // Placeholder RSSI, since no radio measurement exists for this source.
            RssiValue = 1;
            // The cast keeps the low 16 bits; 0x012345 gives device number 0x2345.
            DeviceNumber = (UInt16)extendedDeviceNumber;
            ExtendedDeviceNumber = extendedDeviceNumber;
            ThresholdConfigurationValue = 0;
            // No gateway address is known here, so IPAddress.None stands in for it.
            WaspIPAddress = IPAddress.None;
        }
    }
}
