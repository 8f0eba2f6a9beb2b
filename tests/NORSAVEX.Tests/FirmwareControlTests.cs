/*
 * Drives firmware controls built by ControlBuildManager.Current.TryCreate from a PlatformPath, for
 * both the managed plug-in and the native library. Each control reads and writes key=value state
 * files named by a prefix in the fixture folder. Tests seed .package and .installed and check
 * .staged, .installed and .turnon afterwards. The calls run as SetInstID, InitializeAsync, the
 * info, stage and install calls, then FinalizeAsync. Failures come back as results carrying an
 * Exception, not as thrown exceptions.
 */
using NORSAVEX.Interface;
using NORSAVEX.Model;
using System;
using System.Threading.Tasks;
using Xunit;

namespace NORSAVEX.Tests
{
    public class FirmwareControlTests : IDisposable
    {
        private readonly PackageFixture _package = new PackageFixture("pkg-firmware");

        public void Dispose()
        {
        }

        /// <summary>The C# plug-in (its first class, interface 2.2) or the native library, with its state files' prefix.</summary>
        private (PlatformPath path, string state) Firmware(bool managed, string packaged)
        {
            // The native library is copied in as Scaler.dll, which is also its state prefix. The
            // managed plug-in's prefix is its class name, FirmwarePluginV22.
            var file = managed ? _package.Add("FirmwarePlugin.dll", "FirmwarePlugin.dll") : _package.Add("libzalrario_firmware.so", "Scaler.dll");
            var state = managed ? "FirmwarePluginV22" : "Scaler.dll";
            _package.Write(state + ".package", $"name=Scaler\nversion={packaged}\ndate=2026-05-06\n");
            // The same file path is given twice, after the name.
            return (new PlatformPath("Scaler", file, file), state);
        }

        private static IFirmwareControl Create(PlatformPath path)
        {
            // TryCreate reports success as its return value and hands the control out through the
            // out argument.
            Assert.True(ControlBuildManager.Current.TryCreate(path, out IFirmwareControl control));
            return control;
        }

