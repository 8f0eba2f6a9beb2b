/*
 * Checks FirmwareVersion parsing, formatting and ordering. A version is two to five dot-separated
 * non-negative integers, and components not given read as -1.
 */
using IXVEVO;
using Xunit;

namespace IXVEVO.Tests
{
    public class FirmwareVersionTests
    {
        [Theory]
        [InlineData("1.2", 1, 2, -1, -1, -1)]
        [InlineData("1.2.3", 1, 2, 3, -1, -1)]
        [InlineData("10.20.30.40.50", 10, 20, 30, 40, 50)]
        public void Parse_ReadsEachComponent_AndFormatsBack(string text, int major, int minor, int build, int revision, int optional)
        {
            // For 1.2, Build, Revision and Optional are -1, and ToString prints only the parts
            // given, so each text round-trips.
            var v = FirmwareVersion.Parse(text);

            Assert.Equal(new[] { major, minor, build, revision, optional }, new[] { v.Major, v.Minor, v.Build, v.Revision, v.Optional });
            Assert.Equal(text, v.ToString());
        }

        [Theory]
        [InlineData("1")]
        [InlineData("1.2.3.4.5.6")]
        [InlineData("1.x")]
        [InlineData("1.-2")]
        public void TryParse_RejectsMalformed(string text)
        {
            // Both calls reject one part, six parts, a non-number and a negative part. Parse
            // returns null here rather than throwing.
            Assert.False(FirmwareVersion.TryParse(text, out var v));
            Assert.Null(v);
            Assert.Null(FirmwareVersion.Parse(text));
        }

        [Fact]
        public void Compare_OrdersByComponent_AndMissingComponentIsLower()
        {
            // Components compare as numbers, so 2 < 10 puts 1.2.3 below 1.10.0.
            Assert.True(new FirmwareVersion("1.2.3") < new FirmwareVersion("1.10.0"));
            Assert.True(new FirmwareVersion("2.0") > new FirmwareVersion("1.99.99.99"));
            // A missing component counts below zero, so 1.2 sorts under 1.2.0.
            Assert.True(new FirmwareVersion("1.2") < new FirmwareVersion("1.2.0"));
            Assert.Equal(new FirmwareVersion("1.2.3.4"), new FirmwareVersion(1, 2, 3, 4));
            Assert.True(new FirmwareVersion("1.2.3.4") >= new FirmwareVersion(1, 2, 3, 4));
            // Any version compares greater than null.
            Assert.Equal(1, new FirmwareVersion("1.0").CompareTo((FirmwareVersion)null));
        }

        [Fact]
        public void ToString_WithTooManyFieldsForTheVersion_Throws()
        {
            var v = new FirmwareVersion(1, 2, 3);
            // ToString(n) prints the first n parts. Asking for 4 from a three-part version throws
            // ArgumentException.
            Assert.Equal("1", v.ToString(1));
            Assert.Throws<System.ArgumentException>(() => v.ToString(4));
        }
    }
}
