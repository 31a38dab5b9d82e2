// Stands in for System.DirectoryServices.DirectorySearcher (with SortOption and DirectoryVirtualListView): one
// System.DirectoryServices.Protocols search from the search root's object, on the root's connection, with paged
// results (PageSize), server-side sort, virtual list view and the extended-DN control as asked. Referrals are
// never chased: the Samba stand-in for AD returns referrals to names that do not resolve.
using System.Collections.Specialized;
using System.ComponentModel;
using System.DirectoryServices.Protocols;

namespace System.DirectoryServices
{
    public class DirectorySearcher : Component
    {
        public DirectorySearcher(DirectoryEntry searchRoot) { SearchRoot = searchRoot; }

        DirectoryEntry defaultRoot;

        /// <summary>With no root given: the domain root of the default server, as the current domain is on Windows.</summary>
        public DirectoryEntry SearchRoot
        {
            get => searchRoot ?? (defaultRoot ??= new DirectoryEntry("LDAP://" + Ldap.DefaultHost));
            set => searchRoot = value;
        }
        DirectoryEntry searchRoot;

        public string Filter { get; set; } = "(objectClass=*)";
        public StringCollection PropertiesToLoad { get; } = new StringCollection();
        public SearchScope SearchScope { get; set; } = SearchScope.Subtree;
        public int PageSize { get; set; }
        public int SizeLimit { get; set; }
        public TimeSpan ServerTimeLimit { get; set; } = TimeSpan.FromSeconds(-1);
        /// <summary>
        /// FindAll stores ServerPageTimeLimit, Asynchronous and ReferralChasing but never reads
        /// them. The public class passes them to the server as search options.
        /// </summary>
        public TimeSpan ServerPageTimeLimit { get; set; } = TimeSpan.FromSeconds(-1);
        public TimeSpan ClientTimeout { get; set; } = TimeSpan.FromSeconds(-1);
        public bool Asynchronous { get; set; }
        public ReferralChasingOption ReferralChasing { get; set; } = ReferralChasingOption.External;
        public ExtendedDN ExtendedDN { get; set; } = ExtendedDN.None;
        public SortOption Sort { get; set; } = new SortOption();
        public DirectoryVirtualListView VirtualListView { get; set; }

        public SearchResult FindOne()
        {
            int limit = SizeLimit;
            SizeLimit = 1;
            try { var all = FindAll(); return all.Count > 0 ? all[0] : null; }
            finally { SizeLimit = limit; }
        }

        public SearchResultCollection FindAll()
        {
            var root = SearchRoot;
            var conn = root.Connection;
            var syntaxes = Ldap.Syntaxes(conn, root.Key);
            string filter = string.IsNullOrWhiteSpace(Filter) ? "(objectClass=*)" : Filter.Trim();
            if (!filter.StartsWith("(")) filter = "(" + filter + ")";
            string[] attrs = PropertiesToLoad.Count == 0 ? null
                : PropertiesToLoad.Cast<string>().Where(a => !a.Equals("adspath", StringComparison.OrdinalIgnoreCase)).DefaultIfEmpty("distinguishedName").ToArray();

            var req = new SearchRequest(root.BoundDn, filter, (Protocols.SearchScope)SearchScope, attrs);
            if (SizeLimit > 0) req.SizeLimit = SizeLimit;
            if (ServerTimeLimit > TimeSpan.Zero) req.TimeLimit = ServerTimeLimit;
            if (ExtendedDN != ExtendedDN.None) req.Controls.Add(new ExtendedDNControl(ExtendedDN == ExtendedDN.Standard ? ExtendedDNFlag.StandardString : ExtendedDNFlag.HexString));
            if (Sort?.PropertyName != null) req.Controls.Add(new SortRequestControl(Sort.PropertyName, Sort.Direction == SortDirection.Descending));
            if (VirtualListView != null)
                req.Controls.Add(new VlvRequestControl(VirtualListView.BeforeCount, VirtualListView.AfterCount, VirtualListView.Offset));
            PageResultRequestControl paging = null;
            if (PageSize > 0 && VirtualListView == null) req.Controls.Add(paging = new PageResultRequestControl(PageSize));
            var timeout = ClientTimeout > TimeSpan.Zero ? ClientTimeout : default;

            var results = new List<SearchResult>();
            while (true)
            {
                SearchResponse resp;
                try { resp = (SearchResponse)Ldap.Send(conn, req, timeout); }
                catch (DirectoryServicesCOMException e) when (e.InnerException is DirectoryOperationException d && d.Response is SearchResponse partial
                                                              && (d.Response.ResultCode == ResultCode.SizeLimitExceeded || d.Response.ResultCode == ResultCode.Referral))
                {
                    // As ADSI: a search that hits the size limit, or ends in a referral, hands back what it found.
                    resp = partial;
                }
                foreach (SearchResultEntry e in resp.Entries) results.Add(new SearchResult(root, e, syntaxes));
                if (paging == null || SizeLimit > 0 && results.Count >= SizeLimit) break;
                var cookie = resp.Controls.OfType<PageResultResponseControl>().FirstOrDefault()?.Cookie;
                if (cookie == null || cookie.Length == 0) break;
                paging.Cookie = cookie;
            }
            return new SearchResultCollection(results);
        }
    }

    public class SortOption
    {
        internal SortOption() { }
        public SortOption(string propertyName, SortDirection direction) { PropertyName = propertyName; Direction = direction; }
        /// <summary>
        /// PropertyName and Direction are internal and get-only in this stub. On the public
        /// SortOption both are public and settable.
        /// </summary>
        internal string PropertyName { get; }
        internal SortDirection Direction { get; }
    }

    public class DirectoryVirtualListView
    {
        /// <summary>
        /// This stub has only the offset form, with internal get-only counts. The public class has
        /// public settable properties, plus Target, ApproximateTotal and a
        /// DirectoryVirtualListViewContext.
        /// </summary>
        public DirectoryVirtualListView(int beforeCount, int afterCount, int offset) { BeforeCount = beforeCount; AfterCount = afterCount; Offset = offset; }
        internal int BeforeCount { get; }
        internal int AfterCount { get; }
        internal int Offset { get; }
    }
}
