using System;
using System.Linq;

namespace CalreVex.WaspClassLibrary {
    public class AntRadioEventArgs:EventArgs {
        /// <summary>
        /// ANT+ message length
        /// </summary>
        public int Length { get; private set; }

        /// <summary>
        /// The ANT message id of the message 
        /// </summary>
        public AntMessageID MessageID { get; private set; }

        /// <summary>
        /// ANT+ message contents
        /// </summary>
        public byte[] Message { get; private set; }

        /// <summary>
        /// WASP radio index
        /// </summary>
        public byte RadioIndex { get; private set; }

        /// <summary>
        /// Constructs the event sent from ANT+
        /// </summary>
        /// <param name="message">ANT+ message</param>
        public AntRadioEventArgs(byte[] message) {
            // Layout: byte 2 is the length, byte 3 the message ID, and everything from byte 4 on
            // is the payload.
            Length = message[2];
            MessageID = (AntMessageID)message[3];
            Message = message.Skip(4).ToArray();
            RadioIndex = 0; // always just 0 in ANT+
        }

        /// <summary>
        /// Constructs the event response from the WASP
        /// </summary>
        /// <param name="message">ANT+ message</param>
        /// <param name="response">WASP control response</param>
        public AntRadioEventArgs(byte[] message, Wasp.WaspControlRsp response) {
            // Byte 0 is the length and byte 1 the ID. Length payload bytes follow, then the radio
            // index. For example Length 3 means payload at 2 to 4 and the radio index at 5, so the
            // array needs at least Length + 3 bytes.
            Length = message[0];
            MessageID = (AntMessageID)message[1];
            Message = message.Skip(2).Take(Length).ToArray();
            RadioIndex = message[Length + 2];
        }
    }
}
