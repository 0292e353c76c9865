/*
 * Connection event data. The parameterless form means not connected, the buffer form means
 * connected and parses a configuration from byte 2 onward, and the state-only form leaves
 * Configuration null.
 */
using System;

namespace CalreVex.WaspClassLibrary
{
    public class ConnectionEventArgs : EventArgs
    {
        public ConnectionState Connection { get; private set; }
        public WaspConfiguration Configuration { get; private set; }

        public ConnectionEventArgs()
        {
            Connection = ConnectionState.NotConnected;
        }

        public ConnectionEventArgs(byte[] buffer, ProductTypes product)
        {
            Connection = ConnectionState.Connected;
            Configuration = new WaspConfiguration(product);
            Configuration.Parse(buffer, 2);
        }

        public ConnectionEventArgs(ConnectionState state)
        {
            this.Connection = state;
        }
    }
}
