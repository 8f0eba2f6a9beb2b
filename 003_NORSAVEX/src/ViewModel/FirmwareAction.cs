/*
 * Six firmware steps matching IFirmwareControl's async calls, numbered from zero.
 */
namespace NORSAVEX.ViewModel
{
    public enum FirmwareAction
    {
        Init = 0,
        PackagedVersion,
        InstalledVersion,
        Install,
        Finalize,
        Stage
    }
}
