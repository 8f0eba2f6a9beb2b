/*
 * Parameterless handler raised when a device is removed.
 */
namespace HidLibrary
{
    public delegate void RemovedEventHandler();
}
