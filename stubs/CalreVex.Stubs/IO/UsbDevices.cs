// Stand-in for the maker's USB device layer (CalreVex.IO, CalreVex.IO.USB): there is no USB device
// here. The HID devices it lists are the stand-in bridges named by the setting (environment variable)
// CALREVEX_USB_BRIDGE, a comma-separated list of loopback endpoints such as 127.0.0.1:51200; each is
// reported as a CP2110 (VID 10C4, PID 886E). DeviceManagement watches that list once a second and
// raises arrival and removal events as the operating system's notifications would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace CalreVex.IO
{
    public class HidIO : IDisposable
    {
        public const string SettingName = "CALREVEX_USB_BRIDGE";
        private const string PathPrefix = @"\\?\hid#vid_10c4&pid_886e#";

        public HidIO(string devicePathName, bool open)
        {
            DevicePathName = devicePathName;
            if (devicePathName.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase))
            {
                EndPoint = IPEndPoint.Parse(devicePathName.Substring(PathPrefix.Length));
                VendorID = 0x10C4;
                ProductID = 0x886E;
            }
        }

        public string DevicePathName { get; }
        public ushort VendorID { get; }
        public ushort ProductID { get; }
        internal IPEndPoint EndPoint { get; }

        public static string[] GetDevicePathNames()
        {
            string setting = Environment.GetEnvironmentVariable(SettingName) ?? "";
            return setting.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(endPoint => PathPrefix + endPoint.Trim()).ToArray();
        }

        public void Dispose() { }
    }

    public class DeviceManagement : IDisposable
    {
        public class DeviceChangeEventArgs : EventArgs
        {
            public DeviceChangeEventArgs(string devicePathName) { DevicePathName = devicePathName; }
            public string DevicePathName { get; }
        }

        public event EventHandler<DeviceChangeEventArgs> DeviceConnectEvent;
        public event EventHandler<DeviceChangeEventArgs> DeviceDisconnectEvent;

        private HashSet<string> known;
        private readonly System.Threading.Timer watch;

        public DeviceManagement(IntPtr windowHandle, Guid interfaceClassGuid)
        {
            known = new HashSet<string>(HidIO.GetDevicePathNames(), StringComparer.OrdinalIgnoreCase);
            watch = new System.Threading.Timer(Poll, null, 1000, 1000);
        }

        /// <summary>One change at a time, each reported once, as the system's notifications are.</summary>
        private void Poll(object state)
        {
            if (!System.Threading.Monitor.TryEnter(watch))
                return;
            try
            {
                HashSet<string> before = known;
                known = new HashSet<string>(HidIO.GetDevicePathNames(), StringComparer.OrdinalIgnoreCase);
                foreach (string path in known.Except(before))
                    DeviceConnectEvent?.Invoke(this, new DeviceChangeEventArgs(path));
                foreach (string path in before.Except(known))
                    DeviceDisconnectEvent?.Invoke(this, new DeviceChangeEventArgs(path));
            }
            finally
            {
                System.Threading.Monitor.Exit(watch);
            }
        }

        public void Dispose()
        {
            watch.Dispose();
        }
    }
}

namespace CalreVex.IO.USB
{
    public static class NativeMethods
    {
        /// <summary>The HID interface class GUID.</summary>
        public static void HidD_GetHidGuid(ref Guid hidGuid)
        {
            hidGuid = new Guid("4d1e55b2-f16f-11cf-88cb-001111000030");
        }
    }
}
