/*
 * Holds the shared codes and native call shapes: result, exit and state enums, plus delegate types
 * for functions of the hub (GL_) and firmware (ZALRARIO_) libraries. The delegates return plain
 * int codes and fill ref structs from BuildStructure. Calls that take a firmware info struct come
 * in _X64 and _X86 pairs, and the one matching the process width applies.
 */
using System;
using System.Security;

namespace NORSAVEX.Model
{
    /// <summary>
    /// Only UNKNOWN and SUCCESS have explicit values; the rest count up from 0, so FAILED is 7 and
    /// VERSION_UNAVAILABLE is 9. Inserting or reordering a member renumbers those after it, and
    /// this enum travels as an int inside the firmware info structs.
    /// </summary>
    public enum ZALRARIO_RESULT
    {
        UNKNOWN = -1,
        ZALRARIO_RESULT_SUCCESS = 0,
        ZALRARIO_RESULT_SUCCESS_REBOOT,
        ZALRARIO_RESULT_DEVICE_NOT_CONNECTED,
        ZALRARIO_RESULT_DEVICE_DRIVER_MISSING,
        ZALRARIO_RESULT_DEVICE_DRIVER_OUT_OF_DATE,
        ZALRARIO_RESULT_PREREQUISITE_NEEDED,
        ZALRARIO_RESULT_PACKAGED_FIRMWARE_MISSING,
        ZALRARIO_RESULT_FAILED,
        ZALRARIO_RESULT_TIMEOUT,
        ZALRARIO_RESULT_VERSION_UNAVAILABLE,
    }

    public enum UpdateCapacityExitCode
    {
        /// <summary>
        /// Values are explicit, so members can move without renumbering; -3 and 1 to 100 are
        /// skipped.
        /// </summary>
        ERROR_LOG_INIT_FAILED = -4,
        ERROR_NO_MATCH_DEVICE_LIB = -2,
        UNKNOWN = -1,
        ERROR_SUCCESS = 0,
        ERROR_FAILED = 101,
        ERROR_WRONG_XML_PACKAGE = 102,
        ERROR_WRONG_DLL_PACKAGE = 103,
        ERROR_CANNOT_CONNECT_DEVICE = 104,
        OUTOFDATE_PACKAGE = 105,
        ERROR_TOOL_ALREADY_RUNNING = 106,
        ERROR_CANNOT_DETECT_DEVICE = 107,
        ERROR_FORCE_NOT_MATCH_CONFIG = 108,
        ERROR_NO_FW = 109,
        ERROR_INVALID_PARAMENTERS = 110
    }

    public enum UpdateState
    {
        UPTODATE = 0,
        OUTOFDATE = 1,
        NEWER = 2,
        DEVICENOTREADY = 3,
        FILEERROR = 4
    }

    public enum ReturnTyp
    {
        Success = 0,
        Fail = 1
    }

    public enum HostBridgeMessageType
    {
        DestoryApp = 0,
        CreateApp = 1,
    }

    /// <summary>What GL_CheckHBExist answers.</summary>
    public enum HBStatus
    {
        Fail = -1,
        NotExist = 0,
        Exist = 1,
    }

    /// <summary>How the monitors' hubs are connected, as GL_CheckHBExist answers.</summary>
    public static class ConnectMode
    {
        /// <summary>
        /// Kept as an int so it compares directly with the raw result of GL_CheckHBExist or
        /// CheckHostBridgeExist without a cast.
        /// </summary>
        public const int HostBridgeDeviceExist = (int)HBStatus.Exist;
    }

    public delegate int GL_AttachDevice();

    public delegate int GL_CheckHBExist();

    public delegate int GL_Clean();

    public delegate int GL_Finalize();

    public delegate int GL_GetCombinationID(ref int iCombinationID);

    public delegate int GL_GetInstID(GL_HubToken token, uint uPortAddr, ref InstID id);

    public delegate int GL_GetModelName(ref ModelName data);

    public delegate int GL_GetPackageVersion(ref ZALRARIO_FIRMWARE_VERSION pVer);

    public delegate int GL_GetSerialNumber(ref SerialNumber data);

    public delegate int GL_Initialize();

    public delegate int GL_LibVersion();

    public delegate int GL_QueryHubToken(ref GL_HubTokens pTokens);

    public delegate int GL_ReAttachDevice();

    public delegate int GL_SetPackageVersion(ZALRARIO_FIRMWARE_VERSION pVer);

    public delegate int GL_SetParameter(GL_PARAMETER parameter);

    public delegate int GL_SetScheduleConfig(int iScheduleUpdateTime, int iScheduleDetectTime, ZALRARIO_FIRMWARE_VERSION pVer);

    public delegate int GL_SwitchDownPortToMasterHub();

    public delegate int GL_SwitchHubToMaster();

    /// <summary>
    /// Hands back a length and a raw pointer rather than a marshaled array, leaving the reading of
    /// len elements at data to the caller.
    /// </summary>
    public delegate void GetHubIDArray(out int len, out IntPtr data);

    public delegate void ZALRARIO_Finalize(IntPtr pV);

    /// <summary>
    /// X64 and X86 variants differ only in the struct they fill; using the wrong one shifts every
    /// field after cbSize by 4 bytes.
    /// </summary>
    public delegate void ZALRARIO_GetInstalledFirmwareInfo_X64(ref ZALRARIO_FIRMWARE_INFO_X64 pFi);

    public delegate void ZALRARIO_GetInstalledFirmwareInfo_X86(ref ZALRARIO_FIRMWARE_INFO_X86 pFi);

    public delegate void ZALRARIO_GetPackagedFirmwareInfo_X64(ref ZALRARIO_FIRMWARE_INFO_X64 pFi);

    public delegate void ZALRARIO_GetPackagedFirmwareInfo_X86(ref ZALRARIO_FIRMWARE_INFO_X86 pFi);

    /// <summary>
    /// Writes a pointer through ppV and returns an int; ZALRARIO_Finalize takes a pointer of the
    /// same kind as pV.
    /// </summary>
    public delegate int ZALRARIO_Initialize(ref IntPtr ppV);

    public delegate void ZALRARIO_Install_X64(ref ZALRARIO_FIRMWARE_INFO_X64 pFi);

    public delegate void ZALRARIO_Install_X86(ref ZALRARIO_FIRMWARE_INFO_X86 pFi);

    public delegate int ZALRARIO_InterfaceVersion();

    public delegate int ZALRARIO_SetInstID(string instID);

    public delegate void ZALRARIO_Stage_X64(ref ZALRARIO_FIRMWARE_INFO_X64 pFi);

    public delegate void ZALRARIO_Stage_X86(ref ZALRARIO_FIRMWARE_INFO_X86 pFi);
}
