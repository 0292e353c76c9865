using System;
using System.IO;
using System.Net;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>Event handler information.</summary>
    public class RawAntMessageEventArgs : EventArgs
    {
        /// <summary>Raw ANT+ Message in <see cref="MemoryStream"/> format.</summary>
        public Stream RawAntMessage { get; private set; }

        /// <summary>IP Address of the sender.</summary>
        public IPAddress WaspIPAddress { get; private set; }

        /// <summary>The ANT+ Network.</summary>
        public Wasp WASP { get; private set; }

        /// <summary>Constructor.</summary>
        /// <param name="packet">Raw ANT+ Message.</param>
        /// <param name="offset">Offset of raw ANT+ message.</param>
        /// <param name="length">Length of raw ANT+ message.</param>
        /// <param name="ipEndPoint">Sender IP and port.</param>
        /// <param name="wasp">The ANT+ network.</param>
        public RawAntMessageEventArgs(byte[] packet, int offset, int length, IPEndPoint ipEndPoint, Wasp wasp)
        {
            // The stream wraps the caller's buffer without copying and is read-only, so bytes
            // changed in packet after this call are seen by readers.
            RawAntMessage = new MemoryStream(packet, offset, length);
            // A null ipEndPoint throws NullReferenceException here.
            WaspIPAddress = ipEndPoint.Address;
            WASP = wasp;
        }

        /// <summary>Constructor.</summary>
        /// <param name="stream">Raw ANT Message.</param>
        /// <param name="ipEndPoint">Sender IP and port.</param>
        /// <param name="wasp">The ANT+ network.</param>
        public RawAntMessageEventArgs(Stream stream, IPEndPoint ipEndPoint, Wasp wasp)
        {
            // The stream is used as given, without a copy or reset of its position; the caller
            // keeps responsibility for its lifetime.
            RawAntMessage = stream;
            WaspIPAddress = ipEndPoint.Address;
            WASP = wasp;
        }
    }
}
