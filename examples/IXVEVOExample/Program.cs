// Example: a firmware package made of the stand-ins (a C# plug-in, a C firmware library, a C device
// library and a connected USB device laid out for the WMI stand-in), read, loaded and installed.
// Run with the stand-ins' environment (source stubs/env.sh).
using System;
using System.IO;
using IXVEVO;

class Program
{
    static void Main()
    {
        // Without STUBS_BIN the run stops at once with the hint to source the environment script.
        var stubs = Environment.GetEnvironmentVariable("STUBS_BIN") ?? throw new InvalidOperationException("source stubs/env.sh first");
        // Each run gets its own folder under the temp path, named by the time to the second.
        var package = Path.Combine(Path.GetTempPath(), "ixvevo-example-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
        Directory.CreateDirectory(package);
        // The plug-in assembly comes from beside this program, and the two native libraries are
        // copied under the .dll names that the config below lists.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FirmwarePlugin.dll"), Path.Combine(package, "FirmwarePlugin.dll"));
        File.Copy(Path.Combine(stubs, "libzalrario_firmware.so"), Path.Combine(package, "Scaler.dll"));
        File.Copy(Path.Combine(stubs, "libzalrario_device.so"), Path.Combine(package, "Device.dll"));
        // These files must sit in the package folder because FirmwarePluginV22 reads
        // <Class>.package and <Class>.installed beside its own assembly, which was copied there.
        // Packaged and installed versions are equal here, both 2.1.0.0.
        File.WriteAllText(Path.Combine(package, "FirmwarePluginV22.package"), "name=USB hub\nversion=2.1.0.0\ndate=2026-11-02\n");
        File.WriteAllText(Path.Combine(package, "FirmwarePluginV22.installed"), "version=2.1.0.0\n");
        File.WriteAllText(Path.Combine(package, "Scaler.dll.package"), "name=Scaler\nversion=1.4.0.2\ndate=2026-10-12\n");
        File.WriteAllText(Path.Combine(package, "Scaler.dll.installed"), "version=1.3.0.0\n");
        // The serial and MAC printed after LoadDevice below are the ones written here.
        File.WriteAllText(Path.Combine(package, "Device.dll.state"), "serial=CN01234567\nmac=a0b1c2d3e4f5\n");
        // A device folder laid out as sysfs. The WMI query code uppercases these lowercase ids,
        // giving VID_03F0 and PID_0A1B to match the VID and PID in the config.
        var usb = Path.Combine(package, "usb", "1-1");
        Directory.CreateDirectory(usb);
        File.WriteAllText(Path.Combine(usb, "idVendor"), "03f0");
        File.WriteAllText(Path.Combine(usb, "idProduct"), "0a1b");
        File.WriteAllText(Path.Combine(usb, "product"), "Example Dock");
        // This must be set before any query, because the WMI query code reads USB_SYSFS_ROOT each
        // time it lists devices.
        Environment.SetEnvironmentVariable("USB_SYSFS_ROOT", Path.Combine(package, "usb"));
        // The config names one device library and two firmwares. Only the hub entry has a Class,
        // and it matches the class name FirmwarePluginV22 in the plug-in assembly.
        File.WriteAllText(Path.Combine(package, "ZALRARIOConfig.xml"), @"<FirmwareCollectionPackage>
  <Name>ExampleDock</Name><Type>Dock</Type><PackageVersion>3.0.0.1</PackageVersion>
  <Device><Path64>Device.dll</Path64><Path86>Device.dll</Path86><VID>03F0</VID><PID>0A1B</PID></Device>
  <Firmwares>
    <Firmware><Path64>FirmwarePlugin.dll</Path64><Path86>FirmwarePlugin.dll</Path86><Version>2.1.0.0</Version><Class>FirmwarePluginV22</Class><DisplayName>USB hub</DisplayName></Firmware>
    <Firmware><Path64>Scaler.dll</Path64><Path86>Scaler.dll</Path86><Version>1.4.0.2</Version><DisplayName>Scaler</DisplayName></Firmware>
  </Firmwares>
</FirmwareCollectionPackage>");
        Console.WriteLine("package folder: " + package);

        var config = new ConfigReader();
        // Load takes the folder that holds the config, and the line prints its result with the
        // name, version and counts it read.
        Console.WriteLine($"ConfigReader.Load: {config.Load(package)} ({config.PackageName} {config.PackageVersion}, {config.FirmwareDlls.Count} firmwares, {config.DeviceDlls.Count} device)");

        var loader = new Loader();
        Console.WriteLine("Loader.LoadFirmwareCollection: " + loader.LoadFirmwareCollection(config.FirmwareDlls));
        foreach (var firmware in loader.FirmwareCollection)
        {
            // These two reads fill the PackagedFirmwareInfo and InstalledFirmwareInfo that the
            // next line prints.
            firmware.ReadPackagedFirmwareInfo();
            firmware.ReadInstalledFirmwareInfo();
            Console.WriteLine($"  {firmware.DisplayName} ({firmware.GetType().Name}): packaged {firmware.PackagedFirmwareInfo.Version}, installed {firmware.InstalledFirmwareInfo.Version}, out of date: {firmware.OutOfDate()}");
            if (firmware.OutOfDate())
            {
                // Install(false) does not force. The installed info is read again so the line
                // prints the version after installing.
                firmware.Install(false);
                firmware.ReadInstalledFirmwareInfo();
                Console.WriteLine($"    Install: {firmware.InstallResultFirmwareInfo.Result}, installed now {firmware.InstalledFirmwareInfo.Version}");
            }
        }

        // The config lists only one device, so this takes the first.
        var device = config.DeviceDlls[0];
        // Interpolation holes run left to right, so LoadDevice runs before the serial and MAC are
        // read from the device.
        Console.WriteLine($"Loader.LoadDevice: {loader.LoadDevice(device)} (serial {device.DeviceSerialNumber}, MAC {device.DeviceMACAddress})");
        Console.WriteLine("SetPackageVersion: " + loader.Device.SetPackageVersion(config.PackageVersion));
        var version = new Version();
        // The result of GetPackageVersion is evaluated before version is printed, so the print
        // shows the value filled in through ref rather than the empty Version.
        Console.WriteLine($"GetPackageVersion: {loader.Device.GetPackageVersion(ref version)} ({version})");
    }
}
