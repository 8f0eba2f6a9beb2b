/*
 * Callback told whether a write to the device succeeded.
 */
namespace HidLibrary
{
    public delegate void WriteCallback(bool success);
}
