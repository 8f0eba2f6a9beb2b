using NORSAVEX.Utility;
using System;
using System.IO;

namespace NORSAVEX.Tests
{
    /// <summary>
    /// A package folder under the test's application folder (where the tool reads its package),
    /// made of the stand-ins; removed afterwards. The tool's logger is set up once.
    /// </summary>
    public sealed class PackageFixture : IDisposable
    {
        private static readonly object LoggerLock = new object();
        private static readonly System.Collections.Generic.HashSet<string> SharedFolders = new System.Collections.Generic.HashSet<string>();

        public static string AppFolder => AppDomain.CurrentDomain.BaseDirectory;

        public string Name { get; }

        public string Folder => Path.Combine(AppFolder, Name);

        /// <summary>
        /// A new folder; or, given a name, that folder emptied: the C# plug-in loads once per
        /// process, from the first folder it is loaded from, so the tests that load it share one.
        /// </summary>
        public PackageFixture(string name = null)
        {
            Name = name ?? "pkg-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            if (name != null && Directory.Exists(Folder))
            {
                lock (SharedFolders)
                {
                    if (SharedFolders.Add(name))
                        Directory.Delete(Folder, true);
                }
                if (Directory.Exists(Folder))
                {
                    foreach (var file in Directory.GetFiles(Folder))
                        if (!file.EndsWith(".dll"))
                            File.Delete(file);
                }
            }
            lock (LoggerLock)
            {
                if (!LoggerHost.Current.IsReady)
                    LoggerHost.Current.Init(Path.Combine(AppFolder, "log-test"));
            }
            Directory.CreateDirectory(Folder);
        }

        /// <summary>Copies a stand-in into the package; returns its path relative to the application folder.</summary>
        public string Add(string stub, string name)
        {
            var bin = Environment.GetEnvironmentVariable("STUBS_BIN") ?? throw new InvalidOperationException("source stubs/env.sh first");
            // The C# plug-in is taken from its own build, since a copy in the application folder
            // would be the one every load of that name finds.
            var source = stub.EndsWith(".so") ? Path.Combine(bin, stub)
                : stub == "FirmwarePlugin.dll" ? Path.Combine(bin, "..", "FirmwarePlugin", "bin", "Debug", "net48", stub)
                : Path.Combine(AppFolder, stub);
            // A library already there is loaded by the process: it stays as it is.
            if (!File.Exists(Path.Combine(Folder, name)))
                File.Copy(source, Path.Combine(Folder, name));
            return Path.Combine(Name, name);
        }

        public string Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(Folder, name), text);
            return Path.Combine(Name, name);
        }

        public string Read(string name)
        {
            var path = Path.Combine(Folder, name);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
                // A library still loaded by the process keeps its folder on some systems.
            }
        }
    }
}
