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

        public static string AppFolder => AppDomain.CurrentDomain.BaseDirectory;

        public string Name { get; } = "pkg-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public string Folder => Path.Combine(AppFolder, Name);

        public PackageFixture()
        {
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
            var source = stub.EndsWith(".so") ? Path.Combine(bin, stub) : Path.Combine(AppFolder, stub);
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
