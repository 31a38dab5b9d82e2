using System.Text;

namespace ADBusinessLogic.Library
{
    /// <summary>
    /// Builds LDAP search filters, hex-escaping each value (RFC 4515).
    ///
    /// <para>Only <c>( ) * \ NUL</c> are escaped - they are the filter's own metacharacters. The
    /// other specials (<c>= + &lt; &gt; , ; " /</c>) are legal in a distinguished name and pass
    /// through unchanged.
    /// </para>
    /// </summary>
    public static class LdapFilter
    {
        /// <summary>
        /// Escapes a value for inclusion in an LDAP search filter. Null becomes an empty string.
        /// </summary>
        internal static string Escape(string value)
        {
            // Null becomes "", and empty stays empty.
            if (string.IsNullOrEmpty(value)) return value ?? string.Empty;

            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    // Each replaced character becomes a backslash plus two hex digits, so "a*(b"
                    // becomes "a\2a\28b".
                    case '\0':
                        sb.Append("\\00");
                        break;
                    case '(':
                        sb.Append("\\28");
                        break;
                    case ')':
                        sb.Append("\\29");
                        break;
                    case '*':
                        sb.Append("\\2a");
                        break;
                    // A DN's own escapes are escaped again, so "CN=Doe\, J" becomes "CN=Doe\5c, J"
                    // and still matches the stored DN.
                    case '\\':
                        sb.Append("\\5c");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Users that are members of the group, including through nested groups.
        /// </summary>
        internal static string MemberUsersTransitive(string groupDn)
        {
            return "(&(objectCategory=user)(memberOf:1.2.840.113556.1.4.1941:=" + Escape(groupDn) + "))";
        }

        /// <summary>
        /// Users that are direct members of the group.
        /// </summary>
        internal static string MemberUsers(string groupDn)
        {
            return "(&(objectCategory=user)(memberOf=" + Escape(groupDn) + "))";
        }

        /// <summary>
        /// Groups that are direct members of the group.
        /// </summary>
        internal static string MemberGroups(string groupDn)
        {
            return "(&(objectCategory=group)(memberOf=" + Escape(groupDn) + "))";
        }

        /// <summary>
        /// Security groups (groupType bit <c>0x80000000</c>) that are direct members of the group.
        /// </summary>
        internal static string MemberSecurityGroups(string groupDn)
        {
            // 1.2.840.113556.1.4.803 is a bitwise-AND match. 2147483648 is 0x80000000 written in
            // decimal.
            return "(&(objectCategory=group)(memberOf=" + Escape(groupDn) + ")(groupType:1.2.840.113556.1.4.803:=2147483648))";
        }

        /// <summary>
        /// Groups that contain the member, including through nested groups.
        /// </summary>
        internal static string GroupsOfMemberTransitive(string memberDn)
        {
            return "(&(objectCategory=group)(member:1.2.840.113556.1.4.1941:=" + Escape(memberDn) + "))";
        }

        /// <summary>
        /// One group object by its <c>samaccountname</c>.
        /// </summary>
        internal static string GroupBySamAccountName(string samAccountName)
        {
            return "(&(objectCategory=group)(samaccountname=" + Escape(samAccountName) + "))";
        }
    }
}
