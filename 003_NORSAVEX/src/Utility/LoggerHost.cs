/*
 * Holds the single logger that the rest of the program reads through LoggerHost.Current.Logger.
 * Init builds a file logger with two appenders: a default log at log\Log.txt under the base
 * directory and a second log at a place the caller gives. InitConsole builds a console logger
 * instead. Logger stays null until one of these succeeds, so one must run before any code that
 * logs.
 */
using NORSAVEX.Properties;
using System;
using System.IO;
using DaltaVik;

namespace NORSAVEX.Utility
{
    public class LoggerHost
    {
        public static LoggerHost Current
        {
            get { return Instance; }
        }
        private static readonly LoggerHost Instance = new LoggerHost();
        public bool IsReady
        {
            get; private set;
        }
        public DaltaVik.IGLogger Logger
        {
            get; private set;
        }

        private LoggerHost()
        {
        }

        /// <summary>
        /// A rootPath with an extension is taken as a file: "D:\logs\run.log" gives folder
        /// "D:\logs" and file "run.log". Without an extension, "D:\logs" is the folder and the file
        /// is HPFirmwareInstaller.log; a folder named like "v1.2" would still count as a file.
        /// </summary>
        private AppenderPathInfo[] MakeAppenderPathInfos(string rootPath)
        {
            string dir, fileName;
            fileName = "HPFirmwareInstaller.log";
            var suffix = Path.GetExtension(rootPath);
            //如果为false，说明是文件夹 
            if (suffix != string.Empty)
            {
                dir = Path.GetDirectoryName(rootPath);
                fileName = Path.GetFileName(rootPath);
            }
            else
            {
                dir = rootPath;
            }
            AppenderPathInfo[] pathInfos = {new TimeAppenderPathInfo("Default",
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"),
            "Log.txt", 10),
            new AppenderPathInfo("HPFirmwareInstaller", 
            dir,
            fileName, 0)};

            return pathInfos;

        }

        public bool InitConsole()
        {

            try
            {
                Logger = LoggerHelper.GetConsoleLogger(Settings.Default.ProudctName);
                if (Logger != null)
                {
                    IsReady = true;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Failures go to Trace because the logger itself may not exist yet.
                LogExtension.TraceMessage($"Fail to Init,ex:{ex.Message}");
                return false;
            }
        }
        public bool Init(string rootPath)
        {
            try
            {
                var pathinfos = MakeAppenderPathInfos(rootPath);
                Logger = LoggerHelper.GetDefaulLogger(Settings.Default.ProudctName, pathinfos);
                if (Logger != null)
                {
                    IsReady = true;
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                LogExtension.TraceMessage($"Fail to Init,ex:{ex.Message}");
                return false;
            }

        }

        /// <summary>
        /// The base directory has no extension, so the second log goes there under the default file
        /// name.
        /// </summary>
        public bool Init()
        {
            return Init(AppDomain.CurrentDomain.BaseDirectory);
        }

    }
}
