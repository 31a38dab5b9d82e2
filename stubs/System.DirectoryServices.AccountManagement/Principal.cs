// Stands in for System.DirectoryServices.AccountManagement.Principal, AuthenticablePrincipal, UserPrincipal,
// ComputerPrincipal, GroupPrincipal, PrincipalSearcher, PrincipalSearchResult<T> and IdentityType: principals read from the context's server.
//   FindByIdentity          one subtree search under the context's container (MultipleMatchesException on more)
//   GetAuthorizationGroups  the user's tokenGroups (base-scope read), each SID looked up as a group
//   GetMembers(true)        the LDAP_MATCHING_RULE_IN_CHAIN rule (1.2.840.113556.1.4.1941) on memberOf, groups left out
//   SetPassword / ChangePassword / UnlockAccount   unicodePwd replace / delete+add, lockoutTime 0
using System.Collections;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Text;

namespace System.DirectoryServices.AccountManagement
{
    public enum IdentityType { SamAccountName = 0, Name = 1, UserPrincipalName = 2, DistinguishedName = 3, Sid = 4, Guid = 5 }

    public abstract class Principal : IDisposable
    {
        internal static readonly string[] Attributes =
        {
            "objectGUID", "objectSid", "sAMAccountName", "userPrincipalName", "distinguishedName", "name", "displayName",
            "givenName", "homeDirectory", "userAccountControl", "accountExpires", "objectClass",
        };

        internal Dictionary<string, object[]> values = new(StringComparer.OrdinalIgnoreCase);
        PrincipalContext context;

        public PrincipalContext Context => context;

        internal void Load(PrincipalContext ctx, SearchResultEntry e)
        {
            context = ctx;
            var syntaxes = ctx.Syntaxes;
            foreach (DirectoryAttribute a in e.Attributes.Values) values[a.Name] = Ldap.DecodeAll(a, syntaxes, false);
            values["distinguishedName"] = new object[] { e.DistinguishedName };
        }

        internal void Bind(PrincipalContext ctx) => context = ctx;

        internal object One(string name) => values.TryGetValue(name, out var v) && v.Length > 0 ? v[0] : null;

        public Guid? Guid => One("objectGUID") is byte[] b ? new Guid(b) : null;
        /// <summary>
        /// These properties are read-only in this stub, and it has no Save or Delete. In
        /// AccountManagement, SamAccountName, UserPrincipalName, DisplayName and the like can be
        /// set and written back with Save.
        /// </summary>
        public string SamAccountName => One("sAMAccountName") as string;
        public string UserPrincipalName => One("userPrincipalName") as string;
        public string DistinguishedName => One("distinguishedName") as string;
        /// <summary>Read by the callers through reflection (ADBusinessLogic User(UserPrincipal) matches property names).</summary>
        public string DisplayName => One("displayName") as string;

        /// <summary>The principal's object as a DirectoryEntry (System.DirectoryServices.DirectoryEntry).</summary>
        public object GetUnderlyingObject()
        {
            if (DistinguishedName == null) throw new InvalidOperationException("The Principal object must be persisted before this method can be called.");
            return context.Entry(DistinguishedName);
        }

        /// <summary>
        /// Dispose does nothing here, whereas AccountManagement's Principal.Dispose releases the
        /// directory objects it holds.
        /// </summary>
        public void Dispose() { }

        // ------------------------------------------------------------ lookups

        internal static string Escape(string v)
        {
            var sb = new StringBuilder();
            foreach (var c in v)
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            return sb.ToString();
        }

        internal static string Bytes(byte[] b) => string.Concat(b.Select(x => "\\" + x.ToString("x2")));

