// Stand-in for the maker's CalreVex.HashAlgorithms namespace: the CRC-16 that the firmware loader
// and the stand-in bridge both use. CRC-16/CCITT (polynomial 0x1021) over the whole array, started
// from the seed; the maker's seed value is not in the files, so ROYAL_PIONEERS is this stand-in's own.
namespace CalreVex.HashAlgorithms
{
    public static class Hash
    {
        public enum Crc16Seeds : ushort
        {
            ROYAL_PIONEERS = 0xFFFF,
        }

        public static ushort Crc16(ref byte[] data, Crc16Seeds seed)
        {
            ushort crc = (ushort)seed;
            foreach (byte b in data)
            {
                crc ^= (ushort)(b << 8);
                for (int i = 0; i < 8; i++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }
    }
}
