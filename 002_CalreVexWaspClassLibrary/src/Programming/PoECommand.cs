/*
 * Internal command codes that fit in 16 bits and are grouped by their second hex digit:
 * application upload is 0x000n, queries are 0x001n, BL upload is 0x002n and configuration upload
 * is 0x006n.
 */
namespace CalreVex.WaspClassLibrary.Programming
{
    enum PoECommand
    {
        CMD_START_APP_UPLOAD = 0x0001,
        CMD_APP_DATA_PACKET = 0x0002,
        CMD_APP_UPLOAD_DONE = 0x0003,
        /// <summary>
        /// Sits at 0x1001, outside the 0x00nn range of the ordinary commands.
        /// </summary>
        CMD_IGNORE_UPLOAD = 0x1001,
        CMD_RESET_SYSTEM = 0xF000,
        CMD_GET_SERIAL = 0x0010,
        CMD_GET_MAC = 0x0011,
        CMD_GET_APP_VERSION = 0x0012,
        CMD_GET_BL_VERSION = 0x0013,
        CMD_START_BL_UPLOAD = 0x0021,
        CMD_BL_DATA_PACKET = 0x0022,
        CMD_BL_UPLOAD_DONE = 0x0023,
        CMD_GET_SYSTEM_STATUS = 0x0030,
        CMD_ERASE_NVM = 0x0040,
        CMD_SET_OEM_KEY = 0x0050,
        CMD_START_CNF_UPLOAD = 0x0061,
        CMD_CNF_DATA_PACKET = 0x0062,
        CMD_CNF_UPLOAD_DONE = 0x0063,
        CMD_INVALID = 0xFF00
    }
}
