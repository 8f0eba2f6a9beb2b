/*
 * Drives a firmware-update window that lists the monitors behind one hub device, lets the user
 * choose monitors and options, and installs firmware on them one at a time. InitializeAsync loads
 * the monitors through the shared HubDeviceViewModel, from the highest index down, with a pause
 * between them. PerformAutomatedWorkflowAsync runs loading, then either writes a version report or
 * runs an unattended install, and then calls ExitCommand. The single hub view model is
 * re-initialized for each monitor index and finalized after it, so monitors are handled in
 * sequence. IsBusying, IsLoading and IsInstalled gate the commands, and exiting finalizes the
 * hardware, disposes and shuts the application down.
 */
using NORSAVEX.Model;
using NORSAVEX.Presentation;
using NORSAVEX.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace NORSAVEX.ViewModel
{
    public class MultiMonitorViewModel : ViewModelBase
    {
        #region === Fields ===

        private readonly ParameterInfo _info;
        private readonly HubDeviceViewModel _hubDevice;

        /// <summary>
        /// Pause between consecutive monitors while loading and installing: loading three monitors
        /// waits twice, 20 seconds in all.
        /// </summary>
        private const int WaitDelayTimeMS = 10000;
        /// <summary>
        /// Cleared when no monitor is found or any loaded monitor is invalid, which disables
        /// SelectAllCommand; nothing sets it back to true.
        /// </summary>
        private bool _canSelectAll = true;
        private bool _isInstalled;
        private string _toolStatus;
        private bool _isCheckForceAll;
        private bool _isStagedInstall;
        private bool _isBusying;
        private int _firmwareCountPerMonitor;

        private ObservableCollection<MonitorVieweModel> _monitorItems = new ObservableCollection<MonitorVieweModel>();
        /// <summary>
        /// Three states for the header checkbox: true when all monitors are selected, false when
        /// none are, null when mixed.
        /// </summary>
        private bool? _isAllSelected = false;
        /// <summary>
        /// Makes Title raise its change notification only once, after the first monitor whose hub
        /// initialization succeeds.
        /// </summary>
        private bool _isReadedTitle;

        #endregion

        #region === Properties ===

        public ObservableCollection<MonitorVieweModel> MonitorItems
        {
            get { return _monitorItems; }
            private set
            {
                if (_monitorItems != value)
                {
                    _monitorItems = value;
                    NotifyPropertyChanged(nameof(MonitorItems));
                }
            }
        }

        private bool IsUnitTest => DebugerConditional.Current.IsUnitTest;

        private bool IsDebug => DebugerConditional.Current.IsDebug;
        /// <summary>
        /// Monitors run InitDevices during loading only in debug or version-check runs.
        /// </summary>
        private bool IsPreload => _info.IsDebug || _info.IsCheckVersion;
        private bool IsPackageVersionUpdating { get; set; }
        public bool IsInstalled
        {
            get => _isInstalled;
            private set
            {
                if (_isInstalled != value)
                {
                    _isInstalled = value;
                    NotifyPropertyChanged(nameof(IsInstalled));
                }
            }
        }

        public string ToolStatus
        {
            get => _toolStatus;
            private set
            {
                if (_toolStatus != value)
                {
                    _toolStatus = value;
                    NotifyPropertyChanged(nameof(ToolStatus));
                }
            }
        }

        public bool IsCheckForceAll
        {
            get => _isCheckForceAll;
            set
            {
                _isCheckForceAll = value;
                NotifyPropertyChanged(nameof(IsCheckForceAll));
            }
        }

        /// <summary>
        /// In auto-install mode the button is always hidden; otherwise it is hidden once any
        /// monitor disallows forcing. The value is computed on each read, so InitializeAsync raises
        /// its notification after the list is filled.
        /// </summary>
        public bool HideForceAllButton
        {
            get
            {
                if (!_info.IsAutoInstall)
                {
                    return MonitorItems.Any(p => p.ForceAllowed == false);
                }
                else
                {
                    return true;
                }
            }
        }

        public bool HideStageOption => _hubDevice.HideStageOption;

        public bool? IsAllSelected
        {
            get => _isAllSelected;
            // True or false is pushed down to every monitor. Selection changes that monitors
            // report come back through OnMonitorItemPropertyChanged, so the stored value can pass
            // through null during the loop before it settles on the final all-true or all-false
            // state. Null only records the mixed state and leaves the monitors alone.
            private set
            {
                if (_isAllSelected != value)
                {
                    _isAllSelected = value;
                    NotifyPropertyChanged(nameof(IsAllSelected));

                    if (value != null)
                    {
                        foreach (MonitorVieweModel monitor in MonitorItems)
                        {
                            monitor.IsSelected = value.Value;
                        }
                    }
                }
            }
        }

        public bool IsStagedInstall
        {
            get => _isStagedInstall;
            set
            {
                if (_isStagedInstall != value)
                {
                    _isStagedInstall = value;
                    // Turning staged install on clears the force-all checkbox and runs
                    // SelectForceInstallCommand with false on every monitor; turning it off leaves
                    // the force options as they are.
                    if (_isStagedInstall)
                    {
                        IsCheckForceAll = false;
                        SelectForceInstallCommand.Execute(false);
                    }

                    NotifyPropertyChanged(nameof(IsStagedInstall));
                }
            }
        }

        public bool IsBusying
        {
            get => _isBusying;
            private set
            {
                if (_isBusying != value)
                {
                    _isBusying = value;
                    NotifyPropertyChanged(nameof(IsBusying));
                }
            }
        }
        private bool IsLoading { get; set; }

        public bool IsSilentMode => _info.IsSilentMode;

        public bool IsCheckVersion => _info.IsCheckVersion;
        public bool AutoInstall => _info.IsAutoInstall;
        public bool IsBreakOff => _info.IsBreakOff;
        public bool IsFoceAll => _info.IsFoceAll;

        /// <summary>
        /// Rebuilt on each read: the config name or "N/A", then " (Debug)" in debug mode, the hash
        /// in parentheses when present, and " (Pre-Release)" only outside debug when model-name
        /// matching is skipped. For example, name X with hash H in a release run that skips
        /// matching gives "X (H) (Pre-Release)".
        /// </summary>
        public string Title
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                string deviceInfo = string.IsNullOrEmpty(_hubDevice.FwListConfig?.Name) ? "N/A" : _hubDevice.FwListConfig?.Name;

                sb.Append(deviceInfo);

                if (IsDebug)
                {
                    sb.Append(" (Debug)");
                }
                if (!string.IsNullOrEmpty(_hubDevice.FwListConfig?.Hashinfo))
                {
                    sb.Append($" ({_hubDevice.FwListConfig.Hashinfo})");
                }
                if (!IsDebug)
                {
                    if (_hubDevice.SkipMatchModelName)
                    {
                        sb.Append(" (Pre-Release)");
                    }
                    
                }
               

                return sb.ToString();
            }
        }

        public Version PackageVersion => _hubDevice.PackageVersion;
        /// <summary>
        /// Computed on each read, so the update command raises its notification by hand once the
        /// package version has been written.
        /// </summary>
        public bool IsShowUpdatePackageVersionUI => CheckUpdatePackageVersion();

        public int FirmwareCountPerMonitor
        {
            get => _firmwareCountPerMonitor;
            private set
            {
                if (_firmwareCountPerMonitor != value)
                {
                    _firmwareCountPerMonitor = value;
                    NotifyPropertyChanged(nameof(FirmwareCountPerMonitor));
                }
            }
        }

        #endregion

        #region === Commands ===

        public ICommand SelectAllCommand { get; }
        private void OnCommandSelectAll(object parameter)
        {
            // The cast accepts null or a boxed bool, and any other argument type throws. Null maps
            // to false, so a checkbox clicked into its indeterminate state deselects everything.
            bool? boolValue = (bool?)parameter;

            if (boolValue.HasValue)
            {
                IsAllSelected = boolValue.Value;
            }
            else
            {
                IsAllSelected = false;
            }

            // Re-queries CanExecute, because the selection feeds CanExecuteInstall.
            CommandManager.InvalidateRequerySuggested();
        }
        private bool CanExecuteSelectAll(object obj) => _canSelectAll && !IsInstalled;

        public ICommand SelectForceInstallCommand { get; }
        private void OnCommandSelectForceInstall(object obj)
        {
            // Non-bool parameters are ignored without any effect.
            if (obj is bool option)
            {
                foreach (MonitorVieweModel monitor in MonitorItems)
                {
                    monitor.SetForceInstallOption(option);
                }

                CommandManager.InvalidateRequerySuggested();
            }
        }
        private bool CanExecuteSelectForceInstall(object obj) => !IsBusying && !IsLoading && !IsInstalled;

        public ICommand UpdatePackageVersionCommand { get; }
        private bool CanExecuteUpdatePackageVersion(object obj) => !IsPackageVersionUpdating && _hubDevice.CanUpdatePackageVersion && !IsUnitTest;
        private async void OnCommandUpdatePackageVersion(object obj)
        {
            // While this flag is set, CanExecuteUpdatePackageVersion keeps the command from
            // starting a second time.
            IsPackageVersionUpdating = true;
            ToolStatus = "Update the package version...";

            bool isSet = await _hubDevice.SetPackageVersion();

            if (!isSet)
            {
                ToolStatus = LanguageProvider.Current[nameof(LanguageK.Error_UpdatePackageVersionFailed)];
            }
            else
            {
                ToolStatus = LanguageProvider.Current[nameof(LanguageK.Status_PackageVersion_UpToDate)];
            }

            IsPackageVersionUpdating = false;

            NotifyPropertyChanged(nameof(IsShowUpdatePackageVersionUI));
            CommandManager.InvalidateRequerySuggested();
        }

        public ICommand ExitCommand { get; }
        private async void OnCommandExit(object obj)
        {
            ToolStatus = LanguageProvider.Current[nameof(LanguageK.Status_ShuttingDown)];
            IsBusying = true;

            // The monitors and the hub are finalized only when the hub reports it is ready.
            // Dispose then releases the hub view model before the application shuts down with the
            // current Environment.ExitCode.
            if (_hubDevice.IsReadySafe())
            {
                await FinalizeAllAsync();
            }

            Dispose();

            Application.Current.Shutdown(Environment.ExitCode);
        }
        private bool CanExecuteExit(object obj) => !IsLoading && !IsBusying;

        public ICommand InstallCommand { get; }
        private async void OnCommandInstall(object obj)
        {
            await ExecuteInstallAsync(obj);
        }
        /// <summary>
        /// Install needs at least one monitor that is both selected and installable, and it is
        /// unavailable after the one install this view model allows.
        /// </summary>
        private bool CanExecuteInstall(object obj) => !IsBusying && !IsLoading && !IsInstalled && MonitorItems.Any(p => p.IsSelected && p.CanInstall);

        #endregion

        #region === Constructor ===
        public MultiMonitorViewModel(HubDeviceCore deviceCore, ParameterInfo info)
        {
            _hubDevice = new HubDeviceViewModel(deviceCore);
            _hubDevice.InitScheduleConfig(info.ScheduleUpdateTime, info.ScheduleDetectTime);
            _info = info;

            // Initialize commands
            SelectAllCommand = new RelayCommand(OnCommandSelectAll, CanExecuteSelectAll);
            ExitCommand = new RelayCommand(OnCommandExit, CanExecuteExit);
            InstallCommand = new RelayCommand(OnCommandInstall, CanExecuteInstall);
            UpdatePackageVersionCommand = new RelayCommand(OnCommandUpdatePackageVersion, CanExecuteUpdatePackageVersion);
            SelectForceInstallCommand = new RelayCommand(OnCommandSelectForceInstall, CanExecuteSelectForceInstall);

            // Must come after the commands are created, because the setter executes
            // SelectForceInstallCommand when staging is on.
            IsStagedInstall = info.IsStage;
        }

        #endregion

        #region === Private Methods ===
        private void OnMonitorItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MonitorVieweModel.IsSelected))
            {
                UpdateSelectAllState();
            }
        }

        #endregion

        #region === Public Methods ===   

        public async Task InitializeAsync()
        {
            // The monitor count is read once, before anything loads.
            var deviceCount = (int)_hubDevice.MonitorCount;

            IsBusying = true;

            ToolStatus = LanguageProvider.Current[nameof(LanguageK.Status_DetectingDevice)];
            if (deviceCount == 0)
            {
                _canSelectAll = false;

                ToolStatus = LanguageProvider.Current[nameof(LanguageK.Status_DeviceNotDetected)];
            }
            else
            {
                // Indices run from deviceCount-1 down to 0, so MonitorItems ends in descending
                // index order. With 3 monitors the loads are for 2, 1 and 0, with a 10-second wait
                // before the second and before the third.
                for (int i = deviceCount - 1; i >= 0; i--)
                {
                    if (i < deviceCount - 1)
                    {
                        await Task.Delay(WaitDelayTimeMS);
                    }

                    LoggerHost.Current.Logger.Info($"[Batch Processing] Start loading the information of the monitor with index {i}");

                    MonitorVieweModel monitor = await LoadMonitorAsync(i, IsPreload);

                    // Subscribed before the selection code below changes IsSelected, so the header
                    // checkbox follows those changes.
                    monitor.PropertyChanged += OnMonitorItemPropertyChanged;

                    if (!monitor.IsValid)
                    {
                        _canSelectAll = false;
                    }

                    MonitorItems.Add(monitor);

                    // Shows i + 1 of deviceCount, which counts down: with 3 monitors the status
                    // reads 3 of 3, then 2 of 3, then 1 of 3.
                    ToolStatus = string.Format(LanguageProvider.Current[nameof(LanguageK.Status_LoadingAllMonitorFormat)], i + 1, deviceCount);
                }

                // A serial number from the parameters preselects only the matching monitor, and no
                // monitor is selected here when none matches. Without a serial number every
                // monitor is selected.
                if (!string.IsNullOrEmpty(_info.SerialNumber))
                {
                    MonitorVieweModel monitor = MonitorItems.FirstOrDefault(p => p.SerialNumber == _info.SerialNumber);

                    if (monitor != null)
                    {
                        monitor.IsSelected = true;
                    }
                }
                else
                {
                    IsAllSelected = true;
                }

                ToolStatus = LanguageProvider.Current[nameof(LanguageK.Status_AllMonitorReady)];
            }

            // Firmware entries in the loaded config, or 0 when no config is available.
            FirmwareCountPerMonitor = _hubDevice.FwListConfig?.Firmwares.Length ?? 0;

            NotifyPropertyChanged(nameof(HideForceAllButton));
            NotifyPropertyChanged(nameof(HideStageOption));

            IsBusying = false;

            CommandManager.InvalidateRequerySuggested();
        }
        /// <summary>
        /// Version-check runs write the report and never install; otherwise only silent or
        /// auto-install runs install. Errors are logged, and the finally block runs ExitCommand
        /// whatever happened, so calling this method ends the application even when no install ran.
        /// </summary>
        public async Task PerformAutomatedWorkflowAsync()
        {
            try
            {
                await InitializeAsync();

                if (IsCheckVersion)
                {
                    WriteReport(MonitorItems);
                }
                else
                {
                    if (IsSilentMode || AutoInstall)
                    {
                        await ExecuteInstallAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerHost.Current.Logger.Error($"Fail to {nameof(PerformAutomatedWorkflowAsync)}", ex);
            }
            finally
            {
                ExitCommand.Execute(null);
            }
        }

        private async Task ExecuteInstallAsync(object obj = null)
        {
            // Re-entry guard. IsInstalled is never reset, so one install runs per session, and
            // select-all and the force options stay disabled afterwards.
            if (IsBusying || IsInstalled)
            {
                return;
            }

            IsInstalled = true;
            IsBusying = true;

            try
            {
                ToolStatus = LanguageProvider.Current[nameof(LanguageK.Status_Installing)];

                bool isSuccess = true;

                // Only selected, installable monitors, highest index first, the same order as
                // loading.
                MonitorVieweModel[] canInstallMonitors = MonitorItems.Where(p => p.CanInstall && p.IsSelected).OrderByDescending(p => p.MonitorIndex).ToArray();

                int count = canInstallMonitors.Length;
                // index counts only the monitors actually attempted, while count includes those
                // skipped for IsError. With 3 candidates and the last one in error, the status
                // shows 1 of 3 and 2 of 3 and never reaches 3 of 3.
                int index = 1;

                for (int i = 0; i < canInstallMonitors.Length; i++)
                {
                    if (!canInstallMonitors[i].IsError)
                    {
                        if (i > 0)
                        {
                            await Task.Delay(WaitDelayTimeMS);
                        }

                        ToolStatus = string.Format(LanguageProvider.Current[nameof(LanguageK.Status_UpdateMonitorCount)], index++, count);

                        canInstallMonitors[i].SetResult(null, null, LanguageProvider.Current[nameof(LanguageK.Status_Installing)]);

                        LoggerHost.Current.Logger.Info($"[Batch Processing] Start updating the firmware of the monitor with index {canInstallMonitors[i].MonitorIndex}");

                        // Re-initializes the shared hub for this monitor's index. On failure the
                        // monitor is marked, finalized inside Finish, and the loop moves on.
                        bool isInitialized = await _hubDevice.Initialize(IsUnitTest, canInstallMonitors[i].MonitorIndex);

                        if (!isInitialized)
                        {
                            isSuccess = false;
                            await Finish(canInstallMonitors[i], LanguageProvider.Current[nameof(LanguageK.Error_NotConnected)], LanguageProvider.Current[nameof(LanguageK.Status_Fail)], true);
                            continue;
                        }

                        // When the stage option is visible, the schedule config is written with
                        // false before installing; a successful staged install writes it again
                        // with true.
                        bool isNeedToSetScheduleConfig = !IsUnitTest && !HideStageOption;

                        if (isNeedToSetScheduleConfig)
                        {
                            bool isSet = await _hubDevice.SetScheduleConfig(false);

                            if (!isSet)
                            {
                                isSuccess = false;
                                await Finish(canInstallMonitors[i], LanguageProvider.Current[nameof(LanguageK.Error_NotConnected)], LanguageProvider.Current[nameof(LanguageK.Status_Fail)], true);
                                continue;
                            }
                        }

                        // Forces when the user ticked force-all, or when the force flag from the
                        // parameters is on and this monitor allows forcing. IsFoceAll true with
                        // ForceAllowed false installs without force unless the checkbox is ticked.
                        bool isInstalled = await canInstallMonitors[i].InstallFirmware(IsCheckForceAll || (IsFoceAll && canInstallMonitors[i].ForceAllowed), IsStagedInstall, IsBreakOff);

                        if (!isInstalled)
                        {
                            isSuccess = false;
                            await Finish(canInstallMonitors[i], LanguageProvider.Current[nameof(LanguageK.Status_InstallFailed)], LanguageProvider.Current[nameof(LanguageK.Status_Fail)], false);
                        }
                        else
                        {
                            if (!IsUnitTest)
                            {
                                // A staged install on a monitor that allows staging writes the
                                // schedule config; every other successful install writes the
                                // package version and shows it on the monitor.
                                if (IsStagedInstall && !canInstallMonitors[i].DisableStageOption)
                                {
                                    bool isSet = await _hubDevice.SetScheduleConfig(true);
                                    if (!isSet)
                                    {
                                        await Finish(canInstallMonitors[i], LanguageProvider.Current[nameof(LanguageK.Error_SetStageConfig)], LanguageProvider.Current[nameof(LanguageK.Status_Fail)], false);
                                        isSuccess = false;
                                    }
                                }
                                else
                                {
                                    bool isUpdate = await _hubDevice.SetPackageVersion();
                                    if (!isUpdate)
                                    {
                                        await Finish(canInstallMonitors[i], LanguageProvider.Current[nameof(LanguageK.Error_UpdatePackageVersion)], LanguageProvider.Current[nameof(LanguageK.Status_Fail)], false);
                                        isSuccess = false;
                                    }
                                    else
                                    {
                                        // update ui
                                        canInstallMonitors[i].SetInstalledPackageVersion(_hubDevice.InstalledPackageVersion);
                                    }
                                }
                            }

                            // Success is shown only if no earlier step for this monitor recorded
                            // an error.
                            if (!canInstallMonitors[i].IsError)
                            {
                                canInstallMonitors[i].SetResult(null, string.Empty, LanguageProvider.Current[nameof(LanguageK.Status_Success)]);
                            }

                            await _hubDevice.WakeComponents(false);
                        }

                        // Failures passed to Finish with mustInterrupt false rely on this call for
                        // finalization; the interrupting failures above finalize inside Finish and
                        // skip this call with continue.
                        await FinalizeByMonitorAsync(canInstallMonitors[i]);
                    }
                }

                // When any monitor failed, no completion message is shown, and the last status set
                // in the loop remains.
                if (isSuccess)
                {
                    ToolStatus = IsStagedInstall ? LanguageProvider.Current[nameof(LanguageK.Status_DisconnectInstallComplete)] : LanguageProvider.Current[nameof(LanguageK.Status_InstallComplete)];
                }
            }
            catch (Exception ex)
            {
                LoggerHost.Current.Logger.Error($"Fail to {nameof(OnCommandInstall)}", ex);
            }

            // Cleared on both the normal and the exception path, while IsInstalled stays true.
            IsBusying = false;
        }

        /// <summary>
        /// Records an exit code for the version state, then writes one entry per monitor. A failure
        /// while converting or writing is logged and recorded as ERROR_CANNOT_CONNECT_DEVICE.
        /// </summary>
        private void WriteReport(IEnumerable<MonitorVieweModel> monitors)
        {
            try
            {
                CheckVersionStatus(monitors);

                MonitorInfo[] infos = ConvertInfo(monitors);

                FirmwareReportWriter writer = new FirmwareReportWriter();

                writer.WriteReport(infos);

                LoggerHost.Current.Logger.Debug("ZALRARIO_Version_Check.txt has been generated successfully.");
            }
            catch (Exception ex)
            {
                ToolErrorTracker.Current.AddError(UpdateCapacityExitCode.ERROR_CANNOT_CONNECT_DEVICE);
                LoggerHost.Current.Logger.Error($"Fail to {nameof(WriteReport)}", ex);
            }
        }

        private void CheckVersionStatus(IEnumerable<MonitorVieweModel> monitors)
        {
            UpdateCapacityExitCode exitCode;

            // No monitors gives ERROR_FAILED. Monitors with no update items at all give
            // ERROR_SUCCESS, because All over an empty sequence is true. Any item not UPTODATE
            // gives OUTOFDATE_PACKAGE.
            if (!monitors.Any())
            {
                exitCode = UpdateCapacityExitCode.ERROR_FAILED;
            }
            else if (monitors.SelectMany(p => p.UpdateItems).All(p => p.VersionState == UpdateState.UPTODATE))
            {
                exitCode = UpdateCapacityExitCode.ERROR_SUCCESS;
            }
            else
            {
                exitCode = UpdateCapacityExitCode.OUTOFDATE_PACKAGE;
            }

            ToolErrorTracker.Current.AddError(exitCode);
        }

        /// <summary>
        /// A missing serial number, package version, title or firmware version becomes "N/A".
        /// Exceptions are wrapped and rethrown so that WriteReport logs them and records the error
        /// code.
        /// </summary>
        private MonitorInfo[] ConvertInfo(IEnumerable<MonitorVieweModel> monitors)
        {
            try
            {
                static FirmwareInfo[] ConvertToFirmwareInfo(IEnumerable<FWUpdateItemVieweModel> fwList)
                {
                    return fwList.Select(p => new FirmwareInfo(p.Title ?? "N/A", p.InstalledFWVersion?.ToString() ?? "N/A")).ToArray();
                }

                return monitors.Select(p => new MonitorInfo(p.SerialNumber ?? "N/A", p.InstalledPackageVersion ?? "N/A", ConvertToFirmwareInfo(p.UpdateItems))).ToArray();
            }
            catch (Exception ex)
            {
                throw new Exception("Fail to ConvertInfo", ex);
            }
        }

        protected override void DisposeManagedResources()
        {
            _hubDevice?.Dispose();
        }

        #endregion

        #region === Helper ===

        /// <summary>
        /// Always returns a monitor: failures are stored on it with SetResult(true, ...) instead of
        /// being thrown. The finally block finalizes this monitor and the hub in every case, the
        /// early return included.
        /// </summary>
        private async Task<MonitorVieweModel> LoadMonitorAsync(int index, bool isPreload)
        {
            MonitorVieweModel monitor = new MonitorVieweModel(index, _info);

            try
            {
                var isInitialized = await _hubDevice.Initialize(IsUnitTest, index);

                if (!isInitialized)
                {
                    var lastError = _hubDevice.GetLastError();
                    // Shows the hub's last error message on the monitor that could not be
                    // initialized.
                    monitor.SetResult(true, null, lastError.Message);

                    return monitor;
                }

                if (!_isReadedTitle)
                {
                    _isReadedTitle = true;
                    NotifyPropertyChanged(nameof(Title));
                }

                GLResult<string> snResult = await _hubDevice.GetSerialNumberAsync();

                // A failed serial read shows "N/A", which the serial-number preselection in
                // InitializeAsync compares against.
                monitor.SerialNumber = snResult.IsSuccess ? snResult.Data : "N/A";
                monitor.UpdateVersion(_hubDevice.InstalledPackageVersion, _hubDevice.PackageVersion);

                // Bundles the hub settings that are available after initialization together with
                // the current force-all choice.
                InitMonitorParameter param = new InitMonitorParameter(_hubDevice.FwListConfig, _hubDevice.CombinationID, IsUnitTest, _hubDevice.SkipMatchModelName,
                                                         IsCheckForceAll, _info.IsDebug, _hubDevice.RetryCount, _hubDevice.ResetMaster,
                                                         _hubDevice.RetryDelayTime, _hubDevice.GetHubInstID);

                monitor.LoadData(param);

                if (isPreload)
                {
                    await monitor.InitDevices();
                }
            }
            catch (Exception)
            {
                monitor.SetResult(true, null, LanguageProvider.Current[nameof(LanguageK.Error_NotConnected)]);
            }
            finally
            {
                await FinalizeByMonitorAsync(monitor);
            }

            return monitor;
        }

        /// <summary>
        /// Finalizes each monitor in turn and then the hub once; used when exiting.
        /// </summary>
        private async Task FinalizeAllAsync()
        {
            foreach (MonitorVieweModel monitor in MonitorItems)
            {
                await monitor.FinalizeDevice();
            }

            await _hubDevice.Finalize();
        }

        private async Task FinalizeByMonitorAsync(MonitorVieweModel vm)
        {
            await vm.FinalizeDevice();
            await _hubDevice.Finalize();
        }

        /// <summary>
        /// Two of three monitors selected gives null. With an empty list both checks are true and
        /// the first branch sets true, but this only runs after a monitor changes.
        /// </summary>
        private void UpdateSelectAllState()
        {
            if (MonitorItems.All(x => x.IsSelected))
            {
                IsAllSelected = true;
            }
            else if (MonitorItems.All(x => !x.IsSelected))
            {
                IsAllSelected = false;
            }
            else
            {
                IsAllSelected = null;
            }
        }

        private bool CheckUpdatePackageVersion()
        {
            return _hubDevice.CanUpdatePackageVersion && !IsUnitTest;
        }

        /// <summary>
        /// Marks the monitor as failed with the given detail and status. With mustInterrupt it also
        /// lets the detail expand and finalizes at once, because those callers skip the normal
        /// finalization with continue.
        /// </summary>
        private async Task Finish(MonitorVieweModel monitor, string detail, string status, bool mustInterrupt)
        {
            monitor.SetResult(true, detail, status);

            if (mustInterrupt)
            {
                monitor.CanExpandDetail = true;
                await FinalizeByMonitorAsync(monitor);
            }
        }
        #endregion
    }
}
