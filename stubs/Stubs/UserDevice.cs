// Stand-in for the maker's HP.Support.ActiveCheckCommon.UserDevice, which can't be had:
// a device the assistant knows; an empty SerialNumber is the host PC.
using Microsoft.Win32;

namespace HP.Support.ActiveCheckCommon
{
    public class UserDevice
    {
        public string SerialNumber { get; set; }
        public string FullSerialNumber { get; set; }
        public string ProductType { get; set; }
        public string ProductLineCode { get; set; }
        public string ProductNumber { get; set; }
        public string Location { get; set; }
        public bool IsRemote { get; set; }

        /// <summary>
        /// the device's open registry key
        /// </summary>
        public RegistryKey DeviceKey { get; set; }
    }
}
