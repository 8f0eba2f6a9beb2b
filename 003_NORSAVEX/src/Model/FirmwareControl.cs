using NORSAVEX.Interface;
using NORSAVEX.Utility;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NORSAVEX.ViewModel;

namespace NORSAVEX.Model
{
    /// <summary>
    /// A firmware reached through a C# plug-in (LibLoader: the IXVEVO.IFirmwareInstall* interfaces,
    /// called by name) or a native library (UnmanagedLibLoader: the ZALRARIO_* exports).
    /// </summary>
    public class FirmwareControl : IFirmwareControl
    {
        private readonly LibLoader _managed;
        private readonly UnmanagedLibLoader _native;
        private IntPtr _handle = IntPtr.Zero;
        private int _interfaceVersion = 2;
        private string _instID = string.Empty;

        internal string DllFileName { get; }

        public FirmwareControl(LibLoader loader, string dllFileName)
        {
            if (loader == null || loader.IsInvalid)
                throw new InvalidOperationException($"{dllFileName} holds no firmware install class.");
            _managed = loader;
            DllFileName = dllFileName;
        }

        public FirmwareControl(UnmanagedLibLoader loader, string dllFileName)
        {
            _native = loader ?? throw new ArgumentNullException(nameof(loader));
            DllFileName = dllFileName;
        }

        public GLResult<bool> SetInstID(string instID, CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                _instID = instID ?? string.Empty;
                int code = 0;
                if (_managed != null)
                {
                    var args = new object[] { _instID };
                    if (_managed.CheckMethodExist("SetInstID", args) && _managed.TryInvoke("SetInstID", args, out var result))
                        code = (int)result;
                }
                else
                {
                    ZALRARIO_SetInstID setInstID = null;
                    try
                    {
                        setInstID = _native.InvokeMethod<ZALRARIO_SetInstID>();
                    }
                    catch (EntryPointNotFoundException)
                    {
                        LoggerHost.Current.Logger.Debug($"[{DllFileName}] has no ZALRARIO_SetInstID.");
                    }
                    code = setInstID?.Invoke(_instID) ?? 0;
                }
                if (code != 0)
                    throw new Exception($"error code:{code}");
                return new GLResult<bool>(true);
            }
            catch (Exception ex)
            {
                LoggerHost.Current.Logger.Error($"[{DllFileName}] Fail to {nameof(SetInstID)}", ex);
                return new GLResult<bool>(ex);
            }
        }

