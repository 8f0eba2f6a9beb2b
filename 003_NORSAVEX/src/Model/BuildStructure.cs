/*
 * Lays out, byte for byte, the structs passed to and filled by the native hub and firmware
 * libraries through the GL_ and ZALRARIO_ delegates. Every struct is sequential with Pack=1, so
 * field order and width here fix the native layout. Fixed-size strings and arrays are inlined with
 * ByValTStr and ByValArray rather than passed as pointers. The firmware info struct comes in two
 * forms that differ only in the width of cbSize.
 */
using System.Security.Cryptography;

namespace NORSAVEX.Model
{
    /// <summary>
    /// No CharSet is given, so the default Ansi applies and value occupies 256 single-byte
    /// characters, while ModelName and SerialNumber take 256 UTF-16 characters (512 bytes).
    /// ByValTStr counts the terminating null, so at most 255 characters come through.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct InstID
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 256)]
        public string value;
    }
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public struct ModelName
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 256)]
        public string value;
    }
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public struct SerialNumber
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 256)]
        public string value;
    }

    /// <summary>One monitor's hub, as the hub library hands it out.</summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct GL_HubToken
    {
        public uint hubID;
        public uint portPath;
    }

    /// <summary>The hubs of all monitors found: count, then up to MaxCount tokens.</summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct GL_HubTokens
    {
        /// <summary>
        /// tokens is marshaled as a fixed 16-entry array of 8-byte tokens, making the struct 4 +
        /// 128 = 132 bytes; only the first count entries name hubs.
        /// </summary>
        public const int MaxCount = 16;

        public uint count;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = MaxCount)]
        public GL_HubToken[] tokens;

        public uint Count() => count;
    }

    /// <summary>The hub library's setting: which monitor's hub the next calls address.</summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct GL_PARAMETER
    {
        public GL_HubToken hubToken;

        /// <summary>
        /// Prints portPath as upper-case hex: hubID 2 with portPath 418 gives "hub:2, port
        /// path:0x1A2".
        /// </summary>
        public override string ToString() => $"hub:{hubToken.hubID}, port path:0x{hubToken.portPath:X}";
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct ZALRARIO_FIRMWARE_VERSION
    {
        public int major;
        public int minor;
        public int build;
        public int revision;

        public override string ToString() => $"{major}.{minor}.{build}.{revision}";
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct ZALRARIO_FIRMWARE_DATE
    {
        public int year;
        public int month;
        public int day;
    }

    /// <summary>Firmware info of a native firmware library in a 64-bit process (size_t is 8 bytes).</summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public struct ZALRARIO_FIRMWARE_INFO_X64
    {
        /// <summary>
        /// cbSize is 8 bytes here, so with Pack=1 the struct totals 8 + 512 + 4 + 16 + 12 + 2048 +
        /// 4 = 2604 bytes; natural packing would pad it to 2608. Fields after cbSize must stay in
        /// step with the X86 form.
        /// </summary>
        public ulong cbSize;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szName;
        public ZALRARIO_RESULT result;
        public ZALRARIO_FIRMWARE_VERSION version;
        public ZALRARIO_FIRMWARE_DATE date;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string szErrMsg;
        public int bForceInstall;
    }

    /// <summary>Firmware info of a native firmware library in a 32-bit process (size_t is 4 bytes).</summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public struct ZALRARIO_FIRMWARE_INFO_X86
    {
        /// <summary>
        /// With a 4-byte cbSize the same fields total 2600 bytes, so every later field sits 4 bytes
        /// earlier than in the X64 form.
        /// </summary>
        public uint cbSize;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szName;
        public ZALRARIO_RESULT result;
        public ZALRARIO_FIRMWARE_VERSION version;
        public ZALRARIO_FIRMWARE_DATE date;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string szErrMsg;
        public int bForceInstall;
    }
}
