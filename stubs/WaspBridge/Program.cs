// Stand-in bridge program: plays a hardware bridge on loopback (see README).
// Usage: WaspBridge [--address 127.0.0.1] [--port 51113] [--stream-port 0] [--mac 001DC9000001]
//   [--name NAME] [--product 2] [--packet-saver] [--encrypted] [--usb PORT] [--poe] [--seconds N]
//   [--ant profile:number[:value...]]... [--ble kind:address[:value...]]...
// ANT profiles: hr:n:bpm[:manufacturer:model] (83:0 a Rhythm+, 83:1 a Rhythm24), power:n:watts:rpm,
//   kickr:n:watts:rpm, speed:n:kmh, cadence:n:rpm, speedcadence:n:kmh:rpm, stride:n:m/s:spm, fe:n:kmh,
//   env:n:celsius, geocache:n:id, mox:n:percent:g/dl, dynamics:n:spm:cm, activity:n,
//   pairing:n:type:number, unknown:n:type.
// BLE kinds: suunto:address:bpm, polar:address:bpm, keiser:address, ibeacon:address, eddystone:address.
// --encrypted streams "AM" and "BM" under the library's default key (zero bytes here); --product 0
// plays a WASP-B on the USB link.
using System;
using System.Net;
using System.Threading;

namespace WaspBridge
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            BridgeCore core = new BridgeCore();
            IPAddress address = IPAddress.Loopback;
            int port = 51113, streamPort = 0, usbPort = -1, seconds = 0;
            bool poe = false, encrypted = false;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--address": address = IPAddress.Parse(value); i++; break;
                    case "--port": port = int.Parse(value); i++; break;
                    case "--stream-port": streamPort = int.Parse(value); i++; break;
                    case "--mac": core.Mac = Convert.FromHexString(value); i++; break;
                    case "--name": core.Name = value; i++; break;
                    case "--product": core.ProductType = byte.Parse(value); i++; break;
                    case "--packet-saver": core.PacketSaver = true; break;
                    case "--encrypted": encrypted = true; break;
                    case "--usb": usbPort = int.Parse(value); i++; break;
                    case "--poe": poe = true; break;
                    case "--seconds": seconds = int.Parse(value); i++; break;
                    case "--ant": core.Sensors.Add(AntSensor.Parse(value)); i++; break;
                    case "--ble": core.BleDevices.Add(BleDevice.Parse(value)); i++; break;
                    default: Console.Error.WriteLine("Unknown argument " + args[i]); return 2;
                }
            }
            if (!IPAddress.IsLoopback(address))
            {
                Console.Error.WriteLine("The stand-in bridge runs on loopback only.");
                return 2;
            }
            using (NetworkBridge bridge = new NetworkBridge(core, address, port, streamPort))
            using (UsbLink usb = usbPort >= 0 ? new UsbLink(core, address, usbPort) : null)
            using (PoeBootloader bootloader = poe ? new PoeBootloader(address) : null)
            {
                if (encrypted)
                    bridge.Key = new byte[16];
                Console.WriteLine("Stand-in bridge {0} streaming from {1}:{2}", BitConverter.ToString(core.Mac), address, bridge.StreamPort);
                if (usb != null)
                    Console.WriteLine("USB link at {0} (set CALREVEX_USB_BRIDGE={0})", usb.EndPoint);
                if (bootloader != null)
                    Console.WriteLine("PoE bootloader at {0}:{1}", address, PoeBootloader.Port);
                if (seconds > 0)
                    Thread.Sleep(seconds * 1000);
                else
                    Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
