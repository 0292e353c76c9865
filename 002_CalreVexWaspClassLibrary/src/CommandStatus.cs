/*
 * Decodes a command status page reporting the last command, its sequence number, its outcome and
 * four response bytes. The converter sums up the command and status in one line for property
 * grids.
 */
namespace CalreVex.WaspClassLibrary
{
    using System;
    using System.Linq;
    using System.ComponentModel;
    using System.Globalization;

    [TypeConverter(typeof(CommandStatusConverter))]
    public class CommandStatus
    {
        private const string category = "Command Status";

        public enum Status : byte
        {
            Pass = 0x00,
            Fail = 0x01,
            NotSupported = 0x02,
            Rejected = 0x03,
            Pending = 0x04,
            Uninitialized = 0xFF
        };

        public byte LastCommandReceived { get; private set; }
        public byte SequenceNumber { get; private set; }
        public Status LastCommandStatus { get; private set; }
        public byte[] ResponseData { get; private set; }

        internal CommandStatus(AntData antData)
        {
            this.LastCommandReceived = antData.Payload[1];
            this.SequenceNumber = antData.Payload[2];

            int i;
            // Enum.IsDefined accepts the raw byte because the enum's underlying type is byte. Any
            // unlisted status code is reported as Uninitialized, and so is a raw 0xFF.
            if (!Enum.IsDefined(typeof(Status), antData.Payload[3]))
                i = (int)Status.Uninitialized;
            else
                i = antData.Payload[3];

            this.LastCommandStatus = (Status)i;
            // Bytes 4 to 7 are copied into a new array, which has fewer than four bytes if the
            // payload is shorter.
            this.ResponseData = antData.Payload.Skip(4).Take(4).ToArray();
        }
    }

    public class CommandStatusConverter : ExpandableObjectConverter
    {
        /// <summary>
        /// Reports conversion to CommandStatus as supported, in addition to the base converter's
        /// targets.
        /// </summary>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(CommandStatus)) return true;

            return base.CanConvertTo(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is CommandStatus)
            {
                var stat = value as CommandStatus;
                return string.Format("Last command: {0}, Status: {1}", stat.LastCommandReceived, stat.LastCommandStatus);
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
