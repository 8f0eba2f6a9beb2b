/*
 * Builds log4net-backed IGLogger instances from XML configuration embedded in this assembly. The
 * public factories construct a GLogger and run its initialization, which calls back into the
 * internal methods here to load the embedded XML, optionally retarget file appenders, configure
 * log4net and fetch a named logger. Failures go to trace output rather than being thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

namespace DaltaVik
{
    public static class LoggerHelper
    {
        /// <summary>
        /// Fallback diagnostic channel: prefixes the local month-day and time with milliseconds,
        /// prints "N/A" for a null message and flushes after each line.
        /// </summary>
        internal static void TraceMessage(this string message)
        {
            Trace.TraceInformation($"{DateTime.Now.ToString("MM-dd HH:mm:ss.fff")} {message ?? "N/A"}");
            Trace.Flush();
        }

        /// <summary>
        /// Get an internal embedded configuration file.
        /// </summary>
        /// <param name="configureName">Configuration file name</param>
        /// <returns>Configure file stream</returns>
        private static Stream GetDefaultConfigStream(string configureName)
        {
            try
            {
                var assembly = Assembly.GetAssembly(typeof(LoggerHelper));
                // The name is placed in a regex anchored at the end, so a resource like
                // Root.Config.console_alnotor_tool_xlogger.xml matches. If none matches,
                // sourceName is null, GetManifestResourceStream throws, and null is returned.
                var sourceName = assembly.GetManifestResourceNames().FirstOrDefault(p =>
                        Regex.IsMatch(p, $@"\.{configureName}$"));
                return assembly.GetManifestResourceStream(sourceName);
            }
            catch (Exception ex)
            {
                $"Fail to GetDefaultConfigStream, ex:{ex.Message}".TraceMessage();
                return null;
            }

        }
        /// <summary>
        /// Retrieve a console log logger
        /// </summary>
        /// <param name="proudctName">The name of the product being printed for the external project.</param>
        /// <returns>LOG logger</returns>
        public static IGLogger GetConsoleLogger(string proudctName)
        {
            try
            {

                // An empty appender array is enough because InitConsole never creates directories
                // or rewrites file paths.
                GLogger logger = new GLogger(proudctName, new AppenderPathInfo[] { });
                logger.InitConsole();
                return logger;
            }
            catch (Exception ex)
            {
                $"Fail to GetConsoleLogger, ex:{ex.Message}".TraceMessage();
            }
            // Reached only when construction or InitConsole throws; callers must handle null.
            return null;
        }

        internal static log4net.ILog GetInternalConsoleLogger(string productName)
        {
            try
            {
                // A null stream from a failed lookup makes loading throw, landing in the catch
                // below.
                using (var configStream = GetDefaultConfigStream("console_alnotor_tool_xlogger.xml"))
                {
                    var document = new XmlDocument();
                    document.Load(configStream);
                    // Configure targets log4net's default repository, so each call replaces
                    // configuration set by an earlier logger in the process.
                    log4net.Config.XmlConfigurator.Configure(document.DocumentElement);
                    // Stored process-wide under the key "Proudct" for layouts to read; a later
                    // factory call overwrites it.
                    log4net.GlobalContext.Properties["Proudct"] = productName;
                    log4net.LogManager.GetRepository();
                    var logger = log4net.LogManager.GetLogger("Console");
                    if (logger != null)
                        "success to GetLogger.".TraceMessage();
                    else
                        "GetLogger is null.".TraceMessage();
                    return logger;
                }
            }
            catch (Exception ex)
            {
                // Rather than null, an EmptyLogger that has recorded the failure is returned, so
                // GLogger's Logger is never left null.
                var log = new EmptyLogger();
                log.Error("Fail to GetDefaultLogger", ex);
                return log;
            }
        }

        /// <summary>
        /// Retrieve the default log logger
        /// </summary>
        /// <param name="proudctName">The name of the product being printed for the external project.</param>
        /// <param name="appenders">Path to log file storage</param>
        /// <returns>LOG logger</returns>
        public static IGLogger GetDefaulLogger(string proudctName, AppenderPathInfo[] appenders)
        {
            try
            {
                GLogger logger = new GLogger(proudctName, appenders);
                // Init creates missing appender directories and may prune the oldest subfolder
                // before loading the file configuration.
                logger.Init();
                return logger;
            }
            catch (Exception ex)
            {
                $"Fail to GetDefaulLogger, ex:{ex.Message}".TraceMessage();
            }
            return null;
        }
        /// <summary>
        /// Initialize the log configuration file of log4net.
        /// </summary>
        /// <param name="productName">The name of the product being printed for the external project.</param>
        internal static log4net.ILog GetInternalDefaultLogger(string productName, AppenderPathInfo[] appenders)
        {
            try
            {
                using (var configStream = GetDefaultConfigStream("debug_alnotor_tool_xlogger.xml"))
                {
                    var document = new XmlDocument();
                    document.Load(configStream);

                    // Each appender element whose name equals an AppenderPathInfo.Name gets its
                    // file child's value set to that entry's LogFullPath(); e.g. an entry named
                    // "Default" retargets the appender named Default. Unmatched appenders keep the
                    // embedded path.
                    foreach (XmlNode node in document.SelectNodes("/log4net/appender"))
                    {
                        foreach (var item in appenders)
                        {
                            if (node is XmlElement element && element.GetAttribute("name") == item.Name)
                            {
                                XmlElement fileElement = element["file"];
                                if (fileElement != null)
                                {
                                    fileElement.SetAttribute("value", item.LogFullPath());
                                }
                            }
                        }
                    }
                    log4net.Config.XmlConfigurator.Configure(document.DocumentElement);
                    log4net.GlobalContext.Properties["Proudct"] = productName;
                    log4net.LogManager.GetRepository();
                    var logger = log4net.LogManager.GetLogger("Default");
                    if (logger != null)
                        "success to GetLogger.".TraceMessage();
                    else
                        "GetLogger is null.".TraceMessage();
                    return logger;
                }
            }
            catch (Exception ex)
            {
                var log = new EmptyLogger();
                log.Error("Fail to GetDefaultLogger", ex);
                return log;
            }
        }


        /// <summary>
        /// These live in log4net's per-thread context, so they must be set on the calling thread
        /// just before each log call, as GLogger's level methods do.
        /// </summary>
        internal static void SetCallerInfo(string srcPath, int line, string methodName)
        {
            log4net.ThreadContext.Properties["SrcFile"] = srcPath;
            log4net.ThreadContext.Properties["Line"] = line;
            log4net.ThreadContext.Properties["Method"] = methodName;
        }
    }
}
