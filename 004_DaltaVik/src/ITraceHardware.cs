/*
 * Declares asynchronous tasks that capture system and USB diagnostic reports.
 */
using System.Threading.Tasks;

namespace DaltaVik
{
    public interface ITraceHardware
    {
        Task PrintSystemInfoAsync();

        Task PrintUSBViewInfoAsync(string funcName);
    }
}
