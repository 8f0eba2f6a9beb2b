using NORSAVEX.Interface;
using NORSAVEX.Utility;
using System;
using System.ComponentModel.Composition;
using System.IO;

namespace NORSAVEX.Model
{
    /// <summary>
    /// Firmware Control Creator
    /// </summary>
    [Export(typeof(IFirmwareControlBuilder))]
    class FirmwareControlBuilder : IFirmwareControlBuilder
    {
        public bool IsManaged => true; 

        /// <summary>
        /// Create the firmware control module.
        /// </summary>
        /// <param name="rawData">The raw data object.</param>
        /// <param name="control">The created firmware control module, or null if creation failed.</param>
        /// <param name="ex">The error of create.</param>
        /// <returns>Return true if create success, otherwise false.</returns>
        public bool TryCreate(PlatformPath rawData, out IFirmwareControl control, out Exception ex)
        {
            bool result = TryCreate(rawData, out FirmwareControl fc, out ex);
            control = fc;
            return result;
        }

        public bool TryCreate(PlatformPath rawData, out ITurnOnControl control, out Exception ex)
        {
            bool result = TryCreate(rawData, out TurnOnControl fc, out ex);
            control = fc;
            return result;
        }

        bool TryCreate<T>(PlatformPath rawData, out T control, out Exception ex) where T : class
        {
            var path = AssemblyExtension.Is64BitProcess ? rawData.Path64 : rawData.Path86;

            if (LibraryManager.Current.TryCreateLoader(path, out LibLoader loader, out ex))
            {
                control = (T)Activator.CreateInstance(typeof(T), loader, Path.GetFileName(path));
                return true;
            }
            else
            {
                control = null;
                return false;
            }
        }
    }
}