        public GLResult<bool> Initialize(CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                // A second initialise keeps the handle it has: it is finalised once, at Finalize.
                if (_native != null && _handle == IntPtr.Zero)
                {
                    _interfaceVersion = _native.InvokeMethod<ZALRARIO_InterfaceVersion>()();
                    var code = _native.InvokeMethod<ZALRARIO_Initialize>()(ref _handle);
                    if (code != 0)
                        throw new Exception($"error code:{code}");
                }
                return new GLResult<bool>(true);
            }
            catch (Exception ex)
            {
                LoggerHost.Current.Logger.Error($"[{DllFileName}] Fail to {nameof(Initialize)}", ex);
                return new GLResult<bool>(ex);
            }
        }

        public GLResult<bool> Finalize(CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                if (_native != null && _handle != IntPtr.Zero)
                {
                    _native.InvokeMethod<ZALRARIO_Finalize>()(_handle);
                    _handle = IntPtr.Zero;
                }
                return new GLResult<bool>(true);
            }
            catch (Exception ex)
            {
                LoggerHost.Current.Logger.Error($"[{DllFileName}] Fail to {nameof(Finalize)}", ex);
                return new GLResult<bool>(ex);
            }
        }

        public GLResult<FirmwareResult> GetPackagedFirmwareInfo(Version configVersion, CancellationToken token) =>
            Call(token, nameof(GetPackagedFirmwareInfo), () => _managed != null
                ? Managed("PackagedFirmwareInfo", new FirmwareOptionValues(false, false))
                : Native(FirmwareAction.PackagedVersion, false, configVersion));

        public GLResult<FirmwareResult> GetInstalledFirmwareInfo(CancellationToken token) =>
            Call(token, nameof(GetInstalledFirmwareInfo), () => _managed != null
                ? Managed("InstalledFirmwareInfo", new FirmwareOptionValues(false, false))
                : Native(FirmwareAction.InstalledVersion, false, null));

        public GLResult<FirmwareResult> Install(bool forceInstall, CancellationToken token) =>
            Call(token, nameof(Install), () => _managed != null
                ? Managed("Install", new FirmwareOptionValues(false, forceInstall))
                : Native(FirmwareAction.Install, forceInstall, null));

        public GLResult<FirmwareResult> Stage(bool forceInstall, CancellationToken token) =>
            Call(token, nameof(Stage), () => _managed != null
                ? Managed("Stage", new FirmwareOptionValues(true, forceInstall))
                : Native(FirmwareAction.Stage, forceInstall, null));

        public Task<GLResult<bool>> InitializeAsync(int timeoutMin) => RunAsync(Initialize, timeoutMin, nameof(InitializeAsync));

        public Task<GLResult<bool>> FinalizeAsync(int timeoutMin) => RunAsync(Finalize, timeoutMin, nameof(FinalizeAsync));

        public Task<GLResult<FirmwareResult>> GetPackagedFirmwareInfoAsync(Version configVersion, int timeoutMin) =>
            RunAsync(t => GetPackagedFirmwareInfo(configVersion, t), timeoutMin, nameof(GetPackagedFirmwareInfoAsync));

        public Task<GLResult<FirmwareResult>> GetInstalledFirmwareInfoAsync(int timeoutMin) =>
            RunAsync(GetInstalledFirmwareInfo, timeoutMin, nameof(GetInstalledFirmwareInfoAsync));

        public Task<GLResult<FirmwareResult>> InstallAsync(bool forceInstall, int timeoutMin) =>
            RunAsync(t => Install(forceInstall, t), timeoutMin, nameof(InstallAsync));

        public Task<GLResult<FirmwareResult>> StageAsync(bool forceInstall, int timeoutMin) =>
            RunAsync(t => Stage(forceInstall, t), timeoutMin, nameof(StageAsync));

        public void Dispose()
        {
            _managed?.Dispose();
            _native?.Dispose();
        }

        private Task<GLResult<T>> RunAsync<T>(Func<CancellationToken, GLResult<T>> call, int timeoutMin, string name)
        {
            var tokenSource = new CancellationTokenSource();
            var task = Task.Run(() => call(tokenSource.Token), tokenSource.Token);
            return task.WaitAsync(timeoutMin, DllFileName, tokenSource, name);
        }

        /// <summary>Runs a call; a result that is an error is returned as a FirmwareException.</summary>
        private GLResult<FirmwareResult> Call(CancellationToken token, string name, Func<FirmwareResult> call)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                var result = call();
                LoggerHost.Current.Logger.Debug($"[{DllFileName}] {name}: {result}");
                if (result.IsError)
                    throw new FirmwareException(result, $"[{DllFileName}] {name}: {result.Result}, {result.ErrorMsg}");
                return new GLResult<FirmwareResult>(result);
            }
            catch (Exception ex)
            {
                LoggerHost.Current.Logger.Error($"[{DllFileName}] Fail to {name}", ex);
                return new GLResult<FirmwareResult>(ex);
            }
        }

        private struct FirmwareOptionValues
        {
            public readonly bool Stage;
            public readonly bool Force;

            public FirmwareOptionValues(bool stage, bool force)
            {
                Stage = stage;
                Force = force;
            }
        }

        /// <summary>
        /// Calls the plug-in's method in the newest form it has: with a FirmwareOption (2.2), with
        /// force (2.0), or without arguments (1.0, which has no stage).
        /// </summary>
        private FirmwareResult Managed(string method, FirmwareOptionValues values)
        {
            object info;
            var optionArgs = new Dictionary<string, object> { ["stage"] = values.Stage, ["force"] = values.Force, ["PNPDeviceID"] = _instID };
            if (HPInstallFramework.Current.TryCreatFirmwareOption(optionArgs, out var option) &&
                _managed.CheckMethodExist(method, new[] { option }))
            {
                _managed.TryInvoke(method, new[] { option }, out info);
            }
            else if ((method == "Install" || method == "Stage") && _managed.CheckMethodExist(method, new object[] { values.Force }))
            {
                _managed.TryInvoke(method, new object[] { values.Force }, out info);
            }
            else if (method != "Stage")
            {
                _managed.TryInvoke(method, out info);
            }
            else
            {
                return new FirmwareResult(string.Empty, ZALRARIO_RESULT.ZALRARIO_RESULT_FAILED, null, DateTime.Now,
                    "Stage is not supported", ZALRARIO_RESULT.ZALRARIO_RESULT_FAILED);
            }
            return info != null && HPInstallFramework.Current.TryConverterFrom(info, out var result) ? result : FirmwareResult.Empty;
        }

        /// <summary>Calls a native export with the firmware info of this process's bitness.</summary>
        private FirmwareResult Native(FirmwareAction action, bool force, Version version)
        {
            if (AssemblyExtension.Is64BitProcess)
            {
                var info = UnmanagedLibHelper.CreateInstance(_interfaceVersion, force, version);
                switch (action)
                {
                    case FirmwareAction.PackagedVersion: _native.InvokeMethod<ZALRARIO_GetPackagedFirmwareInfo_X64>()(ref info); break;
                    case FirmwareAction.InstalledVersion: _native.InvokeMethod<ZALRARIO_GetInstalledFirmwareInfo_X64>()(ref info); break;
                    case FirmwareAction.Install: _native.InvokeMethod<ZALRARIO_Install_X64>()(ref info); break;
                    default: _native.InvokeMethod<ZALRARIO_Stage_X64>()(ref info); break;
                }
                return FirmwareResult.ParseResultWithVersionCheckX64(info);
            }
            var info86 = UnmanagedLibHelper.CreateInstanceX86(_interfaceVersion, force, version);
            switch (action)
            {
                case FirmwareAction.PackagedVersion: _native.InvokeMethod<ZALRARIO_GetPackagedFirmwareInfo_X86>()(ref info86); break;
                case FirmwareAction.InstalledVersion: _native.InvokeMethod<ZALRARIO_GetInstalledFirmwareInfo_X86>()(ref info86); break;
                case FirmwareAction.Install: _native.InvokeMethod<ZALRARIO_Install_X86>()(ref info86); break;
                default: _native.InvokeMethod<ZALRARIO_Stage_X86>()(ref info86); break;
            }
            return FirmwareResult.ParseResultWithVersionCheckX86(info86);
        }
    }
}
