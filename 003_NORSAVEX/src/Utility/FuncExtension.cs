/*
 * Wraps asynchronous operations that report through GLResult so that timeouts, thrown exceptions
 * and repeated failures all come back as failed GLResult values instead of exceptions. WaitAsync
 * races one task against a timer. The RetryOnFaultAsync overloads bind one to four arguments into
 * a parameterless attempt and hand it to CoreRetryOnFaultAsync, which reruns it with a fixed pause
 * until it succeeds or the attempts run out. When every attempt fails, the core loop asks the
 * logger for a USB view trace whose name is built by MakeSafeFileName from the DLL name and
 * GetMethodName. All logging goes through LoggerHost.Current.Logger, so the logger must be
 * initialized before any of these run.
 */
using DaltaVik;
using NORSAVEX.Model;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace NORSAVEX.Utility
{
    public static class FuncExtension
    {
        /// <summary>
        /// When true, WaitAsync awaits the task with no time limit; it starts false.
        /// </summary>
        private static bool _isDisableFunc = false;

        /// <summary>
        /// Races the task against a timer of minTimeout minutes and returns the task's own result
        /// if the task finishes first. cancelSource is disposed by the using on every path, so the
        /// caller must not use it or its token afterwards. Cancelling it stops the timer and
        /// anything else that observes that token. This method does not cancel the task passed in;
        /// on timeout that task is simply no longer awaited.
        /// </summary>
        public static async Task<GLResult<TResult>> WaitAsync<TResult>(
        this Task<GLResult<TResult>> task,
        int minTimeout,
        string dllFileName,
        CancellationTokenSource cancelSource,
        [CallerMemberName] string callerFuncName = "none")
        {
            var watcher = Stopwatch.StartNew();
            try
            {
                // The unit is minutes: minTimeout 3 gives a 180-second limit, and 0 makes the
                // timer finish at once, so a task still running times out. A negative value makes
                // Task.Delay throw, and the catch turns that into a failed result.
                var timeout = TimeSpan.FromMinutes(minTimeout);
                using (cancelSource)
                {
                    if (_isDisableFunc)
                    {
                        // This skips the timer but stays inside the try, so a faulted task still
                        // becomes a failed GLResult.
                        return await task;
                    }

                    var timeoutTask = Task.Delay(timeout, cancelSource.Token);
                    // After this await the method may continue on a pool thread rather than the
                    // caller's UI thread.
                    var completedTask = await Task.WhenAny(task, timeoutTask).ConfigureAwait(false);

                    // The task won. Cancel the timer so it does not stay pending, then await the
                    // finished task to unwrap its value or rethrow its exception into the catch
                    // below.
                    if (completedTask == task)
                    {
                        cancelSource.Cancel();
                        return await task;
                    }

                    // The timer won. Cancel the token so code observing it stops, then throw so
                    // the catch builds the failed result; the message includes the elapsed
                    // seconds.
                    cancelSource.Cancel();
                    throw new TimeoutException($"The operation has timed out after {watcher.Elapsed.TotalSeconds:F2} seconds.");
                }
            }
            catch (Exception ex)
            {
                // Every exception ends here and is returned inside a GLResult: the timeout above,
                // a fault inside the task, or a bad argument. The log line gives the timeout code
                // as the reason in each of these cases.
                var result = new GLResult<TResult>(ex);
                LoggerHost.Current.Logger.Error($"[{dllFileName}]Fail to {callerFuncName} due to {ZALRARIO_RESULT.ZALRARIO_RESULT_TIMEOUT}", ex);
                return result;
            }
            finally
            {
                if (watcher.IsRunning)
                {
                    watcher.Stop();
                }
            }
        }

        /// <summary>
        /// 在非阻塞 UI 的前提下等待指定秒数
        /// </summary>
        /// <param name="delaySecondTime">等待或迟延的时间（以秒为单位）。</param>
        /// <returns></returns>

        public static async Task DelayAsync(this int delaySecondTime)
        {
            // Logs the measured wait at Debug level. For example, 2.DelayAsync() waits about two
            // seconds and logs the actual milliseconds, which can be slightly higher.
            var watcher = Stopwatch.StartNew();
            var delayTime = TimeSpan.FromSeconds(delaySecondTime);
            // The rest of this method, including the log call, runs without returning to the
            // calling thread's context, so the UI thread is never blocked.
            await Task.Delay(delayTime).ConfigureAwait(false);
            watcher.Stop();
            LoggerHost.Current.Logger.Debug($"Delay a task , cost {watcher.ElapsedMilliseconds} ms.");

        }


        /// <summary>异步任务重试包装器(函数操作)，专为 USB 设备通信等不稳定操作设计</summary>
        /// <typeparam name="TIn1">任务输入参数类型</typeparam>
        /// <typeparam name="TIn2">任务输入参数类型</typeparam>
        /// <typeparam name="TIn3">任务输入参数类型</typeparam>
        /// <typeparam name="TIn4">任务输入参数类型</typeparam>
        /// <typeparam name="TData">任务输出参数类型</typeparam>
        /// <param name="func">要执行的异步任务</param>
        /// <param name="maxRetries">最大重试次数 (0 = 无重试，只执行一次)</param>
        /// <param name="delaySeconds">每次重试前的延迟时间（秒，最小 1 秒）</param>
        /// <param name="dllFileName">配置信息</param>
        /// <param name="callerFuncName">调用者名称</param>
        /// <returns>任务执行结果</returns>
        public static async Task<GLResult<TData>> RetryOnFaultAsync<TIn1, TIn2, TIn3, TIn4, TData>(
            this Func<TIn1, TIn2, TIn3, TIn4, Task<GLResult<TData>>> func,
            TIn1 arg1,
            TIn2 arg2,
            TIn3 arg3,
            TIn4 arg4,
            int maxRetries,
            int delaySeconds,
            string dllFileName,
            [CallerMemberName] string callerFuncName = "none")
        {
            // A null delegate yields a failed result holding ArgumentNullException instead of
            // throwing; awaiting Task.FromResult simply hands back that value.
            if (func is null)
            {
                return await Task.FromResult(new GLResult<TData>(new ArgumentNullException("func", $"[{callerFuncName}] RetryOnFaultAsync received a null delegate.")));
            }

            // This name is used only to build the trace file name after every attempt has failed.
            // GetMethodName shortens names that contain angle brackets.
            var methodName = func.Method?.GetMethodName() ?? "N/A";

            // The four arguments are captured once in the closure, so every retry passes the same
            // values.
            var result = await CoreRetryOnFaultAsync<TData>(
                attempt: () => func(arg1, arg2, arg3, arg4),
                methodName: methodName,
                    maxRetries, delaySeconds,
                    dllFileName, callerFuncName);
            return result;
        }

        /// <summary>异步任务重试包装器(函数操作)，专为 USB 设备通信等不稳定操作设计</summary>
        /// <typeparam name="TIn1">任务输入参数类型</typeparam>
        /// <typeparam name="TIn2">任务输入参数类型</typeparam>
        /// <typeparam name="TIn3">任务输入参数类型</typeparam>
        /// <typeparam name="TData">任务输出参数类型</typeparam>
        /// <param name="func">要执行的异步任务</param>
        /// <param name="maxRetries">最大重试次数 (0 = 无重试，只执行一次)</param>
        /// <param name="delaySeconds">每次重试前的延迟时间（秒，最小 1 秒）</param>
        /// <param name="dllFileName">配置信息</param>
        /// <param name="callerFuncName">调用者名称</param>
        /// <returns>任务执行结果</returns>
        public static async Task<GLResult<TData>> RetryOnFaultAsync<TIn1, TIn2, TIn3, TData>(
            this Func<TIn1, TIn2, TIn3, Task<GLResult<TData>>> func,
            TIn1 arg1,
            TIn2 arg2,
            TIn3 arg3,
            int maxRetries,
            int delaySeconds,
            string dllFileName,
            [CallerMemberName] string callerFuncName = "none")
        {
            // Same steps as the four-argument overload, with three captured arguments.
            if (func is null)
            {
                return await Task.FromResult(new GLResult<TData>(new ArgumentNullException("func", $"[{callerFuncName}] RetryOnFaultAsync received a null delegate.")));
            }

            var methodName = func.Method?.GetMethodName() ?? "N/A";

            var result = await CoreRetryOnFaultAsync<TData>(
                attempt: () => func(arg1, arg2, arg3),
                methodName: methodName,
                    maxRetries, delaySeconds,
                    dllFileName, callerFuncName);
            return result;
        }

        /// <summary>异步任务重试包装器(函数操作)，专为 USB 设备通信等不稳定操作设计</summary>
        /// <typeparam name="TIn1">任务输入参数类型</typeparam>
        /// <typeparam name="TIn2">任务输入参数类型</typeparam>
        /// <typeparam name="TData">任务输出参数类型</typeparam>
        /// <param name="func">要执行的异步任务</param>
        /// <param name="maxRetries">最大重试次数 (0 = 无重试，只执行一次)</param>
        /// <param name="delaySeconds">每次重试前的延迟时间（秒，最小 1 秒）</param>
        /// <param name="dllFileName">配置信息</param>
        /// <param name="callerFuncName">调用者名称</param>
        /// <returns>任务执行结果</returns>
        public static async Task<GLResult<TData>> RetryOnFaultAsync<TIn1, TIn2, TData>(
            this Func<TIn1, TIn2, Task<GLResult<TData>>> func,
            TIn1 arg1,
            TIn2 arg2,
            int maxRetries,
            int delaySeconds,
            string dllFileName,
            [CallerMemberName] string callerFuncName = "none")
        {
            // Same steps as the four-argument overload, with two captured arguments.
            if (func is null)
            {
                return await Task.FromResult(new GLResult<TData>(new ArgumentNullException("func", $"[{callerFuncName}] RetryOnFaultAsync received a null delegate.")));
            }

            var methodName = func.Method?.GetMethodName() ?? "N/A";

            var result = await CoreRetryOnFaultAsync<TData>(
            attempt: () => func(arg1, arg2),
            methodName: methodName,
                maxRetries, delaySeconds,
                dllFileName, callerFuncName);
            return result;
        }

        /// <summary>异步任务重试包装器(函数操作)，专为 USB 设备通信等不稳定操作设计</summary>
        /// <typeparam name="TIn1">任务输入参数类型</typeparam>
        /// <typeparam name="TData">任务输出参数类型</typeparam>
        /// <param name="func">要执行的异步任务</param>
        /// <param name="maxRetries">最大重试次数 (0 = 无重试，只执行一次)</param>
        /// <param name="delaySeconds">每次重试前的延迟时间（秒，最小 1 秒）</param>
        /// <param name="dllFileName">配置信息</param>
        /// <param name="callerFuncName">调用者名称</param>
        /// <returns>任务执行结果</returns>
        public static async Task<GLResult<TData>> RetryOnFaultAsync<TIn1, TData>(
            this Func<TIn1, Task<GLResult<TData>>> func,
            TIn1 arg1,
            int maxRetries,
            int delaySeconds,
            string dllFileName,
            [CallerMemberName] string callerFuncName = "none")
        {
            // Same steps as the four-argument overload, with one captured argument.
            if (func is null)
            {
                return await Task.FromResult(new GLResult<TData>(new ArgumentNullException("func", $"[{callerFuncName}] RetryOnFaultAsync received a null delegate.")));
            }

            var methodName = func.Method?.GetMethodName() ?? "N/A";

            var result = await CoreRetryOnFaultAsync<TData>(
                attempt: () => func(arg1),
                methodName: methodName,
                maxRetries, delaySeconds,
                dllFileName, callerFuncName);
            return result;
        }


        /// <summary>异步任务重试包装器(实际操作)，专为 USB 设备通信等不稳定操作设计</summary>
        /// <typeparam name="TData">任务输出参数类型</typeparam>
        /// <param name="attempt">填入一个Task尝试执行的目标</param>
        /// <param name="methodName">方法名称</param>
        /// <param name="maxRetries">最大重试次数 (0 = 无重试，只执行一次)</param>
        /// <param name="delaySeconds">每次重试前的延迟时间（秒，最小 1 秒）</param>
        /// <param name="dllFileName">配置信息</param>
        /// <param name="callerFuncName">调用者名称</param>
        /// <returns>任务执行结果</returns>
        private static async Task<GLResult<TData>> CoreRetryOnFaultAsync<TData>(Func<Task<GLResult<TData>>> attempt, string methodName, int maxRetries, int delaySeconds, string dllFileName, string callerFuncName)
        {
            // A negative count is rejected before any attempt runs and comes back as a failed
            // result rather than an exception.
            if (maxRetries < 0)
            {
                return new GLResult<TData>(new ArgumentOutOfRangeException("maxRetries", maxRetries, $"[{callerFuncName}] maxRetries must be >= 0."));
            }

            // Zero or negative delays become one second, so retries never run back to back.
            if (delaySeconds < 1)
            {
                delaySeconds = 1;
            }

            // For example, maxRetries 2 gives three attempts with a pause before the second and
            // third. With delaySeconds 5, a run that fails every time spends 10 seconds waiting in
            // addition to the attempts themselves.
            int totalAttempts = 1 + maxRetries;
            var delay = TimeSpan.FromSeconds(delaySeconds);
            // Placeholder only: the loop runs at least once, and every pass either returns or
            // overwrites this value.
            GLResult<TData> lastResult = new GLResult<TData>(new Exception("Unknown failure"));

            for (int attemptIndex = 1; attemptIndex <= totalAttempts; attemptIndex++)
            {
                try
                {
                    // The first attempt is not logged; attempt 3 is logged as retry #2.
                    if (attemptIndex > 1)
                    {
                        int retryIndex = attemptIndex - 1;
                        LoggerHost.Current.Logger.Debug($"[{dllFileName}] [{callerFuncName}] retry #{retryIndex}");
                    }

                    // A returned failure (IsSuccess false) and a thrown exception both count as a
                    // fault and lead to another attempt.
                    var result = await attempt().ConfigureAwait(false);
                    if (result.IsSuccess)
                    {
                        return result; // 成功即返回（不消耗重试）
                    }

                    // Only the latest failure is kept; earlier ones are discarded.
                    lastResult = result;
                }
                catch (Exception ex)
                {
                    // An exception from starting or awaiting the attempt is stored like a failed
                    // result, and the loop goes on.
                    lastResult = new GLResult<TData>(ex);
                    LoggerHost.Current.Logger.Error($"[{dllFileName}] [{callerFuncName}] unexpected wrapper exception on attempt {attemptIndex}/{totalAttempts}", ex);

                }

                // There is no pause after the last attempt, so the failure is reported straight
                // away.
                if (attemptIndex < totalAttempts)
                {
                    await Task.Delay(delay).ConfigureAwait(false);
                }
            }

            // Reached only after all attempts fail. The cast requires the logger to implement
            // ITraceHardware; otherwise InvalidCastException escapes this method instead of
            // lastResult being returned. The same happens if the trace call itself throws.
            var safeFileName = MakeSafeFileName(dllFileName, methodName);
            await ((ITraceHardware)LoggerHost.Current.Logger).PrintUSBViewInfoAsync(safeFileName);
            return lastResult;
        }

        /// <summary>
        /// Splits the name on both '&lt;' and '&gt;' and keeps the second piece, so
        /// "&lt;Connect&gt;b__0" becomes "Connect". Names without brackets come back unchanged, and
        /// the raw name is the fallback if anything throws.
        /// </summary>
        private static string GetMethodName(this MethodBase method)
        {
            string funcName = method.Name;
            try
            {
                if (funcName.Contains(">") || funcName.Contains("<"))
                {
                    funcName = funcName.Split('<', '>')[1];
                }
                else
                {
                    funcName = method.Name;
                }
                return funcName;
            }
            catch (Exception)
            {
                return method.Name;
            }

        }


        /// <summary>
        /// Builds the trace file name from the DLL name, without folder or extension, and the
        /// method name, replacing invalid file-name characters in each with '_'. For example,
        /// "C:\drv\Hub.dll" with "Connect" gives "Hub_Connect". Null inputs count as empty, so two
        /// nulls give "_".
        /// </summary>
        private static string MakeSafeFileName(string dllFileName, string methodName)
        {
            var baseName = Path.GetFileNameWithoutExtension(dllFileName) ?? string.Empty;
            // 替换非法字符
            var funcName = methodName ?? string.Empty;
            var invalid = Path.GetInvalidFileNameChars();
            foreach (var ch in invalid)
            {
                baseName = baseName.Replace(ch, '_');
                funcName = funcName.Replace(ch, '_');
            }
            var fileName = $"{baseName}_{funcName}".Trim();
            // Windows 不允许文件名末尾是 '.' 或 ' '
            fileName = fileName.TrimEnd('.', ' ');
            return fileName;
        }

    }
}
