/*
 * Declares the contracts through which the program drives the monitor hub library (IHubControl),
 * one firmware (IFirmwareControl) and component wake-up (ITurnOnControl), with every result
 * wrapped in GLResult. Each synchronous hub method lines up in shape with a GL_ delegate, and each
 * firmware method with a ZALRARIO_ delegate. IHubControl offers most of its calls twice: a
 * synchronous form taking a CancellationToken and an async form taking timeoutMin instead.
 */
using DaltaVik;
using NORSAVEX.Model;
using System;
using System.Collections.Concurrent;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using NORSAVEX.Interface;
using System.Security.AccessControl;
using System.Security.Principal;

namespace NORSAVEX.Interface
{
    /// <summary>
    /// Hub calls address one monitor at a time: QueryHubToken lists the hubs, SetParameter picks
    /// one of their tokens, and the calls after it act on that hub.
    /// </summary>
    public interface IHubControl : IDisposable
    {
        int GetDeviceLibVersion();

        GLResult<GL_HubTokens> QueryHubToken(CancellationToken canceltoken);

        GLResult<bool> Initialize(CancellationToken token);

        GLResult<int> GetCombinationID(CancellationToken token);

        GLResult<FWVersion> GetPackageVersion(CancellationToken token);

        GLResult<string> GetModelName(CancellationToken token);

        GLResult<string> GetSerialNumber(CancellationToken token);

        GLResult<InstID> GetHubInstID(GL_HubToken token, uint uPortAddr, CancellationToken canceltoken);

        GLResult<bool> SetPackageVersion(FWVersion fwVersion, CancellationToken token);

        /// <summary>
        /// Takes no token and has no async form, so callers get no cancellation or timeout for it
        /// through this interface.
        /// </summary>
        GLResult<bool> SetParameter(GL_PARAMETER parameter);

        GLResult<bool> SetScheduleConfig(int scheduleUpdateTime, int scheduleDetectTime, FWVersion fwVersion, CancellationToken token);

        GLResult<bool> Finalize(CancellationToken token);

        GLResult<bool> AttachDevice(CancellationToken token);

        GLResult<bool> SwitchHubToMaster(CancellationToken token);

        GLResult<bool> SwitchDownPortToMasterHub(CancellationToken token);

        /// <summary>
        /// Returns the bare int rather than a GLResult; HBStatus and
        /// ConnectMode.HostBridgeDeviceExist name the values GL_CheckHBExist gives.
        /// </summary>
        int CheckHostBridgeExist();

        GLResult<bool> Clean();

        /// <summary>
        /// Async forms take timeoutMin in place of a token and default it to 1;
        /// SetPackageVersionAsync alone has no default.
        /// </summary>
        Task<GLResult<bool>> InitializeAsync(int timeoutMin = 1);

        Task<GLResult<int>> GetCombinationIDAsync(int timeoutMin = 1);

        Task<GLResult<FWVersion>> GetPackageVersionAsync(int timeoutMin = 1);

        Task<GLResult<string>> GetModelNameAsync(int timeoutMin = 1);

        Task<GLResult<string>> GetSerialNumberAsync(int timeoutMin = 1);

        Task<GLResult<InstID>> GetHubInstIDAsync(GL_HubToken token, uint uPortAddr, int timeoutMin = 1);

        Task<GLResult<GL_HubTokens>> QueryHubTokenAsync(int timeoutMin = 1);

        Task<GLResult<bool>> SetPackageVersionAsync(FWVersion fwVersion, int timeoutMin);

        Task<GLResult<bool>> SetScheduleConfigAsync(int scheduleUpdateTime, int scheduleDetectTime, FWVersion fwVersion, int timeoutMin = 1);

        Task<GLResult<bool>> SwitchHubToMasterAsync(int timeoutMin = 1);

        Task<GLResult<bool>> SwitchDownPortToMasterHubAsync(int timeoutMin = 1);

        Task<GLResult<bool>> FinalizeAsync(int timeoutMin = 1);

        Task<GLResult<bool>> AttachDeviceAsync(int timeoutMin = 1);
    }

    /// <summary>
    /// One firmware of the package, in a C# plug-in or a native library: its packaged and installed
    /// versions, install and stage. A result that is an error comes back as a FirmwareException.
    /// </summary>
    public interface IFirmwareControl : IDisposable
    {
        /// <summary>
        /// The one synchronous firmware call; unlike every other member here it has no async form.
        /// </summary>
        GLResult<bool> SetInstID(string instID, CancellationToken token);

        Task<GLResult<bool>> InitializeAsync(int timeoutMin);

        Task<GLResult<bool>> FinalizeAsync(int timeoutMin);

        Task<GLResult<FirmwareResult>> GetPackagedFirmwareInfoAsync(Version configVersion, int timeoutMin);

        Task<GLResult<FirmwareResult>> GetInstalledFirmwareInfoAsync(int timeoutMin);

        Task<GLResult<FirmwareResult>> InstallAsync(bool forceInstall, int timeoutMin);

        Task<GLResult<FirmwareResult>> StageAsync(bool forceInstall, int timeoutMin);
    }

    public interface ITurnOnControl : IDisposable
    {
        GLResult<bool> WakeComponents(bool enable, CancellationToken token);

        Task<GLResult<bool>> WakeComponentsAsync(bool enable, int timeoutMin);
    }
}
