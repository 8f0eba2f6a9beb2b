/*
 * Tracks one firmware package for one device and runs its update steps through an IFirmwareControl
 * created from the DLL paths in the raw data. The constructor clears the displayed state, tries to
 * load the control and registers every FirmwareAction in a status entity. Each public step calls
 * the control through RetryOnFaultAsync with its timeout from the raw data. A failure is turned
 * into a localized Status, an error TaskStatus and a failed entry for that action, which feeds
 * IsError. VersionState is only computed once GetPackagedFirmwareInfoAsync has set FWVersion
 * before GetInstalledFirmwareInfoAsync runs, because UpdateVersionState does nothing while either
 * version is null.
 */
using NORSAVEX.Interface;
using NORSAVEX.Model;
using NORSAVEX.Presentation;
using NORSAVEX.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
namespace NORSAVEX.ViewModel
{
  public class FWUpdateItemVieweModel : ViewModelBase
  {
    /// <summary>
    /// Set after a successful finalize, so later FinalizeAsync calls return true without calling
    /// the control again; ResetFirmwareStatus clears it.
    /// </summary>
    private bool _isFinalized;
    /// <summary>
    /// Set when InitializeAsync wakes the device; FinalizeAsync then waits the turn-on delay again
    /// before finalizing.
    /// </summary>
    private bool _turnOnEnable;
    private readonly FirmwareRawData _rawData;
    private DeviceStatusEntity _statusDetail;
    /// <summary>
    /// May be null, in which case ResetMasterAsync completes without doing anything.
    /// </summary>
    private readonly Func<bool, bool, Task> _resetMasterFunc;
    /// <summary>
    /// Maps the raw data's port location to the instance ID that PrepareInitialization hands to the
    /// control.
    /// </summary>
    private readonly Func<uint, GLResult<InstID>> _getInstIDFunc;
    /// <summary>
    /// Stays null when the DLL could not be loaded; IsValidDll and IsError are derived from it.
    /// </summary>
    private IFirmwareControl _control;
    private string _status;
    private TaskStatus _taskStatus;
    private string _customerMessage;
    private FWVersion _installedFWVersion;
    private FWVersion _fwVersion;
    private int RetryCount { get; }
    public bool IsValidDll => _control != null;
    /// <summary>
    /// Keeps the file extension, unlike the Title fallback, and is passed to the retry helper as a
    /// label.
    /// </summary>
    public string DllName => GetDllName(_rawData, false);
    public string Status
    {
      get => _status;
      private set
      {
        if (value == _status)
          return;
        _status = value;
        NotifyPropertyChanged();
      }
    }

    public TaskStatus TaskStatus
    {
      get => _taskStatus;
      set
      {
        if (value == _taskStatus)
          return;
        _taskStatus = value;
        NotifyPropertyChanged();
      }
    }

    public string CustomerMessage
    {
      get => _customerMessage;
      private set
      {
        if (value == _customerMessage)
          return;
        // Empty strings are stored as null, so null is the single "no message" value.
        _customerMessage = string.IsNullOrEmpty(value) ? null : value;
        NotifyPropertyChanged();
      }
    }

    /// <summary>
    /// Starts at FILEERROR and only changes in UpdateVersionState once both versions are known.
    /// </summary>
    public UpdateState VersionState { get; private set; } = UpdateState.FILEERROR;

    public bool GUIForceUpdate { get; internal set; }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so ForceUpdate only unlocks NEWER and UPTODATE, while
    /// GUIForceUpdate unlocks any state; EnableInstall is required in every case. Example: NEWER
    /// with ForceUpdate false and GUIForceUpdate false gives false, and with ForceUpdate true it
    /// gives true.
    /// </summary>
    public bool CanInstall => (VersionState == UpdateState.OUTOFDATE || _rawData.ForceUpdate && (VersionState == UpdateState.NEWER || VersionState == UpdateState.UPTODATE) || GUIForceUpdate) && EnableInstall;

    public bool IsValidInstall => VersionState != UpdateState.FILEERROR && VersionState != UpdateState.DEVICENOTREADY && EnableInstall;

    /// <summary>
    /// The info reads store invalid versions as null, so this also needs both versions to have been
    /// valid.
    /// </summary>
    public bool EnableInstall => FWVersion != null && InstalledFWVersion != null;

    public bool HasSupportSchedule => _rawData.ScheduleSupport;

    public bool CanStage => VersionState == UpdateState.OUTOFDATE;

