/*
 * Holds a native module handle together with the path it was loaded from. Dispose frees the handle
 * through UnmanagedLibHelper and sets it to zero, so a second Dispose does nothing and
 * UnmanagedLibLoader then throws ObjectDisposedException.
 */
using System;

namespace NORSAVEX.Utility
{
    /// <summary>
    /// A native library loaded with LoadLibrary; Dispose frees it.
    /// </summary>
    public class UnmanagedLibEntity : IDisposable
    {
        public IntPtr hModule { get; private set; }

        public string Path { get; }

        public UnmanagedLibEntity(IntPtr module, string path)
        {
            hModule = module;
            Path = path;
        }

        public void Dispose()
        {
            if (hModule != IntPtr.Zero)
            {
                UnmanagedLibHelper.FreeLibrary(hModule);
                hModule = IntPtr.Zero;
            }
        }
    }
}
