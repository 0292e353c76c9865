using System.Threading;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// An ANT+ activity monitor; its common pages (battery, manufacturer, product) are read by
    /// AntDevice.
    /// </summary>
    public class ActivityMonitor : AntDevice
    {
        internal ActivityMonitor(SynchronizationContext ctx, AntData antData) : base(ctx, antData) { }
    }

    public class ActivityMonitorCollection : GenericSensorCollection<ActivityMonitor>
    {
    }
}
