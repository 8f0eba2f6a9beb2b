/*
 * Lookup operations a HID device source must offer: connection checks, single-device lookup, and
 * enumeration by path or IDs.
 */
namespace HidLibrary
{
    using System.Collections.Generic;

    public interface IHidEnumerator
    {
        bool IsConnected(string devicePath);
        IHidDevice GetDevice(string devicePath);
        IEnumerable<IHidDevice> Enumerate();
        IEnumerable<IHidDevice> Enumerate(string devicePath);
        IEnumerable<IHidDevice> Enumerate(int vendorId, params int[] productIds);
        IEnumerable<IHidDevice> Enumerate(int vendorId);
    }
}
