using System.Threading;
using CalreVex.WaspClassLibrary.Bluetooth;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// An iBeacon: Apple manufacturer data starting 4C 00 02.
    /// </summary>
    public class IBeacon : GenericBle
    {
        internal IBeacon(BluetoothMessage data, Wasp wasp, SynchronizationContext syncCtx) : base(data, wasp, syncCtx) { }
    }

    /// <summary>
    /// An Eddystone beacon: the complete 16-bit service UUID list names the Eddystone service.
    /// </summary>
    public class Eddystone : GenericBle
    {
        internal Eddystone(BluetoothMessage data, Wasp wasp, SynchronizationContext syncCtx) : base(data, wasp, syncCtx) { }
    }
}
