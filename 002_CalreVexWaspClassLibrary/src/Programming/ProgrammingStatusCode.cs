/*
 * Public result codes passed to CompletionCallback, with SUCCESS implicitly 0.
 */
namespace CalreVex.WaspClassLibrary.Programming
{
    public enum ProgrammingStatusCode
    {
        /* success */
        SUCCESS,

        /* Various failures returned by POE BL */
        POE_BOOTLOADER_ERROR_CODE               = 0x00010000,
        /// <summary>
        /// Failures are grouped by their upper 16 bits. For example, 0x00010004 is group 0x0001,
        /// the bootloader group, with detail 4.
        /// </summary>
        APP_BOOTLOADER_BAD_SYMBOL_TABLE_MD5     = 0x00010004,
        POE_BOOTLOADER_NO_FACTORY_DEFAULT       = 0x00010006,

       /* RADIO Firmware update error */
        RADIO_FW_UPDATE_ERROR_CODE              = 0x00020000,
        /// <summary>
        /// Group 0x0003 covers checksum, CRC and flash-copy failures, group 0x0004 covers timeouts
        /// and group 0x0005 covers socket and generic failures.
        /// </summary>
        INVALID_CHECKSUM_IN_FW_FILE             = 0x00030000,
        FIRMWARE_CRC_FAILURE                    = 0x00030001,
        RADIO_FIRMWARE_CRC_FAILURE              = 0x00030002,
        INTERNAL_FLASH_COPY_FAILURE             = 0x00030003,

        /* Generic Errors */
        COMMAND_TIMEOUT                         = 0x00040000,
        RESET_TIMEOUT                           = 0x00040001,
        SOCKET_ERROR                            = 0x00050000,
        FAILED                                  = 0x00050001,
    }
}
