/*
 * Drives one hub through HubDeviceCore and its IHubControl. Initialize runs fixed steps in order:
 * get the monitor's hub token, attach the control, select the hub with that token, match the
 * firmware configuration, read the package version with retries, check the model and optionally
 * wake the components. A failing step throws the private HubException, which carries an exit code,
 * a language key and a shutdown flag. SetError turns that into a log entry, the stored
 * LastErrorInfo and a MessageHappened event. The schedule, package-version, master-switch and
 * finalize calls reuse the attached control and the saved token.
 */
using NORSAVEX.Interface;
using NORSAVEX.Model;
using NORSAVEX.Presentation;
using NORSAVEX.Utility;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NORSAVEX.ViewModel
{
    /// <summary>
    /// The hub of the monitor being worked on: selects it, matches its firmware configuration, reads
    /// and sets its package version or install schedule, switches it to master and wakes the
    /// monitor's components.
    /// </summary>
    public class HubDeviceViewModel : ViewModelBase
    {
        /// <summary>
        /// Every hub call in this class uses this single timeout, taken from HubControl.
        /// </summary>
        private const int OperationTimeout = HubControl.OperationTimeout;

        private readonly HubDeviceCore _core;
        private readonly LastErrorInfo _lastError = new LastErrorInfo();
        private ITurnOnControl _turnOnControl;
        private GL_HubToken _hubToken;
        /// <summary>
        /// Null means no command-line value was given, so SetScheduleConfig falls back to the
        /// package configuration.
        /// </summary>
        private int? _scheduleUpdateTime;
        private int? _scheduleDetectTime;
        private FWVersion _installedPackageVersion;

        public event EventHandler<MessageEventArgs> MessageHappened;

        /// <summary>No device: the error window's hub.</summary>
        public HubDeviceViewModel()
        {
        }

        public HubDeviceViewModel(HubDeviceCore core)
        {
            // Null is rejected here; only the parameterless constructor leaves _core null, and
            // several members below guard that case with ?.
            _core = core ?? throw new ArgumentNullException(nameof(core));
        }

        /// <summary>The hub library is loaded and the monitors found: it must be finalized and disposed at exit.</summary>
        public bool IsReady => _core.IsInitializedSafe() && !_core.IsDisposed;

        public uint MonitorCount => _core.MonitorCountSafe();

        public FirmwareCollectionPackageRawData FwListConfig { get; private set; }

        public int CombinationID { get; private set; }

        public FWVersion InstalledPackageVersion
        {
            get => _installedPackageVersion;
            private set
            {
                _installedPackageVersion = value;
                NotifyPropertyChanged(nameof(InstalledPackageVersion));
            }
        }

        /// <summary>The package version that the matched firmware configuration brings.</summary>
        public Version PackageVersion => FwListConfig?.PackageVersion;

        /// <summary>
        /// A missing link anywhere in the configuration chain counts as ModelNameCheck true, so the
        /// model check runs; only an explicit false skips it.
        /// </summary>
        public bool SkipMatchModelName => !(_core?.PackageConfig?.DeviceInfo?.ModelNameCheck ?? true);

        public int RetryCount => _core?.RetryCount ?? 0;

        public int RetryDelayTime => _core?.RetryDelayTime ?? 0;

        /// <summary>
        /// Without a package configuration the stage option is hidden.
        /// </summary>
        public bool HideStageOption => _core?.PackageConfig?.HideStageRadio ?? true;

        /// <summary>
        /// True when nothing has been read yet or the installed version compares unequal to the
        /// package's, whether older or newer; equal versions leave nothing to write.
        /// </summary>
        public bool CanUpdatePackageVersion => IsReady && FwListConfig != null && PackageVersion != null &&
                                              (InstalledPackageVersion == null || InstalledPackageVersion.CompareTo(PackageVersion) != 0);

        /// <summary>
        /// Null while there is no core; GetHubInstID and Finalize check for that case.
        /// </summary>
        private IHubControl Control => _core?.Control;

        /// <summary>
        /// Attaches the hub library, selects monitor monitorIndex, matches its firmware
        /// configuration, reads its package version, checks its model and wakes its components. In unit-test mode, takes the first
        /// configuration without hardware.
        /// </summary>
        public async Task<bool> Initialize(bool isUnitTest, int monitorIndex)
        {
            // The previous error is cleared so that GetLastError reports only this attempt.
            _lastError.ResetError();
            try
            {
                // Unit-test mode takes the first hardware combination and its configuration and
                // touches no hub, so InstalledPackageVersion and the turn-on control stay unset.
                // An empty combination list makes First throw, which ends as UNKNOWN below.
                if (isUnitTest)
                {
                    var first = FirmareConfigProvider.Current.PackageConfig.HWCombinationIDs.First();
                    FwListConfig = FirmareConfigProvider.Current.FirmwareConfigs[first.FWConfigPath];
                    CombinationID = first.Value;
                    return true;
                }

                // With no initialized core there is nothing to talk to, so this is reported as
                // device not detected.
                if (!_core.IsInitializedSafe())
                    throw new HubException(UpdateCapacityExitCode.ERROR_CANNOT_DETECT_DEVICE, "Status_DeviceNotDetected");

                // The token identifies the hub of monitor monitorIndex and is kept for
                // SetParameter and for later GetHubInstID calls.
                var token = _core.GetHubToken(monitorIndex);
                if (!token.IsSuccess)
                    throw new HubException(UpdateCapacityExitCode.ERROR_CANNOT_DETECT_DEVICE, "Status_DeviceNotDetected", token.Exception);
                _hubToken = token.Data;

                var attached = await Control.InitializeAsync(OperationTimeout);
                if (!attached.IsSuccess)
                    throw new HubException(UpdateCapacityExitCode.ERROR_CANNOT_CONNECT_DEVICE, "Error_NotConnected", attached.Exception);

                // The token is passed to the control only after attaching; matching and version
                // reads follow this step.
                var selected = Control.SetParameter(new GL_PARAMETER { hubToken = _hubToken });
                if (!selected.IsSuccess)
                    throw new HubException(UpdateCapacityExitCode.ERROR_CANNOT_CONNECT_DEVICE, "Error_NotConnected", selected.Exception);

                // A match failure is a package mismatch, not a connection problem, so it carries
                // ERROR_WRONG_XML_PACKAGE and asks for shutdown.
                var match = await _core.MatchFirmwareConfigAsync();
                if (!match.IsSuccess)
                    throw new HubException(UpdateCapacityExitCode.ERROR_WRONG_XML_PACKAGE, "Error_Configuration", match.Exception, true);
                FwListConfig = match.Data.Config;
                CombinationID = match.Data.CombinationID;

                // The method group is bound to a Func so that RetryOnFaultAsync can call it again.
                // The retry gets RetryCount and RetryDelayTime from the core, DllName and the name
                // of this method.
                Func<int, Task<GLResult<FWVersion>>> getPackageVersion = Control.GetPackageVersionAsync;
                var version = await getPackageVersion.RetryOnFaultAsync(OperationTimeout, RetryCount, RetryDelayTime, DllName, nameof(Initialize));
                if (!version.IsSuccess)
                    throw new HubException(UpdateCapacityExitCode.ERROR_CANNOT_CONNECT_DEVICE, "Error_NotConnected", version.Exception);
                // Setting the property raises its change notification, which also affects
                // CanUpdatePackageVersion.
                InstalledPackageVersion = version.Data;

                if (!SkipMatchModelName)
                {
                    var model = await Control.GetModelNameAsync(OperationTimeout);
                    // The model must equal the configured name exactly, because string != compares
                    // ordinally. A failed read and a mismatch both end as a configuration error
                    // with shutdown, and a mismatch carries no inner exception.
                    if (!model.IsSuccess || model.Data != _core.PackageConfig.DeviceInfo.ModelName)
                        throw new HubException(UpdateCapacityExitCode.ERROR_WRONG_XML_PACKAGE, "Error_Configuration", model.Exception, true);
                }

                // Without TurnOnEnable, _turnOnControl stays null and WakeComponents does nothing.
                if (FwListConfig.TurnOnEnable)
                {
                    // The turn-on library path is built from the configuration's Path64 and Path86
                    // entries.
                    var path = new PlatformPath("Turn-On", FwListConfig.TurnOnControl.Path64, FwListConfig.TurnOnControl.Path86);
                    // A turn-on library that cannot be created is a package fault:
                    // ERROR_WRONG_DLL_PACKAGE with shutdown.
                    if (!ControlBuildManager.Current.TryCreate(path, out _turnOnControl))
                        throw new HubException(UpdateCapacityExitCode.ERROR_WRONG_DLL_PACKAGE, "Error_Configuration", null, true);
                    await WakeComponents(true);
                }

                return true;
            }
            catch (HubException ex)
            {
                // The inner exception, when there is one, is the failure reported by the step, so
                // it is logged and stored in place of the wrapper.
                SetError(ex.ExitCode, ex.MessageKey, ex.IsShutdown, ex.InnerException ?? ex);
            }
            catch (Exception ex)
            {
                // Anything not raised as HubException is unexpected, so it gets exit code UNKNOWN
                // and asks for shutdown.
                SetError(UpdateCapacityExitCode.UNKNOWN, "Error_Unexpected", true, ex);
            }
            return false;
        }

        /// <summary>The schedule from -su= and -sd=, else from the package configuration.</summary>
        public void InitScheduleConfig(int? scheduleUpdateTime, int? scheduleDetectTime)
        {
            // The values are stored as given; nulls are resolved only when SetScheduleConfig runs.
            _scheduleUpdateTime = scheduleUpdateTime;
            _scheduleDetectTime = scheduleDetectTime;
        }

        /// <summary>Sets (enable) or clears the hub's install schedule for the package version.</summary>
        public async Task<bool> SetScheduleConfig(bool enable)
        {
            // ?? binds tighter than ?:, so when enabling the value comes from the command line,
            // then the package configuration, then 0; disabling always sends 0. Example: with no
            // -su= and a configured update time of 30, the update time is 30.
            int update = enable ? _scheduleUpdateTime ?? _core?.PackageConfig?.ScheduleUpdateTime ?? 0 : 0;
            int detect = enable ? _scheduleDetectTime ?? _core?.PackageConfig?.ScheduleDetectTime ?? 0 : 0;
            // Clearing the schedule sends FWVersion.Empty instead of the package version.
            var version = enable ? new FWVersion(PackageVersion, null) : new FWVersion(FWVersion.Empty, null);
            var result = await Control.SetScheduleConfigAsync(update, detect, version, OperationTimeout);
            // A schedule failure is recorded without asking for shutdown.
            if (!result.IsSuccess)
                SetError(UpdateCapacityExitCode.ERROR_CANNOT_CONNECT_DEVICE, "Error_SetStageConfig", false, result.Exception);
            return result.IsSuccess;
        }

        /// <summary>Writes the package version of the matched configuration to the hub.</summary>
        public async Task<bool> SetPackageVersion()
        {
            var version = new FWVersion(PackageVersion, null);
            var result = await Control.SetPackageVersionAsync(version, OperationTimeout);
            if (!result.IsSuccess)
            {
                SetError(UpdateCapacityExitCode.ERROR_CANNOT_CONNECT_DEVICE, "Error_UpdatePackageVersion", false, result.Exception);
                return false;
            }
            // The cached version changes only after the hub has accepted the write, and setting it
            // raises the change notification.
            InstalledPackageVersion = version;
            return true;
        }

        public async Task WakeComponents(bool enable)
        {
            // No turn-on control means the configuration did not enable one or Initialize has not
            // reached that step.
            if (_turnOnControl == null)
                return;
            var result = await _turnOnControl.WakeComponentsAsync(enable, OperationTimeout);
            // A wake failure is only logged; it does not set the last error.
            if (!result.IsSuccess)
                LoggerHost.Current.Logger.Warn($"Fail to wake the components: {enable}");
        }

        /// <summary>Makes the monitor's hub (and, when asked, its down port) master after a firmware install.</summary>
        public async Task ResetMaster(bool switchMaster, bool switchDownPort)
        {
            // When both switches are requested, the hub switch completes before the down-port
            // switch starts.
            if (switchMaster)
                await Control.SwitchHubToMasterAsync(OperationTimeout);
            if (switchDownPort)
                await Control.SwitchDownPortToMasterHubAsync(OperationTimeout);
        }

        public GLResult<InstID> GetHubInstID(uint portAddress)
        {
            // Without a control the call returns a result holding an empty InstID and does not
            // reach the hub.
            if (Control == null)
                return new GLResult<InstID>(new InstID { value = string.Empty });
            // Uses the token saved by Initialize, and the call cannot be cancelled.
            return Control.GetHubInstID(_hubToken, portAddress, CancellationToken.None);
        }

        public Task<GLResult<string>> GetSerialNumberAsync() => Control.GetSerialNumberAsync(OperationTimeout);

        public async Task Finalize()
        {
            // Finalize is skipped when there is no core.
            if (Control != null)
                await Control.FinalizeAsync(OperationTimeout);
        }

        public LastErrorInfo GetLastError() => _lastError.GetLastError();

        protected override void DisposeManagedResources()
        {
            // The turn-on control is disposed first, then the core.
            _turnOnControl?.Dispose();
            _core?.Dispose();
            base.DisposeManagedResources();
        }

        /// <summary>
        /// Path86 is used when Path64 is null, and only the file name is kept; for example, a
        /// Path86 of x86\hub.dll gives hub.dll.
        /// </summary>
        private string DllName => _core?.CurrentHub == null ? "Hub" : System.IO.Path.GetFileName(_core.CurrentHub.Path64 ?? _core.CurrentHub.Path86);

        private void SetError(UpdateCapacityExitCode exitCode, string messageKey, bool isShutdown, Exception ex)
        {
            // The key is localized for the user, while the log line keeps the raw key.
            var message = LanguageProvider.Current[messageKey];
            LoggerHost.Current.Logger.Error($"[Hub] {messageKey}", ex);
            _lastError.SetError(message, exitCode, isShutdown, ex);
            // Listeners receive the same localized text that is stored in the last error.
            MessageHappened?.Invoke(this, new MessageEventArgs(message));
        }

        /// <summary>
        /// Carries what SetError needs from a failing step to the single catch in Initialize; the
        /// base message is the language key.
        /// </summary>
        private class HubException : Exception
        {
            public UpdateCapacityExitCode ExitCode { get; }
            public string MessageKey { get; }
            public bool IsShutdown { get; }

            /// <summary>
            /// isShutdown defaults to false, so only the steps that pass true ask for shutdown.
            /// </summary>
            public HubException(UpdateCapacityExitCode exitCode, string messageKey, Exception inner = null, bool isShutdown = false)
                : base(messageKey, inner)
            {
                ExitCode = exitCode;
                MessageKey = messageKey;
                IsShutdown = isShutdown;
            }
        }
    }
}
