// Prints each bridge and each sensor found, with its readings as they arrive.
// Usage: SensorsFound <adapter name> <port> <seconds>   (for example: SensorsFound lo 51200 10)
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using CalreVex.WaspClassLibrary;

namespace SensorsFound
{
    public static class Program
    {
        /// <summary>
        /// Main returns 2 when the argument count is wrong or no adapter matches, and 0 after the
        /// wait. A port or seconds argument that is not an integer makes int.Parse throw before
        /// anything is printed.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: SensorsFound <adapter name> <port> <seconds>");
                return 2;
            }
            // The adapter name must match exactly and case-sensitively. If several adapters share
            // the name, the first one listed is used.
            NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == args[0]);
            if (adapter == null)
            {
                Console.Error.WriteLine("No adapter named " + args[0]);
                return 2;
            }
            // Bridges are looked for on the collection's default multicast address, at the port
            // given as the second argument.
            WaspCollection wasps = new WaspCollection(adapter, IPAddress.Parse(WaspCollection.DefaultMulticastAddress), int.Parse(args[1]));
            // Only additions are printed. Removals and resets of the bridge collection produce no
            // output.
            wasps.CollectionChanged += (s, e) =>
            {
                if (e.Action == NotifyCollectionChangedAction.Add)
                    foreach (Wasp wasp in e.NewItems)
                        Console.WriteLine("Bridge {0}, {1} {2}.{3}.{4}", wasp, wasp.ProductType, wasp.VersionMajor, wasp.VersionMinor, wasp.ProductVersion);
            };
            // Leaving this block disposes the devices after the wait, which ends the listening
            // period before Main returns 0.
            using (AntPlusDevices devices = new AntPlusDevices(wasps))
            {
                devices.AntPlusDeviceEvent += (s, e) =>
                {
                    Console.WriteLine("Sensor {0} {1}", e.DeviceType, e.ExtendedDeviceNumber);
                    Print(e.Device);
                };
                devices.SuuntoHeartRateMonitors.CollectionChanged += (s, e) =>
                {
                    // NewItems is null for actions such as Reset, so the empty array lets the loop
                    // do nothing. Each added monitor gets its own PropertyChanged handler, which
                    // prints the filtered heart rate whenever any of its properties changes.
                    foreach (SuuntoHRM hrm in e.NewItems ?? new SuuntoHRM[0])
                        hrm.PropertyChanged += (o, p) => Console.WriteLine("Suunto {0:X}: {1} bpm", hrm.DeviceId, hrm.FilteredHeartRate);
                };
                devices.PolarH7HeartRateMonitors.CollectionChanged += (s, e) =>
                {
                    foreach (PolarH7 hrm in e.NewItems ?? new PolarH7[0])
                        hrm.PropertyChanged += (o, p) => Console.WriteLine("Polar {0}: {1} bpm", hrm.DeviceId, hrm.FirstHeartRate);
                };
                devices.GenericBleDevices.BluetoothNewDeviceEvent += (s, e) => Console.WriteLine("Bluetooth device {0:X8}", e.Address);
                devices.KeiserM3Bikes.BluetoothNewDeviceEvent += (s, e) => Console.WriteLine("Keiser bike {0:X8}", e.Address);
                // The main thread just waits here while the handlers print from the events. For
                // example, a seconds argument of 10 gives 10000 ms.
                Thread.Sleep(int.Parse(args[2]) * 1000);
            }
            return 0;
        }

        /// <summary>
        /// Print attaches one handler chosen by the device's runtime type. The cases are tested
        /// from top to bottom and the first match wins, so a device that fits several listed types
        /// gets only the first one's handler. Devices of any other type print their type, number
        /// and the name of each changed property instead.
        /// </summary>
        private static void Print(AntDevice device)
        {
            // The number is read once here, and every handler prints this captured value rather
            // than reading the property again.
            uint number = device.ExtendedDeviceNumber;
            switch (device)
            {
                case HeartRateMonitor hr:
                    hr.HeartRateMessageEvent += (s, e) => Console.WriteLine("Heart rate {0}: {1} bpm", number, e.ComputedHeartrate);
                    break;
                case BikePowerSensor power:
                    power.BikePowerOnlyEvent += (s, e) => Console.WriteLine("Power {0}: {1} W, {2} rpm", number, e.AveragePower, e.InstantaneousCadence);
                    break;
                case BikeSpeedAndCadenceSensor bike:
                    bike.BikeSpeedAndCadenceMessageEvent += (s, e) => Console.WriteLine("Speed and cadence {0}: {1:F2} m/s, {2:F0} rpm", number, e.InstantaneousSpeed, e.InstantaneousCadence);
                    break;
                case BikeSpeedSensor speed:
                    speed.BikeSpeedMessageEvent += (s, e) => Console.WriteLine("Speed {0}: {1:F2} m/s", number, e.InstantaneousSpeed);
                    break;
                case BikeCadenceSensor cadence:
                    cadence.BikeCadenceMessageEvent += (s, e) => Console.WriteLine("Cadence {0}: {1:F0} rpm", number, e.InstantaneousCadence);
                    break;
                case EnvironmentSensor environment:
                    environment.TemperatureEvent += (s, e) => Console.WriteLine("Temperature {0}: {1:F2} C", number, e.CurrentTemperature);
                    break;
                default:
                    device.PropertyChanged += (s, e) => Console.WriteLine("{0} {1}: {2} changed", device.DeviceType, number, e.PropertyName);
                    break;
            }
        }
    }
}
