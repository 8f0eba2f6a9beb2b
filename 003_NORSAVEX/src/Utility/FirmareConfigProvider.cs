/*
 * Loads the package configuration once, on first use of Current. It reads PackageInfo.xml from the
 * application folder, then each firmware configuration file its hardware combinations name,
 * reading each as XML and checking it with CheckValid. Any read or validation failure is logged
 * and leaves IsInitialized false and PackageConfig null, so callers must check IsInitialized
 * first. PackageFiles then lists every file these configurations point to for the current process
 * bitness, which FileValidator checks.
 */
using NORSAVEX.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NORSAVEX.Utility
{
    /// <summary>
    /// The package configuration beside the tool: PackageInfo.xml (hub library, models, the
    /// firmware configuration of each hardware combination) and each ZALRARIOConfig.xml it names.
    /// </summary>
    public class FirmareConfigProvider
    {
        public const string PackageInfoFileName = "PackageInfo.xml";

        private static readonly Lazy<FirmareConfigProvider> Lazyer = new Lazy<FirmareConfigProvider>(() => new FirmareConfigProvider());

        public static FirmareConfigProvider Current => Lazyer.Value;

        public bool IsInitialized { get; }

        public PackageInfoRawData PackageConfig { get; }

        /// <summary>The firmware configuration of each hardware combination, by its CFGFILE.</summary>
        public IReadOnlyDictionary<string, FirmwareCollectionPackageRawData> FirmwareConfigs { get; }

        internal FirmareConfigProvider()
        {
            var configs = new Dictionary<string, FirmwareCollectionPackageRawData>();
            // The dictionary is published before loading starts, so after a failure
            // FirmwareConfigs is not null but may still hold the configurations read before the
            // error.
            FirmwareConfigs = configs;
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PackageInfoFileName);
                if (!path.TryDeserialize<PackageInfoRawData>(out var package))
                    throw new Exception($"Fail to read {PackageInfoFileName}");
                if (!package.CheckValid(out var error))
                    throw new Exception($"{PackageInfoFileName} is invalid: {error}");

                foreach (var combination in package.HWCombinationIDs)
                {
                    var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, combination.FWConfigPath);
                    if (!configPath.TryDeserialize<FirmwareCollectionPackageRawData>(out var config))
                        throw new Exception($"Fail to read {combination.FWConfigPath}");
                    if (!config.CheckValid(out error))
                        throw new Exception($"{combination.FWConfigPath} is invalid: {error}");
                    // Entries are keyed by the relative path as written; when two combinations
                    // name the same file there is one entry, and the later read replaces the
                    // earlier one.
                    configs[combination.FWConfigPath] = config;
                }

                // These two are set only after every configuration has passed, so a partly read
                // package is never reported as initialized.
                PackageConfig = package;
                IsInitialized = true;
            }
            catch (Exception ex)
            {
                LoggerHost.Current.Logger.Error("Fail to read the package configuration.", ex);
            }
        }

        /// <summary>Every file the package names for this process: libraries, configurations, serial number lists.</summary>
        public IEnumerable<string> PackageFiles
        {
            get
            {
                // As an iterator, nothing here runs until enumeration, and an uninitialized
                // provider yields no paths.
                if (!IsInitialized)
                    yield break;
                bool is64 = AssemblyExtension.Is64BitProcess;
                foreach (var hub in PackageConfig.DeviceInfo.HubInfoArray)
                    yield return is64 ? hub.Path64 : hub.Path86;
                foreach (var combination in PackageConfig.HWCombinationIDs)
                {
                    yield return combination.FWConfigPath;
                    if (combination.IsLimitSerialNumber)
                        yield return combination.LimitSerialNumberList;
                }
                foreach (var config in FirmwareConfigs.Values)
                {
                    foreach (var firmware in config.Firmwares)
                        yield return is64 ? firmware.Path64 : firmware.Path86;
                    if (config.TurnOnEnable)
                        yield return is64 ? config.TurnOnControl.Path64 : config.TurnOnControl.Path86;
                }
            }
        }
    }
}
