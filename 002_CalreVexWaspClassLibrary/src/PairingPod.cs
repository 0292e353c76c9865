using System;
using System.Threading;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// A pairing pod relays the ANT devices it finds: each of its data pages names one found
    /// device (type, number, transmission type, RSSI).
    /// </summary>
    public class PairingPod : AntDevice
    {
        public event EventHandler<PairingPodMessageEventArgs> PairingPodMessageEvent;

        private int prevEventCount;

        internal PairingPod(SynchronizationContext ctx, AntData antData) : base(ctx, antData) { }

        public override void Parse(AntData antData)
        {
            base.Parse(antData);
            if (antData.Payload[0] >= (byte)CommonDataPages.DataPageRequest)
            {
                ParseCommonDataPages(antData);
                return;
            }
            PairingPodMessageEventArgs args = new PairingPodMessageEventArgs(antData, ref prevEventCount);
            var handler = PairingPodMessageEvent;
            if (handler != null)
            {
                if (syncCtx != null) syncCtx.Post(_ => handler(this, args), null);
                else handler(this, args);
            }
        }
    }
}
