/*
 * Named keys for localized text. Each member name must match a dictionary key exactly, since the
 * hub view model looks up the same strings, such as Error_NotConnected.
 */
namespace NORSAVEX.ViewModel
{
    /// <summary>Keys of the language dictionaries (Lang/*.xaml), used with nameof.</summary>
    public enum LanguageK
    {
        Error_NotConnected,
        Error_SetStageConfig,
        Error_UpdatePackageVersion,
        Error_UpdatePackageVersionFailed,
        Status_AllMonitorReady,
        Status_DetectingDevice,
        Status_DeviceNotDetected,
        Status_DisconnectInstallComplete,
        Status_Fail,
        Status_InstallComplete,
        Status_InstallFailed,
        Status_Installing,
        Status_LoadingAllMonitorFormat,
        Status_PackageVersion_UpToDate,
        Status_ShuttingDown,
        Status_Success,
        Status_UpdateMonitorCount,
    }
}
