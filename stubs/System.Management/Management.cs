// Stand-in for System.Management (WMI), answering the queries and object paths the project makes:
//   Win32_Service (WQL "SELECT * FROM Win32_Service [WHERE Name = '<n>']", path "Win32_Service.Name='<n>'"):
//     from the service-control state folder (ServiceState.cs): Name, DisplayName, PathName, State,
//     ProcessId (0 when stopped), StartName; method Change sets StartName.
//   Win32_MappedLogicalDisk: the SMB/CIFS mounts of this machine (/proc/mounts), ProviderName \\server\share.
using System.Collections;
using System.Text;
using StandIn;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementPath
    {
        public ManagementPath(string path) { Path = path; }
        public string Path { get; }
    }

    public class InvokeMethodOptions { }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }

    public class PropertyDataCollection
    {
        readonly ManagementBaseObject _owner;
        internal PropertyDataCollection(ManagementBaseObject owner) { _owner = owner; }
        public PropertyData this[string name] => new PropertyData(name, _owner[name]);
    }

    public class ManagementBaseObject : IDisposable
    {
        Dictionary<string, object> _props;

        internal ManagementBaseObject(Dictionary<string, object> props) { _props = props; }

        // ManagementObject binds on first property access.
        internal virtual Dictionary<string, object> Props => _props;

        // WMI property names are case-insensitive.
        public object this[string propertyName]
        {
            get => Props.TryGetValue(propertyName, out var v) ? v : throw new ManagementException("Not found");
            set => Props[propertyName] = value;
        }

        public object GetPropertyValue(string propertyName) => this[propertyName];

        public PropertyDataCollection Properties => new PropertyDataCollection(this);

        /// <summary>
        /// Dispose does nothing in this stub, while the real ManagementBaseObject releases the WMI
        /// object it wraps. The collection and the searcher below behave the same way.
        /// </summary>
        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        readonly string _path;
        Dictionary<string, object> _bound;

        public ManagementObject(string path) : base(null) { _path = path; }
        public ManagementObject(ManagementPath path) : this(path.Path) { }
        internal ManagementObject(Dictionary<string, object> props) : base(null) { _bound = props; }

        internal override Dictionary<string, object> Props => _bound ??= Bind(_path);

        // "[\\.\root\cimv2:]Class.Key='value'" (or "value")
        static Dictionary<string, object> Bind(string path)
        {
            int quote = path.IndexOfAny(new[] { '\'', '"' });
            var p = path[(path.LastIndexOf(':', quote < 0 ? path.Length - 1 : quote) + 1)..];
            int dot = p.IndexOf('.'), eq = p.IndexOf('=');
            if (dot < 0 || eq < dot) throw new ManagementException("Invalid object path");
            var (cls, key, value) = (p[..dot].Trim(), p[(dot + 1)..eq].Trim(), Wql.Literal(p[(eq + 1)..].Trim(), out _));
            return Wmi.Query(cls, key, value).FirstOrDefault() ?? throw new ManagementException("Not found");
        }

        static readonly string[] ChangeParams = { "DisplayName", "PathName", "ServiceType", "ErrorControl", "StartMode", "DesktopInteract",
            "StartName", "StartPassword", "LoadOrderGroup", "LoadOrderGroupDependencies", "ServiceDependencies" };

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            if (methodName != "Change" || !Props.ContainsKey("StartName")) throw new ManagementException("Method not found");
            return new ManagementBaseObject(ChangeParams.ToDictionary(n => n, n => (object)null, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// This stub ignores the options argument. The real InvokeMethod applies them to the call,
        /// for example its Timeout.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options) =>
            new ManagementBaseObject(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["ReturnValue"] = Change(methodName, ChangeParams.Select(n => inParameters?.Props.GetValueOrDefault(n)).ToArray())
            });

        public object InvokeMethod(string methodName, object[] args) => Change(methodName, args);

        // Win32_Service.Change: a null argument leaves that setting as it is. Only the account
        // (StartName) is kept in the state folder; the password is not stored.
        uint Change(string methodName, object[] args)
        {
            GetMethodParameters(methodName);
            var r = ServiceState.Read((string)Props["Name"]);
            if (r == null) return 5;   // 5: the service cannot accept control messages (it is gone)
            if (args.Length > 6 && args[6] is string startName) r.StartName = startName;
            ServiceState.Write(r);
            Props["StartName"] = r.StartName;
            return 0;
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        readonly List<ManagementBaseObject> _items;
        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> items) { _items = items.ToList(); }
        public int Count => _items.Count;
        public IEnumerator<ManagementBaseObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string _query;
        public ManagementObjectSearcher(string queryString) { _query = queryString; }
        /// <summary>
        /// This stub ignores the scope argument, so every query is answered from the same two
        /// classes whatever namespace is named. The real searcher runs the query in the given
        /// scope.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString) { _query = queryString; }

        // "SELECT * FROM <class> [WHERE <property> = '<value>']"
        public ManagementObjectCollection Get()
        {
            var q = _query.Trim();
            var m = System.Text.RegularExpressions.Regex.Match(q, @"^select\s+\*\s+from\s+(\w+)\s*(?:where\s+(\w+)\s*=\s*(.+))?$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            if (!m.Success) throw new ManagementException("Invalid query");
            string key = null, value = null;
            if (m.Groups[2].Success)
            {
                key = m.Groups[2].Value;
                value = Wql.Literal(m.Groups[3].Value.Trim(), out int used);
                if (used != m.Groups[3].Value.Trim().Length) throw new ManagementException("Invalid query");
            }
            return new ManagementObjectCollection(Wmi.Query(m.Groups[1].Value, key, value).Select(p => new ManagementObject(p)));
        }

        public void Dispose() { }
    }

    static class Wql
    {
        // A quoted string ('...' or "..."), backslash escaping the next character; returns the
        // value and how many characters it took.
        public static string Literal(string s, out int used)
        {
            if (s.Length < 2 || (s[0] != '\'' && s[0] != '"')) throw new ManagementException("Invalid query");
            var sb = new StringBuilder();
            for (int i = 1; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length) sb.Append(s[++i]);
                else if (s[i] == s[0]) { used = i + 1; return sb.ToString(); }
                else sb.Append(s[i]);
            }
            throw new ManagementException("Invalid query");
        }
    }

    static class Wmi
    {
        public static IEnumerable<Dictionary<string, object>> Query(string cls, string key, string value)
        {
            IEnumerable<Dictionary<string, object>> all = cls.ToLowerInvariant() switch
            {
                "win32_service" => ServiceState.All().Select(Service),
                "win32_mappedlogicaldisk" => MappedDisks(),
                _ => throw new ManagementException("Invalid class"),
            };
            if (key == null) return all;
            return all.Where(p => p.TryGetValue(key, out var v) ? string.Equals(v?.ToString(), value, StringComparison.OrdinalIgnoreCase)
                                                                : throw new ManagementException("Invalid query")).ToList();
        }

        static Dictionary<string, object> Service(ServiceRecord r)
        {
            int pid = ServiceState.RunningPid(r.Name);
            string state = pid == 0 ? "Stopped" : File.Exists(ServiceState.StopFile(r.Name)) ? "Stop Pending" : "Running";
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["Name"] = r.Name,
                ["DisplayName"] = r.DisplayName,
                ["PathName"] = string.Join(" ", r.Command.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)),
                ["State"] = state,
                ["ProcessId"] = (uint)pid,
                ["StartName"] = r.StartName,
            };
        }

        // /proc/mounts: "//server/share /mnt/x cifs ..." ; octal escapes (\040) in the source are decoded.
        static IEnumerable<Dictionary<string, object>> MappedDisks() =>
            File.ReadLines("/proc/mounts").Select(l => l.Split(' '))
                .Where(f => f.Length > 2 && (f[2] == "cifs" || f[2] == "smb3") && f[0].StartsWith("//"))
                .Select(f => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["ProviderName"] = System.Text.RegularExpressions.Regex.Replace(f[0], @"\\([0-7]{3})", x => ((char)Convert.ToInt32(x.Groups[1].Value, 8)).ToString()).Replace('/', '\\'),
                    ["Name"] = f[1],
                }).ToList();
    }
}