    public FWVersion InstalledFWVersion
    {
      get => _installedFWVersion;
      private set
      {
        if (_installedFWVersion == value)
          return;
        _installedFWVersion = value;
        NotifyPropertyChanged();
      }
    }

    public FWVersion FWVersion
    {
      get => _fwVersion;
      private set
      {
        if (_fwVersion == value)
          return;
        _fwVersion = value;
        NotifyPropertyChanged();
      }
    }

    /// <summary>
    /// Falls back to the DLL file name without extension for the current process bitness.
    /// </summary>
    public string Title => !string.IsNullOrEmpty(_rawData.DisplayName) ? _rawData.DisplayName : GetDllName(_rawData);

    /// <summary>
    /// True when any action recorded in the status entity failed, or when no control was loaded.
    /// </summary>
    public bool IsError => _statusDetail.IsError || !IsValidDll;

    private int RetryDelayTime { get; }

    public FWUpdateItemVieweModel(
      Func<bool, bool, Task> resetMasterFunc,
      Func<uint, GLResult<InstID>> getInstanceIDFunc,
      FirmwareRawData rawData,
      int retryCount,
      int retryDelayTime)
    {
      this.RetryDelayTime = retryDelayTime;
      this._getInstIDFunc = getInstanceIDFunc;
      this._resetMasterFunc = resetMasterFunc;
      this.RetryCount = retryCount;
      this._rawData = rawData;
      this.ResetFirmwareStatus();
      this.LoadFirmwareDll();
      // Builds the status entity last; IsError and the Check methods read it.
      this.RestStatusEntity();
    }

    /// <summary>
    /// Optionally waits the turn-on delay, sets the instance ID on the control, then initializes it
    /// with retries. The result is recorded under FirmwareAction.Init.
    /// </summary>
    public async Task<bool> InitializeAsync(bool wakeDevice)
    {
      GLResult<bool> glResult;
      try
      {
        this.Status = LanguageProvider.Current["Status_Loading"];
        if (wakeDevice)
        {
          this._turnOnEnable = true;
          await this._rawData.TurnOnDelay.DelayAsync();
        }
        // A failed preparation is rethrown, so the catch below reports it like a connection
        // failure.
        GLResult<bool> prepared = this.PrepareInitialization();
        if (!prepared.IsSuccess)
          throw prepared.Exception;
        glResult = await new Func<int, Task<GLResult<bool>>>(this._control.InitializeAsync).RetryOnFaultAsync<int, bool>(this._rawData.InitialTimeout, this.RetryCount, this.RetryDelayTime, this.DllName, nameof (InitializeAsync));
        if (!glResult.IsSuccess)
          throw glResult.Exception;
      }
      catch (Exception ex)
      {
        // Only a timeout gets its own message here; every other exception, FirmwareException
        // included, is shown as a device that is not connected.
        if (ex is TimeoutException)
          this.Status = this.GetStatusMessage(ZALRARIO_RESULT.ZALRARIO_RESULT_TIMEOUT);
        else
          this.Status = this.GetStatusMessage(ZALRARIO_RESULT.ZALRARIO_RESULT_DEVICE_NOT_CONNECTED);
        glResult = new GLResult<bool>(ex);
        this.TaskStatus = TaskStatus.Error;
      }
      // TaskStatus is only changed on failure; a success leaves it as it was.
      this.SetTaskError(FirmwareAction.Init, !glResult.IsSuccess);
      return glResult.IsSuccess;
    }

    public async Task<bool> FinalizeAsync()
    {
      if (this._isFinalized)
        return true;
      GLResult<bool> glResult;
      try
      {
        // The delay is repeated only when the device was woken during initialization and the delay
        // is positive.
        if (this._turnOnEnable && this._rawData.TurnOnDelay > 0)
          await this._rawData.TurnOnDelay.DelayAsync();
        glResult = await new Func<int, Task<GLResult<bool>>>(this._control.FinalizeAsync).RetryOnFaultAsync<int, bool>(this._rawData.FinalizeTimeout, this.RetryCount, this.RetryDelayTime, this.DllName, nameof (FinalizeAsync));
        if (!glResult.IsSuccess)
          throw glResult.Exception;
        this._isFinalized = true;
      }
      catch (Exception ex)
      {
        if (ex is TimeoutException)
          this.Status = this.GetStatusMessage(ZALRARIO_RESULT.ZALRARIO_RESULT_TIMEOUT);
        else
          this.Status = this.GetStatusMessage(ZALRARIO_RESULT.ZALRARIO_RESULT_DEVICE_NOT_CONNECTED);
        this.TaskStatus = TaskStatus.Error;
        glResult = new GLResult<bool>(ex);
      }
      this.SetTaskError(FirmwareAction.Finalize, !glResult.IsSuccess);
      return glResult.IsSuccess;
    }

