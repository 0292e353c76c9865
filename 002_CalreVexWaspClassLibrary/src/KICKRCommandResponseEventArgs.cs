/*
 * Decodes the common header of a KICKR response page: payload byte 1 is the echoed opcode, byte 2
 * the status and byte 3 the sequence number.
 */
using System.ComponentModel;

namespace CalreVex.WaspClassLibrary
{
    public class KICKRCommandResponseEventArgs : MessageEventArgs
    {
        private const string KickrCat = "KICKR Command Response";

        [Category(KickrCat)]
        [DisplayName("Command ID")]
        public WFKickr.WFKICKROpcodes CommandId { get; private set; }

        [Category(KickrCat)]
        [DisplayName("Command status")]
        public WFKickr.CommandStatus Status { get; protected set; }

        [Category(KickrCat)]
        [DisplayName("Command sequence number")]
        public byte CommandSequence { get; private set; }

        internal KICKRCommandResponseEventArgs(AntData antData) : base(antData)
        {
            CommandId = (WFKickr.WFKICKROpcodes)antData.Payload[1];
            // The top bit is masked off, so 0x84 gives RangeError and 0x80 gives Success. The
            // setter is protected so that subclasses can replace the status.
            Status = (WFKickr.CommandStatus)(antData.Payload[2] & 0x7F);
            CommandSequence = (byte)antData.Payload[3];
        }
    }
}
