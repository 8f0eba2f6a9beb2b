using System;
using System.Runtime.CompilerServices;


namespace DaltaVik
{
    public interface IGLogger : ITraceHardware
    {
        void LogVersion(System.Reflection.AssemblyName assembly,
           [CallerFilePath] string sourcePath = "none",
           [CallerMemberName] string callerFuncName = "none",
           [CallerLineNumber] int srcLineNum = -1);
        /// <summary>
        /// Debugging output, will not be printed when the code is released
        /// </summary>
        /// <param name="message">The message written to the log file</param>
        /// <param name="sourcePath"> The path of the file where the function caller is located.
        /// The default is [CallerFilePath], which cannot be customized.
        /// </param>
        /// <param name="callerFuncName">The name of the caller function.
        /// The default is [CallerMemberName], which cannot be customized.
        /// </param>
        /// <param name="srcLineNum">The number of lines in the ordinary code where the calling function is located, 
        /// The default is [CallerLineNumber], which cannot be customized.
        /// </param>
        void Debug(string message,
            [CallerFilePath] string sourcePath = "none", 
            [CallerMemberName] string callerFuncName = "none", 
            [CallerLineNumber] int srcLineNum = -1);

        void Info(string message,
            [CallerFilePath] string sourcePath = "none", 
            [CallerMemberName] string callerFuncName = "none", 
            [CallerLineNumber] int srcLineNum = -1);

        /// <summary>
        /// Debugging output
        /// </summary>
        void Warn(string message,
            [CallerFilePath] string sourcePath = "none", 
            [CallerMemberName] string callerFuncName = "none", 
            [CallerLineNumber] int srcLineNum = -1);

        void Error(string message,
            [CallerFilePath] string sourcePath = "none", 
            [CallerMemberName] string callerFuncName = "none", 
            [CallerLineNumber] int srcLineNum = -1);

        void Error(string message, Exception ex,
            [CallerFilePath] string sourcePath = "none", 
            [CallerMemberName] string callerFuncName = "none", 
            [CallerLineNumber] int srcLineNum = -1);

    }
}
