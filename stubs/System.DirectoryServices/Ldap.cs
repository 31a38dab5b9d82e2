// Stand-in for the ADSI layer under System.DirectoryServices (internal): parses ADsPaths, binds through
// System.DirectoryServices.Protocols, turns LDAP failures into the COM errors ADSI raises and converts
// attribute values by the syntax the server's own schema gives them.
//
// Environment:
//   LDAP_DEFAULT_HOST      server for paths and contexts that name none ("LDAP://DC=...", "GC:"); default 127.0.0.1
//   LDAP_HOST_MAP          optional name=address pairs, comma separated, for host names DNS does not know
//                          ("corp.example.test=127.0.0.1,*.corp.example.test=127.0.0.1")
//   LDAP_DEFAULT_USER      identity used where Windows would use the process's own logon (a DirectoryEntry or
//   LDAP_DEFAULT_PASSWORD  PrincipalContext made without credentials); unset: anonymous bind
using System.Collections.Concurrent;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("System.DirectoryServices.AccountManagement")]

namespace System.DirectoryServices
{
    /// <summary>A parsed ADsPath: PROVIDER:[//[server[:port]/]object].</summary>
    internal sealed class AdsPath
    {
        public string Provider = "LDAP";
        public string Server;        // as written, null when the path names none
        public int Port;             // 0: provider default
        public string Dn = "";       // "" : the domain root; the object name otherwise ("<GUID=..>" kept as is)
        public bool IsRootDse;
        public bool IsNamespace;     // "LDAP:" or "GC:"

        public bool IsGC => Provider.Equals("GC", StringComparison.OrdinalIgnoreCase);

        public static AdsPath Parse(string path)
        {
            var p = new AdsPath();
            path = (path ?? "").Trim();
            if (path.Length == 0) return p;   // as ADSI: the domain root of the (default) server
            int colon = path.IndexOf(':');
            if (colon <= 0) throw Ldap.Com(0x80005000, "Unknown error (0x80005000)", null, null);
            p.Provider = path.Substring(0, colon).Trim().ToUpperInvariant();
            // Only the LDAP and GC providers are parsed. ADSI also accepts other providers such as
            // WinNT, which raise 0x80005000 here.
            if (p.Provider != "LDAP" && p.Provider != "GC") throw Ldap.Com(0x80005000, "Unknown error (0x80005000)", null, null);
            string rest = path.Substring(colon + 1);
            if (!rest.StartsWith("//")) { p.IsNamespace = true; return p; }
            rest = rest.Substring(2);

            int slash = -1;
            for (int i = 0; i < rest.Length; i++)
            {
                if (rest[i] == '\\') { i++; continue; }
                if (rest[i] == '/') { slash = i; break; }
            }
            string server = null, dn;
            if (slash >= 0) { server = rest.Substring(0, slash); dn = rest.Substring(slash + 1); }
            else if (rest.Contains('=') || rest.StartsWith("<") || rest.Trim().Equals("RootDSE", StringComparison.OrdinalIgnoreCase)) dn = rest;
            else { server = rest; dn = ""; }

            if (server != null)
            {
                server = server.Trim();
                int portColon = server.LastIndexOf(':'), closeBracket = server.LastIndexOf(']');
                if (portColon > 0 && portColon > closeBracket && int.TryParse(server.Substring(portColon + 1).Trim(), out int port)) { p.Port = port; server = server.Substring(0, portColon).Trim(); }
                if (server.StartsWith("[") && server.EndsWith("]")) server = server.Substring(1, server.Length - 2);
                p.Server = server.Length == 0 ? null : server;
            }
            dn = dn.Trim().Replace("\\/", "/");
            if (dn.Equals("RootDSE", StringComparison.OrdinalIgnoreCase)) { p.IsRootDse = true; dn = ""; }
            p.Dn = dn;
            return p;
        }

        /// <summary>"LDAP://server:port/" as written in this path ("LDAP://" when it names no server).</summary>
        public string Prefix => Provider + "://" + (Server == null ? "" : Server + (Port > 0 ? ":" + Port : "") + "/");

