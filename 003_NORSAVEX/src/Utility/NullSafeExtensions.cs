/*
 * Reads flags and counts from device cores and view models that may be null, returning false or 0
 * for a null receiver. Because extension methods can be invoked on a null reference, callers can
 * write vm.IsReadySafe() without checking first.
 */
using NORSAVEX.Model;
using NORSAVEX.ViewModel;

namespace NORSAVEX.Utility
{
    internal static class NullSafeExtensions
    {
        public static bool IsInitializedSafe(this HubDeviceCore core)
        {
            return core?.IsInitialized ?? false;
        }

        public static uint MonitorCountSafe(this HubDeviceCore core)
        {
            // A null core and a core with no monitors both give 0.
            return core?.MonitorCount ?? 0;
        }

        public static bool ForceAllowedSafe(this FWUpdateMainVieweModel core)
        {
            return core?.ForceAllowed ?? false;
        }
        public static bool DisableStageOptionSafe(this FWUpdateMainVieweModel core)
        {
            return core?.DisableStageOption ?? false;
        }
        public static bool HasSupportScheduleSafe(this FWUpdateMainVieweModel context)
        {
            return context?.HasSupportSchedule ?? false;
        }

        public static bool HideStageOptionSafe(this HubDeviceViewModel context)
        {
            return context?.HideStageOption ?? false;
        }

        public static bool IsReadySafe(this HubDeviceViewModel loggerHost)
        {
            return loggerHost?.IsReady ?? false;
        }

        public static bool IsReadySafe(this FWUpdateMainVieweModel loggerHost)
        {
            return loggerHost?.IsReady ?? false;
        }
    }
}
