/*
 * Tests ComboDataSetting against a connected proximity sensor whose distance, biases, crosstalk
 * and replies are set through the fixture. NewCombo asserts that Init returns 0 and creates the
 * output file. Each test then issues a command with RunCommand and collects it with PostCommand,
 * which returns the finished command once and CMD_INVALID afterwards. Results are checked on the
 * combo's properties and in the newest output or debug text file in DataPath.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;
using CMD = Calibration_Lib.DataSetting.CMD_TYPE;

namespace Calibration_Lib.Tests
{
    public class ComboDataSettingTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own fixture,
        /// removed in Dispose.
        /// </summary>
        private readonly ComboFixture _fixture = new ComboFixture();

        public void Dispose() => _fixture.Dispose();

        private ComboDataSetting NewCombo()
        {
            var combo = new ComboDataSetting();
            Assert.Equal(0, combo.Init());
            combo.CreateOutputFile();
            return combo;
        }

        [Fact]
        public void Init_WithoutASensor_ReportsNoSensor()
        {
            // Reset drops the sensor the fixture connected, so Init returns 2 and SensorDetected
            // stays false.
            Windows7.Sensors.SensorManager.Reset();
            var combo = new ComboDataSetting();

            Assert.Equal(2, combo.Init());
            Assert.False(combo.SensorDetected);
        }

        [Fact]
        public void OffsetCommand_MeasuresTheOffsetsAtTheOffsetHeight_IntoPropertiesAndOutputFile()
        {
            _fixture.Sensor.DistanceMm = 140;
            _fixture.Sensor.InnerBiasMm = 12;
            _fixture.Sensor.OuterBiasMm = -7;
            var combo = NewCombo();

            Assert.Equal(0, combo.RunCommand(CMD.CMD_OFFSET));
            Assert.Equal(CMD.CMD_OFFSET, combo.PostCommand());
            combo.CloseOutputFile(false);

            Assert.Equal((12, -7), (combo.OffsetInnerVal, combo.OffsetOuterVal));
            var output = _fixture.ReadNewest(combo.DataPath, "output_*.txt");
            Assert.Contains("OffsetInnerValue:12", output);
            Assert.Contains("OffsetOuterValue:-7", output);
            // The second PostCommand gives CMD_INVALID, showing the first call consumed the
            // completion.
            Assert.Equal(CMD.CMD_INVALID, combo.PostCommand());
        }

        [Fact]
        public void XtalkCommand_ReadsTheCrosstalk_IntoPropertyAndOutputFile()
        {
            _fixture.Sensor.CrosstalkKcps = 3.25f;
            var combo = NewCombo();

            combo.RunCommand(CMD.CMD_XTALK);
            Assert.Equal(CMD.CMD_XTALK, combo.PostCommand());
            combo.CloseOutputFile(false);

            Assert.Equal(3.25f, combo.XtalkResult);
            Assert.Contains("xTalk Result:3.25", _fixture.ReadNewest(combo.DataPath, "output_*.txt"));
        }

        [Fact]
        public void CommandTheSensorRejects_IsLoggedInTheDebugFile()
        {
            var combo = NewCombo();
            // Rejection is switched on only after Init, so only the xtalk command meets it; the
            // debug file then holds the NACK reply and the fake-data marker.
            _fixture.Sensor.RejectCommands = true;

            combo.RunCommand(CMD.CMD_XTALK);
            combo.PostCommand();

            var debug = _fixture.ReadNewest(combo.DataPath, "Debug_*.txt");
            Assert.Contains("PerformxTalkCali:RSP3:NACK_3", debug);
            Assert.Contains("===FAKE DATA===", debug);
        }

        [Fact]
        public void ResetAndRanging_NewestReadingIsTaken_AndNoNewReadingGivesOne()
        {
            _fixture.Sensor.DistanceMm = 420;
            var combo = NewCombo();
            combo.RunCommand(CMD.CMD_RESET);
            Assert.Equal(CMD.CMD_RESET, combo.PostCommand());

            // The pause gives the sensor time to produce a reading after the reset; a result of 0
            // means a new reading was taken.
            Thread.Sleep(300);
            Assert.Equal(0u, combo.GetRangingData());
            Assert.Equal(420u, combo.RangingDistance);

            // With the sensor silent, the first call's result is ignored and the second, with
            // nothing new, must return 1.
            _fixture.Sensor.Silent = true;
            _fixture.Sensor.DistanceMm = 0;
            combo.GetRangingData();
            Assert.Equal(1u, combo.GetRangingData());
        }

        [Fact]
        public void DfuModeCommand_SendsTheSensorIntoDfuMode()
        {
            var combo = NewCombo();

            combo.RunCommand(CMD.CMD_DFUMODE);
            Assert.Equal(CMD.CMD_DFUMODE, combo.PostCommand());

            // After entering DFU mode the sensor no longer counts as detected.
            Assert.True(_fixture.Sensor.InDfuMode);
            Assert.False(combo.SensorDetected);
        }
    }
}
