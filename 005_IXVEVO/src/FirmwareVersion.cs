/*
 * Holds a firmware version of two to five non-negative integer parts and lets it be parsed,
 * printed, compared and hashed. Parts that were never supplied stay at -1, and that marker drives
 * the rest of the class. ToString prints parts up to the first -1, comparison treats -1 as lower
 * than any real value, and equality requires the same parts to be set. TryParse splits on dots and
 * picks the constructor that matches the part count, and Parse and the string constructor build on
 * it. Every constructor rejects negative input, so after construction -1 only marks an absent
 * part.
 */
using System;
using System.Globalization;

namespace IXVEVO
{
    public class FirmwareVersion : ICloneable, IComparable, IComparable<FirmwareVersion>, IEquatable<FirmwareVersion>
    {
        /// <summary>
        /// Build, Revision and Optional start at -1, meaning absent. Major and Minor are set by
        /// every constructor.
        /// </summary>
        private int _Major;
        private int _Minor;
        private int _Build = -1;
        private int _Revision = -1;
        private int _Optional = -1;

        public int Major
        {
            get { return _Major; }
        }
        public int Minor
        {
            get { return _Minor; }
        }
        public int Build
        {
            get { return _Build; }
        }
        public int Revision
        {
            get { return _Revision; }
        }
        public int Optional
        {
            // Optional is the only part with a setter. Assigning it changes Equals, GetHashCode
            // and comparison results for an existing instance, and unlike the constructors it does
            // no range check.
            get { return _Optional; }
            set { _Optional = value; }
        }

        /// <summary>
        /// Each part must be zero or more, so the -1 absent marker cannot be passed in here.
        /// </summary>
        public FirmwareVersion(int major, int minor, int build, int revision, int optional)
        {
            if (major < 0)
            {
                throw new ArgumentOutOfRangeException("major");
            }

            if (minor < 0)
            {
                throw new ArgumentOutOfRangeException("minor");
            }

            if (build < 0)
            {
                throw new ArgumentOutOfRangeException("build");
            }

            if (revision < 0)
            {
                throw new ArgumentOutOfRangeException("revision");
            }

            if (optional < 0)
            {
                throw new ArgumentOutOfRangeException("optional");
            }

            _Major = major;
            _Minor = minor;
            _Build = build;
            _Revision = revision;
            _Optional = optional;
        }

        /// <summary>
        /// Leaves Optional at -1, so ToString prints four parts.
        /// </summary>
        public FirmwareVersion(int major, int minor, int build, int revision)
        {
            if (major < 0)
            {
                throw new ArgumentOutOfRangeException("major");
            }

            if (minor < 0)
            {
                throw new ArgumentOutOfRangeException("minor");
            }

            if (build < 0)
            {
                throw new ArgumentOutOfRangeException("build");
            }

            if (revision < 0)
            {
                throw new ArgumentOutOfRangeException("revision");
            }

            _Major = major;
            _Minor = minor;
            _Build = build;
            _Revision = revision;
        }

        /// <summary>
        /// Leaves Revision and Optional at -1, so ToString prints three parts.
        /// </summary>
        public FirmwareVersion(int major, int minor, int build)
        {
            if (major < 0)
            {
                throw new ArgumentOutOfRangeException("major");
            }

            if (minor < 0)
            {
                throw new ArgumentOutOfRangeException("minor");
            }

            if (build < 0)
            {
                throw new ArgumentOutOfRangeException("build");
            }

            _Major = major;
            _Minor = minor;
            _Build = build;
        }

        /// <summary>
        /// Only Major and Minor are set and the rest stay -1. For example, new FirmwareVersion(1,
        /// 2) prints as 1.2.
        /// </summary>
        public FirmwareVersion(int major, int minor)
        {
            if (major < 0)
            {
                throw new ArgumentOutOfRangeException("major");
            }

            if (minor < 0)
            {
                throw new ArgumentOutOfRangeException("minor");
            }

            _Major = major;
            _Minor = minor;
        }

        public FirmwareVersion(String version)
        {
            // Parse throws ArgumentNullException for null input and returns null for a malformed
            // string, which becomes a FormatException here. The parsed parts, including any -1
            // markers, are copied across.
            FirmwareVersion parsed = Parse(version) ?? throw new FormatException("Invalid version: " + version);
            _Major = parsed.Major;
            _Minor = parsed.Minor;
            _Build = parsed.Build;
            _Revision = parsed.Revision;
            _Optional = parsed.Optional;
        }

        /// <summary>
        /// Gives 0.0 with the other parts absent. Clone relies on this constructor and then
        /// overwrites every field.
        /// </summary>
        public FirmwareVersion()
        {
            _Major = 0;
            _Minor = 0;
        }

