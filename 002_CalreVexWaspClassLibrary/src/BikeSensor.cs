/*
 * Base for bike sensors that holds the previous event time, count and overflow state.
 * firstDataPage starts true for each new sensor.
 */
namespace CalreVex.WaspClassLibrary
{
    using System.Threading;

    public abstract class BikeSensor : AntDevice
    {
        internal bool firstDataPage;
        internal ushort prevEventTime;
        internal ushort prevCount;
        internal bool timestampOverflow;

        internal BikeSensor(SynchronizationContext ctx, AntData antData)
            : base(ctx, antData) 
        {
            this.firstDataPage = true;
        }
    }
}
