using NORSAVEX.Model;
using Xunit;

namespace NORSAVEX.Tests
{
    public class ParameterInfoTests
    {
        [Fact]
        public void NoArguments_IsTheWindowWithDefaults()
        {
            Assert.True(ParameterInfo.TryParse(new string[0], out var info));
            Assert.False(info.IsUIHidden || info.EnableAutomation || info.IsHelp);
            Assert.Equal("Get the parameter of App: N/A", info.ToString());
        }

        [Theory]
        [InlineData("-h", "IsHelp")]
        [InlineData("/h", "IsHelp")]
        [InlineData("-help", "IsHelp")]
        [InlineData("-c", "IsCheckVersion")]
        [InlineData("-check", "IsCheckVersion")]
        [InlineData("-s", "IsSilentMode")]
        [InlineData("/s", "IsSilentMode")]
        [InlineData("-ni", "IsAutoInstall")]
        [InlineData("-noninteractive", "IsAutoInstall")]
        [InlineData("-f", "IsFoceAll")]
        [InlineData("-force", "IsFoceAll")]
        [InlineData("-bo", "IsBreakOff")]
        [InlineData("-debug", "IsDebug")]
        [InlineData("-disableLog", "IsDisableLogger")]
        public void EachOption_SetsItsFlag(string arg, string flag)
        {
            Assert.True(ParameterInfo.TryParse(new[] { arg }, out var info));
            Assert.True((bool)typeof(ParameterInfo).GetProperty(flag).GetValue(info));
        }

        [Fact]
        public void ValuedOptions_AreRead()
        {
            Assert.True(ParameterInfo.TryParse(new[] { "-su=1440", "-sd=60", "-sn=CN123ABC", @"-installLogPath=C:\logs\run 1" }, out var info));

            Assert.Equal(1440, info.ScheduleUpdateTime);
            Assert.Equal(60, info.ScheduleDetectTime);
            Assert.Equal("CN123ABC", info.SerialNumber);
            Assert.True(info.IsChangeLogPath);
            Assert.Equal(@"C:\logs\run 1", info.LogPath);
            Assert.True(ParameterInfo.TryParse(new[] { "-setupdate=0", "/sd=1", "-skipcheck" }, out info));
            Assert.Equal((0, 1), (info.ScheduleUpdateTime, info.ScheduleDetectTime));
        }

        [Theory]
        [InlineData("-su=1441")]
        [InlineData("-sd=0")]
        [InlineData("-sd=61")]
        [InlineData("-sn=")]
        [InlineData("-x")]
        [InlineData("-book")]
        [InlineData("-installLogPath=relative")]
        public void RejectedValue_FailsTheWholeLine(string arg)
        {
            Assert.False(ParameterInfo.TryParse(new[] { "-s", arg }, out var info));
            Assert.Null(info);
        }

        [Fact]
        public void Stage_IsSilentUnlessNonInteractive()
        {
            ParameterInfo.TryParse(new[] { "-stage" }, out var alone);
            ParameterInfo.TryParse(new[] { "-st", "-ni" }, out var withNi);

            Assert.True(alone.IsStage && alone.IsSilentMode && alone.IsUIHidden);
            Assert.True(withNi.IsStage && !withNi.IsSilentMode && withNi.EnableAutomation);
        }

        [Fact]
        public void CommandHelp_DescribesEveryOption()
        {
            using (var stream = typeof(ParameterInfo).Assembly.GetManifestResourceStream("NORSAVEX.Resource.CommandHelper.txt"))
            using (var reader = new System.IO.StreamReader(stream))
            {
                var help = reader.ReadToEnd();
                foreach (var option in new[] { "-h", "-c", "-s", "-ni", "-f", "-stage", "-bo", "-sn=", "-su=", "-sd=", "-installLogPath=", "-disableLog", "-debug", "-skipcheck" })
                    Assert.Contains(option, help);
            }
        }
    }
}
