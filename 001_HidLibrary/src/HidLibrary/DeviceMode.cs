/*
 * Chooses between blocking and overlapped I/O when a device is opened.
 */
namespace HidLibrary
{
    public enum DeviceMode
    {
        NonOverlapped = 0,
        Overlapped = 1
    }
}
