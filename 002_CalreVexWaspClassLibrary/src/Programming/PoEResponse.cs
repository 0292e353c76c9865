/*
 * Internal response codes that fit in 16 bits.
 */
namespace CalreVex.WaspClassLibrary.Programming
{
    enum PoEResponse
    {
        RESP_OK = 0x0001,
        RESP_CMD_UNKNOWN = 0x0002,
        RESP_OEM_KEY_ALREADY_SET = 0x0003,
        /// <summary>
        /// The 0x02nn codes report upload-size and sequence problems, and 0x03nn codes report the
        /// flash CRC result.
        /// </summary>
        RESP_SEQ_OUT_OF_ORDER = 0x0201,
        RESP_APP_TOO_BIG = 0x0202,
        RESP_FLASH_CRC_OK = 0x0301,
        RESP_FLASH_CRC_FAIL = 0x0302,
        RESP_NO_APPLICATION = 0x1201,
        RESP_BL_TOO_BIG = 0x2202,
        /// <summary>
        /// Codes from 0xFF00 upward cover timeouts, socket errors and malformed or mismatched
        /// messages.
        /// </summary>
        RESP_TIMEOUT = 0xFF00,
        RESP_UNKNOWN_SOCKET_ERR = 0xFF01,
        RESP_INVALID_MESG = 0xFF02,
        RESP_WRONG_CMD = 0xFF03,
        RESP_WRONG_SEQUENCE = 0xFF04,
        RESP_INVALID_LENGTH = 0xFF05
    }
}
