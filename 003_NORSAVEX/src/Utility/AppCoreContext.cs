/*
 * Creates one process-wide context on first use, through Lazy, and uses it to build the hub device
 * core once and to record why startup failed. Initialize first checks the files (skipped in debug
 * mode), then constructs HubDeviceCore from the given parameters. Any failure sets ExitCode, and
 * that setter also reports the code to ToolErrorTracker.
 */
using NORSAVEX.Model;
using System;
using System.Windows;

namespace NORSAVEX.Utility
{
    public class AppCoreContext
    {
        private static readonly Lazy<AppCoreContext> Lazyer = new Lazy<AppCoreContext>(() => new AppCoreContext());
        public static AppCoreContext Current => Lazyer.Value;
        private HubDeviceCore _hubDeviceCore; 
        private bool _isInitialized;
        public HubDeviceCore Core => _hubDeviceCore;        
        public UpdateCapacityExitCode ExitCode
        {
            get => _exitCode;
            private set
            {
                _exitCode = value;
                // Every assignment is forwarded to the error tracker, repeated values included, so
                // assign ExitCode only when a failure must be recorded.
                ToolErrorTracker.Current.AddError(ExitCode);
            }
        }

        public bool IsDeviceNotDetected => ExitCode == UpdateCapacityExitCode.ERROR_NO_MATCH_DEVICE_LIB || ExitCode == UpdateCapacityExitCode.ERROR_CANNOT_DETECT_DEVICE || ExitCode == UpdateCapacityExitCode.ERROR_CANNOT_CONNECT_DEVICE;
        private UpdateCapacityExitCode _exitCode = UpdateCapacityExitCode.UNKNOWN;

        private AppCoreContext()
        {

        }
        public bool Initialize(ParameterInfo parameter)
        {
            if (_isInitialized)
            {
                return true;
            }
            // The flag is set before any check runs, so a second call returns true even when the
            // first call failed.
            _isInitialized = true;

            bool isOK = true;

            if (!DebugerConditional.Current.IsDebug)
            {
                if (!FileValidator.Current.VerifyFiles())
                {
                    isOK = false;
                    ExitCode = UpdateCapacityExitCode.ERROR_WRONG_XML_PACKAGE;
                    return isOK;
                }
            }

            _hubDeviceCore = new HubDeviceCore(parameter);
            if (!_hubDeviceCore.IsInitialized)
            {
                isOK = false;
                ExitCode = _hubDeviceCore.ExitCode;
                // The core is disposed on failure but still stays reachable through Core.
                _hubDeviceCore.Dispose();
            }

            return isOK;
        }
    }
}
