using NORSAVEX.Model;
using System;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace NORSAVEX.Utility
{
    public static class ConvertExtension
    {
        /// <summary>A decimal number, or a hexadecimal one written 0x...; -1 when it is neither.</summary>
        public static int ParseNumber(this string text)
        {
            text = text?.Trim() ?? string.Empty;
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return text.Substring(2).ParseHexNumber();
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : -1;
        }

        /// <summary>A hexadecimal number, with or without 0x; -1 when it is not one.</summary>
        public static int ParseHexNumber(this string text)
        {
            text = text?.Trim() ?? string.Empty;
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(2);
            return int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var number) ? number : -1;
        }

        /// <summary>Reads the XML file at the path as T.</summary>
        public static bool TryDeserialize<T>(this string path, out T result) where T : class
        {
            result = null;
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    result = new XmlSerializer(typeof(T)).Deserialize(stream) as T;
                }
                return result != null;
            }
            catch (Exception ex)
            {
                LoggerHost.Current.Logger.Error($"Fail to read {path ?? "N/A"} as {typeof(T).Name}", ex);
                return false;
            }
        }

        /// <summary>A Version as the native libraries take it; missing components are 0.</summary>
        public static ZALRARIO_FIRMWARE_VERSION ToFWVersion(this Version version)
        {
            return new ZALRARIO_FIRMWARE_VERSION
            {
                major = version.Major,
                minor = version.Minor,
                build = Math.Max(0, version.Build),
                revision = Math.Max(0, version.Revision)
            };
        }

        public static string ToValue(this HBStatus status)
        {
            return status == HBStatus.Fail ? "Fail" : "Success";
        }
    }
}
