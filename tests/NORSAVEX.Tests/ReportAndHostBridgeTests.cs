/*
 * Tests three helpers. FirmwareReportWriter writes each monitor's versions to a fixed file.
 * HostBridgeAgent sends destroy and create messages to a separate HostBridge program, run under
 * mono, which logs each message and exits; without that program running, the agent needs no
 * restore. LoggerHost writes the install log to a chosen file, then is pointed back at the shared
 * test log.
 */
using NORSAVEX.Model;
using NORSAVEX.Utility;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NORSAVEX.Tests
{
    public class ReportAndHostBridgeTests : IDisposable
    {
        private readonly PackageFixture _package = new PackageFixture();

        public void Dispose() => _package.Dispose();

        [Fact]
        public void FirmwareReportWriter_WritesEachMonitorsVersions()
        {
            var writer = new FirmwareReportWriter();
            writer.WriteReport(new[]
            {
                new MonitorInfo("CN0001", "2.0.0.0", new[] { new FirmwareInfo("Scaler", "3.2.1.0"), new FirmwareInfo("USB hub", "N/A") }),
                new MonitorInfo("CN0002", "1.9.0.0", new FirmwareInfo[0]),
            });

            // The report always goes to a fixed file name in the application folder.
            Assert.Equal(Path.Combine(PackageFixture.AppFolder, "ZALRARIO_Version_Check.txt"), writer.ReportPath);
            // Each monitor gets a section numbered from 1: serial, package version, one
            // name=version line per firmware, then a blank line. A monitor with no firmware gets
            // only the first two lines.
            Assert.Equal(new[]
            {
                "[Monitor 1]", "SerialNumber=CN0001", "PackageVersion=2.0.0.0", "Scaler=3.2.1.0", "USB hub=N/A", "",
                "[Monitor 2]", "SerialNumber=CN0002", "PackageVersion=1.9.0.0", "",
            }, File.ReadAllLines(writer.ReportPath));
            File.Delete(writer.ReportPath);
        }

        [Fact]
        public void HostBridgeAgent_ClosesTheHostBridge_ThenRestoresIt()
        {
            var log = Path.Combine(_package.Folder, "hostbridge.log");
            var program = Path.Combine(Environment.GetEnvironmentVariable("STUBS_BIN"), "..", "HostBridge", "bin", "Debug", "net48", "HostBridge.exe");
            var agent = new HostBridgeAgent();
            using (var server = Process.Start(new ProcessStartInfo("mono", $"\"{program}\" \"{log}\" 2") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Waits for the program's first output line before any message is sent.
                server.StandardOutput.ReadLine();

                agent.SendMessage(HostBridgeMessageType.DestoryApp);
                // After a successful destroy, the agent marks that a create is still owed; sending
                // the create clears the mark.
                Assert.True(agent.IsNeededRestore);
                agent.SendMessage(HostBridgeMessageType.CreateApp);
                Assert.False(agent.IsNeededRestore);

                // The wait is at most 10 seconds, and the program is killed before the assertion
                // so no process is left running.
                bool exited = server.WaitForExit(10000);
                if (!exited)
                    server.Kill();
                Assert.True(exited);
            }
            // The log lists the message names in the order the program received them.
            Assert.Equal(new[] { "DestoryApp", "CreateApp" }, File.ReadAllLines(log));
        }

        [Fact]
        public void HostBridgeAgent_WithoutTheHostBridge_NeedsNoRestore()
        {
            var agent = new HostBridgeAgent();

            agent.SendMessage(HostBridgeMessageType.DestoryApp);

            // With no program listening, the destroy does not take effect, so nothing needs
            // restoring.
            Assert.False(agent.IsNeededRestore);
        }

        [Fact]
        public void LoggerHost_WritesTheInstallLog_ToTheFileGiven()
        {
            var installLog = Path.Combine(_package.Folder, "install.log");

            Assert.True(LoggerHost.Current.Init(installLog));
            LoggerHost.Current.Logger.Info("install log line");
            LoggerHost.Current.Logger.Debug("debug only line");

            var text = File.ReadAllText(installLog);
            // Info lines carry a "NORSAVEX - " prefix, and Debug lines are not written at this
            // level.
            Assert.Contains("NORSAVEX - install log line", text);
            Assert.DoesNotContain("debug only line", text);
            // Points the logger back at the log-test file that PackageFixture sets up, so later
            // tests do not write into this deleted folder.
            Assert.True(LoggerHost.Current.Init(Path.Combine(PackageFixture.AppFolder, "log-test")));
        }
    }
}
