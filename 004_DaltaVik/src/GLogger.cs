using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;

namespace DaltaVik
{
    public class GLogger : IGLogger
    {
        private readonly AppenderPathInfo[] _appenders;

        private readonly string _proudctName;

        private log4net.ILog Logger { get; set; }

        private bool IsConsole { get; set; }

        internal GLogger(string proudctName, AppenderPathInfo[] appenders)
        {
            _proudctName = proudctName;
            _appenders = appenders;
        }

        private void InitDir(IEnumerable<AppenderPathInfo> appenders)
        {
            try
            {
                foreach (var appender in appenders)
                {
                    if (!Directory.Exists(appender.DirPath))
                    {
                        Directory.CreateDirectory(appender.DirPath);
                    }

                    CheckLogCout(appender.DirPath, appender.MaxLogCount);
                }
            }
            catch (Exception ex)
            {
                $"Level:Error Fail to InitDir, ex:{ex.Message}".TraceMessage();
            }
        }

        internal void InitConsole()
        {
            IsConsole = true;
            Logger = LoggerHelper.GetInternalConsoleLogger(_proudctName);
            LogVersion(GetType().Assembly.GetName());
            "Console GLogger initialized.".TraceMessage();
            Trace.Flush();
        }

        internal void Init()
        {
            InitDir(_appenders);
            Logger = LoggerHelper.GetInternalDefaultLogger(_proudctName, _appenders);
            LogVersion(GetType().Assembly.GetName());
            "GLogger initialized.".TraceMessage();
            Trace.Flush();
        }
        #region ILogger
        public void LogVersion(AssemblyName assembly,
            [System.Runtime.CompilerServices.CallerFilePath] string sourcePath = "none",
            [System.Runtime.CompilerServices.CallerMemberName] string callerFuncName = "none",
            [System.Runtime.CompilerServices.CallerLineNumber] int srcLineNum = -1)
        {
            try
            {
                LoggerHelper.SetCallerInfo(sourcePath, srcLineNum, callerFuncName);
                Logger.Info($"[Assembly Info] Name:{assembly.Name}, version:{assembly.Version}");
            }
            catch (Exception ex)
            {
                $"Level:Error Fail to LogVersion log, ex:{ex.Message}".TraceMessage();
            }
        }

        private void CheckLogCout(string path, int maxCount)
        {
            if (maxCount < 1 || !Directory.Exists(path))
            {
                "Pass CheckLogCout.".TraceMessage();
                return;
            }
            try
            {
                var curDir = new DirectoryInfo(path);
                var dirs = curDir.GetDirectories();
                var dirCount = dirs.Length;
                if (dirCount < maxCount || dirCount == 0)
                {
                    "Pass CheckLogCout.".TraceMessage();
                    return;
                }

                var deleteDir = dirs.OrderBy(p => p.Name).First();
                Directory.Delete(deleteDir.FullName, recursive: true);
                "Pass CheckLogCout.".TraceMessage();
            }
            catch (Exception ex)
            {
                $"Level:Error Fail to CheckLogCout, ex:{ex.Message}".TraceMessage();
            }
        }

        /// <summary>
        /// Debugging output, will not be printed when the code is released.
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
        public void Debug(string message,
            [System.Runtime.CompilerServices.CallerFilePath] string sourcePath = "none", 
            [System.Runtime.CompilerServices.CallerMemberName] string callerFuncName = "none", 
            [System.Runtime.CompilerServices.CallerLineNumber] int srcLineNum = -1)
        {
            try
            {
                LoggerHelper.SetCallerInfo(sourcePath, srcLineNum, callerFuncName);
                Logger.Debug(message);
            }
            catch (Exception ex)
            {
                $"Level:Error Fail to Debug log, ex:{ex.Message}".TraceMessage();
                $"Level:Debug, {message}[{callerFuncName}][{sourcePath}:{srcLineNum}]".TraceMessage();
            }
        }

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
        public void Info(string message,
            [System.Runtime.CompilerServices.CallerFilePath] string sourcePath = "none", 
            [System.Runtime.CompilerServices.CallerMemberName] string callerFuncName = "none", 
            [System.Runtime.CompilerServices.CallerLineNumber] int srcLineNum = -1)
        {
            try
            {
                LoggerHelper.SetCallerInfo(sourcePath, srcLineNum, callerFuncName);
                Logger.Info(message);
            }
            catch (Exception ex)
            {
                $"Level:Error Fail to Info log, ex:{ex.Message}".TraceMessage();
                $"Level:Info, {message}[{callerFuncName}][{sourcePath}:{srcLineNum}]".TraceMessage();
            }
        }

        /// <summary>
        /// Debugging output, prompting risk warning. Risk insensitive or can be automatically or manually recovered.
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
        public void Warn(string message,
            [System.Runtime.CompilerServices.CallerFilePath] string sourcePath = "none", 
            [System.Runtime.CompilerServices.CallerMemberName] string callerFuncName = "none", 
            [System.Runtime.CompilerServices.CallerLineNumber] int srcLineNum = -1)
        {
            try
            {
                LoggerHelper.SetCallerInfo(sourcePath, srcLineNum, callerFuncName);
                Logger.Warn(message);
            }
            catch (Exception ex)
            {
                $"Level:Error Fail to Warn log, ex:{ex.Message}".TraceMessage();
                $"Level:Warn, {message}[{callerFuncName}][{sourcePath}:{srcLineNum}]".TraceMessage();
            }
        }

