// Stand-in for the cloud's own records: tenants (broker shard URLs, the connector's userGuid,
// whether it refuses deactivation), buildings (their groups) and a log of every request received,
// kept in one JSON file that tests write before a run and read after it.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cloud
{
    internal class State
    {
        // Keyed by tenantId and buildingId as text.
        public Dictionary<string, Tenant> tenants = new();
        public Dictionary<string, Building> buildings = new();
        public List<JObject> log = new();

        internal Tenant FindTenant(int tenantId) => tenants.TryGetValue(tenantId.ToString(), out var tenant) ? tenant : null;

        internal Building FindBuilding(int buildingId) => buildings.TryGetValue(buildingId.ToString(), out var building) ? building : null;

        internal JObject Record(string via, string name, JObject request)
        {
            var entry = new JObject { { "time", DateTime.UtcNow.ToString("o") }, { "via", via }, { "name", name }, { "request", request } };
            log.Add(entry);
            return entry;
        }
    }

    internal class Tenant
    {
        public List<string> shardUrls = new();
        public string userGuid;
        public bool refuseDeactivation;
        public bool deactivated;
        public JObject registrationConfig;
    }

    internal class Building
    {
        public List<string> groups = new();
        public string pairingCode;
    }

    /// <summary>
    /// Each change reads the file, applies the change and writes it back, under one lock, so edits
    /// made to the file between requests are seen.
    /// </summary>
    internal class StateFile
    {
        private readonly string _path;
        private readonly object _lock = new();

        internal StateFile(string path)
        {
            _path = Path.GetFullPath(path);
        }

        internal T Update<T>(Func<State, T> change)
        {
            lock (_lock)
            {
                var state = File.Exists(_path) ? JsonConvert.DeserializeObject<State>(File.ReadAllText(_path)) ?? new State() : new State();
                T result = change(state);
                File.WriteAllText(_path + ".tmp", JsonConvert.SerializeObject(state, Formatting.Indented));
                File.Move(_path + ".tmp", _path, true);
                return result;
            }
        }
    }
}
