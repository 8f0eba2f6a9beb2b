// Example: the DaltaVik default file logger, one line at each level, and the hardware trace reports.
using System;
using System.IO;
using DaltaVik;

class Program
{
    static void Main(string[] args)
    {
        // The first command-line argument chooses the log folder; with none, logs go to a log
        // folder beside the executable.
        var logRoot = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
        var debugLog = new TimeAppenderPathInfo("Default", logRoot, "Log.txt", 10);
        var installLog = new AppenderPathInfo("HPFirmwareInstaller", logRoot, "Installer.log", 0);

        IGLogger logger = LoggerHelper.GetDefaulLogger("DaltaVikExample", new[] { debugLog, installLog });
        logger.Debug("a debug line: only in the debug log");
        logger.Info("an info line");
        logger.Warn("a warning line");
        logger.Error("an error line", new InvalidOperationException("an example exception"));
        // Wait blocks until each report has finished, so the folder listing below can find their
        // files.
        logger.PrintSystemInfoAsync().Wait();
        logger.PrintUSBViewInfoAsync("Example").Wait();

        Console.WriteLine("debug log:   " + debugLog.LogFullPath());
        Console.WriteLine("install log: " + installLog.LogFullPath());
        // Reports are looked for in the debug log's folder by the *info* pattern; if none are
        // found, the line prints empty.
        Console.WriteLine("reports:     " + string.Join(", ", Directory.GetFiles(Path.GetDirectoryName(debugLog.LogFullPath()), "*info*.txt")));
    }
}
