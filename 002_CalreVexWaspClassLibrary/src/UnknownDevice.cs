/*
 * Represents an ANT+ device of no recognised type; each parsed message and each timeout raises
 * UnknownDeviceMessageEvent, posted to the synchronization context when one is held and raised
 * inline otherwise.
 */
using System.Threading;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>Generic data received class.</summary>
    public class UnknownDevice : AntDevice
    {
        /// <summary><see cref="UnknownDeviceMessageEventArgs"/> event handler.</summary>
        public event System.EventHandler<UnknownDeviceMessageEventArgs> UnknownDeviceMessageEvent;

        internal UnknownDevice(SynchronizationContext ctx, AntData antData) : base(ctx, antData) { }

        /// <summary><see cref="AntDevice.Parse(AntData)"/></summary>
        /// <param name="antData"><see cref="AntData"/></param>
        public override void Parse(AntData antData)
        {
            // The base parse runs before the event is raised.
            base.Parse(antData);
            // Copying the delegate to a local means an unsubscribe on another thread cannot null
            // it between the check and the call.
            var eHandler = UnknownDeviceMessageEvent;
            if (eHandler != null)
            {
                if (syncCtx != null) syncCtx.Post(_ => eHandler(this, new UnknownDeviceMessageEventArgs(antData)), null);
                else eHandler(this, new UnknownDeviceMessageEventArgs(antData));
            }
        }

        /// <summary><see cref="AntDevice.TimeoutHandler"/></summary>
        protected override void TimeoutHandler()
        {
            var eHandler = UnknownDeviceMessageEvent;
            if (eHandler != null)
            {
                // A timeout event carries only the extended device number, with no payload.
                if (syncCtx != null) syncCtx.Post(_ => eHandler(this, new UnknownDeviceMessageEventArgs(ExtendedDeviceNumber)), null);
                else eHandler(this, new UnknownDeviceMessageEventArgs(ExtendedDeviceNumber));
            }
        }
    }
}
