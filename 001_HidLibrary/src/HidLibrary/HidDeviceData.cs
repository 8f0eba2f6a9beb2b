/*
 * Raw data read from a device, as ReadCallback receives it.
 */
namespace HidLibrary
{
    public class HidDeviceData
    {
    }
}
