/*
 * Loads a firmware installer library found at runtime and reaches its types by name through
 * reflection, so the tool needs no compile-time reference to it. A single shared instance does the
 * loading once and records in IsValid whether the library and all four expected types were found.
 * Callers build option objects by setting named fields on a new library instance. They turn
 * library result objects into FirmwareResult records by reading each member through
 * AssemblyExtension, version members included. Every conversion method returns false without
 * touching the library when IsValid is false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using NORSAVEX.Model;

namespace NORSAVEX.Utility
{
    public class HPInstallFramework
    {
        private const string TargetAssemblyName = "IXVEVO.FirmwareInstall.dll";
        private const string FirmwareInfoTypeName = "IXVEVO.FirmwareInfo";
        private const string FirmwareVersionTypeName = "IXVEVO.FirmwareVersion";
        private const string FirmwareOptionTypeName = "IXVEVO.FirmwareOption";
        private const string HPResultTypeName = "IXVEVO.ZALRARIO_RESULT";

        private Assembly _targetAssembly;
        private Type _firmwareInfoType;
        private Type _firmwareVersionType;
        private Type _hpResultType;
        private Type _firmwareOptionType;

        public static HPInstallFramework Current => _instance;

        public bool IsValid { get; private set; }

        /// <summary>
        /// Created when the type is first used, so the library search and load happen once per
        /// application domain.
        /// </summary>
        private static HPInstallFramework _instance = new HPInstallFramework();

        private HPInstallFramework()
        {
            Init();
        }

        private void Init()
        {
            // Searches the application folder and every subfolder; FirstOrDefault gives null when
            // no file matches, leaving IsValid false.
            var firstAssemblyPath = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, TargetAssemblyName, SearchOption.AllDirectories).FirstOrDefault();
            if (string.IsNullOrEmpty(firstAssemblyPath))
                return;

            _targetAssembly = Assembly.LoadFrom(firstAssemblyPath);
            if (_targetAssembly == null) return;

            _firmwareInfoType = _targetAssembly.GetType(FirmwareInfoTypeName);
            _firmwareVersionType = _targetAssembly.GetType(FirmwareVersionTypeName);
            _hpResultType = _targetAssembly.GetType(HPResultTypeName);
            _firmwareOptionType = _targetAssembly.GetType(FirmwareOptionTypeName);

            // If any one type is missing, IsValid stays false even though the assembly is loaded,
            // and every public method then fails.
            if (_firmwareInfoType == null || _firmwareVersionType == null || _hpResultType == null || _firmwareOptionType == null)
                return;

            IsValid = true;
        }

        /// <summary>
        /// Each key must be the name of a public instance field on the option type, and each value
        /// must be assignable to that field. With an empty dictionary the result is an instance
        /// with default field values.
        /// </summary>
        public bool TryCreatFirmwareOption(Dictionary<string, object> argArray, out object result)
        {
            try
            {
                if (IsValid)
                {
                    var newInstance = Activator.CreateInstance(_firmwareOptionType);
                    foreach (var argPair in argArray)
                    {
                        // GetField returns null for an unknown key, and SetValue then throws; the
                        // catch below logs that and the method returns false.
                        var argField = _firmwareOptionType.GetField(argPair.Key, BindingFlags.Public | BindingFlags.Instance);
                        argField.SetValue(newInstance, argPair.Value);
                    }
                    result = newInstance;
                    return true;
                }
            }
            catch (Exception ex)
            {
                LoggerHost.Current.Logger.Error("Fail to Create IXVEVO.FirmwareOption Instance. ex:" + ex.Message);
            }
            // Reached both after a logged exception and, without logging, when IsValid is false.
            result = null;
            return false;
        }

        public bool TryConverterFrom(object instance, out FirmwareResult result)
        {
            // The reads short-circuit, so the first member that cannot be read or converted stops
            // the chain. The Result member is read as a plain object and mapped to the tool's
            // ZALRARIO_RESULT enum. The nested Version object goes through the private overload below.
            if (IsValid &&
                AssemblyExtension.TryGetValue<string>(this._firmwareInfoType, instance, "Name", out var name) &&
                AssemblyExtension.TryGetValue<object>(this._firmwareInfoType, instance, "Result", out var resultValue) &&
                AssemblyExtension.TryGetEnumValue(resultValue, out ZALRARIO_RESULT hpResult) &&
                AssemblyExtension.TryGetValue<object>(this._firmwareInfoType, instance, "Version", out var versionValue) &&
                TryConverterFrom(versionValue, out FWVersion version) &&
                AssemblyExtension.TryGetValue<DateTime>(this._firmwareInfoType, instance, "Date", out var date) &&
                AssemblyExtension.TryGetValue<string>(this._firmwareInfoType, instance, "ErrorMsg", out var errorMsg))
            {
                result = new FirmwareResult(name, hpResult, version, date, errorMsg, hpResult);
                return true;
            }
            result = FirmwareResult.Empty;
            return false;
        }

        /// <summary>
        /// Called only from the public overload, after IsValid has been checked, so the version
        /// type is already resolved.
        /// </summary>
        private bool TryConverterFrom(object instance, out FWVersion version)
        {
            if (AssemblyExtension.TryGetValue<int>(this._firmwareVersionType, instance, "Major", out var major) &&
                AssemblyExtension.TryGetValue<int>(this._firmwareVersionType, instance, "Minor", out var minor) &&
                AssemblyExtension.TryGetValue<int>(this._firmwareVersionType, instance, "Build", out var build) &&
                AssemblyExtension.TryGetValue<int>(this._firmwareVersionType, instance, "Revision", out var revision) &&
                AssemblyExtension.TryGetValue<int>(this._firmwareVersionType, instance, "Optional", out var optional))
            {
                version = new FWVersion(new Version(major, minor, build, revision), optional);
                return true;
            }
            version = null;
            return false;
        }
    }
}
