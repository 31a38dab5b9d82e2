// Stands in for System.DirectoryServices.AccountManagement.PrincipalContext (with ContextType and ContextOptions):
// a bound System.DirectoryServices.Protocols connection to the server the context names (LDAP_DEFAULT_HOST when it
// names none), with the context's credentials (LDAP_DEFAULT_USER/PASSWORD or anonymous when it has none), searching
// under its container (the server's defaultNamingContext when none is given). ValidateCredentials is a bind.
using System.DirectoryServices.Protocols;
using System.Net;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    [Flags]
    public enum ContextOptions { Negotiate = 1, SimpleBind = 2, SecureSocketLayer = 4, Signing = 8, Sealing = 16, ServerBind = 32 }

    public class PrincipalContext : IDisposable
    {
        LdapConnection conn;
        readonly string password;
        string baseDn;

        public PrincipalContext(ContextType contextType, string name) : this(contextType, name, null, ContextOptions.Negotiate, null, null) { }
        public PrincipalContext(ContextType contextType, string name, string userName, string password) : this(contextType, name, null, ContextOptions.Negotiate, userName, password) { }
        public PrincipalContext(ContextType contextType, string name, string container, string userName, string password) : this(contextType, name, container, ContextOptions.Negotiate, userName, password) { }

        public PrincipalContext(ContextType contextType, string name, string container, ContextOptions options, string userName, string password)
        {
            // Every ContextType, Machine included, is served here by an LDAP connection. In
            // AccountManagement, a Machine context reads the local SAM store instead.
            ContextType = contextType;
            Name = name;
            Container = container;
            Options = options;
            UserName = userName;
            this.password = password;
            // As on Windows, the server is contacted here: unreachable gives PrincipalServerDownException.
            conn = Open(userName, password);
        }

        /// <summary>
        /// These are internal here, whereas AccountManagement's PrincipalContext exposes
        /// ContextType, Name, Container, Options and UserName as public read-only properties.
        /// </summary>
        internal ContextType ContextType { get; }
        internal string Name { get; }
        internal string Container { get; }
        internal ContextOptions Options { get; }
        internal string UserName { get; }

        /// <summary>True when the server accepts a bind with these credentials (a wrong, expired, locked or disabled account gives false).</summary>
        public bool ValidateCredentials(string userName, string password) => ValidateCredentials(userName, password, Options);

        public bool ValidateCredentials(string userName, string password, ContextOptions options)
        {
            if (userName == null && password == null) { userName = UserName; password = this.password; }
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password)) return false;
            try
            {
                using var c = Ldap.Open(Name, Port((options & ContextOptions.SecureSocketLayer) != 0), (options & ContextOptions.SecureSocketLayer) != 0, userName, password, false);
                return true;
            }
            catch (DirectoryServicesCOMException e) when (e.HResult == unchecked((int)0x8007052E)) { return false; }
            catch (DirectoryServicesCOMException e) when (e.HResult == unchecked((int)0x8007203A)) { throw new PrincipalServerDownException("The server could not be contacted.", e); }
        }

        public void Dispose()
        {
            conn?.Dispose();
            conn = null;
        }

        // ------------------------------------------------------------ internals

        internal bool Ssl => (Options & ContextOptions.SecureSocketLayer) != 0;
        int Port(bool ssl) => Ldap.PortFor(false, ssl, 0);
        internal string Key => Ldap.MapHost(Name) + ":" + Port(Ssl);

        LdapConnection Open(string user, string pass)
        {
            try { return Ldap.Open(Name, Port(Ssl), Ssl, user, pass, false); }
            catch (DirectoryServicesCOMException e) when (e.HResult == unchecked((int)0x8007203A)) { throw new PrincipalServerDownException("The server could not be contacted.", e); }
        }

        internal LdapConnection Connection => conn ?? throw new ObjectDisposedException(nameof(PrincipalContext));

        internal string BaseDn => baseDn ??= string.IsNullOrEmpty(Container) ? Ldap.DefaultNamingContext(Connection, Key) : Container;

        internal Dictionary<string, string> Syntaxes => Ldap.Syntaxes(Connection, Key);

        internal List<SearchResultEntry> Search(string baseDn, string filter, Protocols.SearchScope scope, string[] attrs)
        {
            var list = new List<SearchResultEntry>();
            var req = new SearchRequest(baseDn, filter, scope, attrs);
            var paging = new PageResultRequestControl(500);
            if (scope != Protocols.SearchScope.Base) req.Controls.Add(paging);
            while (true)
            {
                var r = (SearchResponse)Ldap.Send(Connection, req);
                foreach (SearchResultEntry e in r.Entries) list.Add(e);
                var cookie = r.Controls.OfType<PageResultResponseControl>().FirstOrDefault()?.Cookie;
                if (scope == Protocols.SearchScope.Base || cookie == null || cookie.Length == 0) return list;
                paging.Cookie = cookie;
            }
        }

        internal void Modify(ModifyRequest req) => Ldap.Send(Connection, req);

        /// <summary>The object as a DirectoryEntry on this context's server, with its credentials.</summary>
        internal DirectoryEntry Entry(string dn)
        {
            var auth = AuthenticationTypes.Secure | (Ssl ? AuthenticationTypes.SecureSocketsLayer : 0);
            string server = string.IsNullOrEmpty(Name) ? Ldap.DefaultHost : Name;
            return new DirectoryEntry("LDAP://" + server + ":" + Port(Ssl) + "/" + dn.Replace("/", "\\/"), UserName, password, auth);
        }
    }
}