        static string IdentityFilter(IdentityType? type, string value)
        {
            string sam = value.Contains('\\') ? value.Substring(value.LastIndexOf('\\') + 1) : value;
            switch (type)
            {
                case IdentityType.SamAccountName: return $"(sAMAccountName={Escape(sam)})";
                case IdentityType.Name: return $"(name={Escape(value)})";
                case IdentityType.UserPrincipalName: return $"(userPrincipalName={Escape(value)})";
                case IdentityType.DistinguishedName: return $"(distinguishedName={Escape(value)})";
                case IdentityType.Sid: return $"(objectSid={Bytes(SidBytes(value) ?? throw new ArgumentException("The SID is not valid: " + value))})";
                case IdentityType.Guid: return $"(objectGUID={Bytes(new Guid(value).ToByteArray())})";
            }
            // No type: every form the value can be.
            var parts = new List<string> { $"(sAMAccountName={Escape(sam)})", $"(userPrincipalName={Escape(value)})", $"(name={Escape(value)})" };
            if (value.Contains('=')) parts.Add($"(distinguishedName={Escape(value)})");
            if (System.Guid.TryParse(value, out var g)) parts.Add($"(objectGUID={Bytes(g.ToByteArray())})");
            if (SidBytes(value) is byte[] sidBytes) parts.Add($"(objectSid={Bytes(sidBytes)})");
            return "(|" + string.Concat(parts) + ")";
        }

        internal static T Find<T>(PrincipalContext context, IdentityType? type, string value, string classFilter, Func<T> make) where T : Principal
        {
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (value == null) throw new ArgumentException("identityValue");
            var filter = $"(&{classFilter}{IdentityFilter(type, value)})";
            var found = context.Search(context.BaseDn, filter, Protocols.SearchScope.Subtree, Attributes);
            if (found.Count == 0) return null;
            if (found.Count > 1) throw new MultipleMatchesException("Multiple principals contain a matching Identity.");
            var p = make();
            p.Load(context, found[0]);
            return p;
        }

        /// <summary>"S-1-5-21-..." in binary form (SecurityIdentifier throws on Linux); null when it is no SID.</summary>
        internal static byte[] SidBytes(string sid)
        {
            var parts = sid.Split('-');
            if (parts.Length < 3 || !parts[0].Equals("S", StringComparison.OrdinalIgnoreCase) || parts[1] != "1") return null;
            if (!ulong.TryParse(parts[2], out var authority)) return null;
            var b = new List<byte> { 1, (byte)(parts.Length - 3) };
            for (int i = 5; i >= 0; i--) b.Add((byte)(authority >> (8 * i)));
            for (int i = 3; i < parts.Length; i++)
            {
                if (!uint.TryParse(parts[i], out var sub)) return null;
                b.AddRange(BitConverter.GetBytes(sub));
            }
            return b.ToArray();
        }

        internal const string UserClass = "(objectClass=user)(!(objectClass=computer))";
        internal const string GroupClass = "(objectClass=group)";

        /// <summary>A principal of the right kind for a directory object (groups, computers, the rest as users).</summary>
        internal static Principal Make(PrincipalContext ctx, SearchResultEntry e)
        {
            var classes = e.Attributes["objectClass"]?.GetValues(typeof(string)).Cast<string>() ?? Enumerable.Empty<string>();
            bool Is(string name) => classes.Any(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
            Principal p = Is("group") ? new GroupPrincipal() : Is("computer") ? new ComputerPrincipal() : new UserPrincipal();
            p.Load(ctx, e);
            return p;
        }

        /// <summary>AccountManagement's errors for a failed write: password refusals, access denied, the rest.</summary>
        internal static Exception WriteError(Exception e, bool password)
        {
            if (e is UnauthorizedAccessException) return e;
            if (e is DirectoryServicesCOMException c)
            {
                uint hr = unchecked((uint)c.HResult);
                if (password && (hr == 0x800708C5 || hr == 0x80070056 || hr == 0x8007202F))
                    return new PasswordException(c.Message + $" (Exception from HRESULT: 0x{hr:X8})", c);
                if (hr == 0x8007203A) return new PrincipalServerDownException("The server could not be contacted.", c);
                return new PrincipalOperationException(c.Message, c);
            }
            return e;
        }
    }

    /// <summary>A principal that can log on: users and computers.</summary>
    public abstract class AuthenticablePrincipal : Principal
    {
        /// <summary>userAccountControl without ACCOUNTDISABLE (0x2); null for an unsaved principal.</summary>
        public bool? Enabled => One("userAccountControl") is int uac ? (uac & 0x2) == 0 : null;
    }

    public class ComputerPrincipal : AuthenticablePrincipal
    {
        internal ComputerPrincipal() { }
    }

