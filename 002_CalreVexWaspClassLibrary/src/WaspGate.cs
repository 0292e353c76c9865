/*
 * Decides whether a WASP MAC address is accepted by checking it against a fixed list of inclusive
 * ranges. Each 6-byte MAC and each range bound is turned into a 48-bit integer, so a range test is
 * just two comparisons. The static constructor fills the list once, before IsAllowed first runs.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace CalreVex.WaspClassLibrary
{
    static class WaspGate
    {
        /// <summary>
        /// Private class to store begin and end values.
        /// </summary>
        private class Range
        {
            public long Start = 0;
            public long End = 0;

            /// <summary>
            /// Bounds are set only when both arrays have 6 bytes; otherwise both stay 0. The bytes
            /// go into positions 2..7 of an 8-byte buffer, and NetworkToHostOrder turns them into
            /// the MAC read as one big-endian number on any host. For example, 00-00-00-00-01-00
            /// becomes 256.
            /// </summary>
            public Range(byte[] begin, byte[] end)
            {
                if (begin.Length == 6 && end.Length == 6)
                {
                    byte[] tempB = new byte[8];
                    begin.CopyTo(tempB, 2);
                    Start = IPAddress.NetworkToHostOrder(BitConverter.ToInt64(tempB, 0));
                    byte[] tempE = new byte[8];
                    end.CopyTo(tempE, 2);
                    End = IPAddress.NetworkToHostOrder(BitConverter.ToInt64(tempE, 0));
                }
            }

            private Range() {; }
        };

        // list of allowed MAC ranges.
        private static List<Range> _allowedMacs;

        /// <summary>
        /// initialize list on static construction of object..
        /// </summary>
        static WaspGate()
        {
            if (_allowedMacs == null)
            {
                _allowedMacs = new List<Range>();
                _allowedMacs.Add(new Range(new byte[] { 0x00, 0x50, 0xc2, 0x34, 0xf0, 0x00 }, new byte[] { 0x00, 0x50, 0xc2, 0x34, 0xff, 0xff }));
                _allowedMacs.Add(new Range(new byte[] { 0x70, 0xb3, 0xd5, 0x06, 0x60, 0x00 }, new byte[] { 0x70, 0xb3, 0xd5, 0x06, 0x6f, 0xff }));
                _allowedMacs.Add(new Range(new byte[] { 0x00, 0x1d, 0xc9, 0x00, 0x00, 0x00 }, new byte[] { 0x00, 0x1d, 0xc9, 0xff, 0xff, 0xff }));
                _allowedMacs.Add(new Range(new byte[] { 0x00, 0x21, 0x7e, 0x00, 0x00, 0x00 }, new byte[] { 0x00, 0x21, 0x7e, 0xff, 0xff, 0xff }));
                _allowedMacs.Add(new Range(new byte[] { 0x90, 0x4e, 0x91, 0x20, 0x00, 0x00 }, new byte[] { 0x90, 0x4e, 0x91, 0x2f, 0xff, 0xff }));
            }
        }

        /// <summary>
        /// Checks if provided MAC is within one of the allowed ranges.
        /// </summary>
        /// <param name="mac">MAC addres to check.</param>
        /// <returns>True if MAC is allowed.</returns>
        public static bool IsAllowed(byte[] mac)
        {
            // Anything other than 6 bytes is refused before any range is tried.
            if (mac.Length != 6)
            {
                return false;
            }
            
            byte[] temp = new byte[8];
            mac.CopyTo(temp, 2);
            // This is the same conversion as in Range, so the comparisons below are between
            // numbers built the same way.
            long macVal = IPAddress.NetworkToHostOrder(BitConverter.ToInt64(temp, 0));
            foreach (var allowed in _allowedMacs)
            {
                // Both ends are inclusive, and the first matching range returns true.
                if (macVal >= allowed.Start && macVal <= allowed.End)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