        public string PathOf(string dn) => Prefix + dn.Replace("/", "\\/");
    }

    internal static class Ldap
    {
        internal static string DefaultHost => Env("LDAP_DEFAULT_HOST") ?? "127.0.0.1";
        internal static string DefaultUser => Env("LDAP_DEFAULT_USER");
        internal static string DefaultPassword => Env("LDAP_DEFAULT_PASSWORD");

        static string Env(string name) { var v = Environment.GetEnvironmentVariable(name); return string.IsNullOrWhiteSpace(v) ? null : v.Trim(); }

        /// <summary>The address to connect to for a server name: LDAP_HOST_MAP first, else the name itself.</summary>
        internal static string MapHost(string host)
        {
            host = string.IsNullOrWhiteSpace(host) ? DefaultHost : host.Trim();
            var map = Env("LDAP_HOST_MAP");
            if (map == null) return host;
            foreach (var pair in map.Split(',', ';'))
            {
                var kv = pair.Split('=', 2);
                if (kv.Length != 2) continue;
                string name = kv[0].Trim(), addr = kv[1].Trim();
                if (name.Equals(host, StringComparison.OrdinalIgnoreCase)) return addr;
                if (name.StartsWith("*.") && host.EndsWith(name.Substring(1), StringComparison.OrdinalIgnoreCase)) return addr;
                if (name == "*") return addr;
            }
            return host;
        }

        internal static int PortFor(bool gc, bool ssl, int port) => port > 0 ? port : gc ? (ssl ? 3269 : 3268) : (ssl ? 636 : 389);

        /// <summary>Connects and binds. user null: the default identity (or anonymous); anonymous: no credentials at all.</summary>
        internal static LdapConnection Open(string server, int port, bool ssl, string user, string password, bool anonymous, TimeSpan timeout = default)
        {
            string host = MapHost(server);
            LdapConnection conn = null;
            try
            {
                conn = new LdapConnection(new LdapDirectoryIdentifier(host, port, false, false));
                conn.SessionOptions.ProtocolVersion = 3;
                conn.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
                if (ssl) conn.SessionOptions.SecureSocketLayer = true;
                if (timeout > TimeSpan.Zero) conn.Timeout = timeout;
                if (!anonymous && user == null) { user = DefaultUser; password = DefaultPassword; }
                if (anonymous || string.IsNullOrEmpty(user))
                {
                    conn.AuthType = AuthType.Anonymous;
                    conn.Bind();
                }
                else
                {
                    // A simple bind with an empty password is an unauthenticated bind that servers accept: refuse it.
                    if (string.IsNullOrEmpty(password))
                        throw Com(0x8007052E, "The user name or password is incorrect.", null, null);
                    // Every bind with credentials is a simple bind, whatever AuthenticationTypes
                    // the entry was given. ADSI uses Negotiate for Secure and applies Signing and
                    // Sealing, which have no effect here.
                    conn.AuthType = AuthType.Basic;
                    conn.Bind(new NetworkCredential(QualifyUser(host, port, ssl, user), password));
                }
                return conn;
            }
            catch (Exception e)
            {
                conn?.Dispose();
                throw Map(e);
            }
        }

        static readonly ConcurrentDictionary<string, string> dnsDomains = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Windows binds a bare account name ("alice") in the server's domain; a simple bind needs
        /// user@domain, so the domain is read from the server's RootDSE (defaultNamingContext).
        /// UPN, DOMAIN\user and DN forms pass unchanged.
        /// </summary>
        internal static string QualifyUser(string host, int port, bool ssl, string user)
        {
            if (user.Contains('@') || user.Contains('\\') || user.Contains('=')) return user;
            string key = host + ":" + port;
            if (!dnsDomains.TryGetValue(key, out var dns))
            {
                try
                {
                    using var c = new LdapConnection(new LdapDirectoryIdentifier(host, port, false, false));
                    c.SessionOptions.ProtocolVersion = 3;
                    if (ssl) c.SessionOptions.SecureSocketLayer = true;
                    c.AuthType = AuthType.Anonymous;
                    c.Bind();
                    var r = (SearchResponse)c.SendRequest(new SearchRequest("", "(objectClass=*)", Protocols.SearchScope.Base, "defaultNamingContext"));
                    dns = DnToDns(r.Entries.Count > 0 ? First(r.Entries[0], "defaultNamingContext") : null);
                }
                catch (Exception) { dns = null; }
                if (dns != null) dnsDomains[key] = dns;
            }
            return dns == null ? user : user + "@" + dns;
        }

