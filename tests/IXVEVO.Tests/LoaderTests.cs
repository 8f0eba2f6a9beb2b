/*
 * Checks Loader.LoadFirmwareCollection, which turns FirmwareDll entries into IFirmware wrappers,
 * and the read, compare, install and stage cycle that each wrapper offers. The Firmwares data runs
 * the same cycle against the interface 2.2 plug-in class, the 2.0 class and the native library.
 * Each firmware keeps its state in files named by a prefix plus .package, .installed or .staged in
 * the package folder. Tests write those files first and read them back after the calls. A failed
 * load leaves FirmwareCollection empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace IXVEVO.Tests
{
    public class LoaderTests : IDisposable
    {
        private readonly PackageFolder _package = new PackageFolder();

        public void Dispose() => _package.Dispose();

        /// <summary>
        /// The class name also serves as the display name. The version given here is the one the
        /// entry carries.
        /// </summary>
        private FirmwareDll Plugin(string className, string version = "1.5.0.0") =>
            new FirmwareDll(_package.Path + "/FirmwarePlugin.dll", false, className, className, new FirmwareVersion(version), false);

        /// <summary>
        /// Returns the single wrapper the load produced and hands back the loader for checks such
        /// as haveStage.
        /// </summary>
        private IFirmware LoadOne(FirmwareDll dll, out Loader loader)
        {
            loader = new Loader();
            Assert.True(loader.LoadFirmwareCollection(new List<FirmwareDll> { dll }));
            return Assert.Single(loader.FirmwareCollection);
        }

        [Fact]
        public void LoadFirmwareCollection_WrapsEachInterfaceVersion_AndTheCLibrary()
        {
            _package.Add("FirmwarePlugin.dll", "FirmwarePlugin.dll");
            var native = _package.Add("libzalrario_firmware.so", "native.dll");
            var loader = new Loader();

            // An empty class name loads several plug-in classes from the assembly, here three
            // wrappers, one per interface version. The native entry adds FirmwareC, making four.
            // FirmwareC comes last, so wrappers follow the list order.
            Assert.True(loader.LoadFirmwareCollection(new List<FirmwareDll>
            {
                Plugin(""),
                new FirmwareDll(native, true, "", "Native", new FirmwareVersion(1, 0), false),
            }));

            var types = loader.FirmwareCollection.Select(f => f.GetType().Name).ToList();
            Assert.Equal(4, types.Count);
            Assert.Contains(nameof(FirmwareCSharp), types);
            Assert.Contains(nameof(FirmwareCSharp20), types);
            Assert.Contains(nameof(FirmwareCSharp22), types);
            Assert.Equal(nameof(FirmwareC), types.Last());
            // haveStage is false with a FirmwareCSharp wrapper in the collection, and true when
            // the only wrapper is FirmwareCSharp22.
            Assert.False(loader.haveStage);
        }

        [Fact]
        public void LoadFirmwareCollection_KeepsStage_WithoutAVersion1Plugin_AndFailsOnAClassNameItLacks()
        {
            _package.Add("FirmwarePlugin.dll", "FirmwarePlugin.dll");

            var firmware = LoadOne(Plugin("FirmwarePluginV22"), out var loader);
            Assert.IsType<FirmwareCSharp22>(firmware);
            Assert.True(loader.haveStage);

            // A class name the assembly lacks fails the whole load. It also clears the collection
            // from the previous successful call.
            Assert.False(loader.LoadFirmwareCollection(new List<FirmwareDll> { Plugin("NoSuchClass") }));
            Assert.Empty(loader.FirmwareCollection);
        }

        [Fact]
        public void LoadFirmwareCollection_FailsOnAMissingFile_OrALibraryWithoutTheExports()
        {
            var loader = new Loader();
            // FirmwarePlugin.dll has not been copied into this folder yet, so the load fails on
            // the missing file.
            Assert.False(loader.LoadFirmwareCollection(new List<FirmwareDll> { Plugin("") }));

            // A device library lacks the firmware exports, so loading it as firmware also fails.
            var device = _package.Add("libzalrario_device.so", "device.dll");
            Assert.False(loader.LoadFirmwareCollection(new List<FirmwareDll>
            {
                new FirmwareDll(device, false, "", "", new FirmwareVersion(1, 0), false)
            }));
            Assert.Empty(loader.FirmwareCollection);
        }

        /// <summary>
        /// The third column is the state-file prefix. The managed plug-ins use their class name,
        /// and the native library uses the file name it is copied to, native.dll.
        /// </summary>
        public static IEnumerable<object[]> Firmwares => new[]
        {
            new object[] { "FirmwarePlugin.dll", "FirmwarePluginV22", "FirmwarePluginV22" },
            new object[] { "FirmwarePlugin.dll", "FirmwarePluginV20", "FirmwarePluginV20" },
            new object[] { "libzalrario_firmware.so", "", "native.dll" },
        };

        /// <summary>
        /// .so files are copied in as native.dll. The .package file holds name, version and date
        /// plus any extra lines in more. The entry's version is the packaged one.
        /// </summary>
        private IFirmware Firmware(string file, string className, string stateName, string packaged, string more = "")
        {
            var name = file.EndsWith(".so") ? "native.dll" : file;
            var path = _package.Add(file, name);
            _package.Write(stateName + ".package", $"name=Scaler\nversion={packaged}\ndate=2026-03-04\n{more}");
            return LoadOne(new FirmwareDll(path, false, className, "Scaler", new FirmwareVersion(packaged), false), out _);
        }

        [Theory]
        [MemberData(nameof(Firmwares))]
        public void Firmware_NothingInstalled_CanInstall_ThenInstallCopiesThePackage(string file, string className, string stateName)
        {
            var firmware = Firmware(file, className, stateName, "1.5.0.0");

            firmware.ReadPackagedFirmwareInfo();
            firmware.ReadInstalledFirmwareInfo();
            Assert.Equal(("Scaler", ZALRARIO_RESULT.SUCCESS), (firmware.PackagedFirmwareInfo.Name, firmware.PackagedFirmwareInfo.Result));
            Assert.Equal(new FirmwareVersion(1, 5, 0, 0), firmware.PackagedFirmwareInfo.Version);
            Assert.Equal(new DateTime(2026, 3, 4), firmware.PackagedFirmwareInfo.Date);
            // With nothing installed, the installed Result is NOT_FOUND and install is allowed.
            // OutOfDate is still false, so it needs an installed version to compare against.
            Assert.Equal(ZALRARIO_RESULT.NOT_FOUND, firmware.InstalledFirmwareInfo.Result);
            Assert.True(firmware.CanInstall());
            Assert.False(firmware.OutOfDate());

            firmware.Install(false);
            Assert.Equal(ZALRARIO_RESULT.SUCCESS, firmware.InstallResultFirmwareInfo.Result);
            firmware.ReadInstalledFirmwareInfo(new FirmwareOption());
            Assert.Equal(ZALRARIO_RESULT.SUCCESS, firmware.InstalledFirmwareInfo.Result);
            Assert.Equal(new FirmwareVersion(1, 5, 0, 0), firmware.InstalledFirmwareInfo.Version);
            Assert.Contains("version=1.5.0.0", _package.Read(stateName + ".installed"));
        }

        [Theory]
        [MemberData(nameof(Firmwares))]
        public void Firmware_NewerInstalled_IsNotOutOfDate(string file, string className, string stateName)
        {
            var firmware = Firmware(file, className, stateName, "1.5.0.0");
            _package.Write(stateName + ".installed", "version=2.0.0.0\n");

            firmware.ReadPackagedFirmwareInfo(new FirmwareOption());
            firmware.ReadInstalledFirmwareInfo();
            Assert.False(firmware.OutOfDate());
        }

        [Theory]
        [MemberData(nameof(Firmwares))]
        public void Firmware_OlderInstalled_IsOutOfDate_AndStageLeavesItInstalled(string file, string className, string stateName)
        {
            var firmware = Firmware(file, className, stateName, "1.5.0.0");
            _package.Write(stateName + ".installed", "version=1.4.9.9\n");

            firmware.ReadPackagedFirmwareInfo();
            firmware.ReadInstalledFirmwareInfo();
            Assert.True(firmware.OutOfDate());

            // Staging writes the packaged version to .staged and leaves .installed untouched.
            firmware.Stage(false);
            Assert.Equal(ZALRARIO_RESULT.SUCCESS, firmware.InstallResultFirmwareInfo.Result);
            Assert.Contains("version=1.5.0.0", _package.Read(stateName + ".staged"));
            Assert.Contains("version=1.4.9.9", _package.Read(stateName + ".installed"));
        }

        [Theory]
        [MemberData(nameof(Firmwares))]
        public void Firmware_PluginThatFails_CannotInstall(string file, string className, string stateName)
        {
            var firmware = Firmware(file, className, stateName, "1.5.0.0");
            // A fail line in the package state makes the installed read report FAILED with its
            // message. CanInstall is then false, and even a forced install fails.
            _package.Write(stateName + ".package", "version=1.5.0.0\nfail=device busy\n");

            firmware.ReadPackagedFirmwareInfo();
            firmware.ReadInstalledFirmwareInfo();
            Assert.Equal(ZALRARIO_RESULT.FAILED, firmware.InstalledFirmwareInfo.Result);
            Assert.Equal("device busy", firmware.InstalledFirmwareInfo.ErrorMsg);
            Assert.False(firmware.CanInstall());
            firmware.Install(true);
            Assert.Equal(ZALRARIO_RESULT.FAILED, firmware.InstallResultFirmwareInfo.Result);
        }

        [Fact]
        public void Firmware_Version1Plugin_CannotStage()
        {
            var firmware = Firmware("FirmwarePlugin.dll", "FirmwarePluginV1", "FirmwarePluginV1", "1.5.0.0");
            Assert.IsType<FirmwareCSharp>(firmware);

            // The version 1 plug-in, wrapped as FirmwareCSharp, cannot stage: the result is FAILED
            // and no .staged file is written.
            firmware.Stage(true);

            Assert.Equal(ZALRARIO_RESULT.FAILED, firmware.InstallResultFirmwareInfo.Result);
            Assert.Null(_package.Read("FirmwarePluginV1.staged"));
        }

        [Fact]
        public void Firmware_NativeInterfaceVersion1_PassesNoForceFlag()
        {
            // The interface=1 line selects the native library's first interface.
            var firmware = Firmware("libzalrario_firmware.so", "", "native.dll", "1.5.0.0", "interface=1\n");
            _package.Write("native.dll.installed", "version=2.0.0.0\n");

            firmware.ReadPackagedFirmwareInfo();
            Assert.Equal(new FirmwareVersion(1, 5, 0, 0), firmware.PackagedFirmwareInfo.Version);
            firmware.Install(true);

            Assert.Equal(ZALRARIO_RESULT.SUCCESS, firmware.InstallResultFirmwareInfo.Result);
            Assert.Contains("version=2.0.0.0", _package.Read("native.dll.installed"));
        }
    }
}
