/*
 * Data holders filled by ConfigReader.Load: FirmwareDll describes one firmware DLL to apply,
 * optionally bound to a specific device ID, and DeviceDll describes one connected device with its
 * DLL path.
 */
namespace IXVEVO
{
    using System;
    using System.Runtime.InteropServices;

    public class FirmwareDll
    {
        /// <summary>
        /// pnpDeviceID stays empty for non-RPOS packages; RPOS entries carry a stored registry ID
        /// or a built device path.
        /// </summary>
        public FirmwareDll(string path, bool optional, string interfaceName, string displayName, FirmwareVersion version, bool shutdownUpdate, string pnpDeviceID = "")
        {
            this.Path = path;
            this.Optional = optional;
            this.ClassName = interfaceName;
            this.DisplayName = displayName;
            this.Version = version;
            this.ShutdownUpdate = shutdownUpdate;
            this.PNPDeviceID = pnpDeviceID;
        }

        public string Path { get; private set; }
        public string DisplayName { get; private set; }
        public bool Optional { get; private set; }
        public string ClassName { get; private set; }
        public FirmwareVersion Version { get; private set; }
        public bool ShutdownUpdate { get; private set; }
        public string PNPDeviceID { get; private set; }
    }

    /// <summary>
    /// DeviceUID holds the matched hub's PnP device ID.
    /// </summary>
    public class DeviceDll
    {
        public DeviceDll(string path, string vid, string pid, string uid)
        {
            this.DevicePath = path;
            this.DeviceVID = vid;
            this.DevicePID = pid;
            this.DeviceUID = uid;
        }

        public string DevicePath { get; private set; }
        public string DeviceVID { get; private set; }
        public string DevicePID { get; private set; }
        public string DeviceUID { get; private set; }
        /// <summary>
        /// Unlike the other members these are publicly settable and are left null by the
        /// constructor.
        /// </summary>
        public string DeviceSerialNumber { get; set; }
        public string DeviceMACAddress { get; set; }
    }

}
