namespace IXVEVO
{
    /// <summary>
    /// A C# plug-in of interface version 2.0 (IFirmwareInstall20): install and stage, forced or not.
    /// </summary>
    public class FirmwareCSharp20 : FirmwareCSharp
    {
        private IFirmwareInstall20 FirmwareInstallDLL;

        public FirmwareCSharp20(IFirmwareInstall20 fi, FirmwareVersion fv, bool optional = false, string displayName = "", bool updateViaStage = false, string pnpDeviceID = "")
            : base(fi, fv, optional, displayName, updateViaStage, pnpDeviceID)
        {
            this.FirmwareInstallDLL = fi;
        }

        public override void Install(bool bForce)
        {
            Global.Log.TraceIn();
            this.InstallResultFirmwareInfo = CallWithTimeout(() => FirmwareInstallDLL.Install(bForce), TIMEOUT_MINUTES_INSTALL);
            this.LogFirmwareInfo(this.InstallResultFirmwareInfo);
            Global.Log.TraceOut();
        }

        public override void Stage(bool bForce)
        {
            Global.Log.TraceIn();
            this.InstallResultFirmwareInfo = CallWithTimeout(() => FirmwareInstallDLL.Stage(bForce), TIMEOUT_MINUTES_INSTALL);
            this.LogFirmwareInfo(this.InstallResultFirmwareInfo);
            Global.Log.TraceOut();
        }
    }
}
