/*
 * Searches a loaded assembly for the first type that implements one of several named interfaces,
 * creates an instance with its parameterless constructor, and then calls methods on it by name
 * through reflection helpers. When no such type is found, IsInvalid is true and no instance is
 * created.
 */
using System;
using System.Linq;
using System.Reflection;
using NORSAVEX.Utility;

namespace NORSAVEX.Model
{
    public class LibLoader : IDisposable
    {
        private Assembly _assembly;

        private Type _targetType;

        public bool IsInvalid => _targetType == null;

        public object _targetInstance;

        /// <summary>
        /// Interface names tried for each type; a type matches when it implements any of them,
        /// compared without regard to case.
        /// </summary>
        private readonly string[] HPInterfaceNames = new string[] { "IXVEVO.IFirmwareInstall", "IFirmwareInstall22", "IFirmwareInstall20" };

        private readonly object[] _emptyParamters = new object[] { };

        public LibLoader(Assembly assembly)
        {
            _assembly = assembly;

            _targetType = Init(assembly);

            if (_targetType != null)
                _targetInstance = Activator.CreateInstance(_targetType);
        }

        private Type Init(Assembly assembly)
        {
            Type type = null;
            try
            {
                // Types are scanned in assembly order, so the first matching type wins; a load
                // failure is logged and leaves the result null.
                type = assembly.GetTypes().FirstOrDefault(p => HPInterfaceNames.Any(
                h => p.GetInterface(h, true) != null
                ));
            }
            catch (Exception ex)
            {
                LoggerHost.Current.Logger.Error($"Fail to {nameof(Init)} {assembly?.FullName ?? "N/A"}", ex);
            }

            return type;
        }

        public bool TryInvoke(string methodName, out object result)
        {
            return _targetType.TryInvoke(_targetInstance, methodName, _emptyParamters, out result);
        }

        public bool TryInvoke(string methodName, object[] paramters, out object result)
        {
            return _targetType.TryInvoke(_targetInstance, methodName, paramters, out result);
        }

        public bool CheckMethodExist(string methodName, object[] paramters)
        {
            return _targetType.CheckMethod(methodName, paramters);
        }

        #region IDisposable 支援
        /// <summary>
        /// Drops only the assembly reference; the found type and its instance stay set.
        /// </summary>
        public void Dispose()
        {
            _assembly = null;
        }
        #endregion
    }
}
