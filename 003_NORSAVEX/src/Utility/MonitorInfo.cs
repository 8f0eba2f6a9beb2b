/*
 * Read-only value pairing a monitor's serial number and package version with its firmware items.
 * The constructor rejects null for each of the three, though default(MonitorInfo) still has all
 * three null.
 */
using NORSAVEX.Model;
using System;

namespace NORSAVEX.Utility
{
    public struct MonitorInfo
    {
        public string SerialNumber { get; }

        public string PackageVersion { get; }

        public FirmwareInfo[] FirmwareItems { get; }

        public MonitorInfo(string serialNumber, string packageVersion, FirmwareInfo[] FirmwareItems)
        {
            SerialNumber = serialNumber ?? throw new ArgumentNullException(nameof(serialNumber));
            PackageVersion = packageVersion ?? throw new ArgumentNullException(nameof(packageVersion));
            this.FirmwareItems = FirmwareItems ?? throw new ArgumentNullException(nameof(FirmwareItems));
        }


    }
}
