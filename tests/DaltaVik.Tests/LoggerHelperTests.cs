/*
 * Tests LoggerHelper's loggers against a temp root whose name contains a space. DefaultLogger
 * builds two appenders. One is a timed appender that logs in a per-run subfolder of root/log and
 * keeps at most maxLogCount folders; the other is a plain appender whose file receives info and
 * error lines. The tests cover level and caller fields, pruning of old folders, falling back to a
 * user folder when the log folder cannot be made, a logger without appenders, console output, and
 * report files written by the async helpers into the log folder.
 */
using System;
using System.IO;
using System.Linq;
using DaltaVik;
using Xunit;



namespace DaltaVik.Tests
{
    public class LoggerHelperTests : IDisposable
    {
        /// <summary>
        /// The space in this folder name carries into the log folder path, which the report test
        /// asserts.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "daltavik logs-" + Guid.NewGuid().ToString("N"));

        public LoggerHelperTests() => Directory.CreateDirectory(_root);

        public void Dispose() => Directory.Delete(_root, true);

        private static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        private IGLogger DefaultLogger(out AppenderPathInfo timed, out AppenderPathInfo installer, int maxLogCount = 10)
        {
            // maxLogCount caps how many run folders stay under root/log.
            timed = new TimeAppenderPathInfo("Default", Path.Combine(_root, "log"), "Log.txt", maxLogCount);
            installer = new AppenderPathInfo("HPFirmwareInstaller", _root, "Installer.log", 0);
            // The product name passed here shows up in written lines, as the info-line check
            // confirms.
            return LoggerHelper.GetDefaulLogger("TestProduct", new[] { timed, installer });
        }

        [Fact]
        public void DefaultLogger_WritesEachLevelWithCallerFields_ToTheAppendersFiles()
        {
            var logger = DefaultLogger(out var timed, out var installer);

            logger.Debug("debug line");
            logger.Info("info line");
            logger.Warn("warn line");
            logger.Error("error line", new InvalidOperationException("boom"));

            var log = ReadShared(timed.LogFullPath());
            // The log file sits in a run folder inside root/log, so its grandparent folder starts
            // with that path.
            Assert.StartsWith(Path.Combine(_root, "log"), Path.GetDirectoryName(Path.GetDirectoryName(timed.LogFullPath())));
            foreach (var line in new[] { "debug line", "info line", "warn line", "error line", "boom" })
                Assert.Contains(line, log);
            // The info line must carry the product, the level, the calling test's name and the
            // source file name followed by a colon, taken from the call site.
            var infoLine = log.Split('\n').First(l => l.Contains("info line"));
            Assert.Contains("TestProduct", infoLine);
            Assert.Contains("INFO", infoLine);
            Assert.Contains(nameof(DefaultLogger_WritesEachLevelWithCallerFields_ToTheAppendersFiles), infoLine);
            Assert.Contains("LoggerHelperTests.cs:", infoLine);
            // The log also receives an assembly banner naming DaltaVik.
            Assert.Contains("[Assembly Info] Name:DaltaVik", log);

            var installerLog = ReadShared(installer.LogFullPath());
            Assert.Contains("info line", installerLog);
            Assert.Contains("error line", installerLog);
        }

        [Fact]
        public void TimeAppender_RemovesTheOldestFolder_OnceMaxLogCountIsReached()
        {
            var logDir = Path.Combine(_root, "log");
            // Three existing run folders plus the new one reach maxLogCount 4, so the
            // lowest-sorting name is removed and three folders remain, one of them the new run's.
            foreach (var old in new[] { "20200101_000000", "20200102_000000", "20200103_000000" })
                Directory.CreateDirectory(Path.Combine(logDir, old));

            DefaultLogger(out var timed, out _, maxLogCount: 4);

            var left = Directory.GetDirectories(logDir).Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.Equal(3, left.Length);
            Assert.DoesNotContain("20200101_000000", left);
            Assert.Contains(Path.GetFileName(Path.GetDirectoryName(timed.LogFullPath())), left);
        }

        [Fact]
        public void FolderThatCannotBeWritten_LogsToTheUserFolderInstead()
        {
            var blocker = Path.Combine(_root, "not-a-folder");
            // A file at the place where a folder is expected makes creating the log folder fail,
            // so the logger writes under the XDG_CONFIG_HOME folder instead.
            File.WriteAllText(blocker, "");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "user"));
            try
            {
                var info = new AppenderPathInfo("Default", Path.Combine(blocker, "log"), "Log.txt", 0);
                var installer = new AppenderPathInfo("HPFirmwareInstaller", _root, "Installer.log", 0);
                LoggerHelper.GetDefaulLogger("TestProduct", new[] { info, installer }).Info("to the user folder");

                Assert.Contains("to the user folder", ReadShared(Path.Combine(_root, "user", "alnotor", "Log.txt")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            }
        }

        [Fact]
        public void DefaultLoggerWithoutAppenders_FallsBackToTrace_AndTakesAnErrorWithoutException()
        {
            // A null appender list still yields a usable logger, and Error must accept a null
            // exception without throwing.
            var logger = LoggerHelper.GetDefaulLogger("TestProduct", null);

            Assert.Null(Record.Exception(() => logger.Error("no exception given", (Exception)null)));
        }

        [Fact]
        public void ConsoleLogger_WritesToTheConsole()
        {
            var output = new StringWriter();
            var saved = Console.Out;
            Console.SetOut(output);
            try
            {
                var logger = LoggerHelper.GetConsoleLogger("ConsoleProduct");
                logger.Warn("to the console");
            }
            finally
            {
                Console.SetOut(saved);
            }
            // The expected text has two spaces after WARN, matching the console layout's spacing.
            Assert.Contains("WARN  ConsoleProduct - to the console", output.ToString());
        }

        [Fact]
        public async System.Threading.Tasks.Task TraceReports_RunDxdiagAndUsbview_IntoTheLogFolder_WhosePathHasASpace()
        {
            var logger = DefaultLogger(out var timed, out _);

            // Both helpers are awaited so the report files exist before the folder is checked; the
            // space in the token becomes an underscore in the report file's name.
            await logger.PrintSystemInfoAsync();
            await logger.PrintUSBViewInfoAsync("GL QueryHubToken");

            var folder = Path.GetDirectoryName(timed.LogFullPath());
            Assert.Contains(" ", folder);
            Assert.True(File.Exists(Path.Combine(folder, "systeminfo.txt")));
            Assert.Single(Directory.GetFiles(folder, "GL_QueryHubToken_usbviewinfo_*.txt"));
        }
    }
}
