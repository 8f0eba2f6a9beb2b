/*
 * Callback that receives a report read from a HID device.
 */
namespace HidLibrary
{
    public delegate void ReadReportCallback(HidReport report);
}
