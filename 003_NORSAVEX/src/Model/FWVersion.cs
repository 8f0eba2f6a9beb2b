using System;

namespace NORSAVEX.Model
{
    public class FWVersion : IComparable<FWVersion>
    {
        internal static Version Empty = new Version(0, 0, 0, 0);

        private readonly int? _optional;

        public Version Version { get; }

        public bool IsValid => Version != null && Version.CompareTo(Empty) != 0;

        public FWVersion(Version version, int? optional)
        {
            Version = version;
            _optional = optional;
        }

        public FWVersion(ZALRARIO_FIRMWARE_VERSION version)
        {
            Version verNum;
            // The native value's text must parse as a Version. If it doesn't, the version falls
            // back to Empty, IsValid becomes false, and the optional number stays null.
            if (Version.TryParse(version.ToString(), out verNum))
            {
                Version = verNum;
            }
            else
            {
                Version = Empty;
            }
        }

        public int CompareTo(FWVersion other)
        {
            var compare = Version.CompareTo(other.Version);
            if (compare != 0)
            {
                return compare;
            }

            return _optional.GetValueOrDefault().CompareTo(other._optional.GetValueOrDefault());
        }

        public int CompareTo(Version version)
        {
            return Version.CompareTo(version);
        }

        public override string ToString()
        {
            return IsValid
                ? _optional != null && _optional.Value >= 0 ? $"{Version}.{_optional}" : Version.ToString()
                : "N/A";
        }
    }
}
