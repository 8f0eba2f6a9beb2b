/*
 * Wraps a native firmware-update DLL that exports plain C functions, so the rest of the program
 * can treat it like the managed firmware wrappers. Load must run first. It loads the library,
 * binds each named export to a Cdecl delegate field, and calls the initialize export, which fills
 * the handle that the finalizer later passes back before freeing the library. Each read, install
 * or stage call builds a fixed-layout info struct and sets its size field from the DLL's reported
 * interface version. It then runs the native call on a worker task with a timeout and converts the
 * filled struct into a FirmwareInfo stored on the base class.
 */
using AdvLogger;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace IXVEVO
{
    public class FirmwareC : IFirmware
    {
        #region DLL Interface
        /// <summary>
        /// Every delegate in this region is Cdecl and mirrors one export that Load looks up by its
        /// exact name. Changing a signature here changes how arguments are marshalled to the DLL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ZALRARIO_Finalize([In] IntPtr handle);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ZALRARIO_GetInstalledFirmwareInfo(ref ZALRARIO_FIRMWARE_INFO_2 fi);

        /// <summary>
        /// Three 4-byte ints with Pack = 1, so the struct occupies 12 bytes in the native layout.
        /// ToFirmwareInfo turns it into a DateTime, which throws for values such as month 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        private struct ZALRARIO_FIRMWARE_DATE
        {
            public int year;
            public int month;
            public int day;
        }

        /// <summary>
        /// Layout for interface version 1. It is never passed to the DLL itself; only its
        /// marshalled size is used, to fill the size field of an INFO_2 struct when the DLL reports
        /// version 1. The strings are inline UTF-16 buffers of 256 and 1024 chars, so 512 and 2048
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        private struct ZALRARIO_FIRMWARE_INFO_1
        {
            public UIntPtr size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public String name;
            public ZALRARIO_RESULT result;
            public ZALRARIO_FIRMWARE_VERSION version;
            public ZALRARIO_FIRMWARE_DATE date;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
            public String errMsg;
        }

        /// <summary>
        /// Layout actually passed to every native call. It matches INFO_1 field for field and adds
        /// bForce at the end, so with Pack = 1 its marshalled size is exactly 4 bytes larger, and
        /// the size field is what tells the two apart. Field order and types must stay in step with
        /// the DLL's sequential layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        private struct ZALRARIO_FIRMWARE_INFO_2
        {
            public UIntPtr size;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public String name;
            public ZALRARIO_RESULT result;
            public ZALRARIO_FIRMWARE_VERSION version;
            public ZALRARIO_FIRMWARE_DATE date;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
            public String errMsg;
            /// <summary>
            /// Nonzero means force. Install and Stage set it to 1 or 0 from their boolean input,
            /// and the read methods leave it 0.
            /// </summary>
            public int bForce;
        }


        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ZALRARIO_GetPackagedFirmwareInfo(ref ZALRARIO_FIRMWARE_INFO_2 fi);

        /// <summary>
        /// Four ints copied in order into FirmwareVersion by ToFirmwareInfo and logged as
        /// major.minor.build.revision.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        private struct ZALRARIO_FIRMWARE_VERSION
        {
            public int major;
            public int minor;
            public int build;
            public int revision;
        }

        /// <summary>
        /// Load treats any return other than 0 as failure. The handle is written through the ref
        /// argument into InitHandle.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ZALRARIO_Initialize(ref IntPtr handle);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ZALRARIO_Install(ref ZALRARIO_FIRMWARE_INFO_2 fi);

        /// <summary>
        /// The value it returns chooses which struct size the read and install methods report: 1
        /// selects the INFO_1 size, while 2 or anything else selects the INFO_2 size.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ZALRARIO_InterfaceVersion();

        /// <summary>
        /// Optional export: when it is absent, Load clears haveStage instead of failing.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ZALRARIO_Stage(ref ZALRARIO_FIRMWARE_INFO_2 fi);
        #endregion
        private ZALRARIO_InterfaceVersion InterfaceVersion;

        private ZALRARIO_Initialize InitializeDll;
        private ZALRARIO_Finalize FinalizeDll;
        private ZALRARIO_GetPackagedFirmwareInfo GetPackagedFirmwareInfo;
        private ZALRARIO_GetInstalledFirmwareInfo GetInstalledFirmwareInfo;
        private ZALRARIO_Install InstallDll;
        private ZALRARIO_Stage StageDll;

        /// <summary>
        /// Filled by the DLL's initialize call in Load and handed back unchanged to its finalize
        /// call in the finalizer. It stays default (zero) until then.
        /// </summary>
        private IntPtr InitHandle;

        /// <summary>
        /// Module handle from LoadLibrary. It is zero when Load was never called or failed at its
        /// first step, in which case the finalizer skips FreeLibrary.
        /// </summary>
        private IntPtr Library;

        /// <summary>
        /// Starts true and is cleared by Load when the stage export cannot be bound. Loader
        /// combines it across all native DLLs.
        /// </summary>
        public bool haveStage;
        public FirmwareC(FirmwareVersion fv, bool optional = false, string displayName = "", bool shutdownUpdate = false)
            : base(fv, optional, displayName, shutdownUpdate, "")
        {
            this.haveStage = true;
            this.InitHandle = default(IntPtr);
        }

        /// <summary>
        /// Runs on the finalizer thread. The DLL's finalize function is called before FreeLibrary
        /// because the delegate points into the library's code, which may be unmapped once the
        /// library is freed. FinalizeDll is non-null whenever Load got as far as binding it.
        /// </summary>
        ~FirmwareC()
        {
            Global.Log.TraceIn();

            if (this.FinalizeDll != null)
            {
                this.FinalizeDll(this.InitHandle);
            }

            if (this.Library != IntPtr.Zero)
            {
                if (!NativeMethods.FreeLibrary(this.Library))
                {
                    Global.Log.Error("Error freeing library");
                }
            }


            Global.Log.TraceOut();
        }

        /// <summary>
        /// Dumps every raw field except size and bForce at verbose level, so a conversion problem
        /// in ToFirmwareInfo can be compared with what the DLL wrote.
        /// </summary>
        private void LogZALRARIOFirmareInfo(ZALRARIO_FIRMWARE_INFO_2 hfi)
        {
            Global.Log.TraceIn();
            Global.Log.Verbose("Name={0}", hfi.name);
            Global.Log.Verbose("Result={0}", hfi.result);
            Global.Log.Verbose("Version={0}.{1}.{2}.{3}", hfi.version.major, hfi.version.minor, hfi.version.build, hfi.version.revision);
            Global.Log.Verbose("Date={0}-{1}-{2}", hfi.date.year, hfi.date.month, hfi.date.day);
            Global.Log.Verbose("ErrMsg={0}", hfi.errMsg);

            Global.Log.TraceOut();
        }

        /// <summary>
        /// Copies the native struct into a FirmwareInfo. Name, result and error message are copied
        /// directly. Version and date are built in separate try blocks, so a bad value in one does
        /// not lose the other; a failure only logs a warning and leaves that property at its
        /// initial value. For example, a struct still zeroed after a timeout has date 0-0-0, which
        /// makes the DateTime constructor throw, so Date is skipped while Result still reads
        /// TIMEOUT.
        /// </summary>
        private FirmwareInfo ToFirmwareInfo(ZALRARIO_FIRMWARE_INFO_2 hfi)
        {
            Global.Log.TraceIn();
            LogZALRARIOFirmareInfo(hfi);
            FirmwareInfo fi = new FirmwareInfo();

            fi.Name = hfi.name;
            fi.Result = hfi.result;
            try
            {
                fi.Version = new FirmwareVersion(hfi.version.major, hfi.version.minor, hfi.version.build, hfi.version.revision);
            }
            catch (Exception e)
            {
                Global.Log.Warning("Exception caught building version");
                Global.LogException(e);
            }

            try
            {
                fi.Date = new DateTime(hfi.date.year, hfi.date.month, hfi.date.day);
            }
            catch (Exception e)
            {
                Global.Log.Warning("Exception caught building date");
                Global.LogException(e);
            }
            fi.ErrorMsg = hfi.errMsg;


            this.LogFirmwareInfo(fi);
            Global.Log.TraceOut();
            return fi;
        }
        /// <summary>
        /// Returns false at the first step that fails, and nothing loaded so far is released here;
        /// Library is freed by the finalizer. Every export except the stage one is required.
        /// Initialize is called last, only after all required exports are bound, so InitHandle is
        /// filled only for a fully bound DLL.
        /// </summary>
        public bool Load(String dllPath)
        {
            Global.Log.TraceIn();
            Global.Log.Verbose("Loading DLL {0}", dllPath);

            // Load the DLL
            this.Library = NativeMethods.LoadLibrary(dllPath);
            if (this.Library == IntPtr.Zero)
            {
                // Read right after the failing call, before any other call can overwrite the
                // thread's last error.
                int hr = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to load {0}. Win32Error={1}", dllPath, hr);
                Global.Log.TraceOut("False");
                return false;
            }

            // ZALRARIO_InterfaceVersion
            IntPtr pfnInterfaceVersion = NativeMethods.GetProcAddress(this.Library, "ZALRARIO_InterfaceVersion");
            if (pfnInterfaceVersion == IntPtr.Zero)
            {
                int hr = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to get ZALRARIO_InterfaceVersion proc address for {0}. Win32Error={1}", dllPath, hr);
                Global.Log.TraceOut("False");
                return false;
            }
            this.InterfaceVersion = (ZALRARIO_InterfaceVersion)Marshal.GetDelegateForFunctionPointer(pfnInterfaceVersion, typeof(ZALRARIO_InterfaceVersion));
            if (this.InterfaceVersion == null)
            {
                Global.Log.Error("Failed to get ZALRARIO_InterfaceVersion function pointer for {0}", dllPath);
                Global.Log.TraceOut("False");
                return false;
            }

            // ZALRARIO_Initialize
            IntPtr pfnInitialize = NativeMethods.GetProcAddress(this.Library, "ZALRARIO_Initialize");
            if (pfnInitialize == IntPtr.Zero)
            {
                int hr = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to get ZALRARIO_Initialize proc address for {0}. Win32Error={1}", dllPath, hr);
                Global.Log.TraceOut("False");
                return false;
            }
            this.InitializeDll = (ZALRARIO_Initialize)Marshal.GetDelegateForFunctionPointer(pfnInitialize, typeof(ZALRARIO_Initialize));
            if (this.InitializeDll == null)
            {
                Global.Log.Error("Failed to get ZALRARIO_Initialize function pointer for {0}", dllPath);
                Global.Log.TraceOut("False");
                return false;
            }

            // ZALRARIO_Finalize
            IntPtr pfnFinalize = NativeMethods.GetProcAddress(this.Library, "ZALRARIO_Finalize");
            if (pfnFinalize == IntPtr.Zero)
            {
                int hr = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to get ZALRARIO_Finalize proc address for {0}. Win32Error={1}", dllPath, hr);
                Global.Log.TraceOut("False");
                return false;
            }
            this.FinalizeDll = (ZALRARIO_Finalize)Marshal.GetDelegateForFunctionPointer(pfnFinalize, typeof(ZALRARIO_Finalize));
            if (this.FinalizeDll == null)
            {
                Global.Log.Error("Failed to get ZALRARIO_Finalize function pointer for {0}", dllPath);
                Global.Log.TraceOut("False");
                return false;
            }

            // ZALRARIO_GetPackagedFirmwareInfo
            IntPtr pfnGetPackaged = NativeMethods.GetProcAddress(this.Library, "ZALRARIO_GetPackagedFirmwareInfo");
            if (pfnGetPackaged == IntPtr.Zero)
            {
                int hr = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to get ZALRARIO_GetPackagedFirmwareInfo proc address for {0}. Win32Error={1}", dllPath, hr);
                Global.Log.TraceOut("False");
                return false;
            }
            this.GetPackagedFirmwareInfo = (ZALRARIO_GetPackagedFirmwareInfo)Marshal.GetDelegateForFunctionPointer(pfnGetPackaged, typeof(ZALRARIO_GetPackagedFirmwareInfo));
            if (this.GetPackagedFirmwareInfo == null)
            {
                Global.Log.Error("Failed to get ZALRARIO_GetPackagedFirmwareInfo function pointer for {0}", dllPath);
                Global.Log.TraceOut("False");
                return false;
            }

            // ZALRARIO_GetInstalledFirmwareInfo
            IntPtr pfnGetInstalled = NativeMethods.GetProcAddress(this.Library, "ZALRARIO_GetInstalledFirmwareInfo");
            if (pfnGetInstalled == IntPtr.Zero)
            {
                int hr = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to get ZALRARIO_GetInstalledFirmwareInfo proc address for {0}. Win32Error={1}", dllPath, hr);
                Global.Log.TraceOut("False");
                return false;
            }
            this.GetInstalledFirmwareInfo = (ZALRARIO_GetInstalledFirmwareInfo)Marshal.GetDelegateForFunctionPointer(pfnGetInstalled, typeof(ZALRARIO_GetInstalledFirmwareInfo));
            if (this.GetInstalledFirmwareInfo == null)
            {
                Global.Log.Error("Failed to get ZALRARIO_GetInstalledFirmwareInfo function pointer for {0}", dllPath);
                Global.Log.TraceOut("False");
                return false;
            }

            // ZALRARIO_Install
            IntPtr pfnInstall = NativeMethods.GetProcAddress(this.Library, "ZALRARIO_Install");
            if (pfnInstall == IntPtr.Zero)
            {
                int hr = Marshal.GetLastWin32Error();
                Global.Log.Error("Failed to get ZALRARIO_Install proc address for {0}. Win32Error={1}", dllPath, hr);
                Global.Log.TraceOut("False");
                return false;
            }
            this.InstallDll = (ZALRARIO_Install)Marshal.GetDelegateForFunctionPointer(pfnInstall, typeof(ZALRARIO_Install));
            if (this.InstallDll == null)
            {
                Global.Log.Error("Failed to get ZALRARIO_Install function pointer for {0}", dllPath);
                Global.Log.TraceOut("False");
                return false;
            }

            // ZALRARIO_Stage
            IntPtr pfnStage = NativeMethods.GetProcAddress(this.Library, "ZALRARIO_Stage");
            if (pfnStage == IntPtr.Zero)
            {
                int hr = Marshal.GetLastWin32Error();
                Global.Log.Warning("Failed to get ZALRARIO_Stage proc address for {0}. Win32Error={1}", dllPath, hr);
                Global.Log.TraceOut("False");
                this.haveStage = false;
            }
            else
            {
                this.StageDll = (ZALRARIO_Stage)Marshal.GetDelegateForFunctionPointer(pfnStage, typeof(ZALRARIO_Stage));
                if (StageDll == null)
                {
                    Global.Log.Warning("Failed to get ZALRARIO_Stage function pointer for {0}", dllPath);
                    Global.Log.TraceOut("False");
                    this.haveStage = false;
                }
            }

            // A nonzero return is failure. The delegates stay bound, so the finalizer still calls
            // finalize for this instance.
            int result = this.InitializeDll(ref this.InitHandle);
            if (result != 0)
            {
                Global.Log.Error("Initialize() returned error for {0}", dllPath);
                Global.Log.TraceOut("False");
                return false;
            }

            Global.Log.TraceOut("True");
            return true;
        }

        /// <summary>
        /// Sets InstalledFirmwareInfo. The interface version is queried on every call rather than
        /// cached.
        /// </summary>
        public override void ReadInstalledFirmwareInfo()
        {
            Global.Log.TraceIn();

            ZALRARIO_FIRMWARE_INFO_2 installedFi = new ZALRARIO_FIRMWARE_INFO_2();
            // Version 1 gets the size of the older layout, which is 4 bytes smaller because it has
            // no bForce field. Version 2 and any unknown version get the full INFO_2 size.
            switch (this.InterfaceVersion())
            {
                case 1:
                    {
                        installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_1));
                        break;
                    }
                case 2:
                    {
                        installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_2));
                        break;
                    }
                default:
                    {
                        installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_2));
                        break;
                    }
            }

            // The lambda captures installedFi itself, so the native call fills the same variable
            // that is converted below. If the wait times out, Result is overwritten with TIMEOUT
            // and the other fields are converted as they stand.
            Task t = Task.Run(() => GetInstalledFirmwareInfo(ref installedFi));
            if(!t.Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_INSTALLEDFIRMWAREINFO)))
            {
                installedFi.result = ZALRARIO_RESULT.TIMEOUT;
            }

            this.InstalledFirmwareInfo = ToFirmwareInfo(installedFi);
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Same steps as ReadInstalledFirmwareInfo, but it calls the packaged-info export, uses the
        /// packaged-info timeout and stores the result in PackagedFirmwareInfo.
        /// </summary>
        public override void ReadPackagedFirmwareInfo()
        {
            Global.Log.TraceIn();

            ZALRARIO_FIRMWARE_INFO_2 packagedFi = new ZALRARIO_FIRMWARE_INFO_2();
            switch (this.InterfaceVersion())
            {
                case 1:
                    {
                        packagedFi.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_1));
                        break;
                    }
                case 2:
                    {
                        packagedFi.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_2));
                        break;
                    }
                default:
                    {
                        packagedFi.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_2));
                        break;
                    }
            }

            Task t = Task.Run(() => GetPackagedFirmwareInfo(ref packagedFi));
            if (!t.Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_PACKAGEDFIRMWAREINFO)))
            {
                packagedFi.result = ZALRARIO_RESULT.TIMEOUT;
            }

            this.PackagedFirmwareInfo = ToFirmwareInfo(packagedFi);
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Reports the outcome through InstallResultFirmwareInfo. Nothing is returned, and a
        /// timeout shows only as Result being TIMEOUT.
        /// </summary>
        public override void Install(bool bForce)
        {
            Global.Log.TraceIn();


            ZALRARIO_FIRMWARE_INFO_2 installedFi = new ZALRARIO_FIRMWARE_INFO_2();
            switch (this.InterfaceVersion())
            {
                case 1:
                    {
                        installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_1));
                        break;
                    }
                case 2:
                    {
                        installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_2));
                        break;
                    }
                default:
                    {
                        installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_2));
                        break;
                    }
            }

            // Written for every interface version. With version 1 the size field covers only the
            // INFO_1 fields, which end before bForce.
            installedFi.bForce = bForce ? 1 : 0;

            Task t = Task.Run(() => InstallDll(ref installedFi));
            if (!t.Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_INSTALL)))
            {
                installedFi.result = ZALRARIO_RESULT.TIMEOUT;
            }

            this.InstallResultFirmwareInfo = ToFirmwareInfo(installedFi);

            Global.Log.TraceOut();
        }

        /// <summary>
        /// Always sends the INFO_2 size without asking for the interface version, and waits with
        /// the install timeout. Requires that Load bound the stage export (haveStage true), since
        /// StageDll is otherwise null. The outcome goes to InstallResultFirmwareInfo, the same
        /// property Install writes, so a later Install replaces it.
        /// </summary>
        public override void Stage(bool bForce)
        {
            Global.Log.TraceIn();


            ZALRARIO_FIRMWARE_INFO_2 stagedFi = new ZALRARIO_FIRMWARE_INFO_2();

            stagedFi.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_2));

            stagedFi.bForce = bForce ? 1 : 0;
            Task t = Task.Run(() => StageDll(ref stagedFi));
            if (!t.Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_INSTALL)))
            {
                stagedFi.result = ZALRARIO_RESULT.TIMEOUT;
            }

            this.InstallResultFirmwareInfo = ToFirmwareInfo(stagedFi);

            Global.Log.TraceOut();
        }

        /// <summary>
        /// Follows the same steps as the parameterless ReadInstalledFirmwareInfo and sets
        /// InstalledFirmwareInfo.
        /// </summary>
        public override void ReadInstalledFirmwareInfo(FirmwareOption option)
        {
            Global.Log.TraceIn();

            ZALRARIO_FIRMWARE_INFO_2 installedFi = new ZALRARIO_FIRMWARE_INFO_2();
            switch (this.InterfaceVersion())
            {
                case 1:
                    {
                        installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_1));
                        break;
                    }
                case 2:
                    {
                        installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_2));
                        break;
                    }
                default:
                    {
                        installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_2));
                        break;
                    }
            }

            Task t = Task.Run(() => GetInstalledFirmwareInfo(ref installedFi));
            if (!t.Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_INSTALLEDFIRMWAREINFO)))
            {
                installedFi.result = ZALRARIO_RESULT.TIMEOUT;
            }

            this.InstalledFirmwareInfo = ToFirmwareInfo(installedFi);

            Global.Log.TraceOut();
        }

        /// <summary>
        /// Same as Install(bool), with the force flag taken from option.force.
        /// </summary>
        public override void Install(FirmwareOption option)
        {
            Global.Log.TraceIn();

            ZALRARIO_FIRMWARE_INFO_2 installedFi = new ZALRARIO_FIRMWARE_INFO_2();
            switch (this.InterfaceVersion())
            {
                case 1:
                    {
                        installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_1));
                        break;
                    }
                case 2:
                    {
                        installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_2));
                        break;
                    }
                default:
                    {
                        installedFi.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_2));
                        break;
                    }
            }

            installedFi.bForce = option.force ? 1 : 0;

            Task t = Task.Run(() => InstallDll(ref installedFi));
            if (!t.Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_INSTALL)))
            {
                installedFi.result = ZALRARIO_RESULT.TIMEOUT;
            }

            this.InstallResultFirmwareInfo = ToFirmwareInfo(installedFi);

            Global.Log.TraceOut();
        }

        /// <summary>
        /// Follows the same steps as the parameterless ReadPackagedFirmwareInfo and sets
        /// PackagedFirmwareInfo.
        /// </summary>
        public override void ReadPackagedFirmwareInfo(FirmwareOption option)
        {
            Global.Log.TraceIn();

            ZALRARIO_FIRMWARE_INFO_2 packagedFi = new ZALRARIO_FIRMWARE_INFO_2();
            switch (this.InterfaceVersion())
            {
                case 1:
                    {
                        packagedFi.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_1));
                        break;
                    }
                case 2:
                    {
                        packagedFi.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_2));
                        break;
                    }
                default:
                    {
                        packagedFi.size = (UIntPtr)Marshal.SizeOf(typeof(ZALRARIO_FIRMWARE_INFO_2));
                        break;
                    }
            }

            Task t = Task.Run(() => GetPackagedFirmwareInfo(ref packagedFi));
            if (!t.Wait(TimeSpan.FromMinutes(TIMEOUT_MINUTES_PACKAGEDFIRMWAREINFO)))
            {
                packagedFi.result = ZALRARIO_RESULT.TIMEOUT;
            }

            this.PackagedFirmwareInfo = ToFirmwareInfo(packagedFi);

            Global.Log.TraceOut();
        }
    }
}
