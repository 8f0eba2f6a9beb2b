/*
 * Adapts a managed firmware class that implements IFirmwareInstall22, replacing the option-taking
 * read and install operations of FirmwareCSharp20 with that interface's calls. Each operation runs
 * the interface call on a worker task and waits up to its timeout. It stores either the returned
 * FirmwareInfo or a new one whose only set field is Result = TIMEOUT, then logs it.
 */
using AdvLogger;
using System;
using System.Threading.Tasks;

namespace IXVEVO
{
    public class FirmwareCSharp22 : FirmwareCSharp20
    {
        /// <summary>
        /// The same object passed to the base constructor, kept under its IFirmwareInstall22 type
        /// so the option-taking methods can be called on it.
        /// </summary>
        private IFirmwareInstall22 FirmwareInstallDLL;

        public FirmwareCSharp22(IFirmwareInstall22 fi, FirmwareVersion fv, bool optional = false, string displayName = "", bool updateViaStage = false, string pnpDeviceID = "")
            : base(fi, fv, optional, displayName, updateViaStage, pnpDeviceID)
        {
            this.FirmwareInstallDLL = fi;
        }

        public override void Install(FirmwareOption option)
        {
            Global.Log.TraceIn();

            FirmwareInfo fi;

            // If the DLL's method throws, Wait rethrows the exception wrapped in an
            // AggregateException, so it leaves this method instead of becoming a result.
            Task<FirmwareInfo> t = Task.Run(() => FirmwareInstallDLL.Install(option));
            if (t.Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_INSTALL)))
            {
                fi = t.Result;
            }
            else
            {
                fi = new FirmwareInfo { Result = ZALRARIO_RESULT.TIMEOUT };
            }

            this.InstallResultFirmwareInfo = fi;
            this.LogFirmwareInfo(this.InstallResultFirmwareInfo);

            Global.Log.TraceOut();
        }

        public override void ReadInstalledFirmwareInfo(FirmwareOption option)
        {
            Global.Log.TraceIn();

            FirmwareInfo fi;

            Task<FirmwareInfo> t = Task.Run(() => FirmwareInstallDLL.InstalledFirmwareInfo(option));
            if (t.Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_INSTALLEDFIRMWAREINFO)))
            {
                fi = t.Result;
            }
            else
            {
                fi = new FirmwareInfo { Result = ZALRARIO_RESULT.TIMEOUT };
            }

            this.InstalledFirmwareInfo = fi;
            this.LogFirmwareInfo(this.InstalledFirmwareInfo);

            Global.Log.TraceOut();
        }

        public override void ReadPackagedFirmwareInfo(FirmwareOption option)
        {
            Global.Log.TraceIn();

            FirmwareInfo fi;

            Task<FirmwareInfo> t = Task.Run(() => FirmwareInstallDLL.PackagedFirmwareInfo(option));
            if (t.Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_PACKAGEDFIRMWAREINFO)))
            {
                fi = t.Result;
            }
            else
            {
                fi = new FirmwareInfo { Result = ZALRARIO_RESULT.TIMEOUT };
            }

            this.PackagedFirmwareInfo = fi;
            this.LogFirmwareInfo(this.PackagedFirmwareInfo);

            Global.Log.TraceOut();
        }
    }
}
