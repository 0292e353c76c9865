/*
 * Carries a parsed beacon configuration notification: a configuration is built for the given Wasp,
 * then filled from the raw buffer.
 */
using System;

namespace CalreVex.WaspClassLibrary.Beacon
{
    public class BeaconConfigurationEventArgs : EventArgs
    {
        public BeaconConfiguration BeaconConfig { get; private set; }
        public BeaconConfigurationEventArgs(Wasp w, Byte[] internalBuffer)
        {
            BeaconConfig = new BeaconConfiguration(w, 0);
            BeaconConfig.Parse(internalBuffer);
        }
    }
}
