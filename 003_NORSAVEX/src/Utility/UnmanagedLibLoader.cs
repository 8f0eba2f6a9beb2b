using System;
using System.Runtime.InteropServices;

namespace NORSAVEX.Utility
{
    /// <summary>
    /// Gets the exports of a native library as delegates: the export of a delegate type has the
    /// type's name, less an _X64 or _X86 suffix.
    /// </summary>
    public class UnmanagedLibLoader : IDisposable
    {
        private UnmanagedLibEntity _library;

        public UnmanagedLibLoader(UnmanagedLibEntity library)
        {
            _library = library;
        }

        public T InvokeMethod<T>() where T : class
        {
            if (_library == null || _library.hModule == IntPtr.Zero)
                throw new ObjectDisposedException(nameof(UnmanagedLibLoader));

            var name = typeof(T).TrimPlatformSuffix();
            var address = UnmanagedLibHelper.GetProcAddress(_library.hModule, name);
            if (address == IntPtr.Zero)
                throw new EntryPointNotFoundException($"{name} is not exported by {_library.Path}, error code: {Marshal.GetLastWin32Error()}");

            return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
        }

        /// <summary>Leaves the library loaded: LibraryManager keeps it for every loader of the same path.</summary>
        public void Dispose()
        {
            _library = null;
        }
    }
}
