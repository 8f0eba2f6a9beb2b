using NORSAVEX.ViewModel;
using System.Threading.Tasks;

namespace NORSAVEX.Utility.Flow
{
    /// <summary>One step that reads a firmware before it is installed.</summary>
    public interface IFirmwareStep
    {
        Task<bool> ExecuteAsync(FWUpdateItemVieweModel item);
    }

    /// <summary>Initializes the firmware's library, waking the components first when asked.</summary>
    public class InitiStep : IFirmwareStep
    {
        private readonly bool _wakeDevice;

        public InitiStep(bool wakeDevice)
        {
            _wakeDevice = wakeDevice;
        }

        public Task<bool> ExecuteAsync(FWUpdateItemVieweModel item) => item.InitializeAsync(_wakeDevice);
    }

    public class PackagedVersionStep : IFirmwareStep
    {
        public Task<bool> ExecuteAsync(FWUpdateItemVieweModel item) => item.GetPackagedFirmwareInfoAsync();
    }

    public class InstalledVersionStep : IFirmwareStep
    {
        public Task<bool> ExecuteAsync(FWUpdateItemVieweModel item) => item.GetInstalledFirmwareInfoAsync();
    }
}
