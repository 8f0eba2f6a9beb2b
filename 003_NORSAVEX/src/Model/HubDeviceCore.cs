/*
 * Loads the hub device library named in the package configuration, checks its version, clears any
 * running host bridge and reads the hub tokens, all once in the constructor, keeping the outcome
 * in IsInitialized and ExitCode. Later calls read a stored token by monitor index, or ask the
 * device for its combination ID and load the matching firmware configuration file; both refuse to
 * run until initialization has succeeded. These methods report failures as GLResult values
 * carrying the exception instead of throwing. Dispose cleans the hub control, lets the host bridge
 * watcher recreate its app when needed, and then disposes the control. Two small value types
 * follow: a named pair of 64-bit and 32-bit library paths, and a bundle of monitor setup settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using NORSAVEX.Interface;
using NORSAVEX.Utility;
using NORSAVEX.Properties;

namespace NORSAVEX.Model
{
    public class HubDeviceCore : IDisposable
    {
        /// <summary>
        /// Passed as the timeout argument of every retried combination ID query; its unit is
        /// decided by RetryOnFaultAsync.
        /// </summary>
        private const int TimeoutTime = 3;
        private IHubControl _hubControl;
        private GL_HubTokens _allHubTokens;
        /// <summary>
        /// True only when the constructor ran Initialize and every step passed; it stays false in
        /// unit test runs, so GetHubToken and MatchFirmwareConfigAsync then return failed results.
        /// </summary>
        public bool IsInitialized { get; private set; } = false;

        public bool IsDisposed { get; private set; } = false;

        private readonly ParameterInfo _info;

        private readonly HostBridgeAgent _watcher = new HostBridgeAgent();

        /// <summary>
        /// Minimum accepted device library version: a library reporting 7 is rejected with
        /// ERROR_NO_MATCH_DEVICE_LIB, while 8 or higher passes.
        /// </summary>
        private const int DevLibVersion = 8;

        private readonly object _locker = new object();

        private PackageInfoRawData _packageConfig;

        internal IHubControl Control => _hubControl;

        internal uint MonitorCount => _allHubTokens.Count();

        internal PackageInfoRawData PackageConfig => _packageConfig;

        /// <summary>
        /// Both retry settings fall back to 0 while no package configuration is loaded, for example
        /// when Initialize stopped before reading it.
        /// </summary>
        public int RetryCount => PackageConfig?.RetryCount ?? 0;

        public int RetryDelayTime => PackageConfig?.RetryDelay ?? 0;

        internal HubInfo CurrentHub { get; private set; }

        /// <summary>
        /// Initialize sets this just before each deliberate throw, so a caller can read why setup
        /// failed; it becomes ERROR_SUCCESS only after the hub tokens were read.
        /// </summary>
        internal UpdateCapacityExitCode ExitCode { get; private set; }

        /// <summary>
        /// File name of the device library for the current process bitness, passed to the retry
        /// helper together with the method name.
        /// </summary>
        private string DllName { get; set; }

        public HubDeviceCore(ParameterInfo parameter)
        {
            _info = parameter;

            // Unit test runs skip all hardware setup; only the success flag of Initialize is kept,
            // and its exception is dropped.
            if (!DebugerConditional.Current.IsUnitTest)
            {
                var result = Initialize();
                IsInitialized = result.IsSuccess;
            }
        }

        internal GLResult<GL_HubToken> GetHubToken(int monitorIndex)
        {
            try
            {
                if (!IsInitialized) throw new InvalidOperationException($"{nameof(HubDeviceCore)} has not been initialized.");

                // An index outside the token array throws here, and the catch turns that into a
                // failed result instead of an exception.
                var hubToken = _allHubTokens.tokens[monitorIndex];

                return new GLResult<GL_HubToken>(hubToken);
            }
            catch (Exception ex)
            {
                return new GLResult<GL_HubToken>(ex);
            }
        }

        internal async Task<GLResult<FwConfigMatchResult>> MatchFirmwareConfigAsync()
        {
            try
            {
                if (!IsInitialized) throw new InvalidOperationException($"{nameof(HubDeviceCore)} has not been initialized.");

                Func<int, Task<GLResult<int>>> getIDFunc = _hubControl.GetCombinationIDAsync;
                // The ID query runs through the retry helper with the timeout, the package's retry
                // count and delay, and the library name; a result that is still failed after
                // retries is rethrown into the catch below.
                var idResult = await getIDFunc.RetryOnFaultAsync(TimeoutTime, RetryCount, RetryDelayTime, DllName, nameof(MatchFirmwareConfigAsync));

                if (!idResult.IsSuccess) throw idResult.Exception;

                // First takes the first entry whose combination ID, and serial number when
                // limited, matches; no match throws InvalidOperationException, and
                // IsMatchHWCombination can throw device or file errors, all ending as a logged
                // failed result.
                var matchData = _packageConfig.HWCombinationIDs.First(p => IsMatchHWCombination(p, idResult.Data));

                // A relative config path resolves against the application folder, while
                // Path.Combine returns an absolute path unchanged.
                var fwPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, matchData.FWConfigPath);

                if (!fwPath.TryDeserialize<FirmwareCollectionPackageRawData>(out var fwPackage))
                    throw new Exception($"Fail to read ZALRARIOConfig.xml, path: {matchData.FWConfigPath ?? "N/A"}");

                var result = new FwConfigMatchResult(idResult.Data, fwPackage);
                return new GLResult<FwConfigMatchResult>(result);
            }
            catch (Exception ex)
            {
                LoggerHost.Current.Logger.Error($"Fail to {nameof(MatchFirmwareConfigAsync)}.", ex);

                return new GLResult<FwConfigMatchResult>(ex);
            }
        }

        /// <summary>
        /// Called only from Dispose, after the hub control has been cleaned and before it is
        /// disposed.
        /// </summary>
        private void RestoreHostBridgeDevice()
        {
            if (_watcher.IsNeededRestore)
                _watcher.SendMessage(HostBridgeMessageType.CreateApp);
        }

        /// <summary>
        /// Steps run in order and each checked failure sets ExitCode before throwing: provider not
        /// ready, library not loadable, library version too old, host bridge kept by the user, hub
        /// token query failed.
        /// </summary>
        private GLResult<bool> Initialize()
        {
            try
            {
                if (!FirmareConfigProvider.Current.IsInitialized)
                {
                    ExitCode = UpdateCapacityExitCode.ERROR_WRONG_XML_PACKAGE;
                    throw new Exception();
                }

                _packageConfig = FirmareConfigProvider.Current.PackageConfig;
                // Only the first hub entry of the package is used; an empty array makes First
                // throw, which ends as a failed result without changing ExitCode.
                CurrentHub = _packageConfig.DeviceInfo.HubInfoArray.First();
                DllName = GetDllName(CurrentHub);

                // Both the 64-bit and the 32-bit path go to the build manager under the name
                // Hub-Device.
                PlatformPath platform = new PlatformPath("Hub-Device", CurrentHub.Path64, CurrentHub.Path86);
                var dllResult = LoadDeviceDll(platform);

                if (!dllResult.IsSuccess)
                {
                    ExitCode = UpdateCapacityExitCode.ERROR_WRONG_DLL_PACKAGE;
                    throw dllResult.Exception;
                }

                _hubControl = dllResult.Data;

                var version = _hubControl.GetDeviceLibVersion();

                if(version < DevLibVersion)
                {
                    LoggerHost.Current.Logger.Error($"Device lib is not supported. Now:{DevLibVersion}, lib:{version}");
                    ExitCode = UpdateCapacityExitCode.ERROR_NO_MATCH_DEVICE_LIB;
                    throw new Exception();
                }
                // Has to run after the library is loaded, because the host bridge check asks the
                // hub control; false means the user chose not to close the host bridge.
                if (!HandleHostBridgeDeviceExist())
                {
                    LoggerHost.Current.Logger.Error("The Host Bridge already exists, unable to initialize the Hub.");
                    ExitCode = UpdateCapacityExitCode.ERROR_CANNOT_CONNECT_DEVICE;
                    throw new Exception();
                }

                var result = _hubControl.QueryHubToken(CancellationToken.None);

                if (!result.IsSuccess)
                {
                    ExitCode = UpdateCapacityExitCode.ERROR_CANNOT_DETECT_DEVICE;
                    throw result.Exception;
                }

                // Tokens are stored once here, and GetHubToken and MonitorCount read from this
                // value afterwards.
                _allHubTokens = result.Data;
                ExitCode = UpdateCapacityExitCode.ERROR_SUCCESS;
                return new GLResult<bool>(true);
            }
            catch (Exception ex)
            {
                return new GLResult<bool>(ex);
            }
        }

        /// <summary>
        /// Turns the out-exception of TryCreate into a failed result, so Initialize can set its
        /// exit code before rethrowing it.
        /// </summary>
        private GLResult<IHubControl> LoadDeviceDll(PlatformPath platform)
        {
            try
            {
                if (!ControlBuildManager.Current.TryCreate(platform, out var instance, out var ex))
                    throw ex;

                return new GLResult<IHubControl>(instance);
            }
            catch (Exception ex)
            {
                return new GLResult<IHubControl>(ex);
            }
        }

        /// <summary>
        /// Returns true when no host bridge is found or it was told to close; silent and
        /// noninteractive runs close it without asking, otherwise a Yes/No box decides and No
        /// returns false.
        /// </summary>
        private bool HandleHostBridgeDeviceExist()
        {
            if (CheckHBDeviceExist())
            {
                if (_info.IsSilentMode || _info.IsAutoInstall)
                {
                    _watcher.SendMessage(HostBridgeMessageType.DestoryApp);
                }
                else
                {
                    var result = MessageBox.Show(Resources.HostBridgeExistMessage, Resources.HostBridgeExistCaption, MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                        _watcher.SendMessage(HostBridgeMessageType.DestoryApp);
                    else
                        return false;
                }
            }
            return true;
        }

        private bool CheckHBDeviceExist() => _hubControl.CheckHostBridgeExist() == ConnectMode.HostBridgeDeviceExist;

        private string GetDllName(HubInfo hubInfo)
        {
            try
            {
                // Picks the path that matches the running process, so a 64-bit process reports the
                // file name of Path64; any exception from Path yields N/A instead.
                var dllPath = AssemblyExtension.Is64BitProcess ? hubInfo.Path64 : hubInfo.Path86;
                var dllName = Path.GetFileName(dllPath);

                return dllName;
            }
            catch (Exception ex)
            {
                LoggerHost.Current.Logger.Error($"Fail to {nameof(GetDllName)}", ex);
                return "N/A";
            }
        }

        #region IDisposable

        /// <summary>
        /// Marks disposal under the lock, then cleans the control, lets the watcher restore the
        /// host bridge and disposes the control; a second call does nothing because IsDisposed is
        /// already true.
        /// </summary>
        public void Dispose()
        {
            if (!IsDisposed)
            {
                lock (_locker) IsDisposed = true;

                _hubControl?.Clean();
                RestoreHostBridgeDevice();
                _hubControl?.Dispose();
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// The combination ID must match first; for serial-limited entries the device serial number
        /// is read and checked against the entry's serial number list, and read or load failures
        /// throw to MatchFirmwareConfigAsync.
        /// </summary>
        private bool IsMatchHWCombination(HWCombinationIDRawData rawData,int combinationID)
        {
            if (!rawData.IsMatch(combinationID)) return false;

            if (rawData.IsLimitSerialNumber)
            {
                var snResult = _hubControl.GetSerialNumber(CancellationToken.None);

                if (!snResult.IsSuccess) throw snResult.Exception;

                if (!rawData.InitSerialNumberFile()) throw new Exception($"Fail to {nameof(rawData.InitSerialNumberFile)}");

                return rawData.IsMatchSerialNumber(snResult.Data);
            }
            else
                return true;
        }

        #endregion
    }

    /// <summary>
    /// Named pair of 64-bit and 32-bit library paths; Empty is the default value, with all three
    /// strings null.
    /// </summary>
    public struct PlatformPath
    {
        public static readonly PlatformPath Empty = new PlatformPath();

        public string Name { get; }

        public string Path64 { get; }

        public string Path86 { get; }

        public PlatformPath(string name, string path64, string path86)
        {
            Name = name;
            Path64 = path64;
            Path86 = path86;
        }
    }

    /// <summary>
    /// Read-only bundle of the firmware list, combination ID, run flags, retry settings and two
    /// callbacks, all filled through the constructor.
    /// </summary>
    public struct InitMonitorParameter
    {
        public FirmwareCollectionPackageRawData FwListRawdata { get; }

        public int CombinationID { get; }

        public bool IsUnitTest { get; }

        public bool SkipMatchScaler { get; }

        public bool IsCheckForceAll { get; }

        public bool IsDebug { get; }

        public int RetryCount { get; }

        public Func<bool, bool, Task> ResetMasterFunc { get; }

        public int RetryDelayTime { get; }

        public Func<uint, GLResult<InstID>> GetInstanceIDFunc { get; }

        public InitMonitorParameter(FirmwareCollectionPackageRawData fwList, int combinationID, bool isUnitTest, bool skipMatchScaler, bool isCheckForceAll, bool isDebug, int retryCount, Func<bool, bool, Task> resetMasterFunc, int retryDelayTime, Func<uint, GLResult<InstID>> getInstanceIDFunc)
        {
            FwListRawdata = fwList;
            CombinationID = combinationID;
            IsUnitTest = isUnitTest;
            SkipMatchScaler = skipMatchScaler;
            IsCheckForceAll = isCheckForceAll;
            IsDebug = isDebug;
            RetryCount = retryCount;
            RetryDelayTime = retryDelayTime;
            ResetMasterFunc = resetMasterFunc;
            GetInstanceIDFunc = getInstanceIDFunc;
        }
    }
}
