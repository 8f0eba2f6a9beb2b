/*
 * Parameterless handler raised when a device is inserted.
 */
namespace HidLibrary
{
    public delegate void InsertedEventHandler();
}
