/*
 * Builds a per-test package folder under the temp directory and copies libraries into it. It reads
 * and writes text files there and lays out USB devices as sysfs-style directories in its usb
 * subfolder. The constructor points the process-wide USB_SYSFS_ROOT variable at that subfolder.
 * Dispose unsets the variable and then deletes the whole folder.
 */
using System;
using System.IO;

namespace IXVEVO.Tests
{
    /// <summary>
    /// A firmware package made of the stand-ins in a temporary folder, and a USB device layout
    /// (sysfs form) that the WMI stand-in reads.
    /// </summary>
    public sealed class PackageFolder : IDisposable
    {
        /// <summary>
        /// The GUID in N format is 32 hex digits with no dashes, giving each instance its own
        /// folder.
        /// </summary>
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ixvevo-" + Guid.NewGuid().ToString("N"));

        public string Usb => System.IO.Path.Combine(Path, "usb");

        public PackageFolder()
        {
            Directory.CreateDirectory(Usb);
            Environment.SetEnvironmentVariable("USB_SYSFS_ROOT", Usb);
        }

        /// <summary>
        /// Throws when STUBS_BIN is unset, with a message naming the script to source first.
        /// </summary>
        public static string StubsBin => Environment.GetEnvironmentVariable("STUBS_BIN")
            ?? throw new InvalidOperationException("source stubs/env.sh first");

        /// <summary>Copies a stand-in into the package under the given name; returns its full path.</summary>
        public string Add(string file, string name)
        {
            // .so files come from StubsBin, and all others from the test output folder. File.Copy
            // does not overwrite, so adding the same name twice throws.
            var source = file.EndsWith(".so") ? System.IO.Path.Combine(StubsBin, file)
                : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            var target = System.IO.Path.Combine(Path, name);
            File.Copy(source, target);
            return target;
        }

        public void Write(string name, string text) => File.WriteAllText(System.IO.Path.Combine(Path, name), text);

        public string Read(string name)
        {
            var file = System.IO.Path.Combine(Path, name);
            // Returns null for a missing file, which tests use to assert that nothing was written.
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        /// <summary>A USB device, with interfaces named by their captions.</summary>
        public void AddUsbDevice(string port, string vid, string pid, string product, params string[] interfaces)
        {
            // The device directory is named by its port and holds idVendor, idProduct and product
            // files.
            var dir = System.IO.Path.Combine(Usb, port);
            Directory.CreateDirectory(dir);
            File.WriteAllText(System.IO.Path.Combine(dir, "idVendor"), vid);
            File.WriteAllText(System.IO.Path.Combine(dir, "idProduct"), pid);
            File.WriteAllText(System.IO.Path.Combine(dir, "product"), product);
            for (int i = 0; i < interfaces.Length; i++)
            {
                // Each interface gets a sibling directory named <port>:1.<index>, with the index
                // as two hex digits. For port 1-3 and index 1 that is 1-3:1.1 with
                // bInterfaceNumber 01.
                var mi = System.IO.Path.Combine(Usb, $"{port}:1.{i}");
                Directory.CreateDirectory(mi);
                File.WriteAllText(System.IO.Path.Combine(mi, "bInterfaceNumber"), i.ToString("X2"));
                File.WriteAllText(System.IO.Path.Combine(mi, "interface"), interfaces[i]);
            }
        }

        public void Dispose()
        {
            // Unsets the variable before deleting, so device lookups stop pointing at a folder
            // that is about to go.
            Environment.SetEnvironmentVariable("USB_SYSFS_ROOT", null);
            Directory.Delete(Path, true);
        }
    }
}
