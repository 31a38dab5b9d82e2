// Stands in for System.DirectoryServices.SearchResult, SearchResultCollection, ResultPropertyCollection and
// ResultPropertyValueCollection: the entries one search returned, values converted as ADSI converts them
// (large integers as long), property names in lower case plus "adspath", as ADSI hands them out.
using System.Collections;
using System.DirectoryServices.Protocols;

namespace System.DirectoryServices
{
    public class SearchResult
    {
        readonly DirectoryEntry root;

        internal SearchResult(DirectoryEntry root, SearchResultEntry e, Dictionary<string, string> syntaxes)
        {
            this.root = root;
            // With the extended-DN control the entry's own name comes as "<GUID=..>;<SID=..>;CN=..": the path takes the plain DN.
            var dn = e.DistinguishedName;
            int semi = dn.LastIndexOf(">;", StringComparison.Ordinal);
            if (dn.StartsWith("<") && semi > 0) dn = dn.Substring(semi + 2);
            Path = root.Parsed.PathOf(dn);
            Properties = new ResultPropertyCollection();
            foreach (DirectoryAttribute a in e.Attributes.Values)
                Properties.Set(a.Name.Split(';')[0], Ldap.DecodeAll(a, syntaxes, false));
            Properties.Set("adspath", new object[] { Path });
        }

        internal string Path { get; }
        public ResultPropertyCollection Properties { get; }

        /// <summary>The object found, on the same server with the searcher root's credentials.</summary>
        public DirectoryEntry GetDirectoryEntry() => new DirectoryEntry(Path, root.Username, root.Password, root.AuthenticationType);
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        readonly List<SearchResult> results;
        internal SearchResultCollection(List<SearchResult> results) { this.results = results; }

        public SearchResult this[int index] => results[index];
        public int Count => results.Count;
        public IEnumerator GetEnumerator() => results.GetEnumerator();
        public void Dispose() { }
    }

    public class ResultPropertyCollection : DictionaryBase
    {
        internal ResultPropertyCollection() { }

        internal void Set(string name, object[] values) => Dictionary[name.ToLowerInvariant()] = new ResultPropertyValueCollection(values);

        /// <summary>The values of a property, empty when the entry has none.</summary>
        public ResultPropertyValueCollection this[string name]
        {
            get
            {
                var key = name.ToLowerInvariant();
                return Dictionary.Contains(key) ? (ResultPropertyValueCollection)Dictionary[key] : new ResultPropertyValueCollection(Array.Empty<object>());
            }
        }

        public ICollection PropertyNames => Dictionary.Keys;
        public bool Contains(string propertyName) => Dictionary.Contains(propertyName.ToLowerInvariant());
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(object[] values) { InnerList.AddRange(values); }

        public object this[int index] => InnerList[index];
    }
}
