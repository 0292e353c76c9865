/*
 * Decodes a spindown result page into the spindown time, temperature and offset.
 */
using System;
using System.ComponentModel;

namespace CalreVex.WaspClassLibrary
{
    public class KICKRSpindownResultEventArgs : KICKRCommandResponseEventArgs
    {
        private const string KickrCat = "KICKR";

        [Category(KickrCat)]
        [DisplayName("Spindown time")]
        public float SpindownTime { get; private set; }

        [Category(KickrCat)]
        [DisplayName("Spindown temperature")]
        public float SpindownTemperature { get; private set; }

        [Category(KickrCat)]
        [DisplayName("Spindown offset")]
        public UInt16 SpindownOffset { get; private set; }

        internal KICKRSpindownResultEventArgs(AntData antData) : base(antData)
        {
            // Three 16-bit values are read at offsets 2, 4 and 6 in host byte order. Bytes 2-3 are
            // the ones the base read as status and sequence, so Status is set to Success here. A
            // raw time of 2500 gives 2.5, and a raw temperature of 31000 gives 310 - 300 = 10.
            UInt16 time = BitConverter.ToUInt16(antData.Payload, 2);
            UInt16 temp = BitConverter.ToUInt16(antData.Payload, 4);
            UInt16 offset = BitConverter.ToUInt16(antData.Payload, 6);
            Status = WFKickr.CommandStatus.Success;
            SpindownTime = (float)(time / 1000.0);
            SpindownTemperature = (float)(temp / 100.0 - 300);
            SpindownOffset = offset;
        }
    }
}
