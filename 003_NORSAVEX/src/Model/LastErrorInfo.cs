/*
 * Holds the latest error as a message, exit code, exception and shutdown flag, reports every error
 * set through the full SetError to the error tracker, and hands out copies through GetLastError.
 */
using System;
using System.Runtime.CompilerServices;
using NORSAVEX.Utility;

namespace NORSAVEX.Model
{
    public class LastErrorInfo
    {
        public UpdateCapacityExitCode ExitCode { get; private set; } = UpdateCapacityExitCode.ERROR_SUCCESS;
        public Exception Exception { get; private set; } = null;
        public string Message { get; private set; } = null;
        public bool IsShutdown { get; private set; } = false;

        /// <summary>
        /// A non-empty message, an exception or a non-success code each counts as an error;
        /// IsShutdown alone does not.
        /// </summary>
        public bool IsError => !string.IsNullOrEmpty(Message) || Exception != null || ExitCode != UpdateCapacityExitCode.ERROR_SUCCESS;

        /// <summary>
        /// The copied error is tracked again, and because the caller attributes are filled here,
        /// the tracker records SetError and this file as its source.
        /// </summary>
        public void SetError(LastErrorInfo lastError) => SetError(lastError.Message, lastError.ExitCode, lastError.IsShutdown, lastError.Exception);

        public void SetError(string message, UpdateCapacityExitCode code, bool isShutdown, Exception exception = null, [CallerMemberName] string methodName = "", [CallerFilePath] string sourceFilePath = "")
        {
            Message = message;
            Exception = exception;
            ExitCode = code;
            IsShutdown = isShutdown;

            //Track the error
            ToolErrorTracker.Current.AddError(code,message, methodName, sourceFilePath);
        }

        public LastErrorInfo() { }

        private LastErrorInfo(string message, UpdateCapacityExitCode code, Exception exception, bool isShutdown)
        {
            Message = message;
            Exception = exception;
            ExitCode = code;
            IsShutdown = isShutdown;
        }

        /// <summary>
        /// Message becomes empty rather than null; IsError still reads false because it checks with
        /// IsNullOrEmpty.
        /// </summary>
        public void ResetError()
        {
            Message = string.Empty;
            Exception = null;
            ExitCode = UpdateCapacityExitCode.ERROR_SUCCESS;
            IsShutdown = false;
        }

        /// <summary>
        /// Snapshot built through the private constructor, so taking a copy adds no tracker entry.
        /// </summary>
        public LastErrorInfo GetLastError() => new LastErrorInfo(Message, ExitCode, Exception, IsShutdown);
    }
}