    public class UserPrincipal : AuthenticablePrincipal
    {
        internal UserPrincipal() { }

        /// <summary>A new, unsaved user on the context (used as a query filter).</summary>
        public UserPrincipal(PrincipalContext context)
        {
            if (context == null) throw new ArgumentException("Null Context is not allowed.");
            Bind(context);
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
            => Find(context, null, identityValue, UserClass, () => new UserPrincipal());

        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
            => Find(context, identityType, identityValue, UserClass, () => new UserPrincipal());

        // Read by the callers through reflection, as DisplayName.
        public string GivenName => One("givenName") as string;
        public string HomeDirectory => One("homeDirectory") as string;

        /// <summary>accountExpires as a time; null when it never expires (0 or 0x7FFFFFFFFFFFFFFF).</summary>
        public DateTime? AccountExpirationDate
            => One("accountExpires") is long t && t > 0 && t != long.MaxValue ? DateTime.FromFileTimeUtc(t) : null;

        /// <summary>
        /// True when the object's DACL denies Everyone or SELF the Change Password right
        /// (ab721a53-1e2f-11d0-9819-00aa0040529b), read from its nTSecurityDescriptor.
        /// </summary>
        public bool UserCannotChangePassword
        {
            get
            {
                if (DistinguishedName == null) return false;
                var req = new SearchRequest(DistinguishedName, "(objectClass=*)", Protocols.SearchScope.Base, "nTSecurityDescriptor");
                req.Controls.Add(new SecurityDescriptorFlagControl(Protocols.SecurityMasks.Dacl));
                var r = (SearchResponse)Ldap.Send(Context.Connection, req);
                var a = r.Entries.Count > 0 ? r.Entries[0].Attributes["nTSecurityDescriptor"] : null;
                if (a == null || a.Count == 0) return false;
                return DeniesChangePassword((byte[])a.GetValues(typeof(byte[]))[0]);
            }
        }

        /// <summary>
        /// Walks the self-relative security descriptor's DACL (parsed here: the framework's SID types throw on
        /// Linux) for an ACCESS_DENIED_OBJECT ACE on the Change Password right for Everyone or SELF.
        /// </summary>
        static bool DeniesChangePassword(byte[] sd)
        {
            var changePassword = new Guid("ab721a53-1e2f-11d0-9819-00aa0040529b");
            byte[] everyone = SidBytes("S-1-1-0"), self = SidBytes("S-1-5-10");
            int dacl = BitConverter.ToInt32(sd, 16);
            if (dacl == 0 || dacl + 8 > sd.Length) return false;
            int count = BitConverter.ToUInt16(sd, dacl + 4), pos = dacl + 8;
            for (int n = 0; n < count && pos + 4 <= sd.Length; n++)
            {
                byte type = sd[pos];
                int size = BitConverter.ToUInt16(sd, pos + 2);
                if (type == 0x06 && size >= 16) // ACCESS_DENIED_OBJECT_ACE
                {
                    int flags = BitConverter.ToInt32(sd, pos + 8), p = pos + 12;
                    Guid? objectType = null;
                    if ((flags & 1) != 0) { objectType = new Guid(sd.AsSpan(p, 16)); p += 16; }
                    if ((flags & 2) != 0) p += 16;
                    var sid = sd.AsSpan(p, pos + size - p);
                    if (objectType == changePassword && (sid.StartsWith(everyone) || sid.StartsWith(self)))
                        return true;
                }
                pos += size;
            }
            return false;
        }

        public void SetPassword(string newPassword)
        {
            var m = new DirectoryAttributeModification { Name = "unicodePwd", Operation = DirectoryAttributeOperation.Replace };
            m.Add(Ldap.PasswordValue(newPassword));
            Write(new ModifyRequest(DistinguishedName, m), true);
        }

        public void ChangePassword(string oldPassword, string newPassword)
        {
            var del = new DirectoryAttributeModification { Name = "unicodePwd", Operation = DirectoryAttributeOperation.Delete };
            del.Add(Ldap.PasswordValue(oldPassword));
            var add = new DirectoryAttributeModification { Name = "unicodePwd", Operation = DirectoryAttributeOperation.Add };
            add.Add(Ldap.PasswordValue(newPassword));
            Write(new ModifyRequest(DistinguishedName, del, add), true);
        }

        public void UnlockAccount()
        {
            var m = new DirectoryAttributeModification { Name = "lockoutTime", Operation = DirectoryAttributeOperation.Replace };
            m.Add("0");
            Write(new ModifyRequest(DistinguishedName, m), false);
        }

        void Write(ModifyRequest req, bool password)
        {
            if (DistinguishedName == null) throw new InvalidOperationException("The Principal object must be persisted before this method can be called.");
            try { Context.Modify(req); }
            catch (Exception e) { throw WriteError(e, password); }
        }

        /// <summary>The security groups of the user's token: tokenGroups, each SID resolved to its group (unresolved SIDs are left out).</summary>
        public PrincipalSearchResult<Principal> GetAuthorizationGroups()
        {
            var ctx = Context;
            var me = ctx.Search(DistinguishedName, "(objectClass=*)", Protocols.SearchScope.Base, new[] { "tokenGroups" });
            var tg = me.Count > 0 ? me[0].Attributes["tokenGroups"] : null;
            var sids = tg == null ? new List<byte[]>() : tg.GetValues(typeof(byte[])).Cast<byte[]>().ToList();
            var groups = new List<Principal>();
            for (int i = 0; i < sids.Count; i += 50)
            {
                var filter = "(&(objectClass=group)(|" + string.Concat(sids.Skip(i).Take(50).Select(s => $"(objectSid={Bytes(s)})")) + "))";
                foreach (var e in ctx.Search(ctx.BaseDn, filter, Protocols.SearchScope.Subtree, Attributes)) groups.Add(Make(ctx, e));
            }
            return new PrincipalSearchResult<Principal>(groups);
        }
    }

