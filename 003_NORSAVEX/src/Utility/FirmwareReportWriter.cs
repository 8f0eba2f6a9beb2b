/*
 * Builds one INI-like section per monitor, numbered from 1 in array order. Each section holds the
 * serial number, the package version and one Name=InstalledVersion line per firmware. The report
 * file is then overwritten in a single UTF-8 write.
 */
using System;
using System.IO;
using System.Text;

namespace NORSAVEX.Utility
{
    /// <summary>
    /// Writes the version report of all monitors (-c with several monitors) to
    /// ZALRARIO_Version_Check.txt in the application folder.
    /// </summary>
    public class FirmwareReportWriter
    {
        public const string ReportFileName = "ZALRARIO_Version_Check.txt";

        public string ReportPath { get; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ReportFileName);

        public void WriteReport(MonitorInfo[] monitors)
        {
            var report = new StringBuilder();
            for (int i = 0; i < monitors.Length; i++)
            {
                // For two monitors the headers read [Monitor 1] and [Monitor 2], and each section
                // ends with a blank line.
                report.AppendLine($"[Monitor {i + 1}]");
                report.AppendLine($"SerialNumber={monitors[i].SerialNumber}");
                report.AppendLine($"PackageVersion={monitors[i].PackageVersion}");
                foreach (var firmware in monitors[i].FirmwareItems)
                {
                    report.AppendLine($"{firmware.Name}={firmware.InstalledVersion}");
                }
                report.AppendLine();
            }
            File.WriteAllText(ReportPath, report.ToString(), Encoding.UTF8);
        }
    }
}