        internal static string DnToDns(string dn)
        {
            if (string.IsNullOrEmpty(dn)) return null;
            var parts = dn.Split(',').Select(s => s.Trim()).Where(s => s.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(s => s.Substring(3));
            var dns = string.Join(".", parts);
            return dns.Length == 0 ? null : dns;
        }

        internal static string First(SearchResultEntry e, string attr)
        {
            var a = e.Attributes[attr];
            return a == null || a.Count == 0 ? null : a.GetValues(typeof(string))[0] as string;
        }

        static readonly ConcurrentDictionary<string, string> rootNc = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The RootDSE defaultNamingContext of the server behind a connection.</summary>
        internal static string DefaultNamingContext(LdapConnection conn, string key)
        {
            if (rootNc.TryGetValue(key, out var nc)) return nc;
            var r = (SearchResponse)Send(conn, new SearchRequest("", "(objectClass=*)", Protocols.SearchScope.Base, "defaultNamingContext"));
            nc = r.Entries.Count > 0 ? First(r.Entries[0], "defaultNamingContext") : null;
            if (nc == null) throw Com(0x80072030, "There is no such object on the server.", null, null);
            rootNc[key] = nc;
            return nc;
        }

        internal static DirectoryResponse Send(LdapConnection conn, DirectoryRequest request, TimeSpan timeout = default)
        {
            try
            {
                lock (conn) return timeout > TimeSpan.Zero ? conn.SendRequest(request, timeout) : conn.SendRequest(request);
            }
            catch (Exception e) { throw Map(e); }
        }

        // ---------------------------------------------------------------- errors

        internal static DirectoryServicesCOMException Com(uint hresult, string message, string serverMessage, Exception inner)
        {
            return new DirectoryServicesCOMException(message, unchecked((int)hresult), serverMessage, inner);
        }

        /// <summary>LDAP result code to the Win32 error ADSI reports for it.</summary>
        static (uint hr, string text) ForResult(int code) => code switch
        {
            1 => (0x80072020, "An operations error occurred."),
            2 => (0x80072021, "A protocol error occurred."),
            3 => (0x80072022, "The time limit for this request was exceeded."),
            4 => (0x80072023, "The size limit for this request was exceeded."),
            7 => (0x80072027, "The authentication mechanism is unknown."),
            8 => (0x80072028, "A more secure authentication method is required for this server."),
            10 => (0x8007202B, "A referral was returned from the server."),
            11 => (0x80072024, "The administrative limit for this request was exceeded."),
            16 => (0x8007200A, "The specified directory service attribute or value does not exist."),
            19 => (0x8007202F, "A constraint violation occurred."),
            20 => (0x8007200D, "The specified directory service attribute or value already exists."),
            21 => (0x8007200B, "The attribute syntax specified to the directory service is invalid."),
            32 => (0x80072030, "There is no such object on the server."),
            34 => (0x80072032, "An invalid dn syntax has been specified."),
            49 => (0x8007052E, "The user name or password is incorrect."),
            50 => (0x80070005, "Access is denied."),
            51 => (0x8007200E, "The directory service is busy."),
            52 => (0x8007200F, "The directory service is unavailable."),
            53 => (0x80072035, "The server is unwilling to process the request."),
            68 => (0x80071392, "The object already exists."),
            81 or 91 => (0x8007203A, "The server is not operational."),
            85 => (0x8007203A, "The server is not operational."),
            _ => (0x80004005, "Unspecified error"),
        };

        /// <summary>Turns a Protocols failure into what ADSI raises (other exceptions pass unchanged).</summary>
        internal static Exception Map(Exception e)
        {
            int code; string serverMsg;
            switch (e)
            {
                case LdapException le: code = le.ErrorCode; serverMsg = le.ServerErrorMessage; break;
                case DirectoryOperationException de: code = de.Response != null ? (int)de.Response.ResultCode : 1; serverMsg = de.Response?.ErrorMessage; break;
                case System.DirectoryServices.Protocols.DirectoryException: code = 81; serverMsg = e.Message; break;
                default: return e;
            }
            var (hr, text) = ForResult(code);
            // Password writes refused for policy or a wrong old password carry the Win32 code first in the message.
            if (code == 19 && serverMsg != null)
            {
                if (serverMsg.StartsWith("0000052D", StringComparison.OrdinalIgnoreCase))
                    (hr, text) = (0x800708C5, "The password does not meet the password policy requirements. Check the minimum password length, password complexity and password history requirements.");
                else if (serverMsg.StartsWith("00000056", StringComparison.OrdinalIgnoreCase))
                    (hr, text) = (0x80070056, "The specified network password is not correct.");
            }
            if (hr == 0x80070005) return new UnauthorizedAccessException(text, Com(hr, text, serverMsg, e));
            return Com(hr, text, serverMsg, e);
        }

        // ---------------------------------------------------------------- values

        const string LargeInt = "1.2.840.113556.1.4.906", Integer = "1.3.6.1.4.1.1466.115.121.1.27", Boolean = "1.3.6.1.4.1.1466.115.121.1.7",
            GenTime = "1.3.6.1.4.1.1466.115.121.1.24", UtcTime = "1.3.6.1.4.1.1466.115.121.1.53", Octets = "1.3.6.1.4.1.1466.115.121.1.40",
            SecDesc = "1.2.840.113556.1.4.907", Binary = "1.3.6.1.4.1.1466.115.121.1.5";

        static readonly ConcurrentDictionary<string, Dictionary<string, string>> schemas = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Attribute name (any case) to syntax OID, read once per server from its subschema entry.</summary>
        internal static Dictionary<string, string> Syntaxes(LdapConnection conn, string key)
        {
            if (schemas.TryGetValue(key, out var map)) return map;
            map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var root = (SearchResponse)Send(conn, new SearchRequest("", "(objectClass=*)", Protocols.SearchScope.Base, "subschemaSubentry"));
                var sub = root.Entries.Count > 0 ? First(root.Entries[0], "subschemaSubentry") : null;
                if (sub != null)
                {
                    var r = (SearchResponse)Send(conn, new SearchRequest(sub, "(objectClass=*)", Protocols.SearchScope.Base, "attributeTypes"));
                    var at = r.Entries.Count > 0 ? r.Entries[0].Attributes["attributeTypes"] : null;
                    if (at != null)
                        foreach (string def in at.GetValues(typeof(string)))
                        {
                            var syntax = Token(def, "SYNTAX");
                            if (syntax == null) continue;
                            foreach (var name in Names(def)) map[name] = syntax;
                        }
                }
                schemas[key] = map;
            }
            catch (Exception) { /* unreadable schema: values fall back to text or bytes */ }
            return map;
        }

