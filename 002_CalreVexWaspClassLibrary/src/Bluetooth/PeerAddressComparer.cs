/*
 * Compares byte arrays by content so that they can serve as keys in hash collections.
 */
using System;
using System.Runtime;
using System.Collections.Generic;
using System.Linq;

namespace CalreVex.WaspClassLibrary.Bluetooth
{
    internal class PeerAddressComparer : EqualityComparer<byte[]>
    {
        public override bool Equals(byte[] x, byte[] y)
        {
            return x.Length == y.Length && x.SequenceEqual(y);
        }
        public override int GetHashCode(byte[] obj)
        {
            // Hashes only the first four bytes, so arrays shorter than four bytes throw; equal
            // arrays still get equal hashes.
            return BitConverter.ToInt32(obj, 0);
        }
    }
}
