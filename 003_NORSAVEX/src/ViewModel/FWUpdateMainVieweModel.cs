/*
 * Wraps a single MonitorVieweModel, created as monitor 0, and passes firmware work through to it.
 * Init must run first: it builds the monitor, subscribes to its property changes, hands over the
 * package versions and loads the firmware configuration. It sets IsReady only when loading does
 * not end in error. InitDevices, InstallFirmware and FinalizeDevice then delegate to that monitor,
 * and CheckVersion turns its states into an exit code. Non-empty status details from the monitor
 * are raised again as MessageHappened, and disposal removes the subscription.
 */
using NORSAVEX.Model;
using NORSAVEX.Presentation;
using NORSAVEX.Utility;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace NORSAVEX.ViewModel
{
    /// <summary>
    /// The firmware items of the single monitor. Reading and installing them is the process of
    /// MonitorVieweModel, which this view model runs for monitor 0.
    /// </summary>
    public class FWUpdateMainVieweModel : ViewModelBase
    {
        private readonly LastErrorInfo _lastError = new LastErrorInfo();
        private MonitorVieweModel _monitor;

        public event EventHandler<MessageEventArgs> MessageHappened;

        /// <summary>
        /// A new array is built from the monitor's items on every read; before Init it is empty.
        /// </summary>
        public FWUpdateItemVieweModel[] UpdateItemArray => _monitor?.UpdateItems.ToArray() ?? new FWUpdateItemVieweModel[0];

        public bool IsReady { get; private set; }

        public bool ForceAllowed => _monitor?.ForceAllowed ?? false;

        public bool DisableStageOption => _monitor?.DisableStageOption ?? true;

        /// <summary>
        /// The length test matters because All over no items returns true; without it an empty list
        /// would claim schedule support.
        /// </summary>
        public bool HasSupportSchedule => UpdateItemArray.Length > 0 && UpdateItemArray.All(p => p.HasSupportSchedule);

        /// <summary>Loads the firmware items of the matched configuration; false when the configuration does not fit.</summary>
        public bool Init(FirmwareCollectionPackageRawData fwListConfig, int combinationID, FWVersion installedPackageVersion,
            Version packageVersion, bool isUnitTest, bool skipMatchModelName, bool isCheckForceAll, int retryCount,
            Func<bool, bool, Task> resetMasterFunc, int retryDelayTime, Func<uint, GLResult<InstID>> getInstanceIDFunc)
        {
            _lastError.ResetError();
            // Only the out value is used, and it goes to the monitor together with index 0.
            ParameterInfo.TryParse(null, out var info);
            _monitor = new MonitorVieweModel(0, info);
            _monitor.PropertyChanged += OnMonitorPropertyChanged;
            // The versions are handed over only when both are present.
            if (installedPackageVersion != null && packageVersion != null)
                _monitor.UpdateVersion(installedPackageVersion, packageVersion);
            _monitor.LoadData(new InitMonitorParameter(fwListConfig, combinationID, isUnitTest, skipMatchModelName, isCheckForceAll,
                false, retryCount, resetMasterFunc, retryDelayTime, getInstanceIDFunc));

            // If the configuration fails to load, IsReady stays false and the monitor's status
            // text is recorded with ERROR_WRONG_XML_PACKAGE and the same true flag that
            // HubDeviceViewModel passes for shutdown.
            if (_monitor.TaskStatus == TaskStatus.Error)
            {
                _lastError.SetError(_monitor.Status, UpdateCapacityExitCode.ERROR_WRONG_XML_PACKAGE, true);
                return false;
            }
            IsReady = true;
            // Bindings on UpdateItemArray read it again now that the monitor has items.
            NotifyPropertyChanged(nameof(UpdateItemArray));
            return true;
        }

        /// <summary>Initializes each firmware and reads its packaged and installed versions.</summary>
        public Task<bool> InitDevices() => _monitor.InitDevices();

        /// <summary>
        /// Init must have run, because _monitor is used here without a null check.
        /// </summary>
        public Task<bool> InstallFirmware(bool forceInstall, bool isStage, bool isBreakOff) =>
            _monitor.InstallFirmware(forceInstall, isStage, isBreakOff);

        /// <summary>-c: exit code 0 when every firmware and the package version are up to date, else 105.</summary>
        public void CheckVersion(FWVersion installedPackageVersion)
        {
            // Up to date needs at least one item, every item UPTODATE and the monitor's own
            // package state UPTODATE. A single stale item, or no items at all, gives
            // OUTOFDATE_PACKAGE.
            bool upToDate = UpdateItemArray.Length > 0 &&
                            UpdateItemArray.All(p => p.VersionState == UpdateState.UPTODATE) &&
                            _monitor.UpdateState == UpdateState.UPTODATE;
            LoggerHost.Current.Logger.Info($"Check version: package {installedPackageVersion?.ToString() ?? "N/A"}, up to date: {upToDate}");
            ToolErrorTracker.Current.AddError(upToDate ? UpdateCapacityExitCode.ERROR_SUCCESS : UpdateCapacityExitCode.OUTOFDATE_PACKAGE);
        }

        /// <summary>
        /// Before Init there is no monitor, so a completed task is returned.
        /// </summary>
        public Task FinalizeDevice() => _monitor?.FinalizeDevice() ?? Task.CompletedTask;

        public LastErrorInfo GetLastError() => _lastError.GetLastError();

        private void OnMonitorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a non-empty StatusDetail is passed on; other property changes of the monitor
            // are ignored here.
            if (e.PropertyName == nameof(MonitorVieweModel.StatusDetail) && !string.IsNullOrEmpty(_monitor.StatusDetail))
                MessageHappened?.Invoke(this, new MessageEventArgs(_monitor.StatusDetail));
        }

        protected override void DisposeManagedResources()
        {
            // Detaches from the monitor so it no longer raises messages through this view model.
            if (_monitor != null)
                _monitor.PropertyChanged -= OnMonitorPropertyChanged;
            base.DisposeManagedResources();
        }
    }
}
