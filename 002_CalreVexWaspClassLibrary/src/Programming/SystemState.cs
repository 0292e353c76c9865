/*
 * Possible system states: bootloader, four application fault conditions, or the running
 * application.
 */
namespace CalreVex.WaspClassLibrary.Programming
{
    public enum SystemState
    {
        BOOTLOADER,
        APP_MAX_WDT,
        APP_BAD_CRC,
        APP_BAD_SP,
        APP_BAD_SYMBOL_TABLE_MD5,
        APPLICATION
    }
}
