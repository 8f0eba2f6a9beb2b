/*
 * Holds the firmware state of one monitor and drives the update flow across one update item per
 * configured firmware. LoadData must run first: it builds UpdateItems from the package data and
 * checks the configuration, setting an error Status and TaskStatus when a check fails.
 * UpdateVersion and SetInstalledPackageVersion supply the versions that set UpdateState, Status
 * and the limited-mode check. InstallFirmware reads versions through InitDevices, then installs or
 * stages each item, and FinalizeDevice finalizes the items that initialized. Flags such as
 * CanInstall, IsError and IsValid are recomputed on every read from UpdateState, the items and the
 * parameter object, and the two commands check them.
 */
using DaltaVik;
using NORSAVEX.Interface;
using NORSAVEX.Model;
using NORSAVEX.Presentation;
using NORSAVEX.Utility;
using NORSAVEX.Utility.Flow;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace NORSAVEX.ViewModel
{
    public class MonitorVieweModel : ViewModelBase
    {
        /// <summary>
        /// Assigned by LoadData and null before it runs, so ForceAllowed reads false until then;
        /// InitDevices and InitLimit also read it.
        /// </summary>
        FirmwareCollectionPackageRawData _fwListRawData = null;
        /// <summary>
        /// Source of IsForceAll, stored as the constructor received it.
        /// </summary>
        readonly ParameterInfo _parameter = null;

        string _serailNumber = null;
        FWVersion _installedPackageVersion = null;
        string _status;
        string _statusDetail = null;

        IEnumerable<FWUpdateItemVieweModel> _updateItems = null;

        bool _isSelected = false;
        bool _isExpanded = false;
        TaskStatus _taskStatus = TaskStatus.None;
        /// <summary>
        /// Only SetResult sets this, and only to true, so once set IsError stays true for the life
        /// of this instance.
        /// </summary>
        bool ExternalError { get; set; } = false;

        public int MonitorIndex { get; }
        

        /// <summary>
        /// Package version available for the monitor
        /// </summary>
        System.Version PackageVersion { get; set; } = null;

        /// <summary>
        /// Serial number of the monitor
        /// </summary>
        public string SerialNumber
        {
            get
            {
                // IsValid treats this placeholder text as a missing serial number.
                return _serailNumber ?? "N/A";
            }
            internal set
            {
                if (_serailNumber != value)
                {
                    _serailNumber = value;
                    NotifyPropertyChanged(nameof(SerialNumber));
                }
            }
        }
        
        /// <summary>
        /// Package version of monitor
        /// </summary>
        public string InstalledPackageVersion
        {
            get
            {
                // Same placeholder as SerialNumber; IsValid checks for it to detect a missing
                // installed version.
                return _installedPackageVersion?.ToString() ?? "N/A";
            }
        }       

        /// <summary>
        /// Monitor Status
        /// </summary>
        public string Status
        {
            get
            {
                return _status;
            }
            private set
            {
                if (_status != value)
                {
                    _status = value;
                    NotifyPropertyChanged(nameof(Status));
                    // Listeners re-read IsValid whenever Status changes.
                    NotifyPropertyChanged(nameof(IsValid));
                }
            }
        }

        public string StatusDetail
        {
            get
            {
                return _statusDetail;
            }
            private set
            {
                if (_statusDetail != value)
                {
                    _statusDetail = value;
                    NotifyPropertyChanged(nameof(StatusDetail));
                }
            }
        }

        public IEnumerable<FWUpdateItemVieweModel> UpdateItems
        {
            get
            {
                // An empty array while unset, so the LINQ queries and loops in this class never
                // see null.
                return _updateItems ?? new FWUpdateItemVieweModel[0];
            }
            private set
            {
                // No equality check here, so every assignment raises a change notification.
                _updateItems = value;

                NotifyPropertyChanged(nameof(UpdateItems));
            }
        }

        /// <summary>
        ///  behind ui data
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            internal set
            {
                // Changes are ignored while IsValid is false, so neither selecting nor deselecting
                // works for a monitor without a serial number or installed version.
                if (_isSelected != value && IsValid)
                {
                    _isSelected = value;
                    NotifyPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    NotifyPropertyChanged(nameof(IsExpanded));
                }
            }
        }

        public TaskStatus TaskStatus
        {
            get
            {
                return _taskStatus;
            }
            private set
            {
                if (_taskStatus != value)
                {
                    _taskStatus = value;
                    NotifyPropertyChanged(nameof(TaskStatus));
                }
            }
        }
        /// <summary>
        /// SetForceInstallOption sets this together with the same flag on each item.
        /// </summary>
        public bool GUIForceUpdate { get; internal set; } = false;

        /// <summary>
        /// The constructor sets DEVICENOTREADY; LoadData sets it back to DEVICENOTREADY when a
        /// check fails, and UpdateVersion sets UPTODATE, NEWER or OUTOFDATE.
        /// </summary>
        public UpdateState UpdateState { get; private set; }

        
        public bool CanInstall
        {
            get
            {
                // IsError overrides the other three conditions. Example: UPTODATE with
                // GUIForceUpdate true and no error gives true, while OUTOFDATE with one item in
                // error gives false.
                return (UpdateState == UpdateState.OUTOFDATE || GUIForceUpdate || IsForceAll) && IsError == false;
            }
        }

        public bool CanStage
        {
            get
            {
                // Unlike CanInstall, the force flags and errors play no part here.
                return UpdateState == UpdateState.OUTOFDATE;
            }
        }

        public bool IsValid
        {
            get
            {
                // Only presence is checked, by comparing against the placeholder text.
                return SerialNumber != "N/A" && InstalledPackageVersion != "N/A";
            }
        }

        public bool IsValidInstall
        {
            get
            {
                // FILEERROR or DEVICENOTREADY blocks installing even when the serial number and
                // installed version are known.
                return UpdateState != UpdateState.FILEERROR &&
                       UpdateState != UpdateState.DEVICENOTREADY &&
                       IsValid;
            }
        }

        public bool ForceAllowed
        {
            get
            {
                return _fwListRawData?.ForceAllowed ?? false;
            }
        }

        public bool DisableStageOption
        {
            get
            {
                // Staging is disabled when any stageable item lacks schedule support, or else when
                // no item can stage. Example: item A stageable with schedule support and item B
                // not stageable gives false, so staging is allowed. An empty item list gives true.
                if (UpdateItems.Any(p => !p.HasSupportSchedule && p.CanStage))
                {
                    return true;
                }
                else
                {
                    return UpdateItems.All(p => p.CanStage == false);
                }
            }
        }

        public bool IsError
        {
            get
            {
                // True when any item has failed, the state blocks installing, or an external
                // failure was reported.
                return UpdateItems.Any(p => p.IsError) || IsValidInstall == false || ExternalError;
            }
        }

        /// <summary>
        /// InstallFirmware sets this to true once its run ends.
        /// </summary>
        public bool CanExpandDetail { get; internal set; } = false;

        /// <summary>
        /// Only InstallFirmware sets this, and it is never reset, so each instance runs one install
        /// at most and selection is blocked afterwards.
        /// </summary>
        public bool IsInstalled { get; private set; } = false;

        public bool IsDebug { get; private set; } = false;
        public bool IsForceAll
        {
            get
            {
                return _parameter.IsFoceAll;
            }
        }

        #region Command        
        public ICommand ExpandDetailCommand { get; }

        void OnCommandExpandDetail(object obj)
        {
            IsExpanded = !IsExpanded;
        }

        bool CanExecuteExpandDetail(object obj)
        {
            // && binds tighter than ||, so debug mode allows expanding whatever the validity.
            return IsValid && CanExpandDetail || IsDebug;
        }

        public ICommand SelectCommand { get; }

        void OnCommandSelect(object obj)
        {
            // This goes through the IsSelected setter, so toggling does nothing while IsValid is
            // false.
            IsSelected = !IsSelected;
        }

        bool CanExecuteSelect(object obj)
        {
            // Selection is closed once an install has started.
            return IsValid && !IsInstalled;
        }
        #endregion        

        #region Public Methods
        public MonitorVieweModel(int monitorIndex, ParameterInfo info)
        {
            _parameter = info;
            MonitorIndex = monitorIndex;
            // Until UpdateVersion runs, IsValidInstall is false, which makes IsError true and
            // CanInstall false.
            UpdateState = UpdateState.DEVICENOTREADY;

            // The can-execute delegates read live state; LoadData and UpdateVersion call
            // CommandManager.InvalidateRequerySuggested after changing that state.
            ExpandDetailCommand = new RelayCommand(OnCommandExpandDetail, CanExecuteExpandDetail);
            SelectCommand = new RelayCommand(OnCommandSelect, CanExecuteSelect);
        }

        public void SetInstalledPackageVersion(FWVersion version)
        {
            // Unlike UpdateVersion, this leaves UpdateState, Status and PackageVersion as they
            // are.
            _installedPackageVersion = version;
            NotifyPropertyChanged(nameof(InstalledPackageVersion));
        }

        public void SetResult(bool? isExternalFail, string detail, string status)
        {
            // A null or false value leaves ExternalError unchanged; only true sets it.
            if (isExternalFail.HasValue && isExternalFail.Value)
            {
                ExternalError = true;
                TaskStatus = TaskStatus.Error;
            }

            // A null detail or status keeps the previous text, so a caller can change just one of
            // them.
            if (detail != null)
            {
                StatusDetail = detail;
            }

            if (status != null)
            {
                Status = status;
            }
        }

        public void LoadData(InitMonitorParameter parameter)
        {
            // Stored first because ForceAllowed, InitLimit and the checks below all read it.
            _fwListRawData = parameter.FwListRawdata;
            IsDebug = parameter.IsDebug;
            // Every call builds new items and replaces any earlier ones.
            UpdateItems = MakeItems(_fwListRawData, parameter.ResetMasterFunc, parameter.GetInstanceIDFunc, parameter.RetryCount, parameter.RetryDelayTime);

            // Unit tests skip the limited-mode check. The check reads the installed version and
            // PackageVersion, which SetInstalledPackageVersion and UpdateVersion supply.
            if (parameter.IsUnitTest == false && _fwListRawData.FWLimited)
            {
                var limitR = InitLimit(parameter.CombinationID, _installedPackageVersion, PackageVersion);
                if (limitR.IsSuccess == false)
                {
                    UpdateState = UpdateState.DEVICENOTREADY;
                    Status = limitR.Exception.Message;
                    TaskStatus = TaskStatus.Error;
                }
            }

            // The three checks run independently, and a later failing check overwrites the Status
            // an earlier one set.
            if (_fwListRawData.CheckValid(out string message) == false)
            {
                UpdateState = UpdateState.DEVICENOTREADY;
                Status = LanguageProvider.Current["Error_Configuration"];
                TaskStatus = TaskStatus.Error;
            }

            // Fails when the caller checks force-all but the configuration does not allow forcing.
            if (_fwListRawData.ForceAllowed == false && parameter.IsCheckForceAll)
            {
                LoggerHost.Current.Logger.Debug("Force all options not to match the config.");
                UpdateState = UpdateState.DEVICENOTREADY;
                Status = LanguageProvider.Current["Error_Configuration"];
                TaskStatus = TaskStatus.Error;
            }

            CommandManager.InvalidateRequerySuggested();
        }
        public void UpdateVersion(FWVersion installed, System.Version @new)
        {
            _installedPackageVersion = installed;
            NotifyPropertyChanged(nameof(InstalledPackageVersion));

            PackageVersion = @new;

            // Zero means up to date, a positive result means the installed version is newer, and a
            // negative one means out of date.
            if (installed.CompareTo(@new) == 0)
            {
                Status = LanguageProvider.Current["UpToDate"];
                UpdateState = UpdateState.UPTODATE;
            }
            else if (installed.CompareTo(@new) > 0)
            {
                Status = LanguageProvider.Current["Newer"];
                UpdateState = UpdateState.NEWER;
            }
            else
            {
                Status = LanguageProvider.Current["OutOfDate"];
                UpdateState = UpdateState.OUTOFDATE;
            }

            CommandManager.InvalidateRequerySuggested();
        }

        public void SetForceInstallOption(bool isForce)
        {
            GUIForceUpdate = isForce;

            // Keeps each item's force flag the same as the monitor's flag.
            foreach (var p in UpdateItems) p.GUIForceUpdate = isForce;
        }

        public async Task<bool> InstallFirmware(bool forceInstall, bool isStage, bool isBreakOff = false)
        {
            // A second call returns false without doing anything.
            if (IsInstalled) return false;

            bool isInstallSuccess = false;
            // IsExpanded stays true while the run lasts and becomes false afterwards, whatever the
            // outcome.
            IsExpanded = true;
            IsInstalled = true;
            // If any version read fails, no item is installed or staged and the result is false.
            if (await InitDevices())
            {
                if (isStage)
                {
                    isInstallSuccess = await HandleDisconnectedUpdate(forceInstall, isBreakOff);
                }
                else
                {
                    isInstallSuccess = await HandleUpdate(forceInstall, isBreakOff);
                }
            }

            IsExpanded = false;
            // Together with IsValid, this lets the detail command expand the monitor after an
            // install attempt.
            CanExpandDetail = true;

            return isInstallSuccess;
        }
        #endregion

        #region Process
        internal async Task<bool> InitDevices()
        {
            // The steps run in this order, initialization before the packaged and installed
            // version reads. Each step runs over every item, and its message key is shown in
            // StatusDetail first.
            var steps = new List<StepContext>
            {
                new StepContext(new InitiStep(_fwListRawData.TurnOnEnable), "Status_Reading"),
                new StepContext(new PackagedVersionStep(), "Status_ReadingPackaged"),
                new StepContext(new InstalledVersionStep(), "Status_ReadingInstalled"),
            };

            bool allSucceeded = true;
            // A failed step doesn't stop the later steps; the result only reports whether all of
            // them succeeded.
            foreach (var item in steps)
            {
                StatusDetail = LanguageProvider.Current[item.Message];
                if (await RunStepAsync(item.Step) == false)
                {
                    allSucceeded = false;
                }
            }
            if (allSucceeded == false)
            {
                // Replaces the message of the last step that ran.
                StatusDetail = LanguageProvider.Current["Error_LoadFirmware"];
                TaskStatus = TaskStatus.Error;
            }
            return allSucceeded;
        }

        struct StepContext
        {
            public IFirmwareStep Step { get; }
            public string Message { get; }

            internal StepContext(IFirmwareStep step, string message)
            {
                Step = step;
                Message = message;
            }
        }

        private async Task<bool> RunStepAsync(IFirmwareStep step)
        {
            // An empty item list counts as failure, so InitDevices fails for a package with no
            // firmware entries.
            if (UpdateItems.Count() == 0) return false;
            bool allSucceeded = true;
            foreach (var item in UpdateItems)
            {
                // Every item is tried, even after an earlier one fails.
                if (await step.ExecuteAsync(item) == false)
                {
                    allSucceeded = false;
                }
            }
            return allSucceeded;
        }

        private async Task<bool> HandleDisconnectedUpdate(bool forceInstall, bool isBreakOff = false)
        {
            int count = 1;
            // When staging is disabled, the run falls back to a full install.
            if (DisableStageOption)
            {
                return await HandleUpdate(forceInstall, isBreakOff);
            }
            else
            {
                // The total for the progress text. Example: three stageable items show 1 of 3, 2
                // of 3 and 3 of 3.
                var ml = UpdateItems.Count(p => p.CanStage);
                foreach (var item in UpdateItems)
                {
                    if (item.CanStage)
                    {
                        var stageText = LanguageProvider.Current["Status_InstallingCount"];
                        StatusDetail = string.Format(stageText, count++, ml);
                        var r = await item.StageAsync(false);
                        // With isBreakOff, the first failed stage stops the remaining items;
                        // otherwise all are attempted.
                        if (isBreakOff && r == false)
                        {
                            break;
                        }
                    }
                }
            }
            // Success means no item reports an error, including items this run didn't touch.
            return UpdateItems.All(p => p.IsError == false);
        }

        private async Task<bool> HandleUpdate(bool forceInstall, bool isBreakOff = false)
        {
            int count = 1;
            // forceInstall selects every item, so the total counts every item.
            var ml = UpdateItems.Count(p => p.CanInstall || forceInstall);
            foreach (var item in UpdateItems)
            {
                if (item.CanInstall || forceInstall)
                {
                    StatusDetail = string.Format(LanguageProvider.Current["Status_InstallingCount"], count++, ml);

                    var r = await item.InstallAsync(forceInstall);

                    // The break check comes before the follow-up steps, so a failed item gets no
                    // delay and no master reset.
                    if (isBreakOff && r == false)
                    {
                        break;
                    }

                    if (r)
                    {
                        // Only a successful install is followed by the post delay and then the
                        // master reset, in that order.
                        await item.PostDelayAsync();

                        await item.ResetMasterAsync();
                    }
                }
            }

            return UpdateItems.All(p => p.IsError == false);
        }

        private FWUpdateItemVieweModel[] MakeItems(FirmwareCollectionPackageRawData fwListRawData, Func<bool, bool, Task> resetMasterFunc, Func<uint, GLResult<InstID>> getInstanceIDFunc, int retryCount, int retryDelayTime)
        {
            // One item per firmware entry, each given the same reset and instance-ID callbacks and
            // retry settings.
            var models = fwListRawData.Firmwares.Select(p => new FWUpdateItemVieweModel(resetMasterFunc, getInstanceIDFunc, p, retryCount, retryDelayTime)).ToArray();
            return models;
        }

        /// <summary>
        /// The configuration data is initialized and limited mode is returned.
        /// </summary>
        private GLResult<bool> InitLimit(int combinationID, FWVersion installedPackageVersion, Version packageVersion)
        {
            // Any thrown exception becomes a failed GLResult carrying it, and LoadData shows its
            // message as Status.
            try
            {
                var config = _fwListRawData.LimitedUpdatedData;
                if (config == null)
                {
                    LoggerHost.Current.Logger.Error("<LimitedUpdatedTbl> xml element is not exist.");
                    throw new Exception(LanguageProvider.Current["Error_Configuration"]);
                }
                if (config.LimitedUpdate?.IsValid != true)
                {
                    LoggerHost.Current.Logger.Error("<LimitedUpdate> xml element is invalid.");
                    throw new Exception(LanguageProvider.Current["Error_Configuration"]);
                }
                // The limited-update rules apply only to the configured combination ID and
                // installed version; any other pair passes.
                if (config.LimitedUpdate.CombinationID != combinationID)
                {
                    return new GLResult<bool>(true);
                }
                if (installedPackageVersion == null)
                {
                    LoggerHost.Current.Logger.Error("Installed Version can't be nul.");
                    throw new Exception(LanguageProvider.Current["Error_Configuration"]);
                }
                // Compares the configured installed version with the Version of the installed
                // FWVersion.
                if (config.LimitedUpdate.InstalledPackageVersion.CompareTo(installedPackageVersion.Version) != 0)
                {
                    return new GLResult<bool>(true);
                }
                if (packageVersion == null)
                {
                    LoggerHost.Current.Logger.Error("Package Version can't be nul.");
                    throw new Exception(LanguageProvider.Current["Error_Configuration"]);
                }
                // For the matching combination and installed version, the package version must
                // equal AllowVersion exactly.
                if (packageVersion.CompareTo(config.LimitedUpdate.AllowVersion) != 0)
                {
                    // Error_Configuration is used here as a format string, with AllowVersion as
                    // its argument.
                    var exMessage = string.Format(LanguageProvider.Current["Error_Configuration"], config.LimitedUpdate.AllowVersion);
                    LoggerHost.Current.Logger.Error(exMessage);
                    throw new Exception(exMessage);
                }
                return new GLResult<bool>(true);
            }
            catch (Exception ex)
            {
                return new GLResult<bool>(ex);
            }
        }

        public async Task FinalizeDevice()
        {
            foreach (var p in UpdateItems)
            {
                // Finalizes only items whose Init action succeeded; an item for which
                // CheckActionDone reports Finalize as done is skipped, so later calls skip those
                // items.
                if (p.CheckTaskSuccess(FirmwareAction.Init) && !p.CheckActionDone(FirmwareAction.Finalize))
                {
                    await p.FinalizeAsync();
                }
            }
        }
        #endregion
    }
}
