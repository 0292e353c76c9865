/*
 * Names the two checksum algorithms that programming code can select.
 */
namespace CalreVex.WaspClassLibrary.Programming
{
    public enum ChecksumTypes
    {
        CRC16CCITT,
        CRC32
    }
}
