using System;
using System.Collections.Generic;
using System.Linq;

namespace ADBusinessLogic.Library
{
  public static class UsernameParser
  {
    /// <summary>
    /// Null and empty pass through. "a@b" → "a", and "a@b@c" → "a", since only the part before the
    /// first "@" is kept.
    /// </summary>
    public static string ParseSAMAccountName(string username)
    {
      if (string.IsNullOrEmpty(username)) return username;
      if (!username.Contains("@"))
        return username;
      else
        return username.Split('@')[0];
    }

    /// <summary>
    /// Returns the canonical username for this user: samaccountname (bare) when useUpn is
    /// false, userprincipalname (full UPN, including any suffix) when useUpn is true.
    /// Returns false when the requested field is missing or empty, in which case callers
    /// should log and skip this user. There is no fallback to the other attribute here.
    /// </summary>
    public static bool TryGetCanonicalUsername(Dictionary<string, string> userInfo, bool useUpn, out string canonical)
    {
      string requested = useUpn ? "userprincipalname" : "samaccountname";
      string requestedValue;
      // Keys are looked up in lowercase, so they must be stored that way unless the dictionary's
      // comparer ignores case.
      if (userInfo.TryGetValue(requested, out requestedValue) && !string.IsNullOrEmpty(requestedValue))
      {
        canonical = requestedValue;
        return true;
      }
      canonical = null;
      return false;
    }

    /// <summary>
    /// Pure selection helper: given the two attribute values as read from the directory
    /// (either may be null or empty), picks the canonical login name. When the requested
    /// attribute is null/empty, the other attribute is returned instead.
    /// </summary>
    internal static string PickCanonicalUsername(string userPrincipalName, string samAccountName, bool useUpn)
    {
      string requestedValue = useUpn ? userPrincipalName : samAccountName;
      if (!string.IsNullOrEmpty(requestedValue)) return requestedValue;
      // useUpn true with UPN "" and SAM "abc" → "abc".
      return useUpn ? samAccountName : userPrincipalName;
    }

    /// <summary>
    /// Builds the (logonUsername, logonDomain) pair for a logon call. When the canonical
    /// username is found and useUpn is true, the domain is passed as null since the UPN
    /// already carries it; otherwise the domain is passed through (possibly empty/null).
    /// </summary>
    internal static void GetLogonArguments(Dictionary<string, string> userInfo, bool useUpn, string fallbackUsername, string domain, out string logonUsername, out string logonDomain)
    {
      string canonical;
      if (userInfo != null && TryGetCanonicalUsername(userInfo, useUpn, out canonical))
      {
        logonUsername = canonical;
        // If useUpn is true but the UPN is missing, the else branch still passes the domain
        // through.
        logonDomain = useUpn ? null : domain;
      }
      else
      {
        logonUsername = fallbackUsername;
        logonDomain = domain;
      }
    }

    /// <summary>
    /// Builds the (primaryFilter, samFallbackFilter) pair for global catalog lookups (no domain
    /// context). The primary filter targets userprincipalname when useUpn is true, and a
    /// caller-supplied "user@anything" form is used as-is; otherwise the samaccountname
    /// filter is the only filter.
    /// </summary>
    internal static void GetGcLookupFilters(string username, bool useUpn, out string primaryFilter, out string samFallbackFilter)
    {
      // The primary and fallback GC filters share the category and type clauses and differ only in
      // the attribute matched.
      string samFilter = "(&(objectCategory=user)(objectCategory=Person)(!(samaccounttype=0x30000001))(samaccountname=" + LdapFilter.Escape(ParseSAMAccountName(username)) + "))";

      if (!useUpn)
      {
        primaryFilter = samFilter;
        samFallbackFilter = null; // primary is already the sam filter; nothing further to fall back to
      }
      else
      {
        // useUpn path: primary = userprincipalname match. If the caller gave us a
        // full UPN (user@anything), use it as-is; otherwise match any UPN suffix.
        string escaped = LdapFilter.Escape(username);
        // "@*" is appended after escaping, so the wildcard is not passed through Escape. "abc" →
        // userprincipalname=abc@*; "abc@x" → exact match.
        primaryFilter = username.Contains("@")
          ? "(&(objectCategory=user)(objectCategory=Person)(!(samaccounttype=0x30000001))(userprincipalname=" + escaped + "))"
          : "(&(objectCategory=user)(objectCategory=Person)(!(samaccounttype=0x30000001))(userprincipalname=" + escaped + "@*))";
        samFallbackFilter = samFilter;
      }
    }

    /// <summary>
    /// Builds (primaryFilter, secondaryFilter) for a per-domain LDAP lookup.
    /// The primary query targets whichever attribute matches the configured mode
    /// (userprincipalname when useUpn is true, samaccountname otherwise).
    /// The secondary is the other-attribute filter.
    /// </summary>
    internal static void GetLdapLookupFilters(string username, bool useUpn, out string primaryFilter, out string secondaryFilter)
    {
      string escaped = LdapFilter.Escape(username);
      // The UPN filter matches on objectClass, while the SAM filter matches on objectCategory.
      string upnFilter = username.Contains("@")
        ? "(&(objectClass=user)(userprincipalname=" + escaped + "))"
        : "(&(objectClass=user)(userprincipalname=" + escaped + "@*))";
      // The suffix is stripped, so "abc@x" matches samaccountname abc.
      string samFilter = "(&(objectCategory=user)(samaccountname=" + LdapFilter.Escape(ParseSAMAccountName(username)) + "))";

      primaryFilter = useUpn ? upnFilter : samFilter;
      secondaryFilter = useUpn ? samFilter : upnFilter;
    }

    /// <summary>
    /// Builds the (primaryFilter, samFallbackFilter) pair for VerifyPwAM-style
    /// per-domain lookups. The userprincipalname filter uses the given username as-is when
    /// it holds an "@", otherwise username@domain instead of an @* wildcard. When
    /// useUpn is false the samaccountname filter is the only filter used; there is no
    /// fall over to a second attempt.
    /// </summary>
    internal static void GetVerifyPwamFilters(string username, string domain, bool useUpn, out string primaryFilter, out string samFallbackFilter)
    {
      string samFilter = "(&(objectCategory=user)(samaccountname=" + LdapFilter.Escape(ParseSAMAccountName(username)) + "))";
      if (!useUpn)
      {
        primaryFilter = samFilter;
        samFallbackFilter = null;
        return;
      }

      string escaped = LdapFilter.Escape(username);
      primaryFilter = username.Contains("@")
        ? "(&(objectCategory=user)(userprincipalname=" + escaped + "))"
        : "(&(objectCategory=user)(userprincipalname=" + escaped + "@" + LdapFilter.Escape(domain) + "))";
      samFallbackFilter = samFilter;
    }
  }
}