        public Object Clone()
        {
            // Private fields can be set in this initializer because it runs inside the class, and
            // the copy shares no state with the original.
            return new FirmwareVersion
            {
                _Major = _Major,
                _Minor = _Minor,
                _Build = _Build,
                _Revision = _Revision,
                _Optional = _Optional
            };
        }

        /// <summary>
        /// Orders by Major, Minor, Build, Revision and Optional, returning at the first difference.
        /// A null argument counts as smaller, and an object that is not a FirmwareVersion throws
        /// ArgumentException.
        /// </summary>
        public int CompareTo(Object obj)
        {
            if (obj == null)
            {
                return 1;
            }

            FirmwareVersion v = obj as FirmwareVersion;
            if (v == null)
            {
                throw new ArgumentException("obj");
            }

            if (_Major != v._Major)
            {
                if (_Major > v._Major)
                    return 1;
                else
                    return -1;
            }
            if (_Minor != v._Minor)
            {
                if (_Minor > v._Minor)
                    return 1;
                else
                    return -1;
            }
            // An absent part (-1) sorts below any present one. For example, comparing 1.2 with
            // 1.2.0 reaches this check with -1 against 0 and returns -1, so 1.2 orders before
            // 1.2.0.
            if (_Build != v._Build)
            {
                if (_Build > v._Build)
                    return 1;
                else
                    return -1;
            }
            if (_Revision != v._Revision)
            {
                if (_Revision > v._Revision)
                    return 1;
                else
                    return -1;
            }
            if (_Optional != v._Optional)
            {
                if (_Optional > v._Optional)
                    return 1;
                else
                    return -1;
            }
            return 0;
        }

        /// <summary>
        /// Same ordering as the object overload, without the type check; null sorts below every
        /// instance.
        /// </summary>
        public int CompareTo(FirmwareVersion other)
        {
            if (other == null)
            {
                return 1;
            }

            if (_Major != other._Major)
            {
                if (_Major > other._Major)
                    return 1;
                else
                    return -1;
            }
            if (_Minor != other._Minor)
            {
                if (_Minor > other._Minor)
                    return 1;
                else
                    return -1;
            }
            if (_Build != other._Build)
            {
                if (_Build > other._Build)
                    return 1;
                else
                    return -1;
            }
            if (_Revision != other._Revision)
            {
                if (_Revision > other._Revision)
                    return 1;
                else
                    return -1;
            }
            if (_Optional != other._Optional)
            {
                if (_Optional > other._Optional)
                    return 1;
                else
                    return -1;
            }
            return 0;
        }

        /// <summary>
        /// Equality needs all five parts to be identical, absent markers included, so 1.2 does not
        /// equal 1.2.0.
        /// </summary>
        public override bool Equals(Object obj)
        {
            FirmwareVersion v = obj as FirmwareVersion;
            if (v == null)
            {
                return false;
            }

            if (_Major != v._Major ||
                _Minor != v._Minor ||
                _Build != v._Build ||
                _Revision != v._Revision ||
                _Optional != v._Optional)
                return false;

            return true;
        }

        public bool Equals(FirmwareVersion obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (_Major != obj._Major ||
                _Minor != obj._Minor ||
                _Build != obj._Build ||
                _Revision != obj._Revision ||
                _Optional != obj._Optional)
                return false;

            return true;
        }

        public override String ToString()
        {
            // Prints parts up to the first absent one: Build at -1 gives two parts, Revision
            // three, Optional four, and otherwise all five. For example, 3.1.7 has Revision -1 and
            // goes through ToString(3).
            if (_Build == -1)
                return ToString(2);

            if (_Revision == -1)
                return ToString(3);

            if (_Optional == -1)
                return ToString(4);

            return ToString(5);
        }

        public String ToString(int fieldCount)
        {
            // Counts 0 to 2 need no optional parts and always succeed.
            switch (fieldCount)
            {
                case 0: return String.Empty;
                case 1: return (_Major + "");
                case 2: return _Major.ToString() + "." + _Minor.ToString();
            }

            // Each later check throws when the caller asks for a part that is absent, and a count
            // above 5 or below 0 falls through every branch and also throws. For example,
            // ToString(4) on 1.2.3 passes the Build check, skips fieldCount 3, then throws at the
            // Revision check.
            if (_Build == -1)
                throw new ArgumentException("fieldCount");

            if (fieldCount == 3)
                return _Major.ToString() + "." + _Minor.ToString() + "." + _Build.ToString();

            if (_Revision == -1)
                throw new ArgumentException("fieldCount");

            if (fieldCount == 4)
                return Major.ToString() + "." + _Minor.ToString() + "." + _Build.ToString() + "." + _Revision.ToString();

            if (_Optional == -1)
                throw new ArgumentException("fieldCount");

            if (fieldCount == 5)
                return Major.ToString() + "." + _Minor.ToString() + "." + _Build.ToString() + "." + _Revision.ToString() + "." + _Optional.ToString();

            throw new ArgumentException("fieldCount");
        }

