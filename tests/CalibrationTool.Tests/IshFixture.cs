/*
 * Builds an isolated setup for console-tool tests: a unique temp root with a hub folder holding
 * sensor.conf, with HECI_SENSOR_DIR and XDG_DATA_HOME pointed at them so the code under test reads
 * and writes only there. Tests construct the fixture and may rewrite sensor.conf with Configure.
 * They call Start to create and initialise the ISHSetting, drive commands with Run, and inspect
 * results through Data and StoredCalibration. Dispose closes the setting's output file and data
 * log, clears both variables and deletes the whole root.
 */
using System;
using System.IO;
using Calibration_Lib;

namespace CalibrationTool.Tests
{
    /// <summary>
    /// A fresh data folder and sensor hub (the Heci stand-in's $HECI_SENSOR_DIR), and an
    /// ISHSetting made and initialised as Program.Main does.
    /// </summary>
    internal sealed class IshFixture : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each fixture gets its own folder.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "ish-" + Guid.NewGuid().ToString("N"));

        public string Hub => Path.Combine(Root, "hub");

        public IshFixture(string sensorConf = "")
        {
            Directory.CreateDirectory(Hub);
            File.WriteAllText(Path.Combine(Hub, "sensor.conf"), sensorConf);
            // Environment variables are process-wide, so fixtures alive at the same time would
            // overwrite each other's values.
            Environment.SetEnvironmentVariable("HECI_SENSOR_DIR", Hub);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        }

        public ISHSetting Setting { get; private set; }

        public int InitResult { get; private set; }

        public ISHSetting Start()
        {
            Setting = new ISHSetting();
            // Init's return code is kept rather than asserted, so a test can check a failing start
            // itself.
            InitResult = Setting.Init();
            return Setting;
        }

        public void Configure(string sensorConf) => File.WriteAllText(Path.Combine(Hub, "sensor.conf"), sensorConf);

        /// <summary>
        /// Runs one console command as Program.Main does, or with typed lines the interactive
        /// loop; returns what it printed.
        /// </summary>
        public string Run(CalibrationCmd.CalCmd mode, bool writeToIss = false, string typed = null)
        {
            // Console.Out and Console.In are swapped for the call and restored in finally even if
            // the command throws, so later tests see the real console.
            var output = new StringWriter();
            var saved = Console.Out;
            var savedIn = Console.In;
            Console.SetOut(output);
            try
            {
                var cmd = new CalibrationCmd(mode, writeToIss);
                // Without typed input the single command runs through ProcessCmd; with it, the
                // interactive Process loop reads the lines from a StringReader, which returns null
                // once the text is used up.
                if (typed == null)
                    cmd.ProcessCmd();
                else
                {
                    Console.SetIn(new StringReader(typed));
                    cmd.Process();
                }
            }
            finally
            {
                Console.SetOut(saved);
                Console.SetIn(savedIn);
            }
            return output.ToString();
        }

        public string Data(string name)
        {
            // Setting is null until Start has run, so this needs Start first; backslashes in
            // DataPath become forward slashes, and a missing file gives null rather than an
            // exception.
            var path = Path.Combine(Setting.DataPath.Replace('\\', '/'), name);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>The calibration data the hub keeps for the sensor, as int32 values.</summary>
        public int[] StoredCalibration()
        {
            // When several cal_*.bin files exist, the one read depends on the order GetFiles
            // returns.
            var files = Directory.GetFiles(Hub, "cal_*.bin");
            if (files.Length == 0)
                return null;
            var bytes = File.ReadAllBytes(files[0]);
            // Values are taken in the machine's byte order, four bytes each; for example, an
            // 8-byte file gives two ints.
            var values = new int[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
            return values;
        }

        public void Dispose()
        {
            // The null-conditional calls let Dispose run when Start was never called.
            Setting?.CloseOutputFile(false);
            Setting?.CloseDataLog();
            Environment.SetEnvironmentVariable("HECI_SENSOR_DIR", null);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Directory.Delete(Root, true);
        }
    }
}
