// Stands in for the phone's device services: the mail composer (Microsoft.Phone.Tasks), which
// prints the mail it would open, and what the phone tells of itself (Microsoft.Phone.Info,
// Microsoft.Devices, Microsoft.Phone.Net.NetworkInformation), read off this machine.
using System;
using System.Diagnostics;
using System.Linq;
using WindowsPhone;

namespace Microsoft.Phone.Tasks
{
    public class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        public void Show()
        {
            Emulator.Current.Print("[mail] To: {0}\n[mail] Subject: {1}\n{2}\n[mail end]", To, Subject, Body);
        }
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        /// <summary>
        /// False for what a stand-in cannot know, such as the maker and the unique id.
        /// </summary>
        public static bool TryGetValue(string propertyName, out object propertyValue)
        {
            switch (propertyName)
            {
                case "DeviceName":
                    propertyValue = System.Environment.MachineName;
                    return true;
                case "DeviceTotalMemory":
                    propertyValue = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
                    return true;
                case "ApplicationCurrentMemoryUsage":
                    propertyValue = Process.GetCurrentProcess().WorkingSet64;
                    return true;
                case "ApplicationPeakMemoryUsage":
                    propertyValue = Process.GetCurrentProcess().PeakWorkingSet64;
                    return true;
                default:
                    propertyValue = null;
                    return false;
            }
        }
    }
}

namespace Microsoft.Devices
{
    public enum DeviceType
    {
        Device,
        Emulator
    }

    public static class Environment
    {
        public static DeviceType DeviceType
        {
            get { return DeviceType.Emulator; }
        }
    }
}

namespace Microsoft.Phone.Net.NetworkInformation
{
    public static class NetworkInterface
    {
        /// <summary>
        /// The type of this machine's first working network interface other than loopback.
        /// </summary>
        public static System.Net.NetworkInformation.NetworkInterfaceType NetworkInterfaceType
        {
            get
            {
                var up = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                    n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                    && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback);
                return up != null ? up.NetworkInterfaceType : System.Net.NetworkInformation.NetworkInterfaceType.Unknown;
            }
        }
    }
}