    /// <summary>
    /// Reads the version of the packaged firmware, passing the configured version to the control,
    /// and stores it in FWVersion.
    /// </summary>
    public async Task<bool> GetPackagedFirmwareInfoAsync()
    {
      Func<Version, int, Task<GLResult<FirmwareResult>>> func = this._control.GetPackagedFirmwareInfoAsync;
      this.Status = LanguageProvider.Current["Status_ReadingPackaged"];
      GLResult<FirmwareResult> glResult;
      try
      {
        glResult = await func.RetryOnFaultAsync<Version, int, FirmwareResult>(this._rawData.Version, this._rawData.PackageVersionTimeout, this.RetryCount, this.RetryDelayTime, this.DllName, nameof (GetPackagedFirmwareInfoAsync));
        if (!glResult.IsSuccess)
          throw glResult.Exception;
        // A missing or invalid version is stored as null, which keeps EnableInstall false.
        this.FWVersion = !(glResult.Data.FWVersion?.IsValid ?? false) ? null : glResult.Data.FWVersion;
      }
      catch (Exception ex)
      {
        // The two checks are independent: a FirmwareException sets the message from its result
        // code, and any other exception leaves Status at the reading text while TaskStatus still
        // becomes Error.
        if (ex is TimeoutException)
          this.Status = this.GetStatusMessage(ZALRARIO_RESULT.ZALRARIO_RESULT_TIMEOUT);
        if (ex is FirmwareException firmwareException)
        {
          this.Status = this.GetStatusMessage(firmwareException.FWResult.Result);
          this.CustomerMessage = firmwareException.FWResult.ErrorMsg;
        }
        this.TaskStatus = TaskStatus.Error;
        glResult = new GLResult<FirmwareResult>(ex);
      }
      this.SetTaskError(FirmwareAction.PackagedVersion, !glResult.IsSuccess);
      return glResult.IsSuccess;
    }

    public async Task<bool> GetInstalledFirmwareInfoAsync()
    {
      this.Status = LanguageProvider.Current["Status_ReadingInstalled"];
      GLResult<FirmwareResult> glResult;
      try
      {
        glResult = await new Func<int, Task<GLResult<FirmwareResult>>>(this._control.GetInstalledFirmwareInfoAsync).RetryOnFaultAsync<int, FirmwareResult>(this._rawData.InstallVersionTimeout, this.RetryCount, this.RetryDelayTime, this.DllName, nameof (GetInstalledFirmwareInfoAsync));
        if (!glResult.IsSuccess)
          throw glResult.Exception;
        // Invalid versions become null, as for the packaged version.
        this.InstalledFWVersion = !(glResult.Data.FWVersion?.IsValid ?? false) ? null : glResult.Data.FWVersion;
      }
      catch (Exception ex)
      {
        if (ex is TimeoutException)
          this.Status = this.GetStatusMessage(ZALRARIO_RESULT.ZALRARIO_RESULT_TIMEOUT);
        if (ex is FirmwareException firmwareException)
        {
          this.Status = this.GetStatusMessage(firmwareException.FWResult.Result);
          this.CustomerMessage = firmwareException.FWResult.ErrorMsg;
        }
        glResult = new GLResult<FirmwareResult>(ex);
        this.TaskStatus = TaskStatus.Error;
      }
      // Runs even after a failed read; it only acts when both versions are non-null.
      this.UpdateVersionState(this.InstalledFWVersion, this.FWVersion, this._rawData.Version);
      this.SetTaskError(FirmwareAction.InstalledVersion, !glResult.IsSuccess);
      return glResult.IsSuccess;
    }

