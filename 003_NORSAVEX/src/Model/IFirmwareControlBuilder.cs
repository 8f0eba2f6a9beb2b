/*
 * Builds firmware or turn-on controls from a PlatformPath; overloads differ only by out type.
 */
using NORSAVEX.Interface;
using System;

namespace NORSAVEX.Model
{
    public interface IFirmwareControlBuilder
    {
        bool IsManaged { get; }
        bool TryCreate(PlatformPath rawData, out IFirmwareControl control, out Exception ex);
        bool TryCreate(PlatformPath rawData, out ITurnOnControl control, out Exception ex);
    }
}
