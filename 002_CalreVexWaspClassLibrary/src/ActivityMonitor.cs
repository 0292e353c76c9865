using System.Threading;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// An ANT+ activity monitor; only its common pages (battery, manufacturer, product) are read.
    /// </summary>
    public class ActivityMonitor : AntDevice
    {
        internal ActivityMonitor(SynchronizationContext ctx, AntData antData) : base(ctx, antData) { }

        public override void Parse(AntData antData)
        {
            base.Parse(antData);
            ParseCommonDataPages(antData);
        }
    }

    public class ActivityMonitorCollection : GenericSensorCollection<ActivityMonitor>
    {
    }
}
