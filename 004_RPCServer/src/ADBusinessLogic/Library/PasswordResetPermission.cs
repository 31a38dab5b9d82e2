using System;
using System.Collections.Generic;

namespace ADBusinessLogic.Library
{
    /// <summary>
    /// Decides from a user object's <c>allowedAttributesEffective</c> whether the caller may reset
    /// its password:
    ///   * absent            - <see cref="PasswordResetPermissionVerdict.Undetermined"/>
    ///   * missing attribute - <see cref="PasswordResetPermissionVerdict.Denied"/>
    ///   * present attribute - <see cref="PasswordResetPermissionVerdict.Granted"/>
    /// Attribute names are compared case-insensitively.
    /// </summary>
    public static class PasswordResetPermission
    {
        /// <summary>
        /// The presence of this attribute in <c>allowedAttributesEffective</c> means the caller may
        /// write <c>pwdLastSet</c>, and a reset is that write.
        /// </summary>
        public const string RequiredAttribute = "pwdLastSet";

        /// <summary>
        /// The directory property that lists the attributes the caller may write.
        /// </summary>
        public const string EffectiveAttributesProperty = "allowedAttributesEffective";

        /// <summary>
        /// One user object's answer. Null means the property was absent, which says nothing about
        /// whether a reset would be refused.
        /// </summary>
        public static PasswordResetPermissionVerdict Evaluate(IEnumerable<string> effectiveAttributes)
        {
            // Null means Undetermined, while an empty list means Denied.
            if (effectiveAttributes == null) return PasswordResetPermissionVerdict.Undetermined;

            // Entries are trimmed and blank ones are ignored, so " pwdLastSet " still grants.
            foreach (string name in effectiveAttributes)
            {
                // Case-insensitive comparison of the attribute name.
                if (!string.IsNullOrWhiteSpace(name) &&
                    string.Equals(name.Trim(), RequiredAttribute, StringComparison.OrdinalIgnoreCase))
                    return PasswordResetPermissionVerdict.Granted;
            }

            return PasswordResetPermissionVerdict.Denied;
        }

        /// <summary>
        /// Combines samples of the same user object read from several servers.
        /// <list type="bullet">
        ///   <item>only unknowns              - Undetermined</item>
        ///   <item>all known samples grant    - Granted</item>
        ///   <item>all known samples deny     - Denied</item>
        ///   <item>grants and denials differ  - Mixed</item>
        /// </list>
        /// </summary>
        public static PasswordResetPermissionVerdict EvaluateAll(
            IEnumerable<IEnumerable<string>> samples)
        {
            if (samples == null) return PasswordResetPermissionVerdict.Undetermined;

            int granted = 0;
            int denied = 0;

            foreach (var sample in samples)
            {
                // Undetermined samples are not counted. One granting sample plus absent ones
                // therefore gives Granted.
                switch (Evaluate(sample))
                {
                    case PasswordResetPermissionVerdict.Granted:
                        granted++;
                        break;
                    case PasswordResetPermissionVerdict.Denied:
                        denied++;
                        break;
                }
            }

            if (granted == 0 && denied == 0) return PasswordResetPermissionVerdict.Undetermined;
            if (denied == 0) return PasswordResetPermissionVerdict.Granted;
            if (granted == 0) return PasswordResetPermissionVerdict.Denied;
            // For example, 2 grants and 1 denial give Mixed.
            return PasswordResetPermissionVerdict.Mixed;
        }

        /// <summary>
        /// Caps a batch at <paramref name="max"/> entries, spread over parent containers: a first
        /// pass takes one entry per distinct parent container, a second pass fills the remaining
        /// slots in input order. Blank names are skipped.
        /// </summary>
        public static List<string> SelectSpreadByParent(IEnumerable<string> distinguishedNames, int max)
        {
            List<string> selected = new List<string>();
            // A null input or max of 0 or less gives an empty list.
            if (distinguishedNames == null || max <= 0) return selected;

            List<string> pool = new List<string>();
            foreach (string dn in distinguishedNames)
            {
                if (string.IsNullOrWhiteSpace(dn)) continue;
                pool.Add(dn);
            }

            // Case-insensitive identity comparison.
            HashSet<string> chosen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> seenParents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string dn in pool)
            {
                if (selected.Count >= max) break;
                // Every DN without a separator shares the empty parent, so only one of those is
                // taken in the first pass.
                if (!seenParents.Add(ParentDn(dn))) continue;
                // Result order is first-pass picks, then the rest. With [a in X, b in X, c in Y]
                // and max 3, the result is [a, c, b]. DNs differing only in case count once.
                if (chosen.Add(dn)) selected.Add(dn);
            }

            foreach (string dn in pool)
            {
                if (selected.Count >= max) break;
                if (chosen.Add(dn)) selected.Add(dn);
            }

            return selected;
        }

        /// <summary>
        /// The distinguished name of the container an object lives in - everything after its first
        /// unescaped <c>,</c>, or an empty string when there is none.
        /// </summary>
        public static string ParentDn(string distinguishedName)
        {
            if (string.IsNullOrWhiteSpace(distinguishedName)) return string.Empty;

            for (int i = 0; i < distinguishedName.Length; i++)
            {
                if (distinguishedName[i] != ',') continue;

                // An escaped comma is part of the RDN, not a separator. One with an EVEN number of
                // backslashes before it is a literal backslash character, which escapes nothing.
                int backslashes = 0;
                // "CN=A\,B,OU=X" skips the escaped comma, giving "OU=X". "CN=A\\,OU=X" has two
                // backslashes, so that comma separates, also giving "OU=X".
                for (int j = i - 1; j >= 0 && distinguishedName[j] == '\\'; j--) backslashes++;
                if (backslashes % 2 == 1) continue;

                // Trimmed, so "CN=A, OU=X" and "CN=B,OU=X" share a parent.
                return distinguishedName.Substring(i + 1).Trim();
            }

            return string.Empty;
        }
    }
}
