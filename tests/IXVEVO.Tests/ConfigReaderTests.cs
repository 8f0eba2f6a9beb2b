/*
 * Checks how ConfigReader.Load reads a package folder's ZALRARIOConfig.xml, and the optional
 * ZALRARIODevice.xml, into package fields, firmware entries, device entries and restriction flags.
 * It also checks how DeviceConnection reports USB devices. Each test writes the XML and lays out
 * any USB devices first, then calls Load with the folder path. Because every test gets its own
 * PackageFolder, device lookups only see the devices that test added. Every failure case here
 * comes back as false from Load, not as an exception.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace IXVEVO.Tests
{
    public class ConfigReaderTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own folder and
        /// files do not carry over between tests.
        /// </summary>
        private readonly PackageFolder _package = new PackageFolder();

        public void Dispose() => _package.Dispose();

        /// <summary>
        /// The body goes between the fixed Name, Type and PackageVersion nodes. The relaunch test
        /// swaps the Name through Replace, so it relies on the Name staying TestDock.
        /// packageVersion defaults to a valid four-part version, so only the failure test passes a
        /// bad one.
        /// </summary>
        internal static string Config(string type, string body, string packageVersion = "2.5.0.1") => $@"<?xml version=""1.0""?>
<FirmwareCollectionPackage>
  <Name>TestDock</Name>
  <Type>{type}</Type>
  <PackageVersion>{packageVersion}</PackageVersion>
  {body}
</FirmwareCollectionPackage>";

        [Fact]
        public void Load_ReadsPackageFirmwaresConnectedDevicesAndDefaultRestrictions()
        {
            // Sysfs holds the ids in lower case while the XML uses upper case. The single
            // DeviceDlls entry below shows that the match ignores case, and the UID keeps the
            // XML's upper-case form.
            _package.AddUsbDevice("1-2", "03f0", "1234", "Test Dock");
            // Only the first Device has its PID connected. The second firmware uses a subfolder
            // path and a version that does not parse.
            _package.Write("ZALRARIOConfig.xml", Config("Dock", @"
  <UpgradeCode>{A1}</UpgradeCode>
  <ForceAllowed>false</ForceAllowed>
  <Device><Path64>device.dll</Path64><VID>03F0</VID><PID>1234</PID></Device>
  <Device><Path64>absent.dll</Path64><VID>03F0</VID><PID>9999</PID></Device>
  <Firmwares>
    <Firmware><Path64>plugin.dll</Path64><Version>1.2.3.4</Version><Class>FirmwarePluginV22</Class>
      <DisplayName>Scaler</DisplayName><Optional>true</Optional><UpdateViaStage>true</UpdateViaStage></Firmware>
    <Firmware><Path64>sub/native.dll</Path64><Version>bad</Version></Firmware>
  </Firmwares>"));

            var config = new ConfigReader();
            Assert.True(config.Load(_package.Path));

            Assert.Equal("TestDock", config.PackageName);
            Assert.Equal(ConfigReader.TYPE.DOCK, config.PackageType);
            Assert.Equal(new Version(2, 5, 0, 1), config.PackageVersion);
            Assert.Equal("{A1}", config.UpgradeCode);
            // The XML sets nothing for install time, and InstallTimeMinutes then reads as the text
            // <UNKNOWN>.
            Assert.Equal("<UNKNOWN>", config.InstallTimeMinutes);
            Assert.False(config.ForceAllowed);

            // Firmware paths are joined onto the package folder. UpdateViaStage comes back as
            // ShutdownUpdate.
            var first = config.FirmwareDlls[0];
            Assert.Equal(Path.Combine(_package.Path, "plugin.dll"), first.Path);
            Assert.Equal(new FirmwareVersion(1, 2, 3, 4), first.Version);
            Assert.Equal(("FirmwarePluginV22", "Scaler", true, true), (first.ClassName, first.DisplayName, first.Optional, first.ShutdownUpdate));
            Assert.Equal(Path.Combine(_package.Path, "sub", "native.dll"), config.FirmwareDlls[1].Path);
            // A firmware version that does not parse gives an empty FirmwareVersion rather than
            // failing the load.
            Assert.Equal(new FirmwareVersion(), config.FirmwareDlls[1].Version);

            // DevicePath keeps both Device entries, but DeviceDlls holds only the connected one.
            // Its UID is built as USB\VID_<vid>&PID_<pid>\<port>, for example
            // USB\VID_03F0&PID_1234\1-2.
            Assert.Equal(2, config.DevicePath.Count);
            var device = Assert.Single(config.DeviceDlls);
            Assert.Equal(("03F0", "1234", @"USB\VID_03F0&PID_1234\1-2"), (device.DeviceVID, device.DevicePID, device.DeviceUID));

            // With no ZALRARIODevice.xml, ResetAllowed, SetPackageAllowed and HideStagOption come
            // out true and AllowedFirmwareUpdateMode false.
            Assert.True(config.ResetAllowed && config.SetPackageAllowed && config.HideStagOption);
            Assert.False(config.AllowedFirmwareUpdateMode);
        }

        [Fact]
        public void Load_TakesRestrictionsOfTheConnectedDevicesPid_FromThePackagesDeviceXml()
        {
            _package.AddUsbDevice("1-2", "03f0", "1234", "Test Dock");
            _package.Write("ZALRARIOConfig.xml", Config("Display", @"
  <Device><Path64>device.dll</Path64><VID>03F0</VID><PID>1234</PID></Device>
  <Firmwares><Firmware><Path64>plugin.dll</Path64><Version>1.0</Version></Firmware></Firmwares>"));
            // Per-device entries are chosen by PID. The 5555 entry's ResetAllowed false does not
            // apply, because only PID 1234 is connected. The 1234 entry overrides the other three
            // flags.
            _package.Write("ZALRARIODevice.xml", @"<FirmwareCollectionPackage>
  <ResetAllowed>true</ResetAllowed>
  <Device><PID>5555</PID><ResetAllowed>false</ResetAllowed></Device>
  <Device><PID>1234</PID><SetPackageAllowed>false</SetPackageAllowed><HideStageRadio>false</HideStageRadio>
    <AllowedFirmwareUpdateMode>true</AllowedFirmwareUpdateMode></Device>
</FirmwareCollectionPackage>");

            var config = new ConfigReader();
            Assert.True(config.Load(_package.Path));

            Assert.Equal(ConfigReader.TYPE.DISPLAY, config.PackageType);
            Assert.True(config.ResetAllowed);
            Assert.False(config.SetPackageAllowed);
            Assert.False(config.HideStagOption);
            Assert.True(config.AllowedFirmwareUpdateMode);
        }

        [Fact]
        public void Load_Rpos_AddsAFirmwarePerConnectedVendorInterface()
        {
            // The second argument after the product name starts the interface captions. The vendor
            // interface is index 1, giving mi_01 and the sysfs entry 1-3:1.1. The 0668 device also
            // has one, but RequirePID 0667 leaves it out.
            _package.AddUsbDevice("1-3", "03f0", "0667", "Register", "HID Keyboard", "Vendor Interface");
            _package.AddUsbDevice("1-4", "03f0", "0668", "Other", "Vendor Interface");
            _package.Write("ZALRARIOConfig.xml", Config("RPOS", @"
  <Firmwares><Firmware><Path64>plugin.dll</Path64><Version>1.0.0.0</Version><RequirePID>0667</RequirePID></Firmware></Firmwares>"));

            var config = new ConfigReader();
            Assert.True(config.Load(_package.Path));

            var firmware = Assert.Single(config.FirmwareDlls);
            Assert.Equal(@"\\?\usb#vid_03f0&pid_0667&mi_01#1-3:1.1#", firmware.PNPDeviceID);
        }

        [Fact]
        public void Load_RposRelaunchedForAShutdownUpdate_TakesTheInstalledDocksFromTheRegistry()
        {
            // The subkey under ROOT_KEY is named after the package Name, which the Replace below
            // sets to RposRelaunch.
            using (var key = Registry.LocalMachine.CreateSubKey(HPFirmwareWinRegistry.ROOT_KEY + @"\RposRelaunch"))
            {
                // Only A matches: B has MI_00 and C has PID 0700, so the single firmware entry
                // gets A's id.
                key.SetValue("InstalledDock", @"USB\VID_03F0&PID_0667&MI_01\A;USB\VID_03F0&PID_0667&MI_00\B;USB\VID_03F0&PID_0700&MI_01\C");
                key.SetValue("UpdateFirmwareAutoShutdown", 1);
            }
            try
            {
                _package.Write("ZALRARIOConfig.xml", Config("RPOS", @"
  <Firmwares><Firmware><Path64>plugin.dll</Path64><Version>1.0.0.0</Version><RequirePID>0667</RequirePID></Firmware></Firmwares>")
                    .Replace("TestDock", "RposRelaunch"));

                var config = new ConfigReader();
                // With relaunch true the docks come from the registry. With relaunch false and no
                // USB devices laid out, the list is empty. This also shows that a second Load on
                // the same instance replaces FirmwareDlls instead of appending to it.
                Assert.True(config.Load(_package.Path, relaunch: true));
                Assert.Equal(@"USB\VID_03F0&PID_0667&MI_01\A", Assert.Single(config.FirmwareDlls).PNPDeviceID);

                Assert.True(config.Load(_package.Path, relaunch: false));
                Assert.Empty(config.FirmwareDlls);
            }
            finally
            {
                // Runs even when an assertion fails, so the key never outlives the test.
                Registry.LocalMachine.DeleteSubKeyTree(HPFirmwareWinRegistry.ROOT_KEY + @"\RposRelaunch");
            }
        }

        /// <summary>
        /// Load needs a Firmwares node holding at least one Firmware that has a Version node,
        /// though that version's value need not parse. Each body here misses part of that.
        /// </summary>
        [Theory]
        [InlineData("<Name>x</Name>")]
        [InlineData("<Firmwares><Firmware><Path64>a.dll</Path64></Firmware></Firmwares>")]
        [InlineData("<Firmwares></Firmwares>")]
        [InlineData("")]
        public void Load_FailsOnAMissingRequiredNode(string body)
        {
            _package.Write("ZALRARIOConfig.xml", Config("Dock", body));
            Assert.False(new ConfigReader().Load(_package.Path));
        }

        [Fact]
        public void Load_FailsOnABadPackageVersionOrAMissingFile()
        {
            // The first call runs before any config file exists. A package version that does not
            // parse, such as x.y, then fails the load, unlike a bad firmware version.
            Assert.False(new ConfigReader().Load(_package.Path));
            _package.Write("ZALRARIOConfig.xml", Config("Dock", "<Firmwares><Firmware><Path64>a</Path64><Version>1.0</Version></Firmware></Firmwares>", "x.y"));
            Assert.False(new ConfigReader().Load(_package.Path));
        }

        [Fact]
        public void DeviceConnection_ListsHubsOrEveryEntity_AndFindsADeviceByVidPid()
        {
            // One device with one interface makes two sysfs entries. GetUSBDevices(true) returns
            // only the device, GetUSBDevices(false) returns both, and an upper-case VID/PID still
            // finds the lower-case sysfs ids.
            _package.AddUsbDevice("2-1", "03f0", "0667", "Register", "Vendor Interface");

            Assert.True(DeviceConnection.IsUSBDeviceConnected("03F0", "0667"));
            Assert.False(DeviceConnection.IsUSBDeviceConnected("03F0", "0668"));
            Assert.Single(DeviceConnection.GetUSBDevices(true));
            Assert.Equal(2, DeviceConnection.GetUSBDevices(false).Count);
        }
    }
}
