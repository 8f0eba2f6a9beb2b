/*
 * Exported through MEF as the firmware control builder for native libraries. Both TryCreate
 * overloads pick the x64 or x86 path of the PlatformPath to match the running process and ask the
 * library manager for a loader. They then wrap that loader in a firmware or turn-on control. When
 * loading fails, the control is null and the manager's exception is handed back.
 */
using NORSAVEX.Interface;
using NORSAVEX.Utility;
using System;
using System.ComponentModel.Composition;
using System.IO;

namespace NORSAVEX.Model
{
    /// <summary>
    /// Control creator for native firmware and turn-on libraries (the ZALRARIO_* exports).
    /// </summary>
    [Export(typeof(IFirmwareControlBuilder))]
    class UnmanagedControlBuilder : IFirmwareControlBuilder
    {
        public bool IsManaged => false;

        public bool TryCreate(PlatformPath rawData, out IFirmwareControl control, out Exception ex)
        {
            control = TryLoad(rawData, out var loader, out var name, out ex) ? new FirmwareControl(loader, name) : null;
            return control != null;
        }

        public bool TryCreate(PlatformPath rawData, out ITurnOnControl control, out Exception ex)
        {
            control = TryLoad(rawData, out var loader, out var name, out ex) ? new TurnOnControl(loader, name) : null;
            return control != null;
        }

        private static bool TryLoad(PlatformPath rawData, out UnmanagedLibLoader loader, out string name, out Exception ex)
        {
            var path = AssemblyExtension.Is64BitProcess ? rawData.Path64 : rawData.Path86;
            name = Path.GetFileName(path);
            return LibraryManager.Current.TryCreateLoader(path, out loader, out ex);
        }
    }
}