    public async Task<bool> StageAsync(bool isForceInstalled)
    {
      GLResult<FirmwareResult> glResult;
      try
      {
        // Non-short-circuit OR: forcing is on when the caller, the configuration or the GUI asks
        // for it.
        bool forceInstall = isForceInstalled | this._rawData.ForceUpdate | this.GUIForceUpdate;
        Func<bool, int, Task<GLResult<FirmwareResult>>> func = this._control.StageAsync;
        this.Status = LanguageProvider.Current["Status_Installing"];
        glResult = await func.RetryOnFaultAsync<bool, int, FirmwareResult>(forceInstall, this._rawData.InstallTimeout, this.RetryCount, this.RetryDelayTime, this.DllName, nameof (StageAsync));
        if (!glResult.IsSuccess)
          throw glResult.Exception;
        // A successful stage is reported as queued; InstalledFWVersion is left unchanged.
        this.Status = LanguageProvider.Current["Status_Queued"];
        this.CustomerMessage = null;
      }
      catch (Exception ex)
      {
        if (ex is TimeoutException)
          this.Status = this.GetStatusMessage(ZALRARIO_RESULT.ZALRARIO_RESULT_TIMEOUT);
        if (ex is FirmwareException firmwareException)
        {
          this.Status = this.GetStatusMessage(firmwareException.FWResult.Result);
          this.CustomerMessage = firmwareException.FWResult.ErrorMsg;
        }
        glResult = new GLResult<FirmwareResult>(ex);
      }
      this.SetTaskError(FirmwareAction.Stage, !glResult.IsSuccess);
      // TaskStatus is set here from the result, because the catch above does not set it.
      this.TaskStatus = glResult.IsSuccess ? TaskStatus.Normal : TaskStatus.Error;
      return glResult.IsSuccess;
    }

    public async Task<bool> InstallAsync(bool isForceInstalled)
    {
      GLResult<FirmwareResult> glResult;
      try
      {
        bool forceInstall = isForceInstalled | this._rawData.ForceUpdate | this.GUIForceUpdate;
        Func<bool, int, Task<GLResult<FirmwareResult>>> func = this._control.InstallAsync;
        this.Status = LanguageProvider.Current["Status_Installing"];
        glResult = await func.RetryOnFaultAsync<bool, int, FirmwareResult>(forceInstall, this._rawData.InstallTimeout, this.RetryCount, this.RetryDelayTime, this.DllName, nameof (InstallAsync));
        if (!glResult.IsSuccess)
          throw glResult.Exception;
        this.Status = LanguageProvider.Current["Installed"];
        // Taken from the control's result without the validity check that the info reads apply.
        this.InstalledFWVersion = glResult.Data.FWVersion;
        this.CustomerMessage = null;
      }
      catch (Exception ex)
      {
        if (ex is TimeoutException)
          this.Status = this.GetStatusMessage(ZALRARIO_RESULT.ZALRARIO_RESULT_TIMEOUT);
        if (ex is FirmwareException firmwareException)
        {
          this.Status = this.GetStatusMessage(firmwareException.FWResult.Result);
          this.CustomerMessage = firmwareException.FWResult.ErrorMsg;
        }
        glResult = new GLResult<FirmwareResult>(ex);
      }
      this.SetTaskError(FirmwareAction.Install, !glResult.IsSuccess);
      this.TaskStatus = glResult.IsSuccess ? TaskStatus.Normal : TaskStatus.Error;
      // Checks after the install that the reported version matches the packaged one. Example:
      // packaged 2.1 and reported 2.0 gives Error_UnexpectedVersion, a failed Install entry and
      // false. A null installed version also fails this check, while a null FWVersion skips it.
      if (!glResult.IsSuccess || this.FWVersion == null || this.InstalledFWVersion?.Version == this.FWVersion.Version)
        return glResult.IsSuccess;
      ToolErrorTracker.Current.AddError(UpdateCapacityExitCode.ERROR_FAILED, this._rawData.DisplayName);
      this.Status = string.Format(LanguageProvider.Current["Error_UnexpectedVersion"], this.FWVersion.Version);
      this.TaskStatus = TaskStatus.Error;
      this.SetTaskError(FirmwareAction.Install, true);
      return false;
    }

    public bool CheckTaskSuccess(FirmwareAction action) => this._statusDetail.CheckActionStatus(action);

    public bool CheckActionDone(FirmwareAction action) => this._statusDetail.CheckActionDone(action);

    public async Task PostDelayAsync()
    {
      if (this._rawData.PostDelay <= 0)
        return;
      // PostDelay is in seconds and is converted to milliseconds.
      await Task.Delay(this._rawData.PostDelay * 1000).ConfigureAwait(false);
    }

