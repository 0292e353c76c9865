using System;
using System.Dynamic;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// Event args for parsing a dynamic ant message
    /// This provides the ability to define the ANT message format on the fly, without bloatin the application
    /// with a whole bunch of custom message formats that may never be used.
    /// </summary>
    public class DynamicAntMessageEventArgs : EventArgs
    {
        /// <summary>
        /// The object is held by reference, so members the sender changes after raising the event
        /// are visible here.
        /// </summary>
        public ExpandoObject AntMessage { get; private set; }

        public DynamicAntMessageEventArgs(ExpandoObject obj)
        {
            AntMessage = obj;
        }
    }
}
