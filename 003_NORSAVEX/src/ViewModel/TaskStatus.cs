using System.Threading.Tasks;

namespace NORSAVEX.ViewModel
{
    public enum TaskStatus
    {
        Normal = 0,
        Warming,
        Error
    }
}
