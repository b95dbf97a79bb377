// Stand-in for WMI (the framework's System.Management), which Mono does not implement. Only the
// members this project calls. The class instances come from a JSON file that the run names in the
// environment variable WMI_STUB_DATA, keyed by namespace and class:
//   { "root\\cimv2": { "Win32_BaseBoard": [ { "Product": "8079", "Manufacturer": "X" } ] },
//     "root\\wmi":   { "MS_SystemInformation": [ { "SystemSKU": "ABC#123" } ] } }
// WQL SELECT queries are answered from it: the class, the selected properties (or *), and a WHERE
// of comparisons (=, !=, <>, <, >, IS [NOT] NULL) joined by AND.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementScope
    {
        /// <summary>
        /// Any server name is stripped, so a path that names a remote host still reads this
        /// machine's JSON data, whereas System.Management would connect to that host.
        /// </summary>
        public ManagementScope(string path)
        {
            // "\\localhost\root\cimv2" names the namespace root\cimv2 on this machine.
            Path = Regex.Replace(path ?? @"root\cimv2", @"^\\\\[^\\]+\\", "");
        }

        public string Path { get; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string queryString) : base(queryString) { }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Values;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            Values = properties;
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(this); }
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                if (!Values.TryGetValue(propertyName, out value))
                {
                    throw new ManagementException("Not found");
                }
                return value;
            }
        }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject _owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            _owner = owner;
        }

        public PropertyData this[string propertyName]
        {
            get { return new PropertyData(_owner[propertyName]); }
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties) { }

        /// <summary>
        /// An object path of root\cimv2 such as Win32_ComputerSystem.Name="PC1": the instance whose
        /// key has that value; without one it is "Not found".
        /// </summary>
        public ManagementObject(string path) : base(Bind(path)) { }

        /// <summary>
        /// The instance is looked up as soon as the object is built, so a missing instance throws
        /// from the constructor, whereas System.Management binds only on first use, such as a
        /// property read. Only one quoted key in root\cimv2 is parsed here; real object paths may
        /// carry several keys or unquoted numeric ones.
        /// </summary>
        private static Dictionary<string, object> Bind(string path)
        {
            var match = Regex.Match(path, @"^(?<class>\w+)\.(?<key>\w+)=""(?<value>[^""]*)""$");
            if (!match.Success)
            {
                throw new ManagementException("Invalid object path");
            }
            var found = Wql.Run(@"root\cimv2", $"SELECT * FROM {match.Groups["class"].Value} WHERE {match.Groups["key"].Value} = '{match.Groups["value"].Value}'");
            if (found.Count == 0)
            {
                throw new ManagementException("Not found");
            }
            return found[0].Values;
        }

        /// <summary>The stand-in holds data only: no WMI method runs here.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            throw new ManagementException($"Method {methodName} is not available in the WMI stand-in");
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count => _objects.Count;

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(_objects);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementObject> _objects;
            private int _index = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> objects)
            {
                _objects = objects;
            }

            public ManagementBaseObject Current => _objects[_index];

            object IEnumerator.Current => Current;

            public bool MoveNext()
            {
                return ++_index < _objects.Count;
            }

            public void Reset()
            {
                _index = -1;
            }

            public void Dispose() { }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _scope;
        private readonly string _query;

        public ManagementObjectSearcher(string queryString) : this(@"root\cimv2", queryString) { }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            _scope = new ManagementScope(scope).Path;
            _query = queryString;
        }

        public ManagementObjectSearcher(ObjectQuery query) : this(@"root\cimv2", query.QueryString) { }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : this(scope.Path, query.QueryString) { }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Wql.Run(_scope, _query));
        }

        public void Dispose() { }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string _scope;
        private readonly string _className;

        /// <summary>A path such as root\wmi:MS_SystemInformation.</summary>
        public ManagementClass(string path)
        {
            int colon = path.LastIndexOf(':');
            _scope = colon < 0 ? @"root\cimv2" : new ManagementScope(path.Substring(0, colon)).Path;
            _className = colon < 0 ? path : path.Substring(colon + 1);
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(Wql.Run(_scope, "SELECT * FROM " + _className));
        }

        public void Dispose() { }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// A DMTF date (yyyyMMddHHmmss.ffffff then the offset from UTC in minutes, e.g.
        /// 20240105090703.000000+060) as local time.
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            // Asterisks for unspecified fields do not match this pattern and throw here, although
            // System.Management accepts them.
            var match = Regex.Match(dmtfDate ?? "", @"^(\d{14})\.(\d{6})([+-])(\d{3})$");
            if (!match.Success)
            {
                throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            }
            var time = DateTime.ParseExact(match.Groups[1].Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                .AddTicks(long.Parse(match.Groups[2].Value) * 10);
            int offset = int.Parse(match.Groups[4].Value) * (match.Groups[3].Value == "-" ? -1 : 1);
            return new DateTimeOffset(time, TimeSpan.FromMinutes(offset)).LocalDateTime;
        }
    }

    /// <summary>Answers WQL SELECT queries from the JSON file named by WMI_STUB_DATA.</summary>
    internal static class Wql
    {
        private static readonly Regex SELECT = new Regex(@"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex CONDITION = new Regex(@"^\s*(?<property>\w+)\s*(?<operator>IS\s+NOT|IS|!=|<>|<=|>=|=|<|>)\s*(?<value>'[^']*'|""[^""]*""|\S+)\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Only this subset of WQL is read. OR, NOT, LIKE, parentheses and ASSOCIATORS OF, all of
        /// which real WMI accepts, end in Invalid query here.
        /// </summary>
        internal static List<ManagementObject> Run(string scope, string query)
        {
            var match = SELECT.Match(query);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }

            JArray instances = Instances(scope, match.Groups["class"].Value);
            string[] selected = match.Groups["properties"].Value.Trim() == "*" ? null
                : match.Groups["properties"].Value.Split(',').Select(p => p.Trim()).ToArray();
            string[] conditions = match.Groups["where"].Success
                ? Regex.Split(match.Groups["where"].Value, @"\s+AND\s+", RegexOptions.IgnoreCase) : new string[0];

            var result = new List<ManagementObject>();
            foreach (JObject instance in instances.OfType<JObject>())
            {
                var properties = instance.Properties().ToDictionary(p => p.Name, p => ToValue(p.Value), StringComparer.OrdinalIgnoreCase);
                if (!conditions.All(c => Matches(properties, c)))
                {
                    continue;
                }
                if (selected != null)
                {
                    if (selected.Any(n => !properties.ContainsKey(n)))
                    {
                        throw new ManagementException("Invalid query");
                    }
                    properties = selected.ToDictionary(n => n, n => properties[n], StringComparer.OrdinalIgnoreCase);
                }
                result.Add(new ManagementObject(properties));
            }
            return result;
        }

        private static JArray Instances(string scope, string className)
        {
            string file = Environment.GetEnvironmentVariable("WMI_STUB_DATA");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                throw new ManagementException("Invalid namespace");
            }
            var data = JObject.Parse(File.ReadAllText(file));
            var space = data.Properties().FirstOrDefault(p => string.Equals(p.Name, scope, StringComparison.OrdinalIgnoreCase))?.Value as JObject;
            if (space == null)
            {
                throw new ManagementException("Invalid namespace");
            }
            var instances = space.Properties().FirstOrDefault(p => string.Equals(p.Name, className, StringComparison.OrdinalIgnoreCase));
            if (instances == null)
            {
                throw new ManagementException("Invalid class");
            }
            return instances.Value as JArray ?? new JArray();
        }

        private static object ToValue(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Null: return null;
                // Integers come back as long and fractions as double, while WMI gives each
                // property its own CIM type (uint32, uint16 and so on). An unboxing cast such as
                // (uint)obj["X"] that works on Windows therefore throws InvalidCastException here.
                case JTokenType.Integer: return token.Value<long>();
                case JTokenType.Float: return token.Value<double>();
                case JTokenType.Boolean: return token.Value<bool>();
                case JTokenType.Array:
                    var items = token.Select(ToValue).ToArray();
                    if (items.All(i => i is long))
                    {
                        return items.Cast<long>().ToArray();
                    }
                    return items.Select(i => i?.ToString()).ToArray();
                default: return token.ToString();
            }
        }

        private static bool Matches(Dictionary<string, object> properties, string condition)
        {
            var match = CONDITION.Match(condition);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }
            object actual;
            if (!properties.TryGetValue(match.Groups["property"].Value, out actual))
            {
                throw new ManagementException("Invalid query");
            }
            string op = Regex.Replace(match.Groups["operator"].Value.ToUpperInvariant(), @"\s+", " ");
            string literal = match.Groups["value"].Value;

            if (literal.Equals("NULL", StringComparison.OrdinalIgnoreCase))
            {
                bool isNull = actual == null;
                return op == "IS" || op == "=" ? isNull : !isNull;
            }
            if (actual == null)
            {
                return false;
            }
            string expected = literal.Trim('\'', '"');
            int comparison;
            double left, right;
            if (!(actual is string) && double.TryParse(Convert.ToString(actual, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out left)
                && double.TryParse(expected, NumberStyles.Float, CultureInfo.InvariantCulture, out right))
            {
                comparison = left.CompareTo(right);
            }
            else
            {
                comparison = string.Compare(Convert.ToString(actual, CultureInfo.InvariantCulture), expected, StringComparison.OrdinalIgnoreCase);
            }
            switch (op)
            {
                case "=": return comparison == 0;
                case "!=":
                case "<>": return comparison != 0;
                case "<": return comparison < 0;
                case ">": return comparison > 0;
                case "<=": return comparison <= 0;
                case ">=": return comparison >= 0;
            }
            throw new ManagementException("Invalid query");
        }
    }
}
