using System;
using System.Threading.Tasks;

namespace IXVEVO
{
    /// <summary>
    /// A C# plug-in of interface version 1 (IFirmwareInstall): no force and no stage.
    /// </summary>
    public class FirmwareCSharp : IFirmware
    {
        private IFirmwareInstall FirmwareInstallDLL;

        public FirmwareCSharp(IFirmwareInstall fi, FirmwareVersion fv, bool optional = false, string displayName = "", bool shutdownUpdate = false, string pnpDeviceID = "")
            : base(fv, optional, displayName, shutdownUpdate, pnpDeviceID)
        {
            this.FirmwareInstallDLL = fi;
        }

        /// <summary>
        /// Runs a plug-in call; a call still running after the given minutes gives TIMEOUT.
        /// </summary>
        protected FirmwareInfo CallWithTimeout(Func<FirmwareInfo> call, int minutes)
        {
            Task<FirmwareInfo> t = Task.Run(call);
            if (t.Wait(TimeSpan.FromMinutes(minutes)))
            {
                return t.Result;
            }
            return new FirmwareInfo { Result = ZALRARIO_RESULT.TIMEOUT };
        }

        public override void ReadInstalledFirmwareInfo()
        {
            Global.Log.TraceIn();
            this.InstalledFirmwareInfo = CallWithTimeout(FirmwareInstallDLL.InstalledFirmwareInfo, TIMEOUT_MINUTES_INSTALLEDFIRMWAREINFO);
            this.LogFirmwareInfo(this.InstalledFirmwareInfo);
            Global.Log.TraceOut();
        }

        public override void ReadPackagedFirmwareInfo()
        {
            Global.Log.TraceIn();
            this.PackagedFirmwareInfo = CallWithTimeout(FirmwareInstallDLL.PackagedFirmwareInfo, TIMEOUT_MINUTES_PACKAGEDFIRMWAREINFO);
            this.LogFirmwareInfo(this.PackagedFirmwareInfo);
            Global.Log.TraceOut();
        }

        /// <summary>Version 1 installs whether forced or not.</summary>
        public override void Install(bool bForce)
        {
            Global.Log.TraceIn();
            this.InstallResultFirmwareInfo = CallWithTimeout(FirmwareInstallDLL.Install, TIMEOUT_MINUTES_INSTALL);
            this.LogFirmwareInfo(this.InstallResultFirmwareInfo);
            Global.Log.TraceOut();
        }

        /// <summary>Version 1 cannot stage: the result is FAILED.</summary>
        public override void Stage(bool bForce)
        {
            Global.Log.TraceIn();
            this.InstallResultFirmwareInfo = new FirmwareInfo { Result = ZALRARIO_RESULT.FAILED, ErrorMsg = "Stage is not supported" };
            this.LogFirmwareInfo(this.InstallResultFirmwareInfo);
            Global.Log.TraceOut();
        }

        public override void ReadInstalledFirmwareInfo(FirmwareOption option)
        {
            ReadInstalledFirmwareInfo();
        }

        public override void ReadPackagedFirmwareInfo(FirmwareOption option)
        {
            ReadPackagedFirmwareInfo();
        }

        public override void Install(FirmwareOption option)
        {
            Install(option.force);
        }
    }
}
