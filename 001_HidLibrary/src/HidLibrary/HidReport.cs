/*
 * A report read from a HID device, as ReadReportCallback receives it.
 */
namespace HidLibrary
{
    public class HidReport
    {
    }
}