        public override int GetHashCode()
        {
            // XORs the same five fields that Equals compares, so equal versions always hash alike.
            return _Major.GetHashCode()
                ^ _Minor.GetHashCode()
                ^ _Build.GetHashCode()
                ^ _Revision.GetHashCode()
                ^ _Optional.GetHashCode();
        }

        public static bool operator ==(FirmwareVersion v1, FirmwareVersion v2)
        {
            // Checks the left side for null by reference, which avoids recursing into this
            // operator. Two nulls are equal, and a null against an instance is not.
            if (Object.ReferenceEquals(v1, null))
                return Object.ReferenceEquals(v2, null);
            return v1.Equals(v2);
        }

        public static bool operator !=(FirmwareVersion v1, FirmwareVersion v2)
        {
            return !(v1 == v2);
        }

        public static bool operator <(FirmwareVersion v1, FirmwareVersion v2)
        {
            // Unlike ==, a null left operand throws here. A null right operand is accepted and
            // counts as smaller through CompareTo.
            if (Object.ReferenceEquals(v1, null))
                throw new ArgumentNullException("v1");
            return v1.CompareTo(v2) < 0;
        }

        public static bool operator <=(FirmwareVersion v1, FirmwareVersion v2)
        {
            if (Object.ReferenceEquals(v1, null))
                throw new ArgumentNullException("v1");
            return v1.CompareTo(v2) <= 0;
        }

        public static bool operator >(FirmwareVersion v1, FirmwareVersion v2)
        {
            // Swaps the operands onto <, so a null right operand here raises an
            // ArgumentNullException that names v1.
            return v2 < v1;
        }

        public static bool operator >=(FirmwareVersion v1, FirmwareVersion v2)
        {
            return v2 <= v1;
        }

        // Parses a string into a Version
        public static FirmwareVersion Parse(String input)
        {
            // Null input throws rather than returning null, and any failure reported by TryParse
            // comes back as null.
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            FirmwareVersion ver;
            if (!TryParse(input, out ver))
            {
                return null;
            }
            return ver;
        }
        public static Boolean TryParse(String input, out FirmwareVersion result)
        {
            // Null input throws instead of returning false.
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            // Split keeps empty pieces, so input such as 1..2 or one with a trailing dot yields an
            // empty component that fails to parse.
            String[] components = input.Split('.');
            int componentsCount = components.Length;

            // Version string should include at least major and minor components, and at most all 5 components
            if (componentsCount < 2 || componentsCount > 5)
            {
                result = null;
                return false;
            }

            int major, minor, build, revision, optional;

            if (!TryParseComponent(components[0], out major))
            {
                result = null;
                return false;
            }
            if (!TryParseComponent(components[1], out minor))
            {
                result = null;
                return false;
            }

            // Each extra component selects the constructor with one more argument. For example,
            // 4.0.12 has three components and reaches the three-argument constructor, leaving
            // Revision and Optional at -1.
            if (componentsCount > 2)
            {
                if (!TryParseComponent(components[2], out build))
                {
                    result = null;
                    return false;
                }

                if (componentsCount > 3)
                {
                    if (!TryParseComponent(components[3], out revision))
                    {
                        result = null;
                        return false;
                    }

                    if (componentsCount > 4)
                    {
                        if(!TryParseComponent(components[4], out optional))
                        {
                            result = null;
                            return false;
                        }

                        result = new FirmwareVersion(major, minor, build, revision, optional);
                    }
                    else
                    {
                        result = new FirmwareVersion(major, minor, build, revision);
                    }
                }
                else
                {
                    result = new FirmwareVersion(major, minor, build);
                }
            }
            else
            {
                result = new FirmwareVersion(major, minor);
            }

            return true;
        }

        private static bool TryParseComponent(String component, out int parsedComponent)
        {
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " 7" and
            // "+7" both parse. The invariant culture keeps the accepted format independent of
            // machine settings.
            if (!int.TryParse(component, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedComponent))
            {
                return false;
            }

            // A negative value such as -1 is refused, so a parsed string can never produce the
            // absent marker or trip a constructor's range check.
            if (parsedComponent < 0)
            {
                return false;
            }

            return true;
        }
    }
}
