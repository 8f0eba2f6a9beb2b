/*
 * Tests the hub control library as loaded through ControlBuildManager. Each test copies the
 * library into a fresh package folder, writes a configuration next to it, creates an IHubControl
 * and checks what the control reports. The first test follows the full sequence: initialize, query
 * one token per monitor, select a monitor by token, read and write its values, then finalize and
 * clean. The other tests cover a configuration with no monitors and a path with no library.
 */
using NORSAVEX.Interface;
using NORSAVEX.Model;
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NORSAVEX.Tests
{
    public class HubControlTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own package folder, and
        /// Dispose removes it.
        /// </summary>
        private readonly PackageFixture _package = new PackageFixture();

        public void Dispose() => _package.Dispose();

        /// <summary>
        /// Copies the library in as Hub.dll and writes Hub.dll.conf beside it. The same relative
        /// path is given for both PlatformPath paths. If creation fails, the exception message
        /// becomes the assertion message.
        /// </summary>
        private IHubControl LoadHub(string conf)
        {
            var path = _package.Add("libhub.so", "Hub.dll");
            _package.Write("Hub.dll.conf", conf);
            Assert.True(ControlBuildManager.Current.TryCreate(new PlatformPath("Hub-Device", path, path), out var hub, out var ex), ex?.Message);
            return hub;
        }

        /// <summary>
        /// Key=value lines: a monitor count, then serial, model, combination ID and package version
        /// for each index. The assertions below expect these values back.
        /// </summary>
        private const string TwoMonitors = "monitors=2\nmon0.serial=CN0001\nmon0.model=Z24\nmon0.combination=0x00010203\nmon0.package=1.0.0.0\n" +
                                           "mon1.serial=CN0002\nmon1.model=Z27\nmon1.combination=0x00010204\nmon1.package=1.1.0.0\n";

        [Fact]
        public async Task HubControl_SelectsEachMonitor_ReadsItAndKeepsWhatItIsTold()
        {
            var hub = LoadHub(TwoMonitors);
            var none = CancellationToken.None;

            // No libversion key is set here, and the control reports 8. PackageConfigTests writes
            // libversion=7 to get a library the start-up rejects.
            Assert.Equal(8, hub.GetDeviceLibVersion());
            Assert.True((await hub.InitializeAsync()).IsSuccess);
            var tokens = (await hub.QueryHubTokenAsync()).Data;
            Assert.Equal(2u, tokens.Count());
            // This configuration has no hostbridge key, so the result is 0, not the
            // HostBridgeDeviceExist of the next test.
            Assert.Equal(0, hub.CheckHostBridgeExist());

            // After token 1 is selected, the reads below return the mon1 values.
            Assert.True(hub.SetParameter(new GL_PARAMETER { hubToken = tokens.tokens[1] }).IsSuccess);
            Assert.Equal("CN0002", (await hub.GetSerialNumberAsync()).Data);
            Assert.Equal("Z27", (await hub.GetModelNameAsync(1)).Data);
            Assert.Equal(0x00010204, (await hub.GetCombinationIDAsync()).Data);
            Assert.Equal("1.1.0.0", (await hub.GetPackageVersionAsync(1)).Data.ToString());

            // The version written here is read back at the next GetPackageVersionAsync. The
            // schedule and master-switch calls are only checked for success.
            Assert.True((await hub.SetPackageVersionAsync(new FWVersion(new Version(2, 3, 4, 5), null), 1)).IsSuccess);
            Assert.True((await hub.SetScheduleConfigAsync(30, 5, new FWVersion(new Version(2, 3, 4, 5), null))).IsSuccess);
            Assert.True((await hub.SwitchHubToMasterAsync()).IsSuccess);
            Assert.Equal("2.3.4.5", (await hub.GetPackageVersionAsync(1)).Data.ToString());

            // Switching back to token 0 shows that mon0 kept its own version and did not take the
            // one written for mon1.
            Assert.True(hub.SetParameter(new GL_PARAMETER { hubToken = tokens.tokens[0] }).IsSuccess);
            Assert.Equal("1.0.0.0", hub.GetPackageVersion(none).Data.ToString());

            Assert.True((await hub.FinalizeAsync()).IsSuccess);
            Assert.True(hub.Clean().IsSuccess);
            // After Clean, reads fail.
            Assert.False(hub.GetSerialNumber(none).IsSuccess);
        }

        [Fact]
        public void HubControl_WithoutMonitors_ReportsNoneAndTheHostBridge()
        {
            var hub = LoadHub("monitors=0\nhostbridge=1\n");

            Assert.Equal(ConnectMode.HostBridgeDeviceExist, hub.CheckHostBridgeExist());
            // With zero monitors, Initialize fails, and QueryHubToken fails with the message
            // checked below.
            Assert.False(hub.Initialize(CancellationToken.None).IsSuccess);
            var tokens = hub.QueryHubToken(CancellationToken.None);
            Assert.False(tokens.IsSuccess);
            Assert.Equal("No monitor detected.", tokens.Exception.Message);
        }

        [Fact]
        public void HubLibrary_ThatIsMissing_IsAnError()
        {
            // The folder "none" does not exist, so TryCreate returns false, a null control and an
            // exception.
            Assert.False(ControlBuildManager.Current.TryCreate(new PlatformPath("Hub-Device", "none/Hub.dll", "none/Hub.dll"), out IHubControl hub, out var ex));
            Assert.Null(hub);
            Assert.NotNull(ex);
        }
    }
}
