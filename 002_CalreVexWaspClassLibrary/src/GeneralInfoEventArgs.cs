/*
 * Decodes the general information page of an environment sensor. The flags in payload byte 3 and a
 * 32-bit page bitfield in bytes 4 to 7 become read-only properties, grouped under one category.
 */
using System;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// General info event args for the environment sensor
    /// </summary>
    public class GeneralInfoEventArgs : MessageEventArgs
    {
        public enum TimeSupport
        {
            NotSupported = 0,
            SupportedNotSet,
            SupportedSet,
            Reserved
        }

        private const string StrCategory = "General Info";

        internal GeneralInfoEventArgs(AntData antData)
            : base(antData)
        {
            // Bits 5-4 give local time support and bits 3-2 give UTC support, each a TimeSupport
            // value from 0 to 3. Bit 0 picks 4 Hz when set and 0.5 Hz otherwise. Example: byte
            // 0x25 gives SupportedSet, SupportedNotSet and 4.0.
            LocalTime = (TimeSupport)((antData.Payload[3] & 0x30) >> 4);
            UtcTime = (TimeSupport)((antData.Payload[3] & 0x0c) >> 2);
            DefaultTransmissionRate = (antData.Payload[3] & 0x01) == 1 ? 4.0 : 0.5;
            // BitConverter reads these four bytes in the machine's byte order.
            SupportedPages = (UInt32)BitConverter.ToUInt32(antData.Payload, 4);
        }

        /// <summary>
        /// Leaves every property at its default: NotSupported, a rate of 0 and no pages.
        /// </summary>
        internal GeneralInfoEventArgs(UInt32 extendedDeviceNumber) : base(extendedDeviceNumber)
        {
        }

        [System.ComponentModel.Category(StrCategory)]
        [System.ComponentModel.Description("The local time support and setting.")]
        public TimeSupport LocalTime { get; private set; }

        [System.ComponentModel.Category(StrCategory)]
        [System.ComponentModel.Description("The coordinated universal time support and setting.")]
        public TimeSupport UtcTime { get; private set; }

        [System.ComponentModel.Category(StrCategory)]
        [System.ComponentModel.Description("The default transmission rate in Hertz.")]
        public double DefaultTransmissionRate { get; private set; }

        [System.ComponentModel.Category(StrCategory)]
        [System.ComponentModel.Description("The supported data pages. This is a bitfield.")]
        public UInt32 SupportedPages { get; private set; }
    }
}