    public class GroupPrincipal : Principal
    {
        internal GroupPrincipal() { }

        /// <summary>
        /// Only the typed overload exists here. AccountManagement's GroupPrincipal also offers
        /// FindByIdentity(context, identityValue).
        /// </summary>
        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
            => Find(context, identityType, identityValue, GroupClass, () => new GroupPrincipal());

        /// <summary>Direct members, or (recursive) every member of the nested groups, the groups themselves left out.</summary>
        public PrincipalSearchResult<Principal> GetMembers(bool recursive)
        {
            var dn = Escape(DistinguishedName);
            var filter = recursive ? $"(&(memberOf:1.2.840.113556.1.4.1941:={dn})(!(objectClass=group)))" : $"(memberOf={dn})";
            var found = Context.Search(Context.BaseDn, filter, Protocols.SearchScope.Subtree, Attributes);
            return new PrincipalSearchResult<Principal>(found.Select(e => Make(Context, e)).ToList());
        }
    }

    /// <summary>Stands in for PrincipalSearcher: built around a query-filter principal (the callers never run it).</summary>
    public class PrincipalSearcher
    {
        internal readonly Principal QueryFilter;
        /// <summary>
        /// This stub has no FindAll or FindOne, which AccountManagement's PrincipalSearcher
        /// provides for running the query.
        /// </summary>
        public PrincipalSearcher(Principal queryFilter) { QueryFilter = queryFilter; }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        readonly List<T> items;
        internal PrincipalSearchResult(List<T> items) { this.items = items; }
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Dispose does nothing in this stub, whereas AccountManagement's PrincipalSearchResult
        /// releases its underlying search results.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class PrincipalException : SystemException
    {
        protected PrincipalException(string message, Exception inner) : base(message, inner) { }
    }

    public class NoMatchingPrincipalException : PrincipalException
    {
        public NoMatchingPrincipalException(string message) : base(message, null) { }
    }

    public class MultipleMatchesException : PrincipalException
    {
        public MultipleMatchesException(string message) : base(message, null) { }
    }

    public class PasswordException : PrincipalException
    {
        public PasswordException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class PrincipalOperationException : PrincipalException
    {
        public PrincipalOperationException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class PrincipalServerDownException : PrincipalException
    {
        public PrincipalServerDownException(string message, Exception innerException) : base(message, innerException) { }
    }
}
