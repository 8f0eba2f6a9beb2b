namespace NORSAVEX.Utility
{
    /// <summary>A firmware of a monitor in the version report: its name and installed version.</summary>
    public struct FirmwareInfo
    {
        public string Name { get; }

        public string InstalledVersion { get; }

        public FirmwareInfo(string name, string installedVersion)
        {
            Name = name;
            InstalledVersion = installedVersion;
        }
    }
}
