/*
 * Internal states of a firmware-update state machine.
 */
namespace CalreVex.WaspClassLibrary.Programming
{
    /// <summary>
    /// Each command state is followed by its matching response state, and the sequence ends with a
    /// reset wait and exit.
    /// </summary>
    enum FWUPState
    {
        FWUP_INIT,
        FWUP_START_CMD,
        FWUP_START_RESP,
        FWUP_SEND_DATA_CMD,
        FWUP_SEND_DATA_RESP,
        FWUP_UPLOAD_DONE_CMD,
        FWUP_UPLOAD_DONE_RESP,
        FWUP_RESET_SYSTEM_CMD,
        FWUP_RESET_SYSTEM_RESP,
        FWUP_WAIT_FOR_RESET,
        FWUP_EXIT,
    }
}
