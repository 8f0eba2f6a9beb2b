/*
 * Tests how FirmareConfigProvider reads a package. PackageInfo.xml in the application folder names
 * the hub libraries and, for each masked hardware combination ID, a firmware configuration and an
 * optional serial-number file. WritePackage builds one such package. The tests check the parsed
 * values and their defaults, FileValidator's check of the named files, the start-up exit codes
 * through AppCoreContext, mask matching and the serial-number list.
 */
using NORSAVEX.Model;
using NORSAVEX.Utility;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace NORSAVEX.Tests
{
    public class PackageConfigTests : IDisposable
    {
        private readonly PackageFixture _package = new PackageFixture();
        /// <summary>
        /// PackageInfo.xml lies in the shared application folder, outside the fixture's folder.
        /// Dispose therefore deletes it on its own.
        /// </summary>
        private static readonly string PackageInfoPath = Path.Combine(PackageFixture.AppFolder, FirmareConfigProvider.PackageInfoFileName);

        public void Dispose()
        {
            // File.Delete does nothing when the file is absent, so this also runs for tests that
            // deleted or never wrote it.
            File.Delete(PackageInfoPath);
            _package.Dispose();
        }

        /// <summary>A package of one hub library, one firmware configuration and its firmware.</summary>
        private void WritePackage(string limitSnFile = null)
        {
            var hub = _package.Add("libhub.so", "Hub.dll");
            var scaler = _package.Add("libzalrario_firmware.so", "Scaler.dll");
            // The paths in the XML are the ones Add returns, relative to the application folder.
            // The scaler library serves as both the turn-on control and the one firmware.
            var config = _package.Write("ZALRARIOConfig.xml", $@"<FirmwareCollectionPackage>
  <Name>Z24 Dock</Name><Type>Display</Type><PackageVersion>2.0.0.0</PackageVersion><ForceAllowed>true</ForceAllowed>
  <TurnOnEnable>true</TurnOnEnable><TurnOnControl><Path64>{scaler}</Path64><Path86>{scaler}</Path86></TurnOnControl>
  <Firmwares><Firmware><Path>{scaler}</Path><DisplayName>Scaler</DisplayName><Version>3.2.1.0</Version><PostDelay>2</PostDelay></Firmware></Firmwares>
</FirmwareCollectionPackage>");
            // The LimitSNFILE element is written only when a file body is given; otherwise the
            // combination has no limit.
            var limit = limitSnFile == null ? "" : $"<LimitSNFILE>{_package.Write("sn.csv", limitSnFile)}</LimitSNFILE>";
            // RetryDelay is absent here, so the 1 expected below is the provider's default.
            File.WriteAllText(PackageInfoPath, $@"<PackageInfo>
  <PackageVersion>2.0.0.0</PackageVersion><HideStageRadio>false</HideStageRadio>
  <ScheduleDetectTime>5</ScheduleDetectTime><ScheduleUpdateTime>30</ScheduleUpdateTime>
  <DeviceInfo><Model>Z24</Model>
    <HubInfos><HubInfo><VID>03F0</VID><PID>0x1000</PID><Path64>{hub}</Path64><Path86>{hub}</Path86></HubInfo></HubInfos>
  </DeviceInfo>
  <ConfigurationList>
    <HWCombinationID><IDMask>0xFFFF0000</IDMask><Value>0x00010000</Value><CFGFILE>{config}</CFGFILE>{limit}</HWCombinationID>
  </ConfigurationList>
  <RetryCount>2</RetryCount>
</PackageInfo>");
        }

        [Fact]
        public void GoodPackage_IsRead_AndItsFilesAreThere()
        {
            WritePackage();
            var provider = new FirmareConfigProvider();

            Assert.True(provider.IsInitialized);
            var package = provider.PackageConfig;
            // RetryDelay 1 is a default; the other four values come from the XML.
            Assert.Equal((2, 1, false, 5, 30), (package.RetryCount, package.RetryDelay, package.HideStageRadio, package.ScheduleDetectTime, package.ScheduleUpdateTime));
            // Both "03F0" (no prefix) and "0x1000" are read as hexadecimal, giving 0x03F0 and
            // 0x1000.
            Assert.Equal((0x03F0, 0x1000), (package.DeviceInfo.HubInfoArray[0].VID, package.DeviceInfo.HubInfoArray[0].PID));
            var config = provider.FirmwareConfigs.Values.Single();
            Assert.Equal(new Version(2, 0, 0, 0), config.PackageVersion);
            Assert.True(config.TurnOnEnable && config.ForceAllowed);
            // The XML gives only the firmware version and PostDelay 2. InstallTimeout 30 and
            // ScheduleSupport true are defaults.
            Assert.Equal((new Version(3, 2, 1, 0), 2, 30, true), (config.Firmwares[0].Version, config.Firmwares[0].PostDelay, config.Firmwares[0].InstallTimeout, config.Firmwares[0].ScheduleSupport));
            // The firmware has a single Path element, and it fills both Path64 and Path86.
            Assert.Equal(config.Firmwares[0].Path64, config.Firmwares[0].Path86);
            Assert.True(new FileValidator(provider).VerifyFiles());
        }

        /// <summary>Starts as App.RunApp does, on a package configuration read anew; returns the exit code.</summary>
        private static UpdateCapacityExitCode Start(ParameterInfo info)
        {
            // Replaces the private static Lazyer field with a new Lazy. The provider is then built
            // from the files as they are now, not reused from an earlier test.
            typeof(FirmareConfigProvider).GetField("Lazyer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .SetValue(null, new Lazy<FirmareConfigProvider>(() => new FirmareConfigProvider()));
            // The true argument lets Activator use AppCoreContext's non-public constructor.
            var context = (AppCoreContext)Activator.CreateInstance(typeof(AppCoreContext), true);
            // Initialize returns false on each failing package, and the exit code is also set on
            // Environment.ExitCode.
            Assert.False(context.Initialize(info));
            Assert.Equal((int)context.ExitCode, Environment.ExitCode);
            return context.ExitCode;
        }

        [Fact]
        public void StartUp_StopsOnABadPackage_AnOldHubLibrary_OrAMissingOne()
        {
            Assert.True(ParameterInfo.TryParse(new[] { "-s" }, out var info));
            try
            {
                // An unclosed root element gives ERROR_WRONG_XML_PACKAGE.
                File.WriteAllText(PackageInfoPath, "<PackageInfo>");
                Assert.Equal(UpdateCapacityExitCode.ERROR_WRONG_XML_PACKAGE, Start(info));

                WritePackage();
                // A library reporting version 7 gives ERROR_NO_MATCH_DEVICE_LIB.
                _package.Write("Hub.dll.conf", "libversion=7\n");
                Assert.Equal(UpdateCapacityExitCode.ERROR_NO_MATCH_DEVICE_LIB, Start(info));

                // Renaming the hub path in PackageInfo.xml points it at a file that does not
                // exist, which gives ERROR_WRONG_DLL_PACKAGE.
                File.WriteAllText(PackageInfoPath, File.ReadAllText(PackageInfoPath).Replace("Hub.dll", "NoHub.dll"));
                Assert.Equal(UpdateCapacityExitCode.ERROR_WRONG_DLL_PACKAGE, Start(info));
            }
            finally
            {
                // Resets the exit code so the failures set here do not carry into later tests or
                // the process exit.
                Environment.ExitCode = 0;
            }
        }

        [Fact]
        public void PackageWithoutAFileItNames_FailsTheCheck()
        {
            WritePackage();
            // The package still parses without the hub library, but VerifyFiles finds the file
            // missing.
            File.Delete(Path.Combine(_package.Folder, "Hub.dll"));

            Assert.False(new FileValidator(new FirmareConfigProvider()).VerifyFiles());
        }

        [Theory]
        [InlineData("PackageInfo.xml", "<PackageInfo><DeviceInfo>")]
        [InlineData("ZALRARIOConfig.xml", "<FirmwareCollectionPackage><Name>")]
        [InlineData("ZALRARIOConfig.xml", null)]
        public void PackageWithBadOrMissingXml_IsNotRead(string file, string text)
        {
            WritePackage();
            var path = file == "PackageInfo.xml" ? PackageInfoPath : Path.Combine(_package.Folder, file);
            if (text == null)
                File.Delete(path);
            else
                File.WriteAllText(path, text);

            var provider = new FirmareConfigProvider();

            Assert.False(provider.IsInitialized);
            Assert.False(new FileValidator(provider).VerifyFiles());
        }

        [Theory]
        [InlineData(0x00010000, true)]
        [InlineData(0x00020000, false)]
        public void HardwareCombination_MatchesTheMaskedId(int combinationID, bool match)
        {
            WritePackage();
            var combination = new FirmareConfigProvider().PackageConfig.HWCombinationIDs[0];

            Assert.Equal(match, combination.IsMatch(combinationID));
            // With no LimitSNFILE element, there is no serial-number limit.
            Assert.False(combination.IsLimitSerialNumber);
        }

        [Fact]
        public void LimitSerialNumberFile_ListsTheMonitorsAllowed_InEveryGroup()
        {
            // The first row holds group names, one of them empty, and each later row holds serial
            // numbers by column; empty cells appear too. CN0002 is under the unnamed column and
            // CN0004 is on the last row, and both are allowed.
            WritePackage("Line A,,Line C\nCN0001,CN0002,CN0003\nCN0004,,\n");
            var combination = new FirmareConfigProvider().PackageConfig.HWCombinationIDs[0];

            Assert.True(combination.IsLimitSerialNumber);
            // The file is loaded here, before any match is checked.
            Assert.True(combination.InitSerialNumberFile());
            Assert.True(combination.IsMatchSerialNumber("CN0002"));
            Assert.True(combination.IsMatchSerialNumber("CN0004"));
            Assert.False(combination.IsMatchSerialNumber("CN9999"));
            // Empty cells in the file do not make an empty serial number match.
            Assert.False(combination.IsMatchSerialNumber(""));
        }

        [Fact]
        public void LimitSerialNumberFile_ThatIsMissing_CannotBeUsed()
        {
            WritePackage("Line A\nCN0001\n");
            File.Delete(Path.Combine(_package.Folder, "sn.csv"));

            var provider = new FirmareConfigProvider();

            // When the named file is missing, loading fails and so does file verification.
            Assert.False(provider.PackageConfig.HWCombinationIDs[0].InitSerialNumberFile());
            Assert.False(new FileValidator(provider).VerifyFiles());
        }
    }
}
