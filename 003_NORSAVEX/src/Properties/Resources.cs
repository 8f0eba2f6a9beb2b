namespace NORSAVEX.Properties
{
    /// <summary>The tool's texts that are not in the language dictionaries.</summary>
    internal static class Resources
    {
        public static string HostBridgeExistCaption => "IXVEVO Firmware Installer";

        public static string HostBridgeExistMessage =>
            "A host bridge application is using the monitor's hub. Close it for the firmware update? It is started again when the update ends.";
    }
}
