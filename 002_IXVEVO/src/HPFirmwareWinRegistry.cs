using System;
using Microsoft.Win32;

namespace IXVEVO
{
    /// <summary>
    /// The installer's persistent values in the registry, under
    /// HKEY_LOCAL_MACHINE\SOFTWARE\IXVEVO\FirmwareInstall\[package name].
    /// </summary>
    public class HPFirmwareWinRegistry
    {
        public const string ROOT_KEY = @"SOFTWARE\IXVEVO\FirmwareInstall";

        /// <summary>Bit of UpdateFirmwareAutoShutdown set while an update waits for a shutdown.</summary>
        public readonly int SHUTDOWN_UPDATE_BIT = 0x1;

        private string subKey = ROOT_KEY;

        public void SwitchToSubKey(string name)
        {
            subKey = ROOT_KEY + @"\" + name;
        }

        /// <summary>The installed docks' device ids, separated by ';'.</summary>
        public string InstalledDock
        {
            get { return Convert.ToString(Read("InstalledDock", "")); }
        }

        public int UpdateFirmwareAutoShutdown
        {
            get { return Convert.ToInt32(Read("UpdateFirmwareAutoShutdown", 0)); }
        }

        private object Read(string name, object defaultValue)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
            {
                return key == null ? defaultValue : key.GetValue(name, defaultValue);
            }
        }
    }
}
