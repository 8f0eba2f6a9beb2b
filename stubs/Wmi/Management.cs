// Stand-in for System.Management (WMI) where Windows is absent (not the real library; Mono's
// throws NotImplementedException). Answers "SELECT * FROM Win32_USBHub | Win32_PnPEntity
// [WHERE Prop LIKE '...' [AND ...]]" from the machine's USB devices in sysfs; the
// folder read is $USB_SYSFS_ROOT, else /sys/bus/usb/devices, so a test can lay out devices.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        public object GetPropertyValue(string propertyName)
        {
            if (!_properties.TryGetValue(propertyName, out var value))
                throw new ManagementException("Not found: " + propertyName);
            return value;
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) => _objects = objects;

        public int Count => _objects.Count;

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        /// <summary>
        /// Dispose does nothing here; the System.Management collection releases the objects behind
        /// it.
        /// </summary>
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Query = new Regex(
            @"^\s*select\s+\*\s+from\s+(?<class>\w+)(\s+where\s+(?<where>.*?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex Condition = new Regex(
            @"^\s*(?<prop>\w+)\s*like\s*'(?<value>(\\.|[^'\\])*)'\s*$", RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string query) : this(@"root\CIMV2", query) { }

        /// <summary>
        /// The scope is ignored here, while System.Management runs the query in the namespace it is
        /// given.
        /// </summary>
        public ManagementObjectSearcher(string scope, string query) => _query = query;

        /// <summary>
        /// Only SELECT * from Win32_USBHub or Win32_PnPEntity with LIKE conditions joined by AND is
        /// understood here. Other WQL that System.Management accepts throws ManagementException in
        /// this stub.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var match = Query.Match(_query);
            if (!match.Success)
                throw new ManagementException("Invalid query: " + _query);
            var conditions = match.Groups["where"].Success
                ? Regex.Split(match.Groups["where"].Value, @"\s+and\s+", RegexOptions.IgnoreCase).Select(ParseCondition).ToList()
                : new List<Func<ManagementObject, bool>>();
            var objects = Objects(match.Groups["class"].Value).Where(o => conditions.All(c => c(o))).ToList();
            return new ManagementObjectCollection(objects);
        }

        public void Dispose() { }

        private static Func<ManagementObject, bool> ParseCondition(string text)
        {
            var match = Condition.Match(text);
            if (!match.Success)
                throw new ManagementException("Invalid condition: " + text);
            var value = Regex.Replace(match.Groups["value"].Value, @"\\(.)", "$1");
            var pattern = "^" + string.Concat(value.Select(c => c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()))) + "$";
            var property = match.Groups["prop"].Value;
            return o => Regex.IsMatch(Convert.ToString(o.GetPropertyValue(property)), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static IEnumerable<ManagementObject> Objects(string wmiClass)
        {
            bool hubs = wmiClass.Equals("Win32_USBHub", StringComparison.OrdinalIgnoreCase);
            if (!hubs && !wmiClass.Equals("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Invalid class: " + wmiClass);
            var root = Environment.GetEnvironmentVariable("USB_SYSFS_ROOT") ?? "/sys/bus/usb/devices";
            if (!Directory.Exists(root))
                yield break;
            foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
            {
                var name = Path.GetFileName(dir);
                var isInterface = name.Contains(":");
                var device = isInterface ? Path.Combine(root, name.Substring(0, name.IndexOf(':'))) : dir;
                var vid = Read(device, "idVendor");
                var pid = Read(device, "idProduct");
                if (vid == null || pid == null || (isInterface && hubs))
                    continue;
                var ids = $@"USB\VID_{vid.ToUpperInvariant()}&PID_{pid.ToUpperInvariant()}";
                string id, caption;
                if (isInterface)
                {
                    id = $@"{ids}&MI_{Read(dir, "bInterfaceNumber") ?? "00"}\{name}";
                    caption = Read(dir, "interface") ?? "USB Input Device";
                }
                else
                {
                    id = $@"{ids}\{Read(dir, "serial") ?? name}";
                    caption = Read(dir, "product") ?? "USB Composite Device";
                }
                // Each object carries only DeviceID, PNPDeviceID and Caption, where the real WMI
                // classes have many more properties.
                yield return new ManagementObject(new Dictionary<string, object>
                {
                    ["DeviceID"] = id,
                    ["PNPDeviceID"] = id,
                    ["Caption"] = caption,
                });
            }
        }

        private static string Read(string dir, string file)
        {
            var path = Path.Combine(dir, file);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
    }
}
