/*
 * Splits a raw status message into event arguments. Byte 0 is skipped, bytes 1 and 2 give the
 * sequence number and status code, and the rest is copied as data.
 */
using System;
using System.Linq;

namespace CalreVex.WaspClassLibrary
{
    public class NRFStatusEventArgs : EventArgs
    {
        public byte SequenceNumber { get; private set; }
        public StatusCodes StatusCode { get; private set; }
        public byte[] MessageData { get; private set; }

        public NRFStatusEventArgs(byte[] message)
        {
            SequenceNumber = message[1];
            StatusCode = (StatusCodes)message[2];
            MessageData = message.Skip(3).ToArray();
        }
    }
}
