/*
 * Event arguments carrying a KeiserM3 device, passed unchanged to the base constructor.
 */
using System.IO.Ports;
using System.Xml.Serialization;

namespace CalreVex.WaspClassLibrary
{
    public class KeiserM3EventArgs : GenericBleEventArgs
    {
        public KeiserM3EventArgs(KeiserM3 device)
            : base(device)
        {
        }
    }
}