        /// <summary>
        /// Debug short information, print factors that cause the program to cease or fail.
        /// </summary>
        /// <param name="message">The message written to the log file</param>
        /// <param name="ex">exception</param> 
        /// <param name="sourcePath"> The path of the file where the function caller is located.
        /// The default is [CallerFilePath], which cannot be customized.
        /// </param>
        /// <param name="callerFuncName">The name of the caller function.
        /// The default is [CallerMemberName], which cannot be customized.
        /// </param>
        /// <param name="srcLineNum">The number of lines in the ordinary code where the calling function is located, 
        /// The default is [CallerLineNumber], which cannot be customized.
        /// </param>
        public void Error(string message, Exception ex, 
            [System.Runtime.CompilerServices.CallerFilePath] string sourcePath = "none", 
            [System.Runtime.CompilerServices.CallerMemberName] string callerFuncName = "none", 
            [System.Runtime.CompilerServices.CallerLineNumber] int srcLineNum = -1)
        {
            try
            {
                LoggerHelper.SetCallerInfo(sourcePath, srcLineNum, callerFuncName);
                Logger.Error(message, ex);
            }
            catch (Exception logex)
            {
                $"Level:Error Fail to Error log, ex:{logex.Message}".TraceMessage();
                $"Level:Error, {message}, ex:{ex?.Message}[{callerFuncName}][{sourcePath}:{srcLineNum}]".TraceMessage();
            }
        }

        /// <summary>
        /// Print error messages, print factors that cause the program to cease or fail.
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
        public void Error(string message,
            [System.Runtime.CompilerServices.CallerFilePath] string sourcePath = "none",
            [System.Runtime.CompilerServices.CallerMemberName] string callerFuncName = "none",
            [System.Runtime.CompilerServices.CallerLineNumber] int srcLineNum = -1)
        {
            try
            {
                LoggerHelper.SetCallerInfo(sourcePath, srcLineNum, callerFuncName);
                Logger.Error(message);
            }
            catch (Exception ex)
            {
                $"Level:Error Fail to Error log, ex:{ex.Message}".TraceMessage();
                $"Level:Error, {message}[{callerFuncName}][{sourcePath}:{srcLineNum}]".TraceMessage();
            }
        }
        #endregion

        #region Advanced operations

        public Task PrintUSBViewInfoAsync(string funcName)
        {
            if (IsConsole) return Task.CompletedTask;
            funcName = SanitizeFileName(funcName);
            return Task.Factory.StartNew(() =>
            {
                var appender = _appenders.First(p => p.Name == "Default");
                ProcessStartInfo info = new ProcessStartInfo
                {
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    FileName = "usbview.exe",
                    Arguments = $"/q /f /saveall:\"{Path.Combine(Path.GetDirectoryName(appender.LogFullPath()), $"{funcName}usbviewinfo_{ConvertToTimestamp(DateTime.Now)}.txt")}\"",
                    UseShellExecute = false,
                };
                try
                {
                    using (Process proc = Process.Start(info))
                    {
                        proc.WaitForExit();
                        if (proc.ExitCode != 0)
                        {
                            throw new Exception("usbview failed with exit code " + proc.ExitCode);
                        }
                    }
                    Debug("Sucess to PrintUSBViewInfoAsync");
                }
                catch (Exception ex)
                {
                    Error("Fail to PrintUSBViewInfoAsync", ex);
                }
            });
        }

        public Task PrintSystemInfoAsync()
        {
            if (IsConsole) return Task.CompletedTask;
            return Task.Factory.StartNew(() =>
            {
                ProcessStartInfo info = new ProcessStartInfo
                {
                    UseShellExecute = false,
                };
                if (IntPtr.Size == 4 && Environment.Is64BitOperatingSystem)
                {
                    info.FileName = "dxdiag.exe";
                    info.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                }
                else
                {
                    info.FileName = "dxdiag.exe";
                    info.WorkingDirectory = Environment.SystemDirectory;
                }

                var appender = _appenders.First(p => p.Name == "Default");
                try
                {
                    var txtPath = Path.Combine(Path.GetDirectoryName(appender.LogFullPath()), "systeminfo.txt");
                    info.Arguments = "/t \"" + txtPath + "\"";
                    using (Process proc = Process.Start(info))
                    {
                        proc.WaitForExit();
                        if (proc.ExitCode != 0)
                        {
                            throw new Exception("DXDIAG failed with exit code " + proc.ExitCode);
                        }
                    }
                    Debug("Sucess to PrintSystemInfoAsync");
                }
                catch (Exception ex)
                {
                    Error("Fail to PrintSystemInfoAsync", ex);
                }
            });
        }

        /// <summary>
        /// Converting filenames to a standard format.
        /// </summary>
        public string SanitizeFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return string.Empty;
            }

            char[] invalidChars = { '<', '>', ':', '\"', '/', '\\', '|', '?', '*', ' ' };

            foreach (char c in invalidChars)
            {
                if (fileName.Contains(c))
                {
                    fileName = fileName.Replace(c, '_');
                }
            }

            return fileName + "_";
        }

        public long ConvertToTimestamp(DateTime dateTime)
        {
            DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return (long)(dateTime.ToUniversalTime() - origin).TotalSeconds;
        }

        #endregion
    }
}
