/*
 * States from None (-1) to ReadyToInstall (3); shadows System.Threading.Tasks.TaskStatus here.
 */
using System.Threading.Tasks;

namespace NORSAVEX.ViewModel
{
    public enum TaskStatus
    {
        None = -1,
        Normal = 0,
        Warming,
        Error,
        ReadyToInstall
    }
}
