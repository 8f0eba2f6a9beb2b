/*
 * A single, lazily created tracker keeps an ordered history of failed outcomes. Each entry records
 * its exit code, message, the caller's file stem and the caller's member name. Device result
 * values are first mapped onto exit codes and then go through the exit-code overload, which
 * records only failures and also sets the process exit code. The most recently recorded code is
 * the overall result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using NORSAVEX.Model;

namespace NORSAVEX.Utility
{
    public class ToolErrorTracker
    {
        /// <summary>
        /// The tracker is built on first access to Current, and Lazy's default mode creates it only
        /// once even when several threads read Current at the same time.
        /// </summary>
        private static readonly Lazy<ToolErrorTracker> _lazyer = new Lazy<ToolErrorTracker>(() => new ToolErrorTracker());

        public static ToolErrorTracker Current { get { return _lazyer.Value; } }

        private readonly List<ToolErrorEntry> _errorHistory = new List<ToolErrorEntry>();

        /// <summary>
        /// This is the latest error added, not the most severe one, and it is success when nothing
        /// has been recorded. For example, adding ERROR_FAILED and then UNKNOWN gives UNKNOWN.
        /// </summary>
        public UpdateCapacityExitCode FinalResult { get { return _errorHistory.Any() ? _errorHistory.Last().ExitCode : UpdateCapacityExitCode.ERROR_SUCCESS; } }

        private ToolErrorTracker()
        {
        }

        /// <summary>
        /// Callers normally leave out the last two arguments so that the compiler fills in the
        /// calling member and its source file path.
        /// </summary>
        public void AddError(ZALRARIO_RESULT result, string message = null, [System.Runtime.CompilerServices.CallerMemberName] string methodName = "", [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "")
        {
            var exitCode = ToExitCode(result);

            this.AddError(exitCode, message, methodName, sourceFilePath);
        }

        private UpdateCapacityExitCode ToExitCode(ZALRARIO_RESULT result)
        {
            UpdateCapacityExitCode exitCode;

            // Several device outcomes collapse into ERROR_FAILED. Both success variants, including
            // the reboot one, become ERROR_SUCCESS and so are never recorded.
            switch (result)
            {
                case ZALRARIO_RESULT.ZALRARIO_RESULT_DEVICE_DRIVER_OUT_OF_DATE:
                    exitCode = UpdateCapacityExitCode.OUTOFDATE_PACKAGE;
                    break;

                case ZALRARIO_RESULT.ZALRARIO_RESULT_DEVICE_NOT_CONNECTED:
                    exitCode = UpdateCapacityExitCode.ERROR_CANNOT_CONNECT_DEVICE;
                    break;

                case ZALRARIO_RESULT.ZALRARIO_RESULT_DEVICE_DRIVER_MISSING:
                case ZALRARIO_RESULT.ZALRARIO_RESULT_PREREQUISITE_NEEDED:
                case ZALRARIO_RESULT.ZALRARIO_RESULT_PACKAGED_FIRMWARE_MISSING:
                case ZALRARIO_RESULT.ZALRARIO_RESULT_FAILED:
                case ZALRARIO_RESULT.ZALRARIO_RESULT_TIMEOUT:
                    exitCode = UpdateCapacityExitCode.ERROR_FAILED;
                    break;

                case ZALRARIO_RESULT.UNKNOWN:
                    exitCode = UpdateCapacityExitCode.UNKNOWN;
                    break;

                case ZALRARIO_RESULT.ZALRARIO_RESULT_SUCCESS:
                case ZALRARIO_RESULT.ZALRARIO_RESULT_SUCCESS_REBOOT:
                    exitCode = UpdateCapacityExitCode.ERROR_SUCCESS;
                    break;

                // Any result value not listed above also ends up as ERROR_FAILED.
                case ZALRARIO_RESULT.ZALRARIO_RESULT_VERSION_UNAVAILABLE:
                default:
                    exitCode = UpdateCapacityExitCode.ERROR_FAILED;
                    break;
            }

            return exitCode;
        }

        public void AddError(UpdateCapacityExitCode result, string message = null, [System.Runtime.CompilerServices.CallerMemberName] string methodName = "", [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "")
        {
            // Success is dropped, so it neither enters the history nor resets an exit code set by
            // an earlier error.
            if(result != UpdateCapacityExitCode.ERROR_SUCCESS)
            {
                System.Environment.ExitCode = (int)result;

                var funcName = Path.GetFileNameWithoutExtension(sourceFilePath);
                funcName = Regex.Replace(funcName, "(\\.\\w+)$", string.Empty);
                ToolErrorEntry entry = new ToolErrorEntry(result, message, funcName, methodName);

                _errorHistory.Add(entry);
            }
        }

        public IReadOnlyList<ToolErrorEntry> GetHistory()
        {
            // The view wraps the live list, so later errors show through it, but callers cannot
            // change it.
            return _errorHistory.AsReadOnly();
        }

        public override string ToString()
        {
            var history = new StringBuilder();

            // This produces one line per entry, oldest first, and an empty string when the history
            // is empty.
            foreach(var item in _errorHistory)
            {
                history.AppendLine(item.ToString());
            }

            return history.ToString();
        }
    }
}
