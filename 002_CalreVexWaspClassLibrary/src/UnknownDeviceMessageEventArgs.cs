/*
 * Carries what is known of a message from an unrecognised device; one constructor copies device
 * type, transmission type and up to eight payload bytes, the other marks a timeout for a device
 * number.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>Unknown device message event.</summary>
    public class UnknownDeviceMessageEventArgs : MessageEventArgs
    {
        private const string StrCategory = "Unknown Device";

        /// <summary>Device Type.</summary>
        [Description("Device type."), Category(StrCategory)]
        public byte DeviceType { get; private set; }

        /// <summary>Transmission type.</summary>
        [Description("Transmission type."), Category(StrCategory)]
        public byte TransmissionType { get; private set; }

        /// <summary>Raw data.</summary>
        [Description("Raw data."), Category(StrCategory)]
        public byte[] RawData { get; private set; }

        /// <summary>Timeout state.</summary>
        [Description("Timeout state."), Category(StrCategory)]
        public bool Timeout { get; private set; }

        internal UnknownDeviceMessageEventArgs(AntData antData) : base(antData)
        {
            DeviceType = (byte)antData.DeviceType;
            TransmissionType = antData.TransmissionType;
            Timeout = false;
            // Longer payloads are cut to their first eight bytes; shorter ones are kept as the
            // same array, not copied.
            if (antData.Payload.Length > 8) RawData = antData.Payload.Take(8).ToArray();
            else RawData = antData.Payload;
        }

        internal UnknownDeviceMessageEventArgs(uint extendedDeviceNumber) : base(extendedDeviceNumber)
        {
            // On timeout RawData is eight zero bytes rather than null, and DeviceType and
            // TransmissionType stay 0.
            RawData = new byte[8];
            Timeout = true;
        }
    }
}
