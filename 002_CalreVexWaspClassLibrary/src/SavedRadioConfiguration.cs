using System;
using CalreVex.WaspClassLibrary.Programming;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// Class to save radio configuration to file
    /// </summary>
    [Serializable]
    public class SavedRadioConfiguration
    {
        /// <summary>
        /// WASP MAC address.
        /// </summary>
        public byte[] MAC { get; set; }
        /// <summary>
        /// Radio configuration file.
        /// </summary>
        public RadioConfiguration RadioConfiguration { get; set; }
    }
}
