// Stands in for System.DirectoryServices.PropertyCollection and PropertyValueCollection: the property cache of a
// DirectoryEntry, filled from the server on first access (every attribute the object has) or by RefreshCache;
// values changed here are written by CommitChanges.
using System.Collections;
using System.DirectoryServices.Protocols;

namespace System.DirectoryServices
{
    public class PropertyCollection
    {
        readonly DirectoryEntry entry;
        readonly Dictionary<string, PropertyValueCollection> values = new(StringComparer.OrdinalIgnoreCase);
        bool loaded;

        internal PropertyCollection(DirectoryEntry entry) { this.entry = entry; }

        void Load()
        {
            if (loaded) return;
            entry.Bind();
            Fill(entry.Read(null), null, merge: true);
        }

        /// <summary>
        /// Takes the values read from the server: all of them (merge keeps what RefreshCache(names) read before,
        /// such as constructed attributes), or only the named ones (those absent are cleared).
        /// </summary>
        internal void Fill(SearchResultEntry e, string[] names, bool merge = false)
        {
            var syntaxes = Ldap.Syntaxes(entry.Connection, entry.Key);
            if (names == null) { if (!merge) values.Clear(); loaded = true; }
            else foreach (var n in names) if (values.TryGetValue(n, out var old)) old.Load(Array.Empty<object>());
            foreach (DirectoryAttribute a in e.Attributes.Values)
            {
                // A ranged read names the attribute "member;range=0-1499": the cache keeps the plain name.
                var name = a.Name.Split(';')[0];
                if (!values.TryGetValue(name, out var pvc)) values[name] = pvc = new PropertyValueCollection(name);
                pvc.Load(Ldap.DecodeAll(a, syntaxes, true));
            }
        }

        internal IEnumerable<PropertyValueCollection> Changed() => values.Values.Where(v => v.Changed);

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                if (propertyName == null) throw new ArgumentNullException(nameof(propertyName));
                // As ADSI: a value already in the cache is served from it; otherwise the object is read (once).
                if (!values.TryGetValue(propertyName, out var pvc) || pvc.Count == 0) Load();
                if (!values.TryGetValue(propertyName, out pvc)) values[propertyName] = pvc = new PropertyValueCollection(propertyName);
                return pvc;
            }
        }

        public bool Contains(string propertyName) { Load(); return values.TryGetValue(propertyName, out var v) && v.Count > 0; }
        public ICollection PropertyNames { get { Load(); return values.Where(kv => kv.Value.Count > 0).Select(kv => kv.Key).ToList(); } }
    }

    public class PropertyValueCollection : CollectionBase
    {
        bool loading;
        internal bool Changed;

        internal PropertyValueCollection(string propertyName) { PropertyName = propertyName; }

        internal void Load(object[] v)
        {
            loading = true;
            try { InnerList.Clear(); InnerList.AddRange(v); Changed = false; }
            finally { loading = false; }
        }

        internal string PropertyName { get; }

        /// <summary>null with no value, the value with one, object[] with several; setting replaces them all.</summary>
        public object Value
        {
            get => Count == 0 ? null : Count == 1 ? List[0] : InnerList.ToArray();
            set
            {
                List.Clear();
                if (value == null) return;
                if (value is Array a && value is not byte[]) foreach (var x in a) List.Add(x);
                else List.Add(value);
            }
        }

        public object this[int index] { get => List[index]; set => List[index] = value; }

        protected override void OnClearComplete() { if (!loading) Changed = true; }
        protected override void OnInsertComplete(int index, object value) { if (!loading) Changed = true; }
        protected override void OnRemoveComplete(int index, object value) { if (!loading) Changed = true; }
        protected override void OnSetComplete(int index, object oldValue, object newValue) { if (!loading) Changed = true; }
    }
}
