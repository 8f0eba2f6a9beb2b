/*
 * Checks each distinct path named by the package configuration against files under the application
 * base folder. Every empty or missing entry is logged, and the check passes only when there are
 * none. An unreadable configuration fails at once. Current lazily binds to the shared
 * configuration provider.
 */
using System;
using System.IO;
using System.Linq;

namespace NORSAVEX.Utility
{
    /// <summary>Checks that the package holds every file its configuration names.</summary>
    public class FileValidator
    {
        private static readonly Lazy<FileValidator> Lazyer = new Lazy<FileValidator>(() => new FileValidator(FirmareConfigProvider.Current));

        public static FileValidator Current => Lazyer.Value;

        private readonly FirmareConfigProvider _provider;

        internal FileValidator(FirmareConfigProvider provider)
        {
            _provider = provider;
        }

        public bool VerifyFiles()
        {
            if (!_provider.IsInitialized)
            {
                LoggerHost.Current.Logger.Error("The package configuration is not readable.");
                return false;
            }

            var missing = _provider.PackageFiles.Distinct()
                .Where(p => string.IsNullOrEmpty(p) || !File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, p)))
                .ToArray();
            foreach (var file in missing)
                LoggerHost.Current.Logger.Error($"The package file is missing: {file ?? "N/A"}");
            return missing.Length == 0;
        }
    }
}
