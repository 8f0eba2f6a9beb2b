// Stand-in for C# firmware plug-ins (not real ones): one class per interface version of
// IXVEVO.FirmwareInstall. Each class's packaged firmware is described by "<Class>.package" beside
// this assembly (name=, version=a.b.c.d, date=yyyy-mm-dd, and fail=MESSAGE to make every call
// fail); what is installed is kept in "<Class>.installed", what is staged in "<Class>.staged":
// version.<instance id>= for the device instance that SetInstID named (one per monitor), else the
// shared version=.
// Install copies the packaged version when it is newer than the installed one, or always when forced.
// The 2.2 class, first in this assembly, also serves as a turn-on control (WakeUpComponents).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using IXVEVO;

namespace FirmwarePlugin
{
    public abstract class PackagedFirmware
    {
        protected string InstID = "";

        private string VersionKey => InstID == "" ? "version" : "version." + InstID;

        protected string File(string kind) =>
            Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), GetType().Name + "." + kind);

        private Dictionary<string, string> Read(string kind) =>
            System.IO.File.Exists(File(kind))
                ? System.IO.File.ReadAllLines(File(kind)).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                    .ToDictionary(p => p[0].Trim(), p => p[1].Trim())
                : new Dictionary<string, string>();

        private bool Failed(out FirmwareInfo info)
        {
            info = default(FirmwareInfo);
            if (!Read("package").TryGetValue("fail", out var message))
                return false;
            info = new FirmwareInfo { Name = GetType().Name, Result = ZALRARIO_RESULT.FAILED, ErrorMsg = message, Version = new FirmwareVersion(0, 0, 0, 0) };
            return true;
        }

        public FirmwareInfo PackagedFirmwareInfo()
        {
            if (Failed(out var failed))
                return failed;
            var package = Read("package");
            var info = new FirmwareInfo { Name = package.TryGetValue("name", out var name) ? name : GetType().Name };
            if (!package.TryGetValue("version", out var version) || !FirmwareVersion.TryParse(version, out info.Version))
            {
                info.Version = new FirmwareVersion(0, 0, 0, 0);
                info.Result = ZALRARIO_RESULT.PACKAGED_FIRMWARE_MISSING;
                info.ErrorMsg = "packaged firmware missing";
                return info;
            }
            if (package.TryGetValue("date", out var date))
                info.Date = DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            info.Result = ZALRARIO_RESULT.SUCCESS;
            return info;
        }

        private FirmwareInfo Current(string kind)
        {
            var info = PackagedFirmwareInfo();
            if (info.Result != ZALRARIO_RESULT.SUCCESS)
                return info;
            var state = Read(kind);
            if (!(state.TryGetValue(VersionKey, out var version) || state.TryGetValue("version", out version)) ||
                !FirmwareVersion.TryParse(version, out info.Version))
            {
                info.Version = new FirmwareVersion(0, 0, 0, 0);
                info.Result = ZALRARIO_RESULT.NOT_FOUND;
                info.ErrorMsg = "nothing installed";
            }
            return info;
        }

        public FirmwareInfo InstalledFirmwareInfo() => Current("installed");

        private FirmwareInfo Put(string kind, bool force)
        {
            var packaged = PackagedFirmwareInfo();
            if (packaged.Result != ZALRARIO_RESULT.SUCCESS)
                return packaged;
            var current = Current(kind);
            if (!force && current.Result == ZALRARIO_RESULT.SUCCESS && current.Version >= packaged.Version)
                return current;
            var state = Read(kind);
            state[VersionKey] = packaged.Version.ToString();
            System.IO.File.WriteAllLines(File(kind), state.Select(p => p.Key + "=" + p.Value));
            return packaged;
        }

        public FirmwareInfo Install() => Put("installed", false);

        public FirmwareInfo Install(bool bForce = false) => Put("installed", bForce);

        public FirmwareInfo Stage(bool bForce = false) => Put("staged", bForce);
    }

    /// <summary>Interface version 2.2: options (stage, force, device instance).</summary>
    public class FirmwarePluginV22 : PackagedFirmware, IFirmwareInstall22
    {
        public FirmwareInfo PackagedFirmwareInfo(FirmwareOption option) => PackagedFirmwareInfo();

        public FirmwareInfo InstalledFirmwareInfo(FirmwareOption option) => InstalledFirmwareInfo();

        public FirmwareInfo Install(FirmwareOption option) => option.stage ? Stage(option.force) : Install(option.force);

        public FirmwareInfo Stage(FirmwareOption option) => Stage(option.force);

        public int SetInstID(string instID)
        {
            InstID = instID;
            return 0;
        }

        /// <summary>As a turn-on control: records awake=1|0 in "FirmwarePluginV22.turnon".</summary>
        public int WakeUpComponents(bool enable)
        {
            System.IO.File.WriteAllText(File("turnon"), "awake=" + (enable ? 1 : 0) + Environment.NewLine);
            return 0;
        }
    }

    /// <summary>Interface version 1.</summary>
    public class FirmwarePluginV1 : PackagedFirmware, IFirmwareInstall
    {
    }

    /// <summary>Interface version 2.0: force and stage.</summary>
    public class FirmwarePluginV20 : PackagedFirmware, IFirmwareInstall20
    {
    }
}
