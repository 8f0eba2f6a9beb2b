/*
 * Reflection and path helpers for reaching members of plug-in types by name. TryGetValue and
 * TryInvoke log any exception and report it as false, while CheckMethod and TryInvoke choose an
 * overload from the runtime types of the arguments.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace NORSAVEX.Utility
{
    public static class AssemblyExtension
    {
        public static bool Is64BitProcess => Environment.Is64BitProcess;

        /// <summary>A path relative to the application folder made full; false when no such file exists.</summary>
        public static bool TryGetFullPath(string relativePath, out string fullPath)
        {
            fullPath = null;
            if (string.IsNullOrEmpty(relativePath))
                return false;

            // A rooted path is kept and a relative one is joined to the application base folder,
            // then GetFullPath normalizes it; fullPath is set even when the file is absent.
            fullPath = Path.GetFullPath(Path.IsPathRooted(relativePath)
                ? relativePath
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath));
            return File.Exists(fullPath);
        }

        /// <summary>Reads a public field or property of the instance (a null member reads as null).</summary>
        public static bool TryGetValue<T>(Type type, object instance, string memberName, out T value)
        {
            value = default(T);
            if (instance == null)
                return false;
            try
            {
                object raw;
                // Public instance fields are tried before properties, so a field wins when both
                // share the name.
                var field = type.GetField(memberName, BindingFlags.Public | BindingFlags.Instance);
                if (field != null)
                {
                    raw = field.GetValue(instance);
                }
                else
                {
                    var property = type.GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance);
                    if (property == null)
                        return false;
                    raw = property.GetValue(instance);
                }

                if (raw is T typed)
                {
                    value = typed;
                    return true;
                }
                // A null member counts as success only when T can hold null; a value of another
                // type, or null for a value-type T, gives false with value left at its default.
                return raw == null && !typeof(T).IsValueType;
            }
            catch (Exception ex)
            {
                LoggerHost.Current.Logger.Error($"Fail to read {memberName} of {type?.FullName ?? "N/A"}", ex);
                return false;
            }
        }

        /// <summary>An enum value of another enum type taken by name into T.</summary>
        public static bool TryGetEnumValue<T>(object value, out T result) where T : struct
        {
            result = default(T);
            if (value == null)
                return false;

            // The value's text is parsed as a name or number of T; IsDefined rejects a number with
            // no named member, such as 7 when no member of T has that value.
            if (Enum.TryParse(value.ToString(), out result) && Enum.IsDefined(typeof(T), result))
                return true;

            // Otherwise the first name from GetNames that ends in an underscore plus the value's
            // text is used, so Red matches a member named Color_Red.
            var name = Enum.GetNames(typeof(T)).FirstOrDefault(n => n.EndsWith("_" + value, StringComparison.Ordinal));
            return name != null && Enum.TryParse(name, out result);
        }

        public static bool CheckMethod(this Type type, string methodName, object[] parameters)
        {
            return type?.GetMethod(methodName, parameters.Select(p => p.GetType()).ToArray()) != null;
        }

        public static bool TryInvoke(this Type type, object instance, string methodName, object[] parameters, out object result)
        {
            result = null;
            try
            {
                // A null element of parameters makes GetType throw, which is logged here and
                // returned as false.
                var method = type.GetMethod(methodName, parameters.Select(p => p.GetType()).ToArray());
                if (method == null)
                    return false;

                result = method.Invoke(instance, parameters);
                return true;
            }
            catch (Exception ex)
            {
                LoggerHost.Current.Logger.Error($"Fail to invoke {methodName} of {type?.FullName ?? "N/A"}", ex);
                return false;
            }
        }
    }
}