        static string Token(string def, string word)
        {
            int i = def.IndexOf(" " + word + " ", StringComparison.Ordinal);
            if (i < 0) return null;
            var rest = def.Substring(i + word.Length + 2).TrimStart();
            var end = rest.IndexOfAny(new[] { ' ', ')' });
            var tok = (end < 0 ? rest : rest.Substring(0, end)).Trim('\'');
            int brace = tok.IndexOf('{');
            return brace > 0 ? tok.Substring(0, brace) : tok;
        }

        static IEnumerable<string> Names(string def)
        {
            int i = def.IndexOf(" NAME ", StringComparison.Ordinal);
            if (i < 0) yield break;
            var rest = def.Substring(i + 6).TrimStart();
            if (rest.StartsWith("("))
            {
                var inner = rest.Substring(1, rest.IndexOf(')') - 1);
                foreach (var n in inner.Split(' ', StringSplitOptions.RemoveEmptyEntries)) yield return n.Trim('\'');
            }
            else yield return rest.Substring(1, rest.IndexOf('\'', 1) - 1);
        }

        /// <summary>
        /// A value as ADSI hands it out: strings, int for integers, bool, DateTime, byte[] for octet strings,
        /// and for large integers long (search results) or an IADsLargeInteger-like object (DirectoryEntry).
        /// </summary>
        internal static object Decode(byte[] raw, string syntax, bool forEntry)
        {
            string Text() => Encoding.UTF8.GetString(raw);
            switch (syntax)
            {
                case LargeInt:
                    if (long.TryParse(Text(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l))
                        return forEntry ? new AdsLargeInteger(l) : l;
                    return Text();
                case Integer:
                    if (int.TryParse(Text(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return i;
                    if (long.TryParse(Text(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var li)) return li;
                    return Text();
                case Boolean:
                    return Text().Equals("TRUE", StringComparison.OrdinalIgnoreCase);
                case GenTime:
                case UtcTime:
                    var t = Text();
                    string[] formats = { "yyyyMMddHHmmss.f'Z'", "yyyyMMddHHmmss'Z'", "yyyyMMddHHmmss.ff'Z'", "yyyyMMddHHmmss.fff'Z'", "yyMMddHHmmss'Z'", "yyMMddHHmm'Z'" };
                    if (DateTime.TryParseExact(t, formats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt)) return dt;
                    return t;
                case Octets:
                case SecDesc:
                case Binary:
                    return raw;
                case null:
                    // Not in the schema (RootDSE operational values): text when it is text.
                    try { return new UTF8Encoding(false, true).GetString(raw); } catch (ArgumentException) { return raw; }
                default:
                    return Text();
            }
        }

        internal static object[] DecodeAll(DirectoryAttribute a, Dictionary<string, string> syntaxes, bool forEntry)
        {
            syntaxes.TryGetValue(a.Name, out var syntax);
            var raws = a.GetValues(typeof(byte[]));
            var values = new object[raws.Length];
            for (int n = 0; n < raws.Length; n++) values[n] = Decode((byte[])raws[n], syntax, forEntry);
            return values;
        }

        /// <summary>A value written by the caller, in the form the server takes.</summary>
        internal static object Encode(object v) => v switch
        {
            null => null,
            string s => s,
            byte[] b => b,
            bool b => b ? "TRUE" : "FALSE",
            DateTime d => d.ToUniversalTime().ToString("yyyyMMddHHmmss.0'Z'", CultureInfo.InvariantCulture),
            Guid g => g.ToByteArray(),
            AdsLargeInteger li => li.Value.ToString(CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString(),
        };

        internal static DirectoryAttributeModification Modification(string name, DirectoryAttributeOperation op, IEnumerable<object> values)
        {
            var m = new DirectoryAttributeModification { Name = name, Operation = op };
            foreach (var v in values)
            {
                var e = Encode(v);
                if (e is byte[] b) m.Add(b); else if (e is string s) m.Add(s);
            }
            return m;
        }

        internal static byte[] PasswordValue(string password) => Encoding.Unicode.GetBytes("\"" + password + "\"");
    }

    /// <summary>Stands in for the IADsLargeInteger COM object ADSI returns for large-integer attributes.</summary>
    internal sealed class AdsLargeInteger
    {
        internal readonly long Value;
        internal AdsLargeInteger(long value) { Value = value; }
        /// <summary>
        /// HighPart and LowPart are read-only in this stub. On the IADsLargeInteger object that
        /// ADSI returns, both can also be set.
        /// </summary>
        public int HighPart => (int)(Value >> 32);
        public int LowPart => unchecked((int)(Value & 0xFFFFFFFF));
        public override string ToString() => "System.__ComObject";
    }
}
