/*
 * A HID device, as IHidEnumerator hands it out.
 */
namespace HidLibrary
{
    public interface IHidDevice
    {
    }
}
