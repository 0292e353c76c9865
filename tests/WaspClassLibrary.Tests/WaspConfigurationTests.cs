/*
 * Builds a populated WaspConfiguration sample, which the USB bridge tests share. The tests check
 * that its byte blob parses back to the same values and the same bytes, and that property
 * visibility depends on the product type.
 */
using System.ComponentModel;
using CalreVex.WaspClassLibrary;
using Xunit;

namespace WaspClassLibrary.Tests
{
    public class WaspConfigurationTests
    {
        /// <summary>
        /// UsbBridgeTests also uses this sample, changing RemoteHostIP before serializing it.
        /// </summary>
        internal static WaspConfiguration Sample(ProductTypes product)
        {
            return new WaspConfiguration(product)
            {
                SSIDName = "Basestation_0A0B0C0D",
                SecurityPassphrase = "secret",
                LimitedApPassphrase = "",
                Name = "Bridge",
                StaticIP = "10.1.2.3",
                RemoteHostIP = "192.168.240.1",
                RemoteHostPort = 51113,
                OtherNetworkKey = new byte[8],
                PacketSaverEnable = true,
                RSSIEnable = true,
                RssiThreshold = -70,
                Radio1FirmwareType = WaspConfiguration.RadioFirmwareType.Ant,
                Radio2FirmwareType = WaspConfiguration.RadioFirmwareType.BLEPassiveAndActive,
            };
        }

        [Fact]
        public void BlobParsedAndWrittenBackUnchanged()
        {
            byte[] blob = Sample(ProductTypes.WASP_N).GetBytes();
            // A WASP_N blob is 347 bytes. Parsing starts at offset 0, and writing it back must
            // reproduce the blob exactly.
            Assert.Equal(347, blob.Length);
            WaspConfiguration parsed = new WaspConfiguration(ProductTypes.WASP_N);
            parsed.Parse(blob, 0);
            Assert.Equal("Basestation_0A0B0C0D", parsed.SSIDName);
            Assert.Equal("192.168.240.1", parsed.RemoteHostIP);
            Assert.Equal(WaspConfiguration.RadioFirmwareType.BLEPassiveAndActive, parsed.Radio2FirmwareType);
            Assert.Equal(blob, parsed.GetBytes());
        }

        [Fact]
        public void ProductHidesItsProperties()
        {
            WaspConfiguration poe = new WaspConfiguration(ProductTypes.WASP_POE);
            // TypeDescriptor reports IsBrowsable as false for SSIDName on a WASP_POE, so a
            // property grid hides it, while a WASP_N shows it.
            Assert.False(TypeDescriptor.GetProperties(poe)["SSIDName"].IsBrowsable);
            WaspConfiguration wifi = new WaspConfiguration(ProductTypes.WASP_N);
            Assert.True(TypeDescriptor.GetProperties(wifi)["SSIDName"].IsBrowsable);
        }
    }
}
