/*
 * Tests ParameterInfo.TryParse: flag options, options that take a value after "=", whole-line
 * rejection on any bad argument, how stage and non-interactive modes combine, and that option
 * names inside another option's value are not picked up.
 */
using NORSAVEX.Model;
using Xunit;

namespace NORSAVEX.Tests
{
    public class ParameterInfoTests
    {
        [Theory]
        [InlineData("-h", "IsHelp")]
        [InlineData("/h", "IsHelp")]
        [InlineData("-bo", "IsBreakOff")]
        [InlineData("-debug", "IsDebug")]
        [InlineData("-disableLog", "IsDisableLogger")]
        public void EachOption_SetsItsFlag(string arg, string flag)
        {
            Assert.True(ParameterInfo.TryParse(new[] { arg }, out var info));
            // The flag is named by its property name and read through reflection.
            Assert.True((bool)typeof(ParameterInfo).GetProperty(flag).GetValue(info));
        }

        [Fact]
        public void ValuedOptions_AreRead()
        {
            // Values are kept exactly as written after "=", spaces included.
            Assert.True(ParameterInfo.TryParse(new[] { "-su=1440", "-sd=60", "-sn=CN123ABC", @"-installLogPath=C:\logs\run 1" }, out var info));

            Assert.Equal(1440, info.ScheduleUpdateTime);
            Assert.Equal(60, info.ScheduleDetectTime);
            Assert.Equal("CN123ABC", info.SerialNumber);
            Assert.True(info.IsChangeLogPath);
            Assert.Equal(@"C:\logs\run 1", info.LogPath);
            // Covers the long -setupdate form, the "/" prefix and a zero value.
            Assert.True(ParameterInfo.TryParse(new[] { "-setupdate=0", "/sd=1", "-skipcheck" }, out info));
            Assert.Equal((0, 1), (info.ScheduleUpdateTime, info.ScheduleDetectTime));
        }

        [Theory]
        [InlineData("-su=1441")]
        [InlineData("-sn=")]
        [InlineData("-x")]
        [InlineData("-book")]
        [InlineData("-installLogPath=relative")]
        public void RejectedValue_FailsTheWholeLine(string arg)
        {
            Assert.False(ParameterInfo.TryParse(new[] { "-s", arg }, out var info));
            // On failure, no partial ParameterInfo is returned.
            Assert.Null(info);
        }

        [Fact]
        public void Stage_IsSilentUnlessNonInteractive()
        {
            ParameterInfo.TryParse(new[] { "-stage" }, out var alone);
            ParameterInfo.TryParse(new[] { "-st", "-ni" }, out var withNi);

            Assert.True(alone.IsStage && alone.IsSilentMode && alone.IsUIHidden);
            // Adding -ni turns silent mode off and turns automation on.
            Assert.True(withNi.IsStage && !withNi.IsSilentMode && withNi.EnableAutomation);
        }

        [Fact]
        public void AnOptionAtTheEndOfAnotherOptionsValue_IsNotSet()
        {
            // The values end in "-c" and "-h", yet neither sets its flag.
            Assert.True(ParameterInfo.TryParse(new[] { @"-installLogPath=C:\logs\run-c", @"-installLogPath=C:\logs\x-h" }, out var info));
            Assert.False(info.IsCheckVersion || info.IsHelp);
        }
    }
}
