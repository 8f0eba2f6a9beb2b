/*
 * Loads a device's native update library at run time, binds its exported ZALRARIO_ functions to Cdecl
 * delegates, and wraps each native call in a bool-returning method that logs and turns a nonzero
 * native return code into false. DeviceC.Load must run first: it resolves the exports, sends the
 * parsed vendor, product and unique ids to the library, and writes the serial number and hardware
 * address back onto the DeviceDll it was given. The other DeviceC methods then call the delegates
 * Load stored. Every native call passes a packed struct whose first field holds the struct's own
 * marshalled size. IFirmware is a separate abstract base that keeps packaged, installed and
 * install-result firmware info as change-notifying properties, and compares them to decide whether
 * an install is possible and whether the package is newer.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace IXVEVO
{
    /// <summary>
    /// One instance wraps one loaded library, and its methods override members of IDevice. Only
    /// Load assigns the delegate fields, so Reset, SetPackageVersion, GetPackageVersion and
    /// CheckUpdateCapacity need a successful Load before they are called.
    /// </summary>
    public class DeviceC : IDevice
    {
        const int INTERFACE_VERSION = 1;

        /// <summary>
        /// Holds the module handle returned by LoadLibrary. It stays IntPtr.Zero until Load
        /// succeeds at that step, and every GetProcAddress lookup resolves against it.
        /// </summary>
        IntPtr Library = IntPtr.Zero;

        /// <summary>
        /// Pack = 1 removes padding, so the managed layout is the fields laid end to end. With an
        /// 8-byte UIntPtr on a 64-bit process this struct marshals to 8 + 4 * 4 = 24 bytes, and on
        /// a 32-bit process to 4 + 16 = 20.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ZALRARIO_PACKAGE_VERSION
        {
            /// <summary>
            /// The caller fills this from Marshal.SizeOf before each call, so the library receives
            /// the struct length that this process actually passes.
            /// </summary>
            public UIntPtr size;
            public int major;
            public int minor;
            public int build;
            public int revision;
        };

        /// <summary>
        /// The library fills this struct. CheckUpdateCapacity copies its four ints, in order, into
        /// the components of a Version for the caller.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ZALRARIO_UPDATE_CAPACITY
        {
            public UIntPtr size;
            public int success;
            public int errnumber;
            public int reserve1;
            public int reserve2;
        };

        /// <summary>
        /// Carries the ids that Load, SetChassisType and GetChassisType send through
        /// ZALRARIO_SetDeviceID. vid and pid arrive here as hex strings parsed to int.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ZALRARIO_DEVICEID
        {
            public UIntPtr size;
            public int vid;
            public int pid;
            /// <summary>
            /// StructLayout defaults to CharSet.Ansi, so uid marshals as a fixed 64-byte inline
            /// buffer. On 64-bit the whole struct is 8 + 4 + 4 + 64 = 80 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string uid;
        };

        /// <summary>
        /// Used for both the serial number and the hardware address calls. psntostring reads bytes
        /// from all three ints, while the address formatting reads only SN_H and SN_M.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ZALRARIO_SERIAL_NUMBER
        {
            public UIntPtr size;
            public int SN_H;
            public int SN_M;
            public int SN_L;
        };

        /// <summary>
        /// Only the Major component of the Version passed to SetPowerSensitivity is placed in
        /// powersensitivity.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ZALRARIO_POWER_SENSITIVITY
        {
            public UIntPtr size;
            public int powersensitivity;
        };

        /// <summary>
        /// Delegates mapping C interface functions to C# delegates
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ZALRARIO_InterfaceVersion();
        /// <summary>
        /// Each delegate field stays null until Load resolves the matching export. The Cdecl
        /// attribute on each delegate type has to match how the library's functions clean up the
        /// stack.
        /// </summary>
        private ZALRARIO_InterfaceVersion InterfaceVersion;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ZALRARIO_DeviceReset();
        private ZALRARIO_DeviceReset DeviceReset;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ZALRARIO_GetPackageVersion(ref ZALRARIO_PACKAGE_VERSION pv);
        private ZALRARIO_GetPackageVersion DeviceGetPackageVersion;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ZALRARIO_SetPackageVersion(ref ZALRARIO_PACKAGE_VERSION pv);
        private ZALRARIO_SetPackageVersion DeviceSetPackageVersion;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ZALRARIO_CheckUpdateCapacity(ref ZALRARIO_UPDATE_CAPACITY pv);
        private ZALRARIO_CheckUpdateCapacity DeviceCheckUpdateCapacity;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ZALRARIO_SetDeviceID(ref ZALRARIO_DEVICEID pv);
        private ZALRARIO_SetDeviceID DeviceSetDeviceID;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ZALRARIO_GetSerialNumber(ref ZALRARIO_SERIAL_NUMBER pv);
        private ZALRARIO_GetSerialNumber DeviceGetSerialNumber;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ZALRARIO_GetMACAddress(ref ZALRARIO_SERIAL_NUMBER pv);
        private ZALRARIO_GetMACAddress DeviceGetMACAddress;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ZALRARIO_SetPowerSensitivity(ref ZALRARIO_POWER_SENSITIVITY pv);
        private ZALRARIO_SetPowerSensitivity DeviceSetPowerSensitivity;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ZALRARIO_SetChassisType(ref ZALRARIO_CHASSIS_TYPE pv);
        private ZALRARIO_SetChassisType DeviceSetChassisType;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ZALRARIO_GetChassisType(ref ZALRARIO_CHASSIS_TYPE pv);
        private ZALRARIO_GetChassisType DeviceGetChassisType;

        /// <summary>
        /// Loads dllPath.DevicePath and binds exports in a fixed order. Missing InterfaceVersion,
        /// DeviceReset, Get/SetPackageVersion or CheckUpdateCapacity makes Load return false at
        /// once. Missing SetDeviceID, GetSerialNumber, GetMACAddress, SetPowerSensitivity or
        /// Set/GetChassisType leaves that delegate null, and Load continues. Each required step
        /// returns as soon as it fails, so fields bound before the failure keep their values.
        /// </summary>
        public bool Load(DeviceDll dllPath)
        {
            Global.Log.TraceIn();
            Global.Log.Verbose("Loading DLL {0}", dllPath);
            //Load library
            Library = NativeMethods.LoadLibrary(dllPath.DevicePath);
            // A zero handle means LoadLibrary failed. Every later GetProcAddress needs a valid
            // handle, so Load stops here.
            if (Library == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to load {0}. Win32Error={1}", dllPath, win32Error);
                Global.Log.TraceOut("False");
                return false;
            }

            //Get interface version function pointer
            IntPtr InterfaceVersion_Ptr = NativeMethods.GetProcAddress(Library, "ZALRARIO_InterfaceVersion");
            // GetProcAddress returns zero when the export name is not in the library. The name
            // string must match the exported symbol exactly.
            if (InterfaceVersion_Ptr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to get ZALRARIO_InterfaceVersion proc address for {0}. Win32Error={1}", dllPath, win32Error);
                Global.Log.TraceOut("False");
                return false;
            }
            InterfaceVersion = (ZALRARIO_InterfaceVersion)Marshal.GetDelegateForFunctionPointer(InterfaceVersion_Ptr, typeof(ZALRARIO_InterfaceVersion));
            if (InterfaceVersion == null)
            {
                Global.Log.Error("Failed to get ZALRARIO_InterfaceVersion function pointer for {0}", dllPath);
                Global.Log.TraceOut("False");
                return false;
            }

            //Get reset function pointer
            IntPtr DeviceReset_Ptr = NativeMethods.GetProcAddress(Library, "ZALRARIO_DeviceReset");
            if (DeviceReset_Ptr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to get ZALRARIO_DeviceReset proc address for {0}. Win32Error={1}", dllPath, win32Error);
                Global.Log.TraceOut("False");
                return false;
            }
            DeviceReset = (ZALRARIO_DeviceReset)Marshal.GetDelegateForFunctionPointer(DeviceReset_Ptr, typeof(ZALRARIO_DeviceReset));
            if (DeviceReset == null)
            {
                Global.Log.Error("Failed to get ZALRARIO_DeviceReset function pointer for {0}", dllPath);
                Global.Log.TraceOut("False");
                return false;
            }

            //Get GetPackageVersion function pointer
            IntPtr DeviceGetPackageVersion_Ptr = NativeMethods.GetProcAddress(Library, "ZALRARIO_GetPackageVersion");
            if (DeviceGetPackageVersion_Ptr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to get ZALRARIO_GetPackageVersion proc address for {0}. Win32Error={1}", dllPath, win32Error);
                Global.Log.TraceOut("False");
                return false;
            }
            DeviceGetPackageVersion = (ZALRARIO_GetPackageVersion)Marshal
                .GetDelegateForFunctionPointer(DeviceGetPackageVersion_Ptr, typeof(ZALRARIO_GetPackageVersion));
            if (DeviceGetPackageVersion == null)
            {
                Global.Log.Error("Failed to get ZALRARIO_GetPackageVersion function pointer for {0}", dllPath);
                Global.Log.TraceOut("False");
                return false;
            }

            //Get Set Package Version function pointer
            IntPtr DeviceSetPackageVersion_Ptr = NativeMethods.GetProcAddress(Library, "ZALRARIO_SetPackageVersion");
            if (DeviceSetPackageVersion_Ptr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to get ZALRARIO_SetPackageVersion proc address for {0}. Win32Error={1}", dllPath, win32Error);
                Global.Log.TraceOut("False");
                return false;
            }
            DeviceSetPackageVersion = (ZALRARIO_SetPackageVersion)Marshal
                .GetDelegateForFunctionPointer(DeviceSetPackageVersion_Ptr, typeof(ZALRARIO_SetPackageVersion));
            if (DeviceSetPackageVersion == null)
            {
                Global.Log.Error("Failed to get ZALRARIO_SetPackageVersion function pointer for {0}", dllPath);
                Global.Log.TraceOut("False");
                return false;
            }

            //Get CheckUpdateCapacity function pointers
            IntPtr DeviceCheckUpdateCapacity_Ptr = NativeMethods.GetProcAddress(Library, "ZALRARIO_CheckUpdateCapacity");
            // CheckUpdateCapacity is the last required export: it logs a warning rather than an
            // error, but it still fails the whole Load.
            if (DeviceCheckUpdateCapacity_Ptr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Warning("Failed to get ZALRARIO_CheckUpdateCapacity proc address for {0}. Win32Error={1}", dllPath, win32Error);
                Global.Log.TraceOut("False");
                return false;
            }
            DeviceCheckUpdateCapacity = (ZALRARIO_CheckUpdateCapacity)Marshal
                .GetDelegateForFunctionPointer(DeviceCheckUpdateCapacity_Ptr, typeof(ZALRARIO_CheckUpdateCapacity));
            if (DeviceCheckUpdateCapacity == null)
            {
                Global.Log.Warning("Failed to get ZALRARIO_CheckUpdateCapacity function pointer for {0}", dllPath);
                Global.Log.TraceOut("False");
                return false;
            }

            //Get SetDeviceID function pointers
            IntPtr DeviceSetDeviceID_Ptr = NativeMethods.GetProcAddress(Library, "ZALRARIO_SetDeviceID");
            // From here on, exports are optional. A missing one only logs, or is silently skipped,
            // and Load still returns true.
            if (DeviceSetDeviceID_Ptr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Warning("Failed to get ZALRARIO_SetDeviceID proc address for {0}. Win32Error={1}", dllPath, win32Error);
            }
            else
            {
                DeviceSetDeviceID = (ZALRARIO_SetDeviceID)Marshal
                    .GetDelegateForFunctionPointer(DeviceSetDeviceID_Ptr, typeof(ZALRARIO_SetDeviceID));

                if (DeviceSetDeviceID != null)
                {
                    // Sends the device's ids to the library right after binding, before the serial
                    // number and address queries below run.
                    ZALRARIO_DEVICEID did = new ZALRARIO_DEVICEID();
                    did.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_DEVICEID));
                    // DeviceVID and DevicePID are parsed as hex, so "1A2B" becomes 0x1A2B = 6699.
                    // A string that is not hex makes int.Parse throw out of Load.
                    did.vid = int.Parse(dllPath.DeviceVID, System.Globalization.NumberStyles.HexNumber);
                    did.pid = int.Parse(dllPath.DevicePID, System.Globalization.NumberStyles.HexNumber);
                    did.uid = dllPath.DeviceUID;
                    if (DeviceSetDeviceID(ref did) != 0)
                    {
                        Global.Log.Error("ZALRARIO_SetDeviceID call failed for {0}", dllPath);
                        Global.Log.TraceOut("False");
                        return false;
                    }
                    // Copies the string ids into the uid, vid and pid fields. SetChassisType and
                    // GetChassisType parse and resend them later, and they are assigned only when
                    // ZALRARIO_SetDeviceID was bound.
                    uid = dllPath.DeviceUID;

                    vid = dllPath.DeviceVID;

                    pid = dllPath.DevicePID;
                }
            }

            //Get GetSerialNumber function pointers
            IntPtr DeviceGetSerialNumber_Ptr = NativeMethods.GetProcAddress(Library, "ZALRARIO_GetSerialNumber");
            if (DeviceGetSerialNumber_Ptr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Warning("Failed to get pZALRARIO_GetSerialNumber proc address for {0}. Win32Error={1}", dllPath, win32Error);
            }
            else
            {
                DeviceGetSerialNumber = (ZALRARIO_GetSerialNumber)Marshal
                    .GetDelegateForFunctionPointer(DeviceGetSerialNumber_Ptr, typeof(ZALRARIO_GetSerialNumber));

                // The library fills psn. psntostring turns it into text stored on
                // dllPath.DeviceSerialNumber, which hands the serial number back to the caller
                // through the DeviceDll object.
                ZALRARIO_SERIAL_NUMBER psn = new ZALRARIO_SERIAL_NUMBER();
                psn.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_SERIAL_NUMBER));
                int result = DeviceGetSerialNumber(ref psn);
                if (result == 0)
                    dllPath.DeviceSerialNumber = psntostring(psn);
            }

            //Get GetMACAddress function pointers
            IntPtr DeviceGetMACAddress_Ptr = NativeMethods.GetProcAddress(Library, "ZALRARIO_GetMACAddress");
            if (DeviceGetMACAddress_Ptr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
            }
            else
            {
                DeviceGetMACAddress = (ZALRARIO_GetMACAddress)Marshal
                    .GetDelegateForFunctionPointer(DeviceGetMACAddress_Ptr, typeof(ZALRARIO_GetMACAddress));

                // Reuses the serial-number struct shape for the hardware address. A nonzero return
                // stores "N/A" instead of a formatted address.
                ZALRARIO_SERIAL_NUMBER psn = new ZALRARIO_SERIAL_NUMBER();
                psn.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_SERIAL_NUMBER));
                int result = DeviceGetMACAddress(ref psn);
                if (result != 0)
                {
                    dllPath.DeviceMACAddress = "N/A";
                }
                else
                {
                    String macString;
                    // SN_H is padded to 4 hex digits and SN_M to 8, giving 12 digits. For example,
                    // SN_H = 0x1A2B and SN_M = 0x3C4D5E6F give "1a2b3c4d5e6f".
                    macString = Convert.ToString(psn.SN_H, 16).PadLeft(4, '0') + Convert.ToString(psn.SN_M, 16).PadLeft(8, '0');
                    // Splits the 12 digits into six pairs joined by colons and uppercases them, so
                    // the example above becomes "1A:2B:3C:4D:5E:6F". SN_L is not used.
                    macString = (macString.Substring(0, 2) + ":" + macString.Substring(2, 2) + ":" +
                                 macString.Substring(4, 2) + ":" + macString.Substring(6, 2) + ":" +
                                 macString.Substring(8, 2) + ":" + macString.Substring(10, 2)).ToUpper();
                    dllPath.DeviceMACAddress = macString;
                }
            }

            //Get SetPowerSensitivity function pointers
            IntPtr DeviceSetPowerSensitivity_Ptr = NativeMethods.GetProcAddress(Library, "ZALRARIO_SetPowerSensitivity");
            // When these setters are missing, the delegate stays null. SetPowerSensitivity,
            // SetChassisType and GetChassisType then return true without calling the library.
            if (DeviceSetPowerSensitivity_Ptr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Warning("Not support pZALRARIO_SetPowerSensitivity proc address for {0}.", dllPath);
            }
            else
            {
                DeviceSetPowerSensitivity = (ZALRARIO_SetPowerSensitivity)Marshal
                    .GetDelegateForFunctionPointer(DeviceSetPowerSensitivity_Ptr, typeof(ZALRARIO_SetPowerSensitivity));
                if (DeviceSetPowerSensitivity == null)
                {
                    Global.Log.Warning("Not support ZALRARIO_SetPowerSensitivity function pointer for {0}", dllPath);
                }
            }

            //Get SetChassisType function pointers
            IntPtr DeviceSetChassisType_Ptr = NativeMethods.GetProcAddress(Library, "ZALRARIO_SetChassisType");
            if (DeviceSetChassisType_Ptr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Warning("Not support pZALRARIO_SetChassisType proc address for {0}.", dllPath);
            }
            else
            {
                DeviceSetChassisType = (ZALRARIO_SetChassisType)Marshal
                    .GetDelegateForFunctionPointer(DeviceSetChassisType_Ptr, typeof(ZALRARIO_SetChassisType));
                if (DeviceSetChassisType == null)
                {
                    Global.Log.Warning("Not support ZALRARIO_SetChassisType function pointer for {0}", dllPath);
                }
            }

            //Get GetChassisType function pointers
            IntPtr DeviceGetChassisType_Ptr = NativeMethods.GetProcAddress(Library, "ZALRARIO_GetChassisType");
            if (DeviceGetChassisType_Ptr == IntPtr.Zero)
            {
                int win32Error = Marshal.GetLastWin32Error();
                Global.Log.Warning("Not support pZALRARIO_GetChassisType proc address for {0}.", dllPath);
            }
            else
            {
                DeviceGetChassisType = (ZALRARIO_GetChassisType)Marshal
                    .GetDelegateForFunctionPointer(DeviceGetChassisType_Ptr, typeof(ZALRARIO_GetChassisType));
                if (DeviceGetChassisType == null)
                {
                    Global.Log.Warning("Not support ZALRARIO_GetChassisType function pointer for {0}", dllPath);
                }
            }

            Global.Log.TraceOut("True");
            return true;
        }

        /// <summary>
        /// Builds a 10-character string, one char per byte: the low two bytes of SN_H, then all
        /// four bytes of SN_M, then all four of SN_L, each taken most significant byte first.
        /// </summary>
        private String psntostring(ZALRARIO_SERIAL_NUMBER psn)
        {
            String ret = "";
            // Masks such as 0xff000000 are uint constants, so each int operand is widened to long
            // before the AND. Each shifted result therefore lies in 0–255 even when the int is
            // negative, which keeps it valid for Convert.ToChar. For example, SN_H = 0x4142 yields
            // 'A' then 'B'.
            ret = Convert.ToChar((psn.SN_H & 0xFF00) >> 8).ToString() +
                  Convert.ToChar((psn.SN_H & 0x00FF)).ToString() +
                  Convert.ToChar((psn.SN_M & 0xff000000) >> 24).ToString() +
                  Convert.ToChar((psn.SN_M & 0x00ff0000) >> 16).ToString() +
                  Convert.ToChar((psn.SN_M & 0x0000ff00) >> 8).ToString() +
                  Convert.ToChar((psn.SN_M & 0x000000ff)).ToString() +
                  Convert.ToChar((psn.SN_L & 0xff000000) >> 24).ToString() +
                  Convert.ToChar((psn.SN_L & 0x00ff0000) >> 16).ToString() +
                  Convert.ToChar((psn.SN_L & 0x0000ff00) >> 8).ToString() +
                  Convert.ToChar((psn.SN_L & 0x000000ff)).ToString();
            return ret;
        }

        /// <summary>
        /// Resets the device
        /// When the device resets, the interface that the device enumerates on may cease to exist.
        /// The calling application should handle interfaces disappearing and reappearing.
        /// </summary>
        public override bool Reset()
        {
            Global.Log.TraceIn();
            // Any nonzero native return counts as failure, and the code is logged only at verbose
            // level.
            int result = DeviceReset();
            if (result != 0)
            {
                Global.Log.Error("Reset call failed");
                Global.Log.Verbose("Return code: {0}", result);
                Global.Log.TraceOut("False");
                return false;
            }
            Global.Log.TraceOut("True");
            return true;
        }

        /// <summary>
        /// Sets the firmware version for the next reset.
        /// The device will check during the next reset to see if this version is newer than the one it has
        /// SetPackageVersion returns true if the call was successful.
        /// It does not return whether the device firmware is actually different.
        /// </summary>
        public override bool SetPackageVersion(Version v)
        {
            Global.Log.TraceIn();

            // Copies all four Version components into the struct. A Version built without build or
            // revision reports -1 for those components, and that value is passed through
            // unchanged.
            ZALRARIO_PACKAGE_VERSION pv = new ZALRARIO_PACKAGE_VERSION();
            pv.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_PACKAGE_VERSION));
            pv.major = v.Major;
            pv.minor = v.Minor;
            pv.build = v.Build;
            pv.revision = v.Revision;
            // Success only means the library accepted the value. Whether the firmware differs is
            // not reported.
            int result = DeviceSetPackageVersion(ref pv);
            if (result != 0)
            {
                Global.Log.Error("SetPackageVersion call failed");
                Global.Log.Verbose("Return code: {0}", result);
                Global.Log.TraceOut("False");
                return false;
            }
            Global.Log.TraceOut("True");
            return true;
        }

        /// <summary>
        /// Sets the power sensitivity (5,5.X)
        /// SetPowerSensitivity returns true if the call was successful.
        /// </summary>
        public override bool SetPowerSensitivity(Version v)
        {
            Global.Log.TraceIn();
            // A library without the export turns this call into a successful no-op, so callers can
            // call it on every device.
            if (DeviceSetPowerSensitivity == null)
            {
                Global.Log.TraceOut("True");
                return true;
            }
            ZALRARIO_POWER_SENSITIVITY hps = new ZALRARIO_POWER_SENSITIVITY();
            hps.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_POWER_SENSITIVITY));
            // Only Major is sent, so a Version of 5.3 sends 5 and drops the minor part.
            hps.powersensitivity = v.Major;
            int result = DeviceSetPowerSensitivity(ref hps);
            if (result != 0)
            {
                Global.Log.Error("SetPowerSensitivity call failed");
                Global.Log.Verbose("Return code: {0}", result);
                Global.Log.TraceOut("False");
                return false;
            }
            Global.Log.TraceOut("True");
            return true;
        }

        /// <summary>
        /// Retrieves the firmware version currently queued
        /// </summary>
        public override bool GetPackageVersion(ref Version v)
        {
            Global.Log.TraceIn();
            ZALRARIO_PACKAGE_VERSION pv = new ZALRARIO_PACKAGE_VERSION();
            pv.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_PACKAGE_VERSION));
            // The library fills pv in place through the ref argument. The fields are read only
            // after a zero return.
            int result = DeviceGetPackageVersion(ref pv);
            if (result != 0)
            {
                Global.Log.Error("GetPackageVersion call failed");
                Global.Log.Verbose("Return code: {0}", result);
                Global.Log.TraceOut("False");
                return false;
            }
            // The Version constructor throws on any negative component, so a struct returned with
            // major = -1 makes this method return false instead of throwing to the caller.
            try
            {
                v = new Version(pv.major, pv.minor, pv.build, pv.revision);
            }
            catch (Exception)
            {
                Global.Log.Error("Received version invalid");
                Global.Log.TraceOut("False");
                return false;
            }
            Global.Log.Verbose("Received version: {0}", v.ToString());
            Global.Log.TraceOut("True");
            return true;
        }

        /// <summary>
        /// Determines if a particular device has enough space to perform the firmware update
        /// </summary>
        public override bool CheckUpdateCapacity(ref Version v)
        {
            Global.Log.TraceIn();

            // The struct starts zeroed, so any field the library leaves untouched reaches the
            // caller as 0.
            ZALRARIO_UPDATE_CAPACITY uc = new ZALRARIO_UPDATE_CAPACITY();
            uc.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_UPDATE_CAPACITY));
            int result = DeviceCheckUpdateCapacity(ref uc);
            try
            {
                // v is assigned before the return code is checked, so the caller receives the
                // struct's four ints even when false is returned for a nonzero code. For example,
                // success = 1 and errnumber = 0 give 1.0.0.0.
                v = new Version(uc.success, uc.errnumber, uc.reserve1, uc.reserve2);
            }
            catch (Exception)
            {
                Global.Log.Error("Received version invalid");
                Global.Log.TraceOut("False");
                return false;
            }
            // This return-code check comes after the Version conversion, so a negative field
            // reports "Received version invalid" even if the call itself also failed.
            if (result != 0)
            {
                Global.Log.Error("CheckUpdateCapacity call failed");
                Global.Log.Verbose("Return code: {0}", result);
                Global.Log.TraceOut("False");
                return false;
            }
            Global.Log.Verbose("Received version: {0}", v.ToString());
            Global.Log.TraceOut("True");
            return true;
        }

        /// <summary>
        /// Pack = 1 and the leading size field follow the same pattern as the other ZALRARIO structs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ZALRARIO_CHASSIS_TYPE
        {
            public UIntPtr size;
            public int chassistype;
        };

        /// <summary>
        /// Sets the chassis type (Base model = 1, Sword 15 = 4)
        /// SetChassisType returns true if the call was successful.
        /// </summary>
        public override bool SetChassisType(int chassistype)
        {
            Global.Log.TraceIn();

            // Resends the vid, pid and uid that Load stored, through ZALRARIO_SetDeviceID where the
            // library has it, before the chassis call. These strings are parsed from hex again on
            // every call.
            if (DeviceSetDeviceID != null)
            {
                ZALRARIO_DEVICEID did = new ZALRARIO_DEVICEID();
                did.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_DEVICEID));
                did.vid = int.Parse(vid, System.Globalization.NumberStyles.HexNumber);
                did.pid = int.Parse(pid, System.Globalization.NumberStyles.HexNumber);
                did.uid = uid;
                DeviceSetDeviceID(ref did);
            }

            // A missing ZALRARIO_SetChassisType export counts as success, as in SetPowerSensitivity.
            // The device-id call above, where the library has it, still runs first.
            if (DeviceSetChassisType == null)
            {
                Global.Log.TraceOut("True");
                return true;
            }
            ZALRARIO_CHASSIS_TYPE hct = new ZALRARIO_CHASSIS_TYPE();
            hct.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_CHASSIS_TYPE));
            hct.chassistype = chassistype;
            int result = DeviceSetChassisType(ref hct);
            if (result != 0)
            {
                Global.Log.Error("SetChassisType call failed");
                Global.Log.Verbose("Return code: {0}", result);
                Global.Log.TraceOut("False");
                return false;
            }
            Global.Log.TraceOut("True");
            return true;
        }

        /// <summary>
        /// Gets the chassis type (Base model = 1, Sword 15 = 4)
        /// GetChassisType returns bool depends on the call result and the variable assignment with enabled parameter.
        /// </summary>
        public override bool GetChassisType(ref int chassistype)
        {
            Global.Log.TraceIn();

            if (DeviceSetDeviceID != null)
            {
                ZALRARIO_DEVICEID did = new ZALRARIO_DEVICEID();
                did.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_DEVICEID));
                did.vid = int.Parse(vid, System.Globalization.NumberStyles.HexNumber);
                did.pid = int.Parse(pid, System.Globalization.NumberStyles.HexNumber);
                did.uid = uid;
                DeviceSetDeviceID(ref did);
            }

            // Returns true without changing chassistype when the getter export is missing, so the
            // caller's value is left as it was passed in.
            if (DeviceGetChassisType == null)
            {
                Global.Log.TraceOut("True");
                return true;
            }
            ZALRARIO_CHASSIS_TYPE hct = new ZALRARIO_CHASSIS_TYPE();
            hct.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_CHASSIS_TYPE));
            int result = DeviceGetChassisType(ref hct);
            if (result != 0)
            {
                Global.Log.Error("GetChassisType call failed");
                Global.Log.Verbose("Return code: {0}", result);
                Global.Log.TraceOut("False");
                return false;
            }
            // chassistype is written only after a zero return, so on failure the caller's ref
            // variable keeps its original value.
            chassistype = hct.chassistype;
            Global.Log.TraceOut("True");
            return true;
        }
    }
    /// <summary>
    /// A device whose library sets the package version and reads the device's properties.
    /// </summary>
    public abstract class IDevice
    {
        protected string uid;
        protected string vid;
        protected string pid;

        public abstract bool Reset();
        public abstract bool SetPackageVersion(Version v);
        public abstract bool SetPowerSensitivity(Version v);
        public abstract bool GetPackageVersion(ref Version v);
        public abstract bool CheckUpdateCapacity(ref Version v);
        public abstract bool SetChassisType(int chassistype);
        public abstract bool GetChassisType(ref int chassistype);
    }

    /// <summary>
    /// Subclasses fill the three FirmwareInfo properties through their Read and Install overrides.
    /// CanInstall and OutOfDate then read those values, so they return false until both the
    /// packaged and installed infos are set.
    /// </summary>
    public abstract class IFirmware : INotifyPropertyChanged
    {
        private FirmwareInfo packagedFirmwareInfo;
        private FirmwareInfo installedFirmwareInfo;
        private FirmwareInfo installResultFirmwareInfo;

        private string displayName;
        private FirmwareVersion expectedVersion;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Minute values are exposed only to subclasses, one each for reading packaged info,
        /// reading installed info, and installing.
        /// </summary>
        protected const int TIMEOUT_MINUTES_PACKAGEDFIRMWAREINFO = 2;
        protected const int TIMEOUT_MINUTES_INSTALLEDFIRMWAREINFO = 5;
        protected const int TIMEOUT_MINUTES_INSTALL = 10;

        private bool optional = false;
        private bool shutdownUpdate = false;
        private string pnpDeviceID = "";

        /// <summary>
        /// Goes through the property setters, so a PropertyChanged event is raised only for an
        /// argument that differs from the field's initial value. Any handler must already be
        /// subscribed to see it, and during construction none can be.
        /// </summary>
        public IFirmware(FirmwareVersion fv = null, bool optional = false, string displayName = "", bool shutdownUpdate = false, string pnpDeviceID = "")
        {
            ExpectedVersion = fv;
            Optional = optional;
            DisplayName = displayName;
            ShutdownUpdate = shutdownUpdate;
            PNPDeviceID = pnpDeviceID;
        }

        /// <summary>
        /// With no subscribers the event is null and nothing is raised. The name passed must match
        /// the property name for bound listeners to refresh.
        /// </summary>
        protected void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Every property setter below compares the new value first and raises PropertyChanged only
        /// on a real change, so assigning the same value twice raises one event at most. Private
        /// setters mean only the constructor assigns Optional, DisplayName, PNPDeviceID,
        /// ShutdownUpdate and ExpectedVersion.
        /// </summary>
        public virtual bool Optional
        {
            get
            {
                return this.optional;
            }
            private set
            {
                if (value != this.optional)
                {
                    this.optional = value;
                    NotifyPropertyChanged("Optional");
                }
            }
        }

        public virtual string DisplayName
        {
            get
            {
                return displayName;
            }
            private set
            {
                if (value != displayName)
                {
                    displayName = value;
                    NotifyPropertyChanged("DisplayName");
                }
            }
        }

        public virtual String PNPDeviceID
        {
            get
            {
                return this.pnpDeviceID;
            }
            private set
            {
                if (value != this.pnpDeviceID)
                {
                    this.pnpDeviceID = value;
                    NotifyPropertyChanged("PNPDeviceID");
                }
            }
        }

        public virtual bool ShutdownUpdate
        {
            get
            {
                return this.shutdownUpdate;
            }
            private set
            {
                if (value != this.shutdownUpdate)
                {
                    this.shutdownUpdate = value;
                    NotifyPropertyChanged("ShutdownUpdate");
                }
            }
        }



        public virtual FirmwareVersion ExpectedVersion
        {
            get
            {
                return expectedVersion;
            }
            private set
            {
                if (value != expectedVersion)
                {
                    expectedVersion = value;
                    NotifyPropertyChanged("ExpectedVersion");
                }
            }
        }

        /// <summary>
        /// This and the next two info properties have protected setters, so only subclasses can
        /// store results. Comparison uses != on FirmwareInfo, so whether a new instance counts as a
        /// change depends on that type's equality.
        /// </summary>
        public virtual FirmwareInfo PackagedFirmwareInfo
        {
            get
            {
                return packagedFirmwareInfo;
            }
            protected set
            {
                if (value != packagedFirmwareInfo)
                {
                    packagedFirmwareInfo = value;
                    NotifyPropertyChanged("PackagedFirmwareInfo");
                }
            }
        }

        public virtual FirmwareInfo InstalledFirmwareInfo
        {
            get
            {
                return installedFirmwareInfo;
            }
            protected set
            {
                if (value != installedFirmwareInfo)
                {
                    installedFirmwareInfo = value;
                    NotifyPropertyChanged("InstalledFirmwareInfo");
                }
            }
        }

        public virtual FirmwareInfo InstallResultFirmwareInfo
        {
            get
            {
                return installResultFirmwareInfo;
            }
            protected set
            {
                if (value != installResultFirmwareInfo)
                {
                    installResultFirmwareInfo = value;
                    NotifyPropertyChanged("InstallResultFirmwareInfo");
                }
            }
        }

        /// <summary>
        /// The overloads with a FirmwareOption parameter sit beside the bool and parameterless
        /// forms, and each subclass must implement all seven.
        /// </summary>
        public abstract void ReadInstalledFirmwareInfo();
        public abstract void ReadPackagedFirmwareInfo();
        public abstract void Stage(bool bForce);
        public abstract void Install(bool bForce);
        public abstract void ReadInstalledFirmwareInfo(FirmwareOption option);
        public abstract void ReadPackagedFirmwareInfo(FirmwareOption option);
        public abstract void Install(FirmwareOption option);

        /// <summary>
        /// Needs both infos assigned. Installed info may be SUCCESS or NOT_FOUND, but packaged info
        /// must be SUCCESS. So a component with nothing installed yet (NOT_FOUND) and a good
        /// package can install, while a failed installed read cannot.
        /// </summary>
        public virtual bool CanInstall()
        {
            Global.Log.TraceIn();
            if (InstalledFirmwareInfo == default(FirmwareInfo) || PackagedFirmwareInfo == default(FirmwareInfo))
            {
                Global.Log.TraceOut("One of the firmware infos have not been set. Cannot install");
                return false;
            }
            // NOT_FOUND is accepted only on the installed side. A package that reports NOT_FOUND
            // still returns false.
            bool ret = ((InstalledFirmwareInfo.Result == ZALRARIO_RESULT.SUCCESS || InstalledFirmwareInfo.Result == ZALRARIO_RESULT.NOT_FOUND) &&
                        PackagedFirmwareInfo.Result == ZALRARIO_RESULT.SUCCESS);
            Global.Log.TraceOut(ret.ToString());
            return ret;
        }

        /// <summary>
        /// Stricter than CanInstall: both results must be SUCCESS, so a component whose installed
        /// info is NOT_FOUND is never reported as out of date even when CanInstall is true.
        /// </summary>
        public virtual bool OutOfDate()
        {
            Global.Log.TraceIn();
            if (PackagedFirmwareInfo == default(FirmwareInfo) || PackagedFirmwareInfo.Result != ZALRARIO_RESULT.SUCCESS)
            {
                Global.Log.TraceOut("Packaged firmware unavailable.");
                return false;
            }
            if (InstalledFirmwareInfo == default(FirmwareInfo) || InstalledFirmwareInfo.Result != ZALRARIO_RESULT.SUCCESS)
            {
                Global.Log.TraceOut("Installed firmware unavailable.");
                return false;
            }
            // True only when the packaged version compares strictly greater. Equal versions, or an
            // older package, return false.
            bool ret = PackagedFirmwareInfo.Version > InstalledFirmwareInfo.Version;
            Global.Log.TraceOut(ret.ToString());
            return ret;
        }

        /// <summary>
        /// Writes each field of fi at verbose level. fi is dereferenced directly, so callers must
        /// pass an assigned FirmwareInfo.
        /// </summary>
        protected void LogFirmwareInfo(FirmwareInfo fi)
        {
            Global.Log.TraceIn();
            Global.Log.Verbose("Name={0}", fi.Name);
            Global.Log.Verbose("Result={0}", fi.Result);
            Global.Log.Verbose("Version={0}", fi.Version);
            Global.Log.Verbose("Date={0}", fi.Date);
            Global.Log.Verbose("ErrMsg={0}", fi.ErrorMsg);
            Global.Log.TraceOut();
        }
    }
}
