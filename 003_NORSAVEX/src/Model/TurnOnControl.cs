/*
 * Calls a wake-up entry point with one flag, through either a managed plug-in loader or a native
 * library loader. A missing method or a non-zero return code becomes a logged, failed GLResult.
 * Each constructor sets only its own loader field, and WakeComponents picks the managed path
 * whenever that field is set. WakeComponentsAsync runs the same call on a pool thread under a
 * timeout, and Dispose releases whichever loader is held.
 */
using NORSAVEX.Interface;
using NORSAVEX.Utility;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NORSAVEX.Model
{
    /// <summary>
    /// Wakes the monitor's components before their firmware is read and lets them sleep after the
    /// install: WakeUpComponents of a C# plug-in, or ZALRARIO_WakeUpComponents of a native library.
    /// </summary>
    public class TurnOnControl : ITurnOnControl
    {
        private readonly LibLoader _managed;
        private readonly UnmanagedLibLoader _native;

        internal string DllFileName { get; }

        public TurnOnControl(LibLoader loader, string dllFileName)
        {
            // An invalid managed loader is refused here, so WakeComponents can rely on _managed
            // being usable whenever it is not null.
            if (loader == null || loader.IsInvalid)
                throw new InvalidOperationException($"{dllFileName} holds no firmware install class.");
            _managed = loader;
            DllFileName = dllFileName;
        }

        public TurnOnControl(UnmanagedLibLoader loader, string dllFileName)
        {
            _native = loader ?? throw new ArgumentNullException(nameof(loader));
            DllFileName = dllFileName;
        }

        public GLResult<bool> WakeComponents(bool enable, CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                int code;
                if (_managed != null)
                {
                    if (!_managed.TryInvoke("WakeUpComponents", new object[] { enable }, out var result))
                        throw new Exception("WakeUpComponents is not available.");
                    // The managed method's return value is cast to int; any other return type
                    // throws InvalidCastException, which the catch below turns into a failed
                    // result.
                    code = (int)result;
                }
                else
                {
                    code = _native.InvokeMethod<ZALRARIO_WakeUpComponents>()(enable);
                }
                if (code != 0)
                    throw new Exception($"error code:{code}");
                LoggerHost.Current.Logger.Debug($"[{DllFileName}] Success to {nameof(WakeComponents)}({enable}).");
                return new GLResult<bool>(true);
            }
            catch (Exception ex)
            {
                LoggerHost.Current.Logger.Error($"[{DllFileName}] Fail to {nameof(WakeComponents)}({enable})", ex);
                return new GLResult<bool>(ex);
            }
        }

        public Task<GLResult<bool>> WakeComponentsAsync(bool enable, int timeoutMin)
        {
            var tokenSource = new CancellationTokenSource();
            var task = Task.Run(() => WakeComponents(enable, tokenSource.Token), tokenSource.Token);
            // The same token source feeds both Task.Run and the wait helper, which is given the
            // timeout and the name used in its messages.
            return task.WaitAsync(timeoutMin, DllFileName, tokenSource, nameof(WakeComponentsAsync));
        }

        public void Dispose()
        {
            _managed?.Dispose();
            _native?.Dispose();
        }
    }
}
