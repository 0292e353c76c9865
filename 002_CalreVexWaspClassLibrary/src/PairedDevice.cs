/*
 * Describes one paired device read from a payload. The index comes from byte 1 and the device type
 * from byte 7.
 */
namespace CalreVex.WaspClassLibrary
{
    using System.ComponentModel;

    public class PairedDevice
    {
        private const string category = "Paired Device";

        [Category(PairedDevice.category), DisplayName("Device ID")]
        public int DeviceId { get; internal set; }

        [Category(PairedDevice.category), DisplayName("Device Type")]
        public AntDeviceType DeviceType { get; internal set; }

        [Category(PairedDevice.category), DisplayName("Index")]
        public int Index { get; private set; }

        public PairedDevice(AntData data)
        {
            // Read little-endian from bytes 4 and 5: 0x34, 0x12 gives 0x1234, which is 4660.
            this.DeviceId = data.Payload[4] + (data.Payload[5] * 256);
            this.DeviceType = (AntDeviceType)data.Payload[7];
            this.Index = data.Payload[1];
        }
    }
}
