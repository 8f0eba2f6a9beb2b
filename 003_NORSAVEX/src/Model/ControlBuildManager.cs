using NORSAVEX.Interface;
using NORSAVEX.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;

namespace NORSAVEX.Model
{
    /// <summary>
    /// Creates the controls of the package's libraries: the hub control, and firmware and turn-on
    /// controls through the exported builders, C# plug-ins first, then native libraries.
    /// </summary>
    public class ControlBuildManager
    {
        private static readonly Lazy<ControlBuildManager> Lazyer = new Lazy<ControlBuildManager>(() => new ControlBuildManager());

        public static ControlBuildManager Current => Lazyer.Value;

        [ImportMany(typeof(IFirmwareControlBuilder))]
        private IEnumerable<IFirmwareControlBuilder> _builders = null;

        private IEnumerable<IFirmwareControlBuilder> Builders => _builders.OrderByDescending(p => p.IsManaged);

        private ControlBuildManager()
        {
            // The builders exported by this assembly; only exporting types are inspected, since
            // types that cannot load (where a framework piece is missing) export none.
            Type[] types;
            try
            {
                types = typeof(ControlBuildManager).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(p => p != null).ToArray();
            }
            var exported = types.Where(p => p.IsDefined(typeof(ExportAttribute), false));
            using (var container = new CompositionContainer(new TypeCatalog(exported)))
            {
                container.ComposeParts(this);
            }
        }

        public bool TryCreate(PlatformPath platform, out IHubControl control, out Exception exception)
        {
            control = null;
            var path = AssemblyExtension.Is64BitProcess ? platform.Path64 : platform.Path86;
            if (!LibraryManager.Current.TryCreateLoader(path, out UnmanagedLibLoader loader, out exception))
            {
                exception = exception ?? new FileNotFoundException($"Fail to load the hub library {platform.Name}.", path);
                return false;
            }
            control = new HubControl(loader, Path.GetFileName(path));
            return true;
        }

        public bool TryCreate(PlatformPath platform, out IFirmwareControl control) =>
            TryBuild(platform, (IFirmwareControlBuilder builder, out IFirmwareControl created, out Exception ex) => builder.TryCreate(platform, out created, out ex), out control);

        public bool TryCreate(PlatformPath platform, out ITurnOnControl control) =>
            TryBuild(platform, (IFirmwareControlBuilder builder, out ITurnOnControl created, out Exception ex) => builder.TryCreate(platform, out created, out ex), out control);

        private delegate bool Build<T>(IFirmwareControlBuilder builder, out T control, out Exception ex);

        /// <summary>The control of the first builder that can create it.</summary>
        private bool TryBuild<T>(PlatformPath platform, Build<T> build, out T control) where T : class
        {
            foreach (var builder in Builders)
            {
                try
                {
                    if (build(builder, out control, out var ex))
                        return true;
                    Log(platform, builder, ex);
                }
                catch (Exception ex)
                {
                    Log(platform, builder, ex);
                }
            }
            control = null;
            return false;
        }

        private static void Log(PlatformPath platform, IFirmwareControlBuilder builder, Exception ex)
        {
            LoggerHost.Current.Logger.Debug($"[{platform.Name}] not a {(builder.IsManaged ? "C#" : "native")} library: {ex?.Message ?? "not found"}");
        }
    }
}
