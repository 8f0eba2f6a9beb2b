/*
 * Drives CalibrationCmd commands through an IshFixture and checks four things: what each command
 * prints, the PASS or FAIL it leaves in result.txt, the lines in the output and data-log files
 * under the ISHSetting's DataPath, and what calibration the fixture reports as stored. Most tests
 * call Start, which returns the setting and sets InitResult, and then call Run with a command. Run
 * can also take typed lines for interactive input and writeToIss to save results. Configure
 * changes the fixture's values, before or after Start, and affects later runs. MessageShow is
 * private, so it is reached by reflection with the console captured.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
using Cmd = CalibrationTool.CalibrationCmd.CalCmd;

namespace CalibrationTool.Tests
{
    public class CalibrationCmdTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance of this class for each test and calls Dispose after it, so
        /// every test starts from this fixture: distance 600, signal 12.5, xtalk 3.2 and udriver
        /// 1.2.7.
        /// </summary>
        private readonly IshFixture _ish = new IshFixture("distance=600\nsignal=12.5\nxtalk=3.2\nudriver=1.2.7\n");

        public void Dispose() => _ish.Dispose();

        [Fact]
        public void Version_PrintsTheToolAndUDriverVersions()
        {
            _ish.Start();
            Assert.Equal(0, _ish.InitResult);

            var output = _ish.Run(Cmd.Version);

            // The second string takes 1.2.7 from the fixture's udriver value.
            Assert.Contains("Presence Calibratin Tool Ver 1.1.2.0", output);
            Assert.Contains("Udriver version:1.2.7", output);
        }

        /// <summary>
        /// The 600mm and 12.5kcps in the expected lines come from the fixture's distance and signal
        /// values, and the refspad values here reappear in the stored-calibration test below.
        /// </summary>
        [Theory]
        [InlineData((int)Cmd.refspad_nvm, "get_caldata_refspad_nvm PASS", "CMD_NVM_REFSPAD: PASS refspad=255 255 255 255 255 15 180 12 2")]
        [InlineData((int)Cmd.offset_nvm, "get_caldata_offset_nvm PASS     12.5kcps/SPAD    600mm", "CMD_NVM16_OFFSET: PASS distance=600mm")]
        [InlineData((int)Cmd.Refspad, "calibrate_refspad PASS", "CMD_REFSPAD_CAL: PASS refspad=31 0 0 0 0 0 180 5 2")]
        [InlineData((int)Cmd.CrossTalk64, "calibrate_xtalk64 PASS    3.36kcps/SPAD    600mm", "CMD_XTALK64_CAL: PASS")]
        [InlineData((int)Cmd.CrossTalk16, "calibrate_xtalk16 PASS     3.2kcps/SPAD    600mm", "CMD_XTALK16_CAL: PASS")]
        [InlineData((int)Cmd.Offset64, "calibrate_offset64 PASS    12.5kcps/SPAD     600mm", "CMD_OFFSET64_CAL: PASS distance=600mm signal=12.50kcps value=0")]
        [InlineData((int)Cmd.Offset16, "calibrate_offset16 PASS     12.5kcps/SPAD    600mm", "CMD_OFFSET16_CAL: PASS")]
        public void CalibrationStep_PrintsPass_AndWritesTheOutputAndResultFiles(int mode, string printed, string outputLine)
        {
            var setting = _ish.Start();

            var output = _ish.Run((Cmd)mode);

            Assert.Contains(printed, output);
            Assert.Equal("PASS", _ish.Data("result.txt").Trim());
            Assert.Contains(outputLine, OutputFile(setting));
            // Without writeToIss the fixture reports nothing stored.
            Assert.Null(_ish.StoredCalibration());
        }

        [Fact]
        public void CalibrateAll_RunsTheSevenSteps_AndWritesEachToTheDataLog()
        {
            var setting = _ish.Start();
            // LogEnable is set before Run, so every step of the run goes to the data log.
            setting.LogEnable = true;

            var output = _ish.Run(Cmd.Calibrateall);

            foreach (var step in new[] { "get_caldata_refspad_nvm", "get_caldata_offset_nvm", "calibrate_refspad", "calibrate_xtalk16", "calibrate_xtalk64", "calibrate_offset16", "calibrate_offset64" })
                Assert.Contains(step + " PASS", output);
            Assert.Equal("PASS", _ish.Data("result.txt").Trim());
            // The data log is closed before it is read, so its lines are read whole. DataPath uses
            // backslashes, which are turned into slashes here, and Single fails unless the folder
            // holds exactly one datalog file.
            setting.CloseDataLog();
            var log = File.ReadAllLines(Directory.GetFiles(Path.Combine(setting.DataPath.Replace('\\', '/'), "DataLog"), "datalog_*.csv").Single());
            Assert.Equal("Command,Result,Distance,SignalRate,AmbientRate,Value", log[0]);
            // Eight lines: one header and one line for each of the seven steps.
            Assert.Equal(8, log.Length);
            // log[5] is the fifth step, calibrate_xtalk64, logged as command 10, the key that
            // status.10 targets below. Its value 336 is the signal 3.36 times 100.
            Assert.Equal("10,0,600,3.36,0.8,336", log[5]);
        }

        [Fact]
        public void Interactive_TypedStepsRun_AnEarlierFailureKeepsTheResult_AndCalibrateAllRunsEveryStep()
        {
            _ish.Start();
            // status.10=-1 makes the xtalk64 step fail, as the first assertions show.
            _ish.Configure("status.10=-1\n");

            // The typed lines run after Version: xtalk64 fails, offset16 still passes, and quit
            // ends the input, so calibrate_refspad after it never runs.
            var failed = _ish.Run(Cmd.Version, typed: "calibrate_xtalk64\ncalibrate_offset16\nquit\ncalibrate_refspad\n");

            Assert.Contains("FAIL   calibrate_xtalk64", failed);
            Assert.Contains("calibrate_offset16 PASS", failed);
            Assert.DoesNotContain("calibrate_refspad", failed);
            // result.txt stays FAIL even though the later offset16 step passed.
            Assert.Equal("FAIL", _ish.Data("result.txt").Trim());

            // Once the failing status is cleared, the typed calibrate_all runs every step and
            // result.txt turns to PASS.
            _ish.Configure("");
            var all = _ish.Run(Cmd.Version, typed: "calibrate_all\n");

            foreach (var step in new[] { "get_caldata_refspad_nvm", "calibrate_refspad", "calibrate_xtalk64", "calibrate_offset64" })
                Assert.Contains(step + " PASS", all);
            Assert.Equal("PASS", _ish.Data("result.txt").Trim());
        }

        [Fact]
        public void WriteToIss_SavesTheXtalkToTheHub_AndKeepsWhatWasSavedBefore()
        {
            var setting = _ish.Start();

            // Refspad is saved first and xtalk64 second, so the stored array must still hold the
            // refspad values after the second save.
            Assert.Contains("calibrate_refspad PASS", _ish.Run(Cmd.Refspad, writeToIss: true));
            var output = _ish.Run(Cmd.CrossTalk64, writeToIss: true);

            Assert.True(setting.WriteToISS);
            Assert.Contains("data saved to ISS", output);
            var stored = _ish.StoredCalibration();
            // The stored array has 14 values: 1 at [0], the nine refspad values of the theory's
            // refspad line at [1] to [9], and the xtalk value 336 at [11].
            Assert.Equal(14, stored.Length);
            Assert.Equal(1, stored[0]);
            Assert.Equal(new[] { 31, 0, 0, 0, 0, 0, 180, 5, 2 }, stored.Skip(1).Take(9));
            Assert.Equal(336, stored[11]);
        }

        [Fact]
        public void WriteToIss_ThatTheHubRefuses_FailsTheStep_AndRecordsItAsFailed()
        {
            var setting = _ish.Start();
            // heci.setcal=7 makes the hub refuse the save with code 7.
            _ish.Configure("heci.setcal=7\n");

            var output = _ish.Run(Cmd.CrossTalk64, writeToIss: true);

            Assert.Contains("[ISHSetCalibration] error code=7", output);
            // The step's code is 7 << 24 | 7 = 117440519, with one value in the top byte and the
            // status in the low bits, the layout that the MessageShow cases below decode.
            Assert.Contains("FAIL   calibrate_xtalk64 ErrorCode=" + (7 << 24 | 7), output);
            Assert.DoesNotContain("data saved to ISS", output);
            Assert.Contains("Calibration data is not saved to ISS", output);
            Assert.Equal("FAIL", _ish.Data("result.txt").Trim());
            // After a refused save nothing is stored, and the output file records the same code as
            // the console.
            Assert.Null(_ish.StoredCalibration());
            Assert.Contains("CMD_XTALK64_CAL: FAIL " + (7 << 24 | 7), OutputFile(setting));
        }

        [Fact]
        public void SensorFailureStatus_AndHeciError_FailTheStepWithTheirCodes()
        {
            _ish.Start();

            // Each Configure comes before the run it affects. A sensor status of -1 fails xtalk64
            // with 2 << 24 = 33554432, which carries no status bits.
            _ish.Configure("status.10=-1\n");
            var status = _ish.Run(Cmd.CrossTalk64);
            // heci.11=5 targets the Offset16 step, which prints offset error 5 and fails with 3 <<
            // 24 | 5 = 50331653.
            _ish.Configure("heci.11=5\n");
            var heci = _ish.Run(Cmd.Offset16);

            Assert.Contains(" Status=-1", status);
            Assert.Contains("FAIL   calibrate_xtalk64 ErrorCode=" + (2 << 24), status);
            Assert.Contains("[ISHDataExchange] Offset error code=5", heci);
            Assert.Contains("FAIL  calibrate_offset16 ErrorCode=" + (3 << 24 | 5), heci);
        }

        [Fact]
        public void Accuracy16_RangesFourTimesAtTheTargetDistance_ThenCalibratesXtalk()
        {
            _ish.Start();

            var output = _ish.Run(Cmd.Accuracy16);

            Assert.Contains("CMD_VERSION-A ret=0PASS", output);
            // Counts the lines that begin with the ranging text and ret=0; four are expected.
            Assert.Equal(4, output.Split('\n').Count(l => l.StartsWith("CMD_RANGING_16 ret=0")));
            Assert.Contains("CMD_RANGING_16 Done", output);
            Assert.Contains("CMD_XTALK64_CAL ret=0", output);
        }

        [Fact]
        public void Accuracy16_StopsWhenTheTargetIsNotAtTheRangingDistance()
        {
            // Distance 900 is set before Start and lies away from the ranging distance, so ranging
            // fails with 2 << 24 and the xtalk step never runs.
            _ish.Configure("distance=900\n");
            var setting = _ish.Start();

            var output = _ish.Run(Cmd.Accuracy16);

            // The output file records the same failure code as the console.
            Assert.Contains("CMD_RANGING_16 ret=" + (2 << 24) + "fail", output);
            Assert.DoesNotContain("CMD_XTALK64_CAL", output);
            Assert.Contains("CMD_RANGING_16: FAIL " + (2 << 24), OutputFile(setting));
        }

        [Fact]
        public void HWCheck_SkipsTheRangeCheck_AndRangesThreeTimes()
        {
            // HWCheck skips the range check, so distance 1500 still passes, where 900 failed
            // Accuracy16.
            _ish.Configure("distance=1500\n");
            var setting = _ish.Start();

            var output = _ish.Run(Cmd.HWCheck);

            Assert.True(setting.m_skiprangecheck);
            Assert.Contains("CMD_VERSION ret=0PASS", output);
            Assert.Equal(3, output.Split('\n').Count(l => l.StartsWith("CMD_HWCheck ret=0")));
            Assert.Contains("CMD_HWCheck Done", output);
            Assert.Equal(1500, setting.RangingDistance);
        }

        [Fact]
        public void ChangeMode_PassesOrFails_WithTheSensorsStatus()
        {
            _ish.Start();

            // The passing line has the form ret-1= and the failing one ret=, so each is matched
            // exactly as printed. status.26=-2 is the key that makes ChangeMode fail.
            Assert.Contains("CMD_ChangeMode ret-1=0PASS", _ish.Run(Cmd.ChangeMode));
            _ish.Configure("status.26=-2\n");
            Assert.Contains("CMD_ChangeMode ret=-2fail", _ish.Run(Cmd.ChangeMode));
        }

        [Fact]
        public void OlderUDriver_IsAVersionMismatch_WhichMessageShowExplains()
        {
            _ish.Configure("udriver=1.1.9\n");
            _ish.Start();

            // Start already fails with 9<<24 | 9<<16 | 1<<8 | 1 = 151585025 for udriver 1.1.9.
            // HWCheck prints that code, and MessageShow turns it into the version text.
            Assert.Equal(9 << 24 | 9 << 16 | 1 << 8 | 1, _ish.InitResult);
            var output = _ish.Run(Cmd.HWCheck);
            Assert.Contains("CMD_VERSION ret=" + _ish.InitResult + "fail", output);
            Assert.Contains("Current uDriver version is 1.1.9, expect version 1.2.0", MessageShow(_ish.InitResult));
        }

        /// <summary>
        /// A code whose top byte names an operation prints that name and the low status. The
        /// negative -0x42 prints only its number, -66, and 0 prints nothing.
        /// </summary>
        [Theory]
        [InlineData(1 << 24 | 3, "[ISHGetCalibration] error code=3")]
        [InlineData(4 << 24 | 6, "[ISHDataExchange] xTalk PerformRefSpadManagement error code=6")]
        [InlineData(5 << 24 | 2, "[ISHDataExchange] Can not get uDriver version error code=2")]
        [InlineData(6 << 24 | 5, "[ISHGetCalibration2] Reset Command error code=5")]
        [InlineData(8 << 24 | 8, "[ISHGetCalibration2] error code=8")]
        [InlineData(-0x42, "return code=-66")]
        [InlineData(0, "")]
        public void MessageShow_DecodesTheOperationAndStatus(int code, string text)
        {
            _ish.Start();
            // CR and LF are trimmed so the comparison ignores the line end that MessageShow
            // writes.
            Assert.Equal(text, MessageShow(code).Trim('\r', '\n'));
        }

        /// <summary>
        /// The output file is closed before it is read. Single fails if the folder holds no output
        /// file or more than one.
        /// </summary>
        private static string OutputFile(Calibration_Lib.ISHSetting setting)
        {
            setting.CloseOutputFile(false);
            return File.ReadAllText(Directory.GetFiles(setting.DataPath.Replace('\\', '/'), "output_*.txt").Single());
        }

        /// <summary>
        /// MessageShow is private, so it is invoked by reflection on a new CalibrationCmd.
        /// Console.Out is swapped for a StringWriter and restored in finally, even when Invoke
        /// throws.
        /// </summary>
        private string MessageShow(int code)
        {
            var output = new StringWriter();
            var saved = Console.Out;
            Console.SetOut(output);
            try
            {
                var cmd = new CalibrationCmd(Cmd.Version, false);
                typeof(CalibrationCmd).GetMethod("MessageShow", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(cmd, new object[] { code });
            }
            finally
            {
                Console.SetOut(saved);
            }
            return output.ToString();
        }

        [Fact]
        public void Help_ListsEveryOption()
        {
            // Options is a type nested in Program, so it is found by the name Program+Options and
            // built with its non-public constructor allowed.
            var optionsType = typeof(CalibrationCmd).Assembly.GetType("CalibrationTool.Program+Options");
            var options = Activator.CreateInstance(optionsType, true);
            var usage = new StringWriter();

            // Help text goes into usage, and ParseArguments returns false for --help.
            var parser = new CommandLine.Parser(s => s.HelpWriter = usage);
            Assert.False(parser.ParseArguments(new[] { "--help" }, options));

            foreach (var option in new[] { "-v, --ver", "-a, --ref_nvm", "-x, --PDT", "-k, --cal_all", "-h, --acc16", "-j, --hw", "-m, --mo" })
                Assert.Contains(option, usage.ToString());
        }
    }
}