    /// <summary>
    /// Passes the raw data's switch master and down port to the reset function.
    /// </summary>
    internal async Task ResetMasterAsync() => await (this._resetMasterFunc == null ? Task.CompletedTask : this._resetMasterFunc(this._rawData.SwitchMaster, this._rawData.SwitchDownPort));

    private void RestStatusEntity()
    {
      // Every FirmwareAction value is registered, so each one can be checked or set.
      FirmwareAction[] actions = Enum.GetValues(typeof(FirmwareAction)).OfType<FirmwareAction>().ToArray();
      this._statusDetail = new DeviceStatusEntity(actions);
    }

    /// <summary>
    /// The setters raise change notifications, so bound views see the cleared values.
    /// </summary>
    private void ResetFirmwareStatus()
    {
      this.FWVersion = null;
      this.InstalledFWVersion = null;
      this.Status = null;
      this.CustomerMessage = null;
      this.VersionState = UpdateState.FILEERROR;
      this.TaskStatus = TaskStatus.Normal;
      this._isFinalized = false;
    }

    /// <summary>
    /// Checks the control, gets the instance ID for the port and sets it on the control, stopping
    /// at the first failure. The failure is logged and returned as a failed result instead of
    /// thrown.
    /// </summary>
    private GLResult<bool> PrepareInitialization()
    {
      GLResult<bool> glResult;
      try
      {
        // A missing control becomes a plain exception with no message.
        if (!this.IsValidDll)
          throw new Exception();
        GLResult<InstID> instId = this._getInstIDFunc(this._rawData.PortLocation);
        if (!instId.IsSuccess)
          throw instId.Exception;
        // Runs before the control's InitializeAsync is called in InitializeAsync.
        GLResult<bool> instIdSet = this._control.SetInstID(instId.Data.value, CancellationToken.None);
        if (!instIdSet.IsSuccess)
          throw instIdSet.Exception;
        glResult = new GLResult<bool>(true);
      }
      catch (Exception ex)
      {
        glResult = new GLResult<bool>(ex);
        LoggerHost.Current.Logger.Error("Fail to PrepareInitialization", ex);
      }
      return glResult;
    }

    /// <summary>
    /// Invalid raw data or a failed creation is logged and leaves _control null; exceptions are
    /// caught and logged.
    /// </summary>
    private void LoadFirmwareDll()
    {
      try
      {
        // The reason returned by CheckValid is discarded; only the display name is logged.
        if (this._rawData == null || !this._rawData.CheckValid(out string _))
        {
          LoggerHost.Current.Logger.Error("Firmware xml is invalid, name:" + (this._rawData?.DisplayName ?? "N/A") + ".");
        }
        else
        {
          // Both the 64-bit and the 32-bit path are handed to the control factory.
          PlatformPath platformPath = new PlatformPath(this._rawData.DisplayName, this._rawData.Path64, this._rawData.Path86);
          IFirmwareControl control;
          if (ControlBuildManager.Current.TryCreate(platformPath, out control))
          {
            this._control = control;
          }
          else
          {
            LoggerHost.Current.Logger.Error("Fail to load dll, name:" + (this._rawData?.DisplayName ?? "N/A") + ".");
          }
        }
      }
      catch (Exception ex)
      {
        LoggerHost.Current.Logger.Error("Fail to init " + this.Title, ex);
      }
    }

    /// <summary>
    /// Compares the installed and packaged versions to set VersionState and Status, then checks the
    /// packaged version against the configured one. Example: installed 1.2 and packaged 1.3 compare
    /// below zero, which gives OUTOFDATE. If the configured version is not 1.3, Status is replaced
    /// by Error_UnexpectedVersion and TaskStatus becomes Warming, while VersionState stays
    /// OUTOFDATE.
    /// </summary>
    private void UpdateVersionState(
      FWVersion installed,
      FWVersion @new,
      Version configVersion)
    {
      if (installed == null || @new == null)
        return;
      if (!@new.IsValid || !installed.IsValid)
      {
        this.Status = LanguageProvider.Current["NotApplicable"];
        this.VersionState = UpdateState.FILEERROR;
      }
      else if (installed.CompareTo(@new) == 0)
      {
        this.VersionState = UpdateState.UPTODATE;
        this.Status = LanguageProvider.Current["UpToDate"];
      }
      else if (installed.CompareTo(@new) > 0)
      {
        this.VersionState = UpdateState.NEWER;
        this.Status = LanguageProvider.Current["Newer"];
      }
      else
      {
        this.VersionState = UpdateState.OUTOFDATE;
        this.Status = LanguageProvider.Current["OutOfDate"];
      }
      // The validity check repeats the first branch, so an invalid version keeps the NotApplicable
      // status.
      if (!installed.IsValid || !@new.IsValid || @new.CompareTo(configVersion) == 0)
        return;
      this.Status = string.Format(LanguageProvider.Current["Error_UnexpectedVersion"], this._rawData.Version);
      this.TaskStatus = TaskStatus.Warming;
    }

