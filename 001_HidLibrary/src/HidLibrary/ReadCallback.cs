/*
 * Callback that receives raw data read from a device.
 */
namespace HidLibrary
{
    public delegate void ReadCallback(HidDeviceData data);
}