        [Fact]
        public void LibraryManager_LeavesAnAssemblyNotInTheProgramFolder_ToTheRuntime()
        {
            // An assembly name not in the program folder still fails from Assembly.Load with
            // FileNotFoundException while LibraryManager.Current is present.
            Assert.NotNull(NORSAVEX.Utility.LibraryManager.Current);
            Assert.Throws<System.IO.FileNotFoundException>(() => System.Reflection.Assembly.Load("NoSuchLibrary"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task FirmwareControl_ReadsVersions_InstallsAndStages(bool managed)
        {
            var (path, state) = Firmware(managed, "3.2.1.0");
            _package.Write(state + ".installed", "version=3.1.0.0\n");
            var control = Create(path);

            // SetInstID returns its result at once, not as a task.
            Assert.True(control.SetInstID(@"USB\VID_03F0&PID_1000\CN0001&1", default).IsSuccess);
            Assert.True((await control.InitializeAsync(1)).IsSuccess);
            // The expected packaged version is passed in here. NativePackageWithoutFirmware passes
            // null instead.
            var packaged = await control.GetPackagedFirmwareInfoAsync(new Version(3, 2, 1, 0), 1);
            Assert.True(packaged.IsSuccess, packaged.Exception?.Message);
            Assert.Equal("3.2.1.0", packaged.Data.FWVersion.ToString());
            Assert.Equal(new DateTime(2026, 5, 6), packaged.Data.Date);
            Assert.Equal("3.1.0.0", (await control.GetInstalledFirmwareInfoAsync(1)).Data.FWVersion.ToString());

            var staged = await control.StageAsync(false, 1);
            Assert.True(staged.IsSuccess);
            Assert.Contains("=3.2.1.0", _package.Read(state + ".staged"));
            Assert.Contains("version=3.1.0.0", _package.Read(state + ".installed"));

            var installed = await control.InstallAsync(false, 1);
            Assert.True(installed.IsSuccess);
            // The install result's Data carries the version installed afterwards.
            Assert.Equal("3.2.1.0", installed.Data.FWVersion.ToString());
            Assert.Equal("3.2.1.0", (await control.GetInstalledFirmwareInfoAsync(1)).Data.FWVersion.ToString());
            Assert.True((await control.FinalizeAsync(1)).IsSuccess);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task TwoMonitors_InstallOnOne_TheOtherKeepsItsVersion(bool managed)
        {
            var (path, state) = Firmware(managed, "3.2.1.0");
            _package.Write(state + ".installed", "version=3.1.0.0\n");

            // As the program takes the monitors in turn: each one's instance id, initialise, its calls.
            async Task<IFirmwareControl> Monitor(string serial)
            {
                var control = Create(path);
                Assert.True(control.SetInstID($@"USB\VID_03F0&PID_1000\{serial}&1", default).IsSuccess);
                Assert.True((await control.InitializeAsync(1)).IsSuccess);
                return control;
            }
            // Each call to Monitor builds a new control with its own instance id.
            Assert.True((await (await Monitor("CN0001")).InstallAsync(false, 1)).IsSuccess);

            Assert.Equal("3.1.0.0", (await (await Monitor("CN0002")).GetInstalledFirmwareInfoAsync(1)).Data.FWVersion.ToString());
            Assert.Equal("3.2.1.0", (await (await Monitor("CN0001")).GetInstalledFirmwareInfoAsync(1)).Data.FWVersion.ToString());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task FirmwareControl_OnlyAForcedInstallGoesBack(bool managed)
        {
            var (path, state) = Firmware(managed, "3.2.1.0");
            _package.Write(state + ".installed", "version=4.0.0.0\n");
            var control = Create(path);
            await control.InitializeAsync(1);

            Assert.Equal("4.0.0.0", (await control.InstallAsync(false, 1)).Data.FWVersion.ToString());
            Assert.Equal("3.2.1.0", (await control.InstallAsync(true, 1)).Data.FWVersion.ToString());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task FirmwareControl_FailureComesBackAsAFirmwareException(bool managed)
        {
            var (path, state) = Firmware(managed, "3.2.1.0");
            // The fail line comes back as a FirmwareException whose FWResult carries FAILED and
            // the message after fail=.
            _package.Write(state + ".package", "version=3.2.1.0\nfail=flash busy\n");
            var control = Create(path);
            await control.InitializeAsync(1);

            var result = await control.InstallAsync(true, 1);

            var error = Assert.IsType<FirmwareException>(result.Exception);
            Assert.Equal(ZALRARIO_RESULT.ZALRARIO_RESULT_FAILED, error.FWResult.Result);
            Assert.Equal("flash busy", error.FWResult.ErrorMsg);
        }

        [Fact]
        public async Task NativePackageWithoutFirmware_ReadsAsMissing()
        {
            var (path, state) = Firmware(false, "3.2.1.0");
            // An empty .package file for the native library gives Result FAILED with
            // InternalResult PACKAGED_FIRMWARE_MISSING.
            _package.Write(state + ".package", "");
            var control = Create(path);
            await control.InitializeAsync(1);

            var result = await control.GetPackagedFirmwareInfoAsync(null, 1);

            Assert.Equal(ZALRARIO_RESULT.ZALRARIO_RESULT_FAILED, Assert.IsType<FirmwareException>(result.Exception).FWResult.Result);
            Assert.Equal(ZALRARIO_RESULT.ZALRARIO_RESULT_PACKAGED_FIRMWARE_MISSING, ((FirmwareException)result.Exception).FWResult.InternalResult);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task TurnOnControl_WakesAndSleepsTheComponents(bool managed)
        {
            var (path, state) = Firmware(managed, "1.0.0.0");
            // The same PlatformPath also builds an ITurnOnControl. Its async and plain wake calls
            // each write the awake value to the .turnon file.
            Assert.True(ControlBuildManager.Current.TryCreate(path, out ITurnOnControl control));

            Assert.True((await control.WakeComponentsAsync(true, 1)).IsSuccess);
            Assert.Contains("awake=1", _package.Read(state + ".turnon"));
            Assert.True(control.WakeComponents(false, default).IsSuccess);
            Assert.Contains("awake=0", _package.Read(state + ".turnon"));
        }

        [Fact]
        public async Task LibraryThatIsNeitherAPluginNorAFirmwareLibrary_GivesNoWorkingControl()
        {
            var hub = _package.Add("libhub.so", "Hub.dll");
            var plain = _package.Add("DaltaVik.dll", "DaltaVik.dll");

            // TryCreate accepts a native library without the firmware exports. The missing entry
            // point only shows at InitializeAsync, as EntryPointNotFoundException.
            Assert.True(ControlBuildManager.Current.TryCreate(new PlatformPath("Hub", hub, hub), out IFirmwareControl native));
            Assert.IsType<EntryPointNotFoundException>((await native.InitializeAsync(1)).Exception);
            // A managed assembly with no plug-in class, and a file that does not exist, both make
            // TryCreate return false.
            Assert.False(ControlBuildManager.Current.TryCreate(new PlatformPath("Logger", plain, plain), out IFirmwareControl managed));
            Assert.False(ControlBuildManager.Current.TryCreate(new PlatformPath("None", "none.dll", "none.dll"), out IFirmwareControl none));
        }
    }
}