    /// <summary>
    /// Maps a result code to an exit code and a localized message, then records the exit code with
    /// the display name and the calling member and file. Unlisted codes give ERROR_SUCCESS and an
    /// empty message, so Status becomes empty.
    /// </summary>
    private string GetStatusMessage(ZALRARIO_RESULT result, [CallerMemberName] string methodName = "", [CallerFilePath] string sourceFilePath = "")
    {
      string message = string.Empty;
      UpdateCapacityExitCode exitCode;
      switch (result)
      {
        case ZALRARIO_RESULT.ZALRARIO_RESULT_FAILED:
          exitCode = UpdateCapacityExitCode.ERROR_CANNOT_CONNECT_DEVICE;
          message = LanguageProvider.Current["Error_ReadInstalled_Failed"];
          break;
        case ZALRARIO_RESULT.ZALRARIO_RESULT_DEVICE_DRIVER_MISSING:
          exitCode = UpdateCapacityExitCode.ERROR_FAILED;
          message = LanguageProvider.Current["Error_DriverMissing"];
          break;
        case ZALRARIO_RESULT.ZALRARIO_RESULT_DEVICE_DRIVER_OUT_OF_DATE:
          exitCode = UpdateCapacityExitCode.OUTOFDATE_PACKAGE;
          message = LanguageProvider.Current["Error_DriverOutOfDate"];
          break;
        case ZALRARIO_RESULT.ZALRARIO_RESULT_VERSION_UNAVAILABLE:
          exitCode = UpdateCapacityExitCode.ERROR_FAILED;
          message = LanguageProvider.Current["Error_UnexpectedVersion"];
          break;
        case ZALRARIO_RESULT.ZALRARIO_RESULT_PACKAGED_FIRMWARE_MISSING:
          exitCode = UpdateCapacityExitCode.ERROR_FAILED;
          message = LanguageProvider.Current["Error_ReadPackaged_FirmwareMissing"];
          break;
        case ZALRARIO_RESULT.ZALRARIO_RESULT_DEVICE_NOT_CONNECTED:
          exitCode = UpdateCapacityExitCode.ERROR_CANNOT_CONNECT_DEVICE;
          message = LanguageProvider.Current["Error_NotConnected"];
          break;
        case ZALRARIO_RESULT.ZALRARIO_RESULT_TIMEOUT:
          exitCode = UpdateCapacityExitCode.ERROR_FAILED;
          message = LanguageProvider.Current["Error_Timeout"];
          break;
        case ZALRARIO_RESULT.ZALRARIO_RESULT_PREREQUISITE_NEEDED:
          exitCode = UpdateCapacityExitCode.ERROR_FAILED;
          message = LanguageProvider.Current["Error_ReadInstalled_Prereq"];
          break;
        default:
          exitCode = UpdateCapacityExitCode.ERROR_SUCCESS;
          break;
      }
      ToolErrorTracker.Current.AddError(exitCode, this._rawData.DisplayName, methodName, sourceFilePath);
      return message;
    }

    private void SetTaskError(FirmwareAction action, bool isError)
    {
      // The entity stores success, so the flag is inverted; IsError is computed, so its change
      // notification is raised here by name.
      this._statusDetail.SetStatus(action, !isError);
      this.NotifyPropertyChanged("IsError");
    }

    /// <summary>
    /// Picks the 64-bit or 32-bit path by process bitness; an exception while reading it is logged
    /// and "N/A" is returned.
    /// </summary>
    private string GetDllName(FirmwareRawData rawData, bool withoutExtension = true)
    {
      try
      {
        string path = AssemblyExtension.Is64BitProcess ? rawData.Path64 : rawData.Path86;
        return withoutExtension ? Path.GetFileNameWithoutExtension(path) : Path.GetFileName(path);
      }
      catch (Exception ex)
      {
        LoggerHost.Current.Logger.Error("Fail to GetDllName", ex);
        return "N/A";
      }
    }
  }
}
