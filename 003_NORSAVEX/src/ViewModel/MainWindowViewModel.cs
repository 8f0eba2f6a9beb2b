using NORSAVEX.Model;
using NORSAVEX.Presentation;
using NORSAVEX.Properties;
using NORSAVEX.Utility;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace NORSAVEX.ViewModel
{
    /// <summary>
    /// This class is a ViewModel of main window.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        private readonly HubDeviceViewModel _hub = null;
        private readonly FWUpdateMainVieweModel _fwUpdater = null;

        private string _currentStatus = null;
        private bool _isCheckForceAll = false;
        private bool _isStagedInstall = false;
        private TaskStatus _taskStatus = TaskStatus.ReadyToInstall;
        private bool _isBusying = false;

        #region Properties

        /// <summary>
        /// Get a boolean value indicating whether to show the UI to update the package version or not.
        /// </summary>
        public bool IsShowUpdatePackageVersionUI => CheckUpdatePackageVersion();

        /// <summary>
        /// Get or set a boolean value indicating whether the package now is updating or not.
        /// </summary>
        private bool IsPackageVersionUpdating { get; set; } = false;

        /// <summary>
        /// Get or set a boolean value indicating whether the system is silence mode or not.
        /// </summary>
        public bool IsSilentMode { get; private set; } = false;

        /// <summary>
        /// Get or set a boolean value indicating whether the system only needs to check the version.
        /// </summary>
        public bool IsCheckVersion { get; private set; } = false;

        /// <summary>
        /// Get or set a boolean value indicating whether the system needs to install firmware/driver automatically.
        /// </summary>
        public bool AutoInstall { get; private set; } = false;

        /// <summary>
        /// Get or set a boolean value indicating whether the system needs to break the current install, just take effect when the system is installing.
        /// </summary>
        public bool IsBreakOff { get; private set; } = false;

        /// <summary>
        /// Get the view model of hub device.
        /// </summary>
        public HubDeviceViewModel Hub => _hub;

        /// <summary>
        /// Get the view model of firmware updater.
        /// </summary>
        public FWUpdateMainVieweModel MainFWUpdater => _fwUpdater;

        /// <summary>
        /// Get the current status.
        /// </summary>
        public string CurrentStatus
        {
            get => _currentStatus;
            private set
            {
                if (_currentStatus != value)
                {
                    _currentStatus = value;
                    NotifyPropertyChanged("CurrentStatus");
                }
            }
        }

        /// <summary>
        /// Get or set a boolean value indicating whether to force all or not.
        /// </summary>
        private bool IsFoceAll { get; set; } = false;

        /// <summary>
        /// Get or set a boolean value indicating whether to check force all or not.
        /// When this value is true, FORCEALL would be able implemented.
        /// </summary>
        public bool IsCheckForceAll
        {
            get => _isCheckForceAll;
            set
            {
                _isCheckForceAll = value;
                NotifyPropertyChanged("IsCheckForceAll");
            }
        }

        /// <summary>
        /// Get a boolean value indicating whether to hide the option of force all or not.
        /// </summary>
        public bool HideForceAllButton => AutoInstall || !MainFWUpdater.ForceAllowedSafe();

        /// <summary>
        /// Get a boolean value indicating whether to hide the option of set on schedule or stage install or not.
        /// </summary>
        public bool HideStageOption => Hub.HideStageOptionSafe() || MainFWUpdater.DisableStageOptionSafe();

        /// <summary>
        /// Get a boolean value indicating whether the schedule install is supported or not.
        /// </summary>
        public bool HasSupportSchedule => !Hub.HideStageOptionSafe() && MainFWUpdater.HasSupportScheduleSafe();

        /// <summary>
        /// Get or set a boolean value indicating whether to make a staged install or not.
        /// </summary>
        public bool IsStagedInstall
        {
            get => _isStagedInstall;
            set
            {
                if (_isStagedInstall != value)
                {
                    _isStagedInstall = value;

                    if (_isStagedInstall)
                    {
                        IsCheckForceAll = false;
                        SelectForceInstallCommand.Execute(false);
                    }

                    NotifyPropertyChanged("IsStagedInstall");
                }
            }
        }

        /// <summary>
        /// Get or set a value inidcating the current task status.
        /// </summary>
        public TaskStatus TaskStatus
        {
            get => _taskStatus;
            set
            {
                if (_taskStatus != value)
                {
                    _taskStatus = value;
                    NotifyPropertyChanged("TaskStatus");
                }
            }
        }

        /// <summary>
        /// Get a boolean value indicating whether install the firmwares or drivers.
        /// </summary>
        public bool IsInstalled { get; private set; } = false;

        /// <summary>
        /// Get a boolean value indicating the system is busying now.
        /// </summary>
        public bool IsBusying
        {
            get => _isBusying;
            private set
            {
                if (_isBusying != value)
                {
                    _isBusying = value;

                    NotifyPropertyChanged("IsBusying");
                }
            }
        }

        /// <summary>
        /// Get a boolean value indicating whether the system is loading now.
        /// </summary>
        private bool IsLoading { get; set; } = false;
        #endregion Properties

        #region Commands

        #region Exit
        /// <summary>
        /// Get the exit commmand.
        /// </summary>
        public ICommand ExitCommand { get; }

        /// <summary>
        /// Event handler to execute the exit command.
        /// </summary>
        /// <param name="obj">The parameter to handle.</param>
        private async void OnCommandExit(object obj)
        {
            OnMessageHappened(this, new MessageEventArgs(LanguageProvider.Current["Status_ShuttingDown"]));
            IsBusying = true;
            IsInstalled = true;

            await FinalizeAsync();
            Application.Current.Shutdown(Environment.ExitCode);
        }

        /// <summary>
        /// Check whether to execute the exit command.
        /// </summary>
        /// <param name="obj">The parameter to handle.</param>
        /// <returns>A boolean value indicating whether to execute the exit command or not.</returns>
        private bool CanExecuteExit(object obj)
        {
            return !IsLoading && !IsBusying;
        }

        #endregion Exit

        #region Install
        /// <summary>
        /// Get the install commmand.
        /// </summary>
        public ICommand InstallCommand { get; }

        /// <summary>
        /// Event handler to execute the install command.
        /// </summary>
        /// <param name="obj">The parameter to install.</param>
        private async void OnCommandInstall(object obj)
        {
            if (IsBusying || IsInstalled)
                return;

            IsInstalled = true;
            IsBusying = true;
            NotifyPropertyChanged("IsInstalled");
            bool isClearScheduleConfigFailed = false;
            if (!DebugerConditional.Current.IsUnitTest && HasSupportSchedule)
            {
                bool isSet = await Hub.SetScheduleConfig(false);
                if (!isSet)
                {
                    TaskStatus = TaskStatus.Error;
                    CurrentStatus = LanguageProvider.Current["Status_DeviceNotDetected"];
                    isClearScheduleConfigFailed = true;
                }
            }

            if (!isClearScheduleConfigFailed)
            {
                bool isSuccess = await MainFWUpdater.InstallFirmware((IsCheckForceAll || (IsFoceAll && MainFWUpdater.ForceAllowed)), IsStagedInstall, IsBreakOff);
                if (!isSuccess)
                {
                    TaskStatus = TaskStatus.Error;
                    CurrentStatus = LanguageProvider.Current["Status_InstallFailed"];
                }
                else
                {
                    CurrentStatus = IsStagedInstall ? LanguageProvider.Current["Status_DisconnectInstallComplete"] : LanguageProvider.Current["Status_InstallComplete"];

                    if (!DebugerConditional.Current.IsUnitTest)
                    {
                        if (IsStagedInstall && !MainFWUpdater.DisableStageOption)
                        {
                            bool isScheduleSet = await Hub.SetScheduleConfig(true);
                            if (!isScheduleSet)
                            {
                                CurrentStatus = "Fail to set the config for schedule installing.";
                            }
                        }
                        else
                        {
                            bool isPackageVersion = await Hub.SetPackageVersion();
                            if (!isPackageVersion)
                            {
                                CurrentStatus = "Fail to update the package version.";
                            }
                        }
                    }

                    await Hub.WakeComponents(false);
                }
            }

            await FinalizeAsync();
            var lastError = Hub.GetLastError();
            if (lastError.IsError)
            {
                HandleError(lastError, false);
            }
            IsBusying = false;
            CommandManager.InvalidateRequerySuggested();
            if (IsSilentMode || AutoInstall)
            {
                ExitCommand.Execute(null);
            }
        }

        /// <summary>
        /// Check whether to execute the install command.
        /// </summary>
        /// <param name="obj">The parameter to handle.</param>
        /// <returns>A boolean value indicating whether to execute the install command or not.</returns>
        private bool CanExecuteInstall(object obj)
        {
            if (IsInstalled || MainFWUpdater.UpdateItemArray.Any(p => p.IsError))
                return false;

            if (!MainFWUpdater.UpdateItemArray.Any(p => p.CanInstall))
            {
                return IsCheckForceAll ? MainFWUpdater.UpdateItemArray.Any(p => p.IsValidInstall) : false;
            }

            return true;
        }
        #endregion Install

        #region SelectForceInstall
        /// <summary>
        /// Get the select force install commmand.
        /// </summary>
        public ICommand SelectForceInstallCommand { get; }

        /// <summary>
        /// Check whether to execute the select force install command.
        /// </summary>
        /// <param name="obj">The parameter to check.</param>
        /// <returns>A boolean value indicating whether to execute the select force install command or not.</returns>
        private bool CanExecuteSelectForceInstall(object obj)
        {
            return MainFWUpdater.UpdateItemArray.Any(p => p.EnableInstall) &&
                   !IsBusying &&
                   !IsLoading;
        }

        /// <summary>
        /// Event handler to execute the select force install command.
        /// </summary>
        /// <param name="obj">The parameter to select.</param>
        private void OnCommandSelectForceInstall(object obj)
        {
            if (obj is bool)
            {
                bool isForceUpdate = (bool)obj;
                foreach (var item in MainFWUpdater.UpdateItemArray)
                    item.GUIForceUpdate = isForceUpdate;

                CommandManager.InvalidateRequerySuggested();
            }

            NotifyPropertyChanged("IsShowUpdatePackageVersionUI");
        }
        #endregion SelectForceInstall

        #region UpdatePackageVersion

        /// <summary>
        /// Get the update package version commmand.
        /// </summary>
        public ICommand UpdatePackageVersionCommand { get; }

        /// <summary>
        /// Check whether to execute the select update package version command.
        /// </summary>
        /// <param name="param">The parameter to check.</param>
        /// <returns>A boolean value indicating whether to execute the select update package version command or not.</returns>
        private bool CanExecuteUpdatePackageVersion(object param)
        {
            return !IsPackageVersionUpdating && Hub.CanUpdatePackageVersion;
        }

        /// <summary>
        /// Event handler to execute the update package version command.
        /// </summary>
        /// <param name="param">The parameter to update.</param>
        private async void OnCommandUpdatePackageVersion(object param)
        {
            if (!DebugerConditional.Current.IsUnitTest)
            {
                IsPackageVersionUpdating = true;
                CurrentStatus = "Update the package version...";
                bool isSuccessed = await Hub.SetPackageVersion();
                if (isSuccessed)
                {
                    CurrentStatus = "Success to update the package version.";
                }
                else
                {
                    CurrentStatus = "Fail to update the package version.";
                }

                var lastError = Hub.GetLastError();
                if (lastError.IsError)
                {
                    HandleError(lastError, false);
                }

                IsPackageVersionUpdating = false;
                NotifyPropertyChanged("IsShowUpdatePackageVersionUI");
            }
        }
        #endregion UpdatePackageVersion

        #endregion Commands

        /// <summary>
        /// MainWindowViewModel default constructor.
        /// The device core would not be injected for unit test.
        /// </summary>
        public MainWindowViewModel()
        {
            _hub = new HubDeviceViewModel();
            _fwUpdater = new FWUpdateMainVieweModel();

            ExitCommand = new RelayCommand(OnCommandExit, CanExecuteExit);
            InstallCommand = new RelayCommand(OnCommandInstall, CanExecuteInstall);
            SelectForceInstallCommand = new RelayCommand(OnCommandSelectForceInstall, CanExecuteSelectForceInstall);
            UpdatePackageVersionCommand = new RelayCommand(OnCommandUpdatePackageVersion, CanExecuteUpdatePackageVersion);
        }

        /// <summary>
        /// MainWindowViewModel parameterized constructor.
        /// </summary>
        /// <param name="deviceCore">The device core.</param>
        /// <param name="info">The parameter information.</param>
        public MainWindowViewModel(HubDeviceCore deviceCore, ParameterInfo info)
        {
            #region Verify Input Parameters
            ExitCommand = new RelayCommand(OnCommandExit, CanExecuteExit);
            InstallCommand = new RelayCommand(OnCommandInstall, CanExecuteInstall);
            SelectForceInstallCommand = new RelayCommand(OnCommandSelectForceInstall, CanExecuteSelectForceInstall);
            UpdatePackageVersionCommand = new RelayCommand(OnCommandUpdatePackageVersion, CanExecuteUpdatePackageVersion);

            if (deviceCore == null)
                throw new ArgumentNullException("deviceCore", "The device core cannot be null.");
            #endregion Verify Input Parameters

            _hub = new HubDeviceViewModel(deviceCore);
            _fwUpdater = new FWUpdateMainVieweModel();
            _hub.MessageHappened += OnMessageHappened;
            _fwUpdater.MessageHappened += OnMessageHappened;
            SetParameterInfo(info);
        }

        /// <summary>
        /// Event handler to handle the message happend.
        /// </summary>
        /// <param name="sender">The message sender.</param>
        /// <param name="e">The event data.</param>
        private void OnMessageHappened(object sender, MessageEventArgs e)
        {
            CurrentStatus = e.Message;
        }

        #region Public Methods
        /// <summary>
        /// Determine whether show the ui of update package version or not.
        /// </summary>
        /// <returns>A boolean value indicating whether show the ui of update package version or not.</returns>
        public bool CheckUpdatePackageVersion()
        {
            if (MainFWUpdater == null || Hub == null) return false;

            return MainFWUpdater.UpdateItemArray.All(p => !p.CanInstall) && Hub.CanUpdatePackageVersion && !DebugerConditional.Current.IsUnitTest;
        }

        /// <summary>
        /// Initialize devices, read configuration file and make UI ready.
        /// </summary>
        public async Task InitializeAsync()
        {
            IsLoading = true;
            LastErrorInfo lastError = new LastErrorInfo();
            bool isDevicesInitSuccess = false;

            try
            {
                bool isSuccessed = await Hub.Initialize(DebugerConditional.Current.IsUnitTest, 0);
                if (isSuccessed)
                {
                    if (MainFWUpdater.Init(Hub.FwListConfig,
                                           Hub.CombinationID,
                                           Hub.InstalledPackageVersion,
                                           Hub.PackageVersion,
                                           DebugerConditional.Current.IsUnitTest,
                                           Hub.SkipMatchModelName,
                                           IsCheckForceAll,
                                           Hub.RetryCount,
                                           Hub.ResetMaster,
                                           Hub.RetryDelayTime,
                                           Hub.GetHubInstID))
                    {
                        isDevicesInitSuccess = await MainFWUpdater.InitDevices();

                        //Hack code for development unit test
                        if (DebugerConditional.Current.IsUnitTest)
                        {
                            SelectForceInstallCommand.Execute(true);
                            IsCheckForceAll = true;
                        }
                        RefreshProperty();
                    }
                    else
                    {
                        lastError.SetError(MainFWUpdater.GetLastError());
                    }
                }
                else
                {
                    lastError.SetError(Hub.GetLastError());
                }
            }
            catch (Exception ex)
            {
                LoggerHost.Current.Logger.Error("Fail to InitializeAsync", ex);
                CurrentStatus = LanguageProvider.Current["Error_Unexpected"];
                lastError.SetError(LanguageProvider.Current["Error_Unexpected"], UpdateCapacityExitCode.UNKNOWN, IsSilentMode || AutoInstall, ex);
            }
            finally
            {
                if (lastError.IsError)
                {
                    HandleError(lastError, (IsSilentMode || AutoInstall || IsCheckVersion));
                }
                else
                {
                    if (IsCheckVersion)
                    {
                        MainFWUpdater.CheckVersion(Hub.InstalledPackageVersion);
                        ExitCommand.Execute(null);
                    }

                    if (IsSilentMode || AutoInstall)
                    {
                        if (isDevicesInitSuccess)
                        {
                            InstallCommand.Execute(null);
                        }
                        else
                        {
                            ExitCommand.Execute(null);
                        }
                    }
                }
                IsLoading = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Event handler to handle the error with device.
        /// </summary>
        /// <param name="exitCode">The exit code to handle.</param>
        /// <param name="info">The parameter information.</param>
        internal void HandleDevcieError(UpdateCapacityExitCode exitCode, ParameterInfo info)
        {
            string errorMessage = null;
            bool isFinalize = false;
            bool isShowMessageBox = false;

            switch (exitCode)
            {
                #region Configuration error
                case UpdateCapacityExitCode.ERROR_WRONG_XML_PACKAGE:
                case UpdateCapacityExitCode.ERROR_WRONG_DLL_PACKAGE:
                    errorMessage = LanguageProvider.Current["Error_Configuration"];
                    isFinalize = true;
                    isShowMessageBox = true;
                    break;
                #endregion Configuration error

                #region Device Error
                case UpdateCapacityExitCode.ERROR_NO_MATCH_DEVICE_LIB:
                case UpdateCapacityExitCode.ERROR_CANNOT_CONNECT_DEVICE:
                case UpdateCapacityExitCode.ERROR_CANNOT_DETECT_DEVICE:
                    errorMessage = LanguageProvider.Current["Status_DeviceNotDetected"];
                    break;
                #endregion Device Error
            }

            CurrentStatus = errorMessage;
            if (isShowMessageBox && !info.IsUIHidden)
            {
                MessageBox.Show(errorMessage, "IXVEVO Firmware Installer", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            if (isFinalize || info.IsUIHidden || info.IsAutoInstall)
            {
                ExitCommand.Execute(null);
            }
        }
        #endregion Public Methods

        /// <summary>
        /// Set the parameter information.
        /// </summary>
        /// <param name="info">The parameter information to be set.</param>
        private void SetParameterInfo(ParameterInfo info)
        {
            IsSilentMode = info.IsSilentMode;
            IsFoceAll = info.IsFoceAll;
            AutoInstall = info.IsAutoInstall;
            IsCheckVersion = info.IsCheckVersion;
            IsStagedInstall = info.IsStage;
            IsBreakOff = info.IsBreakOff;
            Hub.InitScheduleConfig(info.ScheduleUpdateTime, info.ScheduleDetectTime);
        }

        /// <summary>
        /// Dispose the managed resources.
        /// </summary>
        protected override void DisposeManagedResources()
        {
            Hub.MessageHappened -= OnMessageHappened;
            MainFWUpdater.MessageHappened -= OnMessageHappened;
            base.DisposeManagedResources();
        }

        /// <summary>
        /// Event handler to handle the error.
        /// </summary>
        /// <param name="info">The last error information.</param>
        private void HandleError(LastErrorInfo info, bool isFinalize)
        {
            HandleError(info.Message, info.IsShutdown, isFinalize);
        }

        /// <summary>
        /// Event handler to handle the error.
        /// </summary>
        /// <param name="message">The last error information.</param>
        /// <param name="isShutdown">A boolean value indicating whether to shutdown the system when error happends.</param>
        /// <param name="isFinalize">Whether install latest firmware success and need finalize the process.</param>
        private void HandleError(string message, bool isShutdown, bool isFinalize)
        {
            if (isFinalize)
            {
                ExitCommand.Execute(null);
                return;
            }

            if (isShutdown)
            {
                if (!IsSilentMode && !IsCheckVersion)
                {
                    MessageBox.Show(message, "IXVEVO Firmware Installer", MessageBoxButton.OK, MessageBoxImage.Error);
                }

                ExitCommand.Execute(null);
            }
            else
            {
                CurrentStatus = message;
            }
        }

        /// <summary>
        /// Refresh the property of view.
        /// </summary>
        private void RefreshProperty()
        {
            NotifyPropertyChanged("HideStageOption");
            NotifyPropertyChanged("IsShowUpdatePackageVersionUI");
            NotifyPropertyChanged("HideForceAllButton");
        }

        /// <summary>
        /// Finalize devices.
        /// </summary>
        private async Task FinalizeAsync()
        {
            if (MainFWUpdater.IsReadySafe())
            {
                await MainFWUpdater.FinalizeDevice();
            }

            if (Hub.IsReadySafe())
            {
                await Hub.Finalize();
                Hub.Dispose();
            }
        }
    }
}
