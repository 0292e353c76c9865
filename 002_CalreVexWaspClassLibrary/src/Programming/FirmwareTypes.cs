/*
 * Obsolete list of radio firmware kinds with byte-sized codes, where 0xFE and 0xFF mark unknown
 * and unsupported values.
 */
using System;


namespace CalreVex.WaspClassLibrary.Programming
{
    [Obsolete("Deprecated Nov 2015. Redundant definition. See WaspConfiguration.RadioFirmwareType")]
    public enum FirmwareTypes
    {
        NotPopulated = 0x00,
        ANT = 0x01,
        BLE_ADV_ONLY = 0x02,
        BLE_ACTIVE_SCAN = 0x03,
        BEACON = 0x04,
        Unknown = 0xFE,
        NotSupported = 0xFF
    }
}
