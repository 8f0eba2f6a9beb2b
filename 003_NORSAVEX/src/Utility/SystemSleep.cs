/*
 * Sets the Win32 thread execution state. Prevent asks the system, and optionally the display, to
 * stay awake until the state is changed again, and Restore clears those requests by passing
 * ES_CONTINUOUS alone.
 */
using System.Runtime.InteropServices;

namespace NORSAVEX.Utility
{
    /// <summary>Keeps the system (and the display) awake while the tool works.</summary>
    public static class SystemSleep
    {
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint SetThreadExecutionState(uint flags);

        public static void PreventForCurrentThread(bool keepDisplayOn)
        {
            // ES_CONTINUOUS makes the request last beyond this call.
            SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | (keepDisplayOn ? ES_DISPLAY_REQUIRED : 0));
        }

        public static void RestoreForCurrentThread()
        {
            SetThreadExecutionState(ES_CONTINUOUS);
        }
    }
}
