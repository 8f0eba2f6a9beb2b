/*
 * Declares Win32 library-loading, window-procedure and standard-handle functions, and builds
 * firmware-info structures in 64-bit and 32-bit layouts. Both builders set cbSize from the
 * marshalled size of the structure. For interface version 1 they shrink that size by one int
 * instead of setting the force-install flag. An extension method strips the bitness suffix from a
 * type name so that both layouts share one base name.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using NORSAVEX.Model;

namespace NORSAVEX.Utility
{
    public static class UnmanagedLibHelper
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr lib, String funcName);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr lib);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GetStdHandle(Int32 nStdHandle);

        [DllImport("user32", SetLastError = true)]
        public static extern Int32 CallWindowProc(IntPtr lpPrevWndFunc, Int32 hwnd, Int32 MSG, Int32 wParam, Int32 lParam);
        
        public static ZALRARIO_FIRMWARE_INFO_X64 CreateInstance(int interfaceVersion, bool forceInstall = false, Version version = null)
        {
            ZALRARIO_FIRMWARE_INFO_X64 fw_info = new ZALRARIO_FIRMWARE_INFO_X64();

            // cbSize tells the native side how many bytes of the structure it receives.
            fw_info.cbSize = (ulong)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_X64));

            // For version 1 the size drops by 4 bytes (a 100-byte structure reports 96), and
            // forceInstall is ignored, leaving bForceInstall at zero.
            if (interfaceVersion == 1)
            {
                fw_info.cbSize -= (ulong)Marshal.SizeOf(typeof(int));
            }
            else
            {
                fw_info.bForceInstall = Convert.ToInt32(forceInstall);
            }

            // Without a version, the version field keeps its default value.
            if (version != null)
            {
                fw_info.version = version.ToFWVersion();
            }

            // The string fields are set to empty instead of being left null before they are passed
            // on.
            fw_info.szErrMsg = string.Empty;
            fw_info.szName = string.Empty;

            return fw_info;
        }

        public static ZALRARIO_FIRMWARE_INFO_X86 CreateInstanceX86(int interfaceVersion, bool forceInstall = false, Version version = null)
        {
            ZALRARIO_FIRMWARE_INFO_X86 fw_info = new ZALRARIO_FIRMWARE_INFO_X86();

            // The steps are the same as in CreateInstance, but cbSize is 32-bit here.
            fw_info.cbSize = (uint)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_X86));

            if (interfaceVersion == 1)
            {
                fw_info.cbSize -= (uint)Marshal.SizeOf(typeof(int));
            }
            else
            {
                fw_info.bForceInstall = Convert.ToInt32(forceInstall);

            }

            if(version != null)
            {
                fw_info.version = version.ToFWVersion();
            }

            fw_info.szErrMsg = string.Empty;
            fw_info.szName = string.Empty;
            
            return fw_info;
        }

        public static string TrimPlatformSuffix(this Type type)
        {
            // Only one suffix at the very end is removed: FOO_X64 becomes FOO, FOO_X64_X86 becomes
            // FOO_X64, and FOO_X32 stays unchanged.
            return Regex.Replace(type.Name, "_X(64|86){1}$", string.Empty);
        }
    }
}
