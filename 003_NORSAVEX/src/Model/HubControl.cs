/*
 * Wraps a natively loaded hub library in managed calls. Each synchronous method asks the
 * UnmanagedLibLoader for a delegate to one native function and calls it. A nonzero return counts
 * as failure, and the method packs either the value or the caught exception into a GLResult,
 * logging the outcome and elapsed time with DllFileName as the prefix. The cancellation token is
 * checked only before the native call, and a cancellation also ends up as a failed GLResult rather
 * than a thrown exception. Each Async method runs its synchronous twin on the thread pool under a
 * fresh CancellationTokenSource, and Dispose releases the loader that every call depends on.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using NORSAVEX.Interface;
using NORSAVEX.Utility;

namespace NORSAVEX.Model
{
    /// <summary>
    /// Managed front end for one native hub library; all state is the loader and the file name, so
    /// calls do not share results with each other.
    /// </summary>
    public class HubControl : IHubControl, IDisposable
    {
        /// <summary>
        /// Default timeoutMin for the Async wrappers that declare it optional; InitializeAsync,
        /// GetPackageVersionAsync, GetModelNameAsync and SetPackageVersionAsync require the caller
        /// to pass a value instead.
        /// </summary>
        public const int OperationTimeout = 1;
        /// <summary>
        /// Source of every native delegate used below; this class disposes it in Dispose, so the
        /// instance owns it from construction on.
        /// </summary>
        private readonly UnmanagedLibLoader _loader;

        /// <summary>
        /// Used only as the log prefix and as an argument to WaitAsync; nothing in this class loads
        /// the library by this name.
        /// </summary>
        internal string DllFileName { get; }

        /// <summary>
        /// Only stores its arguments and calls nothing native, so a bad loader shows up on the
        /// first method call, not here.
        /// </summary>
        public HubControl(UnmanagedLibLoader loader, string dllFileName)
        {
            this._loader = loader;
            this.DllFileName = dllFileName;
        }

        /// <summary>
        /// Unlike the other calls, this returns a raw int rather than a GLResult, and it is not
        /// timed.
        /// </summary>
        public int GetDeviceLibVersion()
        {
            // Stays -1 when resolving or calling the native function throws, so -1 is the failure
            // value callers see.
            int version = -1;
            try
            {
                var exeGetVer = this._loader.InvokeMethod<GL_LibVersion>();
                version = exeGetVer();
                LoggerHost.Current.Logger.Debug($"[{this.DllFileName}] get the version of device.dll: {version}");
            }
            catch (Exception ex)
            {
                LoggerHost.Current.Logger.Error($"[{this.DllFileName}] unknown exception.", ex);
            }

            return version;
        }

        /// <summary>
        /// Succeeds only if the native call returns 0 and reports at least one token; both failure
        /// paths, and a cancelled token, become a GLResult that carries the exception.
        /// </summary>
        public GLResult<GL_HubTokens> QueryHubToken(CancellationToken canceltoken)
        {
            GLResult<GL_HubTokens> result;
            var sw = Stopwatch.StartNew();
            try
            {
                canceltoken.ThrowIfCancellationRequested();

                // Filled in place by the native function through ref; the count check below reads
                // this same struct.
                var hubTokens = new GL_HubTokens();
                var func = this._loader.InvokeMethod<GL_QueryHubToken>();
                var code = func(ref hubTokens);
                if (code != 0)
                {
                    throw new Exception($"error code:{code}");
                }

                // Stopped before the count check, so the logged time covers only the lookup and
                // native call.
                sw.Stop();

                // A zero return with an empty token set is still turned into a failure, for
                // example when the native side succeeds but finds no monitor.
                if (hubTokens.Count() < 1)
                {
                    throw new Exception("No monitor detected.");
                }

                LoggerHost.Current.Logger.Debug($"[{this.DllFileName}] Success to {nameof(this.QueryHubToken)}, monitor count: {hubTokens.Count()}, elapsed={sw.Elapsed.TotalMilliseconds} ms.");
                result = new GLResult<GL_HubTokens>(hubTokens);
            }
            catch (Exception ex)
            {
                // Stop on an already stopped Stopwatch has no effect, so this is correct whether
                // the exception came before or after the earlier Stop.
                sw.Stop();
                LoggerHost.Current.Logger.Error($"[{this.DllFileName}] Fail to {nameof(this.QueryHubToken)}, elapsed={sw.Elapsed.TotalMilliseconds} ms.", ex);
                result = new GLResult<GL_HubTokens>(ex);
            }

            return result;
        }

        /// <summary>
        /// On success the result comes from AttachDevice, so Initialize reports success only if
        /// both the native initialize and the attach return 0.
        /// </summary>
        public GLResult<bool> Initialize(CancellationToken token)
        {
            GLResult<bool> result;
            var sw = Stopwatch.StartNew();
            try
            {
                token.ThrowIfCancellationRequested();
                var func = this._loader.InvokeMethod<GL_Initialize>();
                // Second check just before the native call; once func() starts, the token can no
                // longer interrupt it.
                token.ThrowIfCancellationRequested();
                var code = func();
                if (code != 0)
                {
                    throw new Exception($"error code:{code}");
                }

                sw.Stop();
                LoggerHost.Current.Logger.Debug($"[{this.DllFileName}] Success to {nameof(this.Initialize)}, elapsed={sw.Elapsed.TotalMilliseconds} ms.");
                // Runs with the same token, so a cancellation between the two native calls
                // surfaces as a failed AttachDevice result.
                result = this.AttachDevice(token);
            }
            catch (Exception ex)
            {
                sw.Stop();
                LoggerHost.Current.Logger.Error($"[{this.DllFileName}] Fail to {nameof(this.Initialize)}, elapsed={sw.Elapsed.TotalMilliseconds} ms.", ex);
                result = new GLResult<bool>(ex);
            }

            return result;
        }

        /// <summary>
        /// Returns the id that the native function writes through ref; 0 is only the starting value
        /// and is never returned on failure.
        /// </summary>
        public GLResult<int> GetCombinationID(CancellationToken token)
        {
            GLResult<int> result;
            var sw = Stopwatch.StartNew();
            try
            {
                token.ThrowIfCancellationRequested();
                var id = 0;
                var func = this._loader.InvokeMethod<GL_GetCombinationID>();
                token.ThrowIfCancellationRequested();
                var code = func(ref id);
                if (code != 0)
                {
                    throw new Exception($"error code:{code}");
                }

                sw.Stop();
                result = new GLResult<int>(id);
                // The id is logged as eight hex digits, for example 26 prints as 0x0000001A.
                LoggerHost.Current.Logger.Debug($"[{this.DllFileName}]Success to {nameof(this.GetCombinationID)}: 0x{id:X8}, elapsed={sw.Elapsed.TotalMilliseconds} ms.");
            }
            catch (Exception ex)
            {
                sw.Stop();
                LoggerHost.Current.Logger.Error($"[{this.DllFileName}]Fail to {nameof(this.GetCombinationID)}, elapsed={sw.Elapsed.TotalMilliseconds} ms.", ex);
                result = new GLResult<int>(ex);
            }

            return result;
        }

        /// <summary>
        /// Reads the native version struct and converts it to FWVersion before returning; a nonzero
        /// code yields a failed result with no version.
        /// </summary>
        public GLResult<FWVersion> GetPackageVersion(CancellationToken token)
        {
            GLResult<FWVersion> result;
            var sw = Stopwatch.StartNew();
            try
            {
                token.ThrowIfCancellationRequested();
                var fwVersion = new ZALRARIO_FIRMWARE_VERSION();
                var func = this._loader.InvokeMethod<GL_GetPackageVersion>();
                token.ThrowIfCancellationRequested();
                var code = func(ref fwVersion);
                if (code != 0)
                {
                    throw new Exception($"error code:{code}");
                }

                sw.Stop();

                // Conversion happens after the native call succeeds, so an exception thrown here
                // is also reported as a failed GetPackageVersion.
                var version = new FWVersion(fwVersion);
                result = new GLResult<FWVersion>(version);
                LoggerHost.Current.Logger.Debug($"[{this.DllFileName}] get installed package version from hub: {version}, elapsed={sw.Elapsed.TotalMilliseconds} ms.");
            }
            catch (Exception ex)
            {
                sw.Stop();
                LoggerHost.Current.Logger.Error($"[{this.DllFileName}] Fail to {nameof(this.GetPackageVersion)}, elapsed={sw.Elapsed.TotalMilliseconds} ms.", ex);
                result = new GLResult<FWVersion>(ex);
            }

            return result;
        }

        /// <summary>
        /// Besides the native return code, a null or empty name string counts as failure.
        /// </summary>
        public GLResult<string> GetModelName(CancellationToken token)
        {
            GLResult<string> result;
            var sw = Stopwatch.StartNew();
            try
            {
                token.ThrowIfCancellationRequested();
                var func = this._loader.InvokeMethod<GL_GetModelName>();
                var model = new ModelName();
                token.ThrowIfCancellationRequested();
                var code = func(ref model);
                if (code != 0)
                {
                    throw new Exception($"error code:{code}");
                }

                sw.Stop();

                var modelStr = model.value;
                // A zero return with no text still fails, so callers never receive an empty model
                // name in a successful result.
                if (string.IsNullOrEmpty(modelStr))
                {
                    throw new Exception("model name is null");
                }

                LoggerHost.Current.Logger.Debug($"[{this.DllFileName}]Success to {nameof(this.GetModelName)}: {modelStr}, elapsed={sw.Elapsed.TotalMilliseconds} ms.");
                result = new GLResult<string>(modelStr);
            }
            catch (Exception ex)
            {
                sw.Stop();
                LoggerHost.Current.Logger.Error($"[{this.DllFileName}]Fail to {nameof(this.GetModelName)}, elapsed={sw.Elapsed.TotalMilliseconds} ms.", ex);
                result = new GLResult<string>(ex);
            }

            return result;
        }

        /// <summary>
        /// Same pattern as GetModelName: a zero return with a null or empty serial string becomes a
        /// failure.
        /// </summary>
        public GLResult<string> GetSerialNumber(CancellationToken token)
        {
            GLResult<string> result;
            var sw = Stopwatch.StartNew();
            try
            {
                token.ThrowIfCancellationRequested();
                var func = this._loader.InvokeMethod<GL_GetSerialNumber>();
                token.ThrowIfCancellationRequested();
                var sn = new SerialNumber();
                var code = func(ref sn);
                if (code != 0)
                {
                    throw new Exception($"error code:{code}");
                }

                sw.Stop();
                if (string.IsNullOrEmpty(sn.value))
                {
                    throw new Exception("sn is null");
                }

                LoggerHost.Current.Logger.Debug($"[{this.DllFileName}] Success to get serial number: {sn.value}, elapsed={sw.Elapsed.TotalMilliseconds} ms.");
                result = new GLResult<string>(sn.value);
            }
            catch (Exception ex)
            {
                sw.Stop();
                LoggerHost.Current.Logger.Error($"[{this.DllFileName}] Fail to get serial number, elapsed={sw.Elapsed.TotalMilliseconds} ms.", ex);
                result = new GLResult<string>(ex);
            }

            return result;
        }

        /// <summary>
        /// Passes the hub token and port address straight to the native function, which writes the
        /// InstID through ref; the InstID is not validated beyond the return code.
        /// </summary>
        public GLResult<InstID> GetHubInstID(GL_HubToken token, uint uPortAddr, CancellationToken canceltoken)
        {
            var sw = Stopwatch.StartNew();
            GLResult<InstID> result;
            try
            {
                canceltoken.ThrowIfCancellationRequested();
                var instID = new InstID();
                var func = this._loader.InvokeMethod<GL_GetInstID>();
                canceltoken.ThrowIfCancellationRequested();
                // The parameter named token is the hub token passed to native code; cancellation
                // uses canceltoken, checked just before this call.
                var code = func(token, uPortAddr, ref instID);
                if (code != 0)
                {
                    throw new Exception($"error Code:{code}");
                }

                sw.Stop();
                LoggerHost.Current.Logger.Debug($"[{this.DllFileName}] Success to {nameof(this.GetHubInstID)}: {instID.value}, elapsed={sw.Elapsed.TotalMilliseconds} ms.");
                result = new GLResult<InstID>(instID);
            }
            catch (Exception ex)
            {
                sw.Stop();
                LoggerHost.Current.Logger.Error($"[{this.DllFileName}] Fail to {nameof(this.GetHubInstID)}, elapsed={sw.Elapsed.TotalMilliseconds} ms.", ex);
                result = new GLResult<InstID>(ex);
            }

            return result;
        }

        /// <summary>
        /// Writes a version to the hub, converting FWVersion.Version into the native layout before
        /// the call.
        /// </summary>
        public GLResult<bool> SetPackageVersion(FWVersion fwVersion, CancellationToken canceltoken)
        {
            GLResult<bool> result;
            var sw = Stopwatch.StartNew();
            try
            {
                canceltoken.ThrowIfCancellationRequested();
                // The conversion runs inside the try, so a version that fails to convert is
                // reported as a failed result, not thrown.
                var fwVer = fwVersion.Version.ToFWVersion();
                var func = this._loader.InvokeMethod<GL_SetPackageVersion>();
                canceltoken.ThrowIfCancellationRequested();
                var code = func(fwVer);
                if (code != 0)
                {
                    // The message includes the requested version so the log shows which value the
                    // hub rejected.
                    throw new Exception($"error code:{code}, fw Version:{fwVersion}");
                }

                sw.Stop();
                LoggerHost.Current.Logger.Debug($"[{this.DllFileName}] Success to set package version from config xml: {fwVersion}, error code:{code}, elapsed={sw.Elapsed.TotalMilliseconds} ms.");
                result = new GLResult<bool>(true);
            }
            catch (Exception ex)
            {
                sw.Stop();
                LoggerHost.Current.Logger.Error($"[{this.DllFileName}] Fail to {nameof(this.SetPackageVersion)}, elapsed={sw.Elapsed.TotalMilliseconds} ms.", ex);
                result = new GLResult<bool>(ex);
            }

            return result;
        }

        /// <summary>
        /// Takes no cancellation token and checks none; the result still follows the usual rule
        /// that only a 0 return is success.
        /// </summary>
        public GLResult<bool> SetParameter(GL_PARAMETER parameter)
        {
            GLResult<bool> result;
            var sw = Stopwatch.StartNew();
            try
            {
                var func = this._loader.InvokeMethod<GL_SetParameter>();
                var code = func(parameter);
                if (code != 0)
                {
                    throw new Exception($"error code:{code}");
                }

                sw.Stop();

                LoggerHost.Current.Logger.Debug($"[{this.DllFileName}] Success to {nameof(this.SetParameter)}. GL_PARAMETER:{parameter}");
                result = new GLResult<bool>(true);
            }
            catch (Exception ex)
            {
                sw.Stop();
                // The failure is logged at Debug level without the exception; the exception itself
                // reaches the caller only inside the returned GLResult.
                LoggerHost.Current.Logger.Debug($"[{this.DllFileName}] Fail to SetParameter.");
                result = new GLResult<bool>(ex);
            }

            return result;
        }

        /// <summary>
        /// Sends both schedule times and a converted version to native code in one call.
        /// </summary>
        public GLResult<bool> SetScheduleConfig(int scheduleUpdateTime, int scheduleDetectTime, FWVersion fwVersion, CancellationToken token)
        {
            GLResult<bool> result;
            var sw = Stopwatch.StartNew();
            try
            {
                var func = this._loader.InvokeMethod<GL_SetScheduleConfig>();
                // Same conversion as SetPackageVersion, done inside the try so a conversion error
                // becomes a failed result.
                var version = fwVersion.Version.ToFWVersion();
                var code = func(scheduleUpdateTime, scheduleDetectTime, version);
                if (code != 0)
                {
                    throw new Exception($"error code:{code}");
                }

                sw.Stop();

                LoggerHost.Current.Logger.Debug($"[{this.DllFileName}] Success to set the schedule config from config xml: " +
                                $"Schedule Update Time: {scheduleUpdateTime}, " +
                                $"Schedule Detect Time: {scheduleDetectTime}, " +
                                $"error code:{code}, elapsed={sw.Elapsed.TotalMilliseconds} ms.");
                result = new GLResult<bool>(true);
            }
            catch (Exception ex)
            {
                sw.Stop();
                LoggerHost.Current.Logger.Error($"[{this.DllFileName}] Fail to {nameof(this.SetScheduleConfig)}, elapsed={sw.Elapsed.TotalMilliseconds} ms.", ex);
                result = new GLResult<bool>(ex);
            }

            return result;
        }

        /// <summary>
        /// Same check, call and wrap pattern as the other token-taking methods; success is returned
        /// as true and carries no further data.
        /// </summary>
        public GLResult<bool> Finalize(CancellationToken token)
        {
            GLResult<bool> result;
            var sw = Stopwatch.StartNew();
            try
            {
                token.ThrowIfCancellationRequested();
                var func = this._loader.InvokeMethod<GL_Finalize>();
                token.ThrowIfCancellationRequested();
                var code = func();
                if (code != 0)
                {
                    throw new Exception($"error code:{code}");
                }

                sw.Stop();

                LoggerHost.Current.Logger.Debug($"[{this.DllFileName}] Success to finalize hub device, elapsed={sw.Elapsed.TotalMilliseconds} ms.");
                result = new GLResult<bool>(true);
            }
            catch (Exception ex)
            {
                sw.Stop();
                LoggerHost.Current.Logger.Error($"[{this.DllFileName}] Fail to finalize hub device, elapsed={sw.Elapsed.TotalMilliseconds} ms.", ex);
                result = new GLResult<bool>(ex);
            }

            return result;
        }

        /// <summary>
        /// Returns true only when the native call returns 0; any other value is put into the
        /// exception message.
        /// </summary>
        public GLResult<bool> SwitchHubToMaster(CancellationToken token)
        {
            GLResult<bool> result;
            var sw = Stopwatch.StartNew();
            try
            {
                token.ThrowIfCancellationRequested();
                var func = this._loader.InvokeMethod<GL_SwitchHubToMaster>();
                token.ThrowIfCancellationRequested();
                var ret = func();
                if (ret != 0)
                {
                    throw new Exception($"error code:{ret}");
                }

                sw.Stop();

                LoggerHost.Current.Logger.Debug($"[{this.DllFileName}] Success to switch to master mode, elapsed={sw.Elapsed.TotalMilliseconds} ms.");
                result = new GLResult<bool>(true);
            }
            catch (Exception ex)
            {
                sw.Stop();
                LoggerHost.Current.Logger.Error($"[{this.DllFileName}] Fail to {nameof(this.SwitchHubToMaster)}, elapsed={sw.Elapsed.TotalMilliseconds} ms.", ex);
                result = new GLResult<bool>(ex);
            }

            return result;
        }

        /// <summary>
        /// Same pattern as SwitchHubToMaster: a zero return is success, and any other code becomes
        /// a failed GLResult.
        /// </summary>
        public GLResult<bool> SwitchDownPortToMasterHub(CancellationToken token)
        {
            GLResult<bool> result;
            var sw = Stopwatch.StartNew();
            try
            {
                token.ThrowIfCancellationRequested();
                var func = this._loader.InvokeMethod<GL_SwitchDownPortToMasterHub>();
                token.ThrowIfCancellationRequested();
                var ret = func();
                if (ret != 0)
                {
                    throw new Exception($"error code:{ret}");
                }

                sw.Stop();

                LoggerHost.Current.Logger.Debug($"[{this.DllFileName}] Success to switch all down ports to the same hub, elapsed={sw.Elapsed.TotalMilliseconds} ms.");
                result = new GLResult<bool>(true);
            }
            catch (Exception ex)
            {
                sw.Stop();
                LoggerHost.Current.Logger.Error($"[{this.DllFileName}] Fail to {nameof(this.SwitchDownPortToMasterHub)}, elapsed={sw.Elapsed.TotalMilliseconds} ms.", ex);
                result = new GLResult<bool>(ex);
            }

            return result;
        }

        /// <summary>
        /// Takes no token, so unlike most calls it cannot be skipped once started; a nonzero return
        /// becomes a failed result.
        /// </summary>
        public GLResult<bool> Clean()
        {
            GLResult<bool> result;
            var sw = Stopwatch.StartNew();
            try
            {
                var func = this._loader.InvokeMethod<GL_Clean>();
                var ret = func();
                if (ret != 0)
                {
                    throw new Exception($"error code:{ret}");
                }

                sw.Stop();

                LoggerHost.Current.Logger.Debug($"[{this.DllFileName}] Success to {nameof(this.Clean)}, elapsed={sw.Elapsed.TotalMilliseconds} ms.");
                result = new GLResult<bool>(true);
            }
            catch (Exception ex)
            {
                sw.Stop();
                LoggerHost.Current.Logger.Error($"[{this.DllFileName}] Fail to {nameof(this.Clean)}, elapsed={sw.Elapsed.TotalMilliseconds} ms.", ex);
                result = new GLResult<bool>(ex);
            }

            return result;
        }

        /// <summary>
        /// Returns the native code itself instead of a GLResult; a nonzero value is logged and
        /// passed back rather than treated as an error.
        /// </summary>
        public int CheckHostBridgeExist()
        {
            int ret = 0;
            var sw = Stopwatch.StartNew();
            try
            {
                var exeCheckHBExist = this._loader.InvokeMethod<GL_CheckHBExist>();
                // No check against 0 here: the caller interprets the value, and the log maps it
                // through HBStatus.
                ret = exeCheckHBExist();
                sw.Stop();
                // The int is cast to HBStatus only to build the log text; the value returned is
                // the unmodified int.
                LoggerHost.Current.Logger.Debug($"[{this.DllFileName}] {((HBStatus)ret).ToValue()} to check host bridge exist, error code:{ret}, elapsed={sw.Elapsed.TotalMilliseconds} ms.");
            }
            catch (Exception ex)
            {
                sw.Stop();
                LoggerHost.Current.Logger.Error($"[{this.DllFileName}] unknown exception, elapsed={sw.Elapsed.TotalMilliseconds} ms.", ex);
                // An exception while resolving or calling the function returns -1 directly,
                // bypassing the return at the end.
                return -1;
            }

            return ret;
        }

        /// <summary>
        /// Also called from Initialize after a successful native initialize, so a failure here
        /// makes Initialize fail too.
        /// </summary>
        public GLResult<bool> AttachDevice(CancellationToken token)
        {
            GLResult<bool> result;
            var sw = Stopwatch.StartNew();
            try
            {
                token.ThrowIfCancellationRequested();
                var func = this._loader.InvokeMethod<GL_AttachDevice>();
                token.ThrowIfCancellationRequested();
                var ret = func();
                if (ret != 0)
                {
                    throw new Exception($"error code:{ret}");
                }

                sw.Stop();

                LoggerHost.Current.Logger.Debug($"[{this.DllFileName}] Success to {nameof(this.AttachDevice)}, elapsed={sw.Elapsed.TotalMilliseconds} ms.");
                result = new GLResult<bool>(true);
            }
            catch (Exception ex)
            {
                sw.Stop();
                LoggerHost.Current.Logger.Error($"[{this.DllFileName}] Fail to {nameof(this.AttachDevice)}, elapsed={sw.Elapsed.TotalMilliseconds} ms.", ex);
                result = new GLResult<bool>(ex);
            }

            return result;
        }

        /// <summary>
        /// The one CancellationTokenSource is handed to Task.Run, to Initialize and to WaitAsync,
        /// so cancelling it reaches all three.
        /// </summary>
        public Task<GLResult<bool>> InitializeAsync(int timeoutMin)
        {
            var tokenSource = new CancellationTokenSource();
            // If the token is already cancelled before the task starts, Task.Run cancels the task
            // without running Initialize.
            var task = Task<GLResult<bool>>.Run(() =>
            {
                return this.Initialize(tokenSource.Token);
            }, tokenSource.Token);

            // The timeout, file name, token source and method name all go to the WaitAsync
            // extension, which produces the task the caller gets.
            return task.WaitAsync(timeoutMin, this.DllFileName, tokenSource, nameof(this.InitializeAsync));
        }

        /// <summary>
        /// Same wrapper shape as InitializeAsync but around GetCombinationID, with timeoutMin
        /// defaulting to OperationTimeout.
        /// </summary>
        public Task<GLResult<int>> GetCombinationIDAsync(int timeoutMin = OperationTimeout)
        {
            var tokenSource = new CancellationTokenSource();
            var result = Task.Run(() =>
            {
                return this.GetCombinationID(tokenSource.Token);
            }, tokenSource.Token);
            return result.WaitAsync(timeoutMin, this.DllFileName, tokenSource, nameof(this.GetCombinationIDAsync));
        }

        /// <summary>
        /// Wraps QueryHubToken, so an empty token set still arrives as a failed GLResult, not as an
        /// exception.
        /// </summary>
        public Task<GLResult<GL_HubTokens>> QueryHubTokenAsync(int timeoutMin = OperationTimeout)
        {
            var tokenSource = new CancellationTokenSource();
            var result = Task.Run(() =>
            {
                return this.QueryHubToken(tokenSource.Token);
            }, tokenSource.Token);
            return result.WaitAsync(timeoutMin, this.DllFileName, tokenSource, nameof(this.QueryHubTokenAsync));
        }

        /// <summary>
        /// Wraps GetPackageVersion; timeoutMin has no default here and must be supplied.
        /// </summary>
        public Task<GLResult<FWVersion>> GetPackageVersionAsync(int timeoutMin)
        {
            var tokenSource = new CancellationTokenSource();
            var result = Task.Run(() =>
            {
                return this.GetPackageVersion(tokenSource.Token);
            }, tokenSource.Token);
            return result.WaitAsync(timeoutMin, this.DllFileName, tokenSource, nameof(this.GetPackageVersionAsync));
        }

        /// <summary>
        /// Wraps GetModelName; timeoutMin has no default here and must be supplied.
        /// </summary>
        public Task<GLResult<string>> GetModelNameAsync(int timeoutMin)
        {
            var tokenSource = new CancellationTokenSource();
            var result = Task.Run(() =>
            {
                return this.GetModelName(tokenSource.Token);
            }, tokenSource.Token);
            return result.WaitAsync(timeoutMin, this.DllFileName, tokenSource, nameof(this.GetModelNameAsync));
        }

        /// <summary>
        /// Wraps GetSerialNumber with the default timeout; an empty serial becomes a failed result
        /// inside the wrapped call.
        /// </summary>
        public Task<GLResult<string>> GetSerialNumberAsync(int timeoutMin = OperationTimeout)
        {
            var tokenSource = new CancellationTokenSource();
            var result = Task.Run(() =>
            {
                return this.GetSerialNumber(tokenSource.Token);
            }, tokenSource.Token);
            return result.WaitAsync(timeoutMin, this.DllFileName, tokenSource, nameof(this.GetSerialNumberAsync));
        }

        /// <summary>
        /// The hub token and port are captured by the lambda and passed unchanged; only the
        /// cancellation token is created here.
        /// </summary>
        public Task<GLResult<InstID>> GetHubInstIDAsync(GL_HubToken token, uint uPortAddr, int timeoutMin = OperationTimeout)
        {
            var tokenSource = new CancellationTokenSource();
            var result = Task.Run(() =>
            {
                return this.GetHubInstID(token, uPortAddr, tokenSource.Token);
            }, tokenSource.Token);
            return result.WaitAsync(timeoutMin, this.DllFileName, tokenSource, nameof(this.GetHubInstIDAsync));
        }

        /// <summary>
        /// Wraps SetPackageVersion; the captured fwVersion is converted inside the background call,
        /// not here.
        /// </summary>
        public Task<GLResult<bool>> SetPackageVersionAsync(FWVersion fwVersion, int timeoutMin)
        {
            var tokenSource = new CancellationTokenSource();
            var task = Task<GLResult<bool>>.Run(() =>
            {
                return this.SetPackageVersion(fwVersion, tokenSource.Token);
            }, tokenSource.Token);

            return task.WaitAsync(timeoutMin, this.DllFileName, tokenSource, nameof(this.SetPackageVersionAsync));
        }

        /// <summary>
        /// Wraps SetScheduleConfig; the token source is still created and passed to Task.Run and
        /// WaitAsync.
        /// </summary>
        public Task<GLResult<bool>> SetScheduleConfigAsync(int scheduleUpdateTime, int scheduleDetectTime, FWVersion fwVersion, int timeoutMin = OperationTimeout)
        {
            var tokenSource = new CancellationTokenSource();
            var task = Task<GLResult<bool>>.Run(() =>
            {
                return this.SetScheduleConfig(scheduleUpdateTime, scheduleDetectTime, fwVersion, tokenSource.Token);
            }, tokenSource.Token);

            return task.WaitAsync(timeoutMin, this.DllFileName, tokenSource, nameof(this.SetScheduleConfigAsync));
        }

        /// <summary>
        /// Every method resolves its native function through _loader, so Dispose belongs after the
        /// last call, including Finalize.
        /// </summary>
        public void Dispose()
        {
            this._loader?.Dispose();
        }

        /// <summary>
        /// Same wrapper around SwitchHubToMaster, using the default timeout unless the caller
        /// passes one.
        /// </summary>
        public Task<GLResult<bool>> SwitchHubToMasterAsync(int timeoutMin = OperationTimeout)
        {
            var tokenSource = new CancellationTokenSource();
            var task = Task<GLResult<bool>>.Run(() =>
            {
                return this.SwitchHubToMaster(tokenSource.Token);
            }, tokenSource.Token);

            return task.WaitAsync(timeoutMin, this.DllFileName, tokenSource, nameof(this.SwitchHubToMasterAsync));
        }

        /// <summary>
        /// Same wrapper around SwitchDownPortToMasterHub, using the default timeout unless the
        /// caller passes one.
        /// </summary>
        public Task<GLResult<bool>> SwitchDownPortToMasterHubAsync(int timeoutMin = OperationTimeout)
        {
            var tokenSource = new CancellationTokenSource();
            var task = Task<GLResult<bool>>.Run(() =>
            {
                return this.SwitchDownPortToMasterHub(tokenSource.Token);
            }, tokenSource.Token);

            return task.WaitAsync(timeoutMin, this.DllFileName, tokenSource, nameof(this.SwitchDownPortToMasterHubAsync));
        }

        /// <summary>
        /// Wraps Finalize; the native finalize still needs _loader, so this must finish before
        /// Dispose.
        /// </summary>
        public Task<GLResult<bool>> FinalizeAsync(int timeoutMin = OperationTimeout)
        {
            var tokenSource = new CancellationTokenSource();
            var task = Task<GLResult<bool>>.Run(() =>
            {
                return this.Finalize(tokenSource.Token);
            }, tokenSource.Token);

            return task.WaitAsync(timeoutMin, this.DllFileName, tokenSource, nameof(this.FinalizeAsync));
        }

        /// <summary>
        /// Wraps AttachDevice alone, without the native initialize that Initialize runs first.
        /// </summary>
        public Task<GLResult<bool>> AttachDeviceAsync(int timeoutMin = OperationTimeout)
        {
            var tokenSource = new CancellationTokenSource();
            var task = Task<GLResult<bool>>.Run(() =>
            {
                return this.AttachDevice(tokenSource.Token);
            }, tokenSource.Token);

            return task.WaitAsync(timeoutMin, this.DllFileName, tokenSource, nameof(this.AttachDeviceAsync));
        }
    }
}
