using System;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// What went wrong while AntPlusDevices turned a message into a device event.
    /// </summary>
    public class MessageEventDiagnostics
    {
        public Exception LastException { get; set; }
    }
}
