using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CalreVex.WaspClassLibrary;
using CalreVex.WaspClassLibrary.Bluetooth;
using WaspBridge;
using Xunit;

namespace WaspClassLibrary.Tests
{
    public class NetworkBridgeTests
    {
        [Fact]
        public void BridgeIsFoundAndListedWithMacAndName()
        {
            using (Loopback net = new Loopback(new BridgeCore { Name = "Garage" }))
            {
                Wasp wasp = net.Found();
                Assert.Equal(new byte[] { 0x00, 0x1D, 0xC9, 0x00, 0x00, 0x01 }, wasp.MAC);
                Assert.Equal("Garage", wasp.Name);
                Assert.Equal(ProductTypes.WASP_N, wasp.ProductType);
            }
        }

        [Fact]
        public void BridgeWithMacOutsideTheGateIsRefused()
        {
            using (Loopback net = new Loopback(new BridgeCore { Mac = new byte[] { 0x02, 0x00, 0x00, 0x00, 0x00, 0x01 } }))
            {
                int responses = 0;
                net.Wasps.QueryResponseEvent += (s, e) => responses++;
                Assert.True(Loopback.WaitFor(() => responses >= 2));
                Assert.Empty(net.Wasps);
            }
        }
    }
}
