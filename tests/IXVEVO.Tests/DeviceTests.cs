/*
 * Loads a device library through Loader.LoadDevice and checks the IDevice calls and the DeviceDll
 * fields they fill in. The library keeps its state in a key=value text file named after itself
 * plus .state. Tests seed that file before loading and read it afterwards to see what the calls
 * sent.
 */
using System;
using Xunit;

namespace IXVEVO.Tests
{
    public class DeviceTests : IDisposable
    {
        private readonly PackageFolder _package = new PackageFolder();

        public void Dispose() => _package.Dispose();

        /// <summary>
        /// The load must succeed here. The returned Device is what each test then calls.
        /// </summary>
        private IDevice Load(DeviceDll dll)
        {
            var loader = new Loader();
            Assert.True(loader.LoadDevice(dll));
            return loader.Device;
        }

        /// <summary>
        /// The VID, PID and instance id given to DeviceDll are the values the library receives on
        /// load. An empty state string leaves out the serial and the MAC.
        /// </summary>
        private DeviceDll NewDll(string state = "serial=CN12345678\nmac=1a2b3c4d5e6f\n", string library = "libzalrario_device.so")
        {
            var path = _package.Add(library, "device.dll");
            _package.Write("device.dll.state", state);
            return new DeviceDll(path, "03F0", "1A2B", @"USB\VID_03F0&PID_1A2B\5&1");
        }

        [Fact]
        public void LoadDevice_SendsTheIds_AndReadsSerialNumberAndMacAddress()
        {
            var dll = NewDll();
            Load(dll);

            Assert.Equal("CN12345678", dll.DeviceSerialNumber);
            // The raw MAC 1a2b3c4d5e6f comes back in upper case, split into byte pairs with
            // colons.
            Assert.Equal("1A:2B:3C:4D:5E:6F", dll.DeviceMACAddress);
            // The ids reach the library as VID:PID:instance id, in that order.
            Assert.Contains(@"deviceid=03F0:1A2B:USB\VID_03F0&PID_1A2B\5&1", _package.Read("device.dll.state"));
        }

        [Fact]
        public void Device_PackageVersion_IsNotFoundUntilSet()
        {
            var device = Load(NewDll());
            var version = new Version(9, 9);

            // A failed get leaves the ref argument at its prior 9.9.
            Assert.False(device.GetPackageVersion(ref version));
            Assert.Equal(new Version(9, 9), version);

            Assert.True(device.SetPackageVersion(new Version(3, 2, 1, 0)));
            Assert.True(device.GetPackageVersion(ref version));
            Assert.Equal(new Version(3, 2, 1, 0), version);
        }

        [Fact]
        public void Device_ResetCapacitySensitivityAndChassis()
        {
            var device = Load(NewDll("capacity=1\n"));
            var capacity = new Version();
            int chassis = 0;

            Assert.True(device.Reset());
            Assert.True(device.CheckUpdateCapacity(ref capacity));
            // The state value capacity=1 comes back as Version 1.0.0.0.
            Assert.Equal(new Version(1, 0, 0, 0), capacity);
            Assert.True(device.SetPowerSensitivity(new Version(5, 3)));
            Assert.True(device.SetChassisType(4));
            Assert.True(device.GetChassisType(ref chassis));

            Assert.Equal(4, chassis);
            var state = _package.Read("device.dll.state");
            Assert.Contains("resets=1", state);
            Assert.Contains("sensitivity=5", state);
        }

        [Fact]
        public void Device_WithoutTheOptionalSetDeviceID_StillSetsAndGetsTheChassis()
        {
            // This library lacks the optional SetDeviceID export. The load still succeeds and the
            // chassis calls still work.
            var device = Load(NewDll("", "libzalrario_device_noid.so"));
            int chassis = 0;

            Assert.True(device.SetChassisType(4));
            Assert.True(device.GetChassisType(ref chassis));
            Assert.Equal(4, chassis);
        }

        [Fact]
        public void Device_WithoutCapacity_OrMacAddress_Fails()
        {
            var dll = NewDll("capacity=0\n");
            var device = Load(dll);
            var capacity = new Version();

            Assert.False(device.CheckUpdateCapacity(ref capacity));
            // capacity=0 makes the check return false and sets capacity to 0.1.0.0.
            Assert.Equal(new Version(0, 1, 0, 0), capacity);
            // With no MAC in the state, DeviceMACAddress is the text N/A.
            Assert.Equal("N/A", dll.DeviceMACAddress);
        }

        [Fact]
        public void LoadDevice_FailsForAMissingLibrary_OrOneWithoutTheDeviceExports()
        {
            var loader = new Loader();
            // A missing file and a firmware library without the device exports both make
            // LoadDevice return false. Device stays null.
            Assert.False(loader.LoadDevice(new DeviceDll(_package.Path + "/none.dll", "03F0", "1", "")));
            var firmwareLib = _package.Add("libzalrario_firmware.so", "firmware.dll");
            Assert.False(loader.LoadDevice(new DeviceDll(firmwareLib, "03F0", "1", "")));
            Assert.Null(loader.Device);
        }
    }
}
