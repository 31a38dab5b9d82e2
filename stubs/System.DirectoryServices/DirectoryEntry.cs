// Stands in for System.DirectoryServices.DirectoryEntry (and DirectoryEntries): an object named by an ADsPath,
// bound on first use with a System.DirectoryServices.Protocols connection to the server the path names.
// Properties are read from the server (all attributes on first access, the named ones on RefreshCache(names));
// CommitChanges writes the changed properties as one modify request; Invoke("SetPassword"/"ChangePassword")
// writes unicodePwd at once (replace, or delete old + add new), as ADSI does.
using System.Collections;
using System.ComponentModel;
using System.DirectoryServices.Protocols;
using System.Reflection;
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    public class DirectoryEntry : Component
    {
        string path = "";
        AdsPath parsed;
        LdapConnection conn;
        string boundDn;
        PropertyCollection properties;
        DirectoryEntryConfiguration options;

        public DirectoryEntry(string path) { Path = path; }
        public DirectoryEntry(string path, string username, string password) : this(path, username, password, AuthenticationTypes.Secure) { }
        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            Path = path;
            Username = username;
            Password = password;
            AuthenticationType = authenticationType;
        }

        public string Path
        {
            get => path;
            set { Unbind(); path = value ?? ""; parsed = null; }
        }

        public string Username { get; set; }
        public string Password { get; set; }
        public AuthenticationTypes AuthenticationType { get; set; } = AuthenticationTypes.Secure;
        public bool UsePropertyCache { get; set; } = true;

        /// <summary>Forces the bind (the object must exist) and returns the bound object.</summary>
        public object NativeObject { get { Bind(); return this; } }

        public PropertyCollection Properties => properties ??= new PropertyCollection(this);

        public DirectoryEntries Children => new DirectoryEntries(this);

        public DirectoryEntryConfiguration Options => options ??= new DirectoryEntryConfiguration(this);

        public void CommitChanges()
        {
            Bind();
            var changed = Properties.Changed().ToList();
            if (changed.Count == 0) return;
            var req = new ModifyRequest(boundDn);
            foreach (var pvc in changed)
                req.Modifications.Add(Ldap.Modification(pvc.PropertyName, DirectoryAttributeOperation.Replace, pvc.Cast<object>()));
            Ldap.Send(conn, req);
            foreach (var pvc in changed) pvc.Changed = false;
        }

        public void RefreshCache()
        {
            Bind();
            Properties.Fill(Read(null), null);
        }

        public void RefreshCache(string[] propertyNames)
        {
            Bind();
            if (propertyNames == null || propertyNames.Length == 0) { RefreshCache(); return; }
            Properties.Fill(Read(propertyNames), propertyNames);
        }

        /// <summary>The IADsUser methods the callers invoke; failures come wrapped as Invoke wraps them.</summary>
        public object Invoke(string methodName, params object[] args)
        {
            // Only SetPassword and ChangePassword are dispatched, matched without regard to case.
            // ADSI hands any other name to the native object's interfaces, while this stub throws
            // DISP_E_UNKNOWNNAME for it before binding.
            var name = (methodName ?? "").ToLowerInvariant();
            if (name != "setpassword" && name != "changepassword")
                throw new COMException("Unknown name. (Exception from HRESULT: 0x80020006 (DISP_E_UNKNOWNNAME))", unchecked((int)0x80020006));
            try
            {
                Bind();
                var req = new ModifyRequest(boundDn);
                if (name == "setpassword")
                {
                    var m = new DirectoryAttributeModification { Name = "unicodePwd", Operation = DirectoryAttributeOperation.Replace };
                    m.Add(Ldap.PasswordValue(Convert.ToString(args[0])));
                    req.Modifications.Add(m);
                }
                else
                {
                    var del = new DirectoryAttributeModification { Name = "unicodePwd", Operation = DirectoryAttributeOperation.Delete };
                    del.Add(Ldap.PasswordValue(Convert.ToString(args[0])));
                    var add = new DirectoryAttributeModification { Name = "unicodePwd", Operation = DirectoryAttributeOperation.Add };
                    add.Add(Ldap.PasswordValue(Convert.ToString(args[1])));
                    req.Modifications.Add(del);
                    req.Modifications.Add(add);
                }
                Ldap.Send(conn, req);
                // This stub always returns null, while a real Invoke returns whatever the invoked
                // method returns.
                return null;
            }
            catch (Exception e)
            {
                throw new TargetInvocationException(e is UnauthorizedAccessException u ? u : Ldap.Map(e));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Unbind();
            base.Dispose(disposing);
        }

        // ------------------------------------------------------------ internals used by the searcher and principals

        internal AdsPath Parsed => parsed ??= AdsPath.Parse(path);
        internal bool Ssl => (AuthenticationType & AuthenticationTypes.SecureSocketsLayer) != 0;
        internal string Host => Ldap.MapHost(Parsed.Server);
        internal int Port => Ldap.PortFor(Parsed.IsGC, Ssl, Parsed.Port);
        internal string Key => Host + ":" + Port;
        internal LdapConnection Connection { get { Bind(); return conn; } }
        internal string BoundDn { get { Bind(); return boundDn; } }

        internal void Bind()
        {
            if (conn != null) return;
            var p = Parsed;
            if (p.IsNamespace) throw Ldap.Com(0x80004005, "Unspecified error", null, null);
            bool anonymous = (AuthenticationType & AuthenticationTypes.Anonymous) != 0;
            var c = Ldap.Open(p.Server, Port, Ssl, Username, Password, anonymous);
            try
            {
                string dn;
                if (p.IsRootDse) dn = "";
                else
                {
                    dn = p.Dn.Length == 0 ? Ldap.DefaultNamingContext(c, Key) : p.Dn;
                    if ((AuthenticationType & AuthenticationTypes.FastBind) == 0 || dn.StartsWith("<"))
                    {
                        var r = (SearchResponse)Ldap.Send(c, new SearchRequest(dn, "(objectClass=*)", Protocols.SearchScope.Base, "objectClass"));
                        if (r.Entries.Count == 0) throw Ldap.Com(0x80072030, "There is no such object on the server.", null, null);
                        dn = r.Entries[0].DistinguishedName;
                    }
                }
                boundDn = dn;
                conn = c;
            }
            catch
            {
                c.Dispose();
                throw;
            }
        }

        void Unbind()
        {
            conn?.Dispose();
            conn = null;
            boundDn = null;
        }

        /// <summary>Base-scope read of this object (null names: every attribute).</summary>
        internal SearchResultEntry Read(string[] names)
        {
            var req = new SearchRequest(boundDn, "(objectClass=*)", Protocols.SearchScope.Base, names);
            var r = (SearchResponse)Ldap.Send(conn, req);
            if (r.Entries.Count == 0) throw Ldap.Com(0x80072030, "There is no such object on the server.", null, null);
            return r.Entries[0];
        }

        /// <summary>An entry for another object on the same server, with the same credentials.</summary>
        internal DirectoryEntry Sibling(string dn) => new DirectoryEntry(Parsed.PathOf(dn), Username, Password, AuthenticationType);
    }

    /// <summary>Stands in for DirectoryEntries: the children of an entry ("GC:" has one, the forest on the default server).</summary>
    public class DirectoryEntries : IEnumerable
    {
        readonly DirectoryEntry parent;
        internal DirectoryEntries(DirectoryEntry parent) { this.parent = parent; }

        /// <summary>
        /// This stub only enumerates children. The public DirectoryEntries also has Add, Find and
        /// Remove, and a SchemaFilter that limits which classes are listed.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            var p = parent.Parsed;
            if (p.IsNamespace)
            {
                yield return new DirectoryEntry(p.Provider + "://" + Ldap.DefaultHost, parent.Username, parent.Password, parent.AuthenticationType);
                yield break;
            }
            var r = (SearchResponse)Ldap.Send(parent.Connection, new SearchRequest(parent.BoundDn, "(objectClass=*)", Protocols.SearchScope.OneLevel, "distinguishedName"));
            foreach (SearchResultEntry e in r.Entries) yield return parent.Sibling(e.DistinguishedName);
        }
    }

    /// <summary>Stands in for DirectoryEntryConfiguration: the provider options of an entry.</summary>
    public class DirectoryEntryConfiguration
    {
        /// <summary>
        /// This stub offers only GetCurrentServerName. The public DirectoryEntryConfiguration also
        /// has settings such as PageSize, Referral and PasswordPort.
        /// </summary>
        readonly DirectoryEntry entry;
        internal DirectoryEntryConfiguration(DirectoryEntry entry) { this.entry = entry; }

        /// <summary>The DNS name of the server the entry is bound to, as that server's RootDSE gives it.</summary>
        public string GetCurrentServerName()
        {
            var r = (SearchResponse)Ldap.Send(entry.Connection, new SearchRequest("", "(objectClass=*)", Protocols.SearchScope.Base, "dnsHostName"));
            return r.Entries.Count > 0 ? Ldap.First(r.Entries[0], "dnsHostName") : null;
        }
    }
}
