using System;
using System.Collections.Generic;
using System.Linq;

namespace ADBusinessLogic.Library
{
    /// <summary>
    /// Pure DC-name helpers. A matched-DC list can mix spellings of the same DC, so the detected
    /// spelling is mapped onto the configured spelling.
    /// </summary>
    public static class DcLabel
    {
        /// <summary>
        /// Short DC name for display: the first label of <paramref name="dnsHostName"/>,
        /// or <paramref name="name"/> when the host name is empty.
        /// </summary>
        public static string Resolve(string dnsHostName, string name)
        {
            // Example: "dc01.school.local" gives "dc01". A host with no dot is returned whole.
            if (string.IsNullOrWhiteSpace(dnsHostName))
                return name;

            var firstDotIndex = dnsHostName.IndexOf('.');
            return firstDotIndex >= 0 ? dnsHostName.Substring(0, firstDotIndex) : dnsHostName;
        }

        /// <summary>
        /// Replaces each detected DC name with its configured spelling when one exists
        /// (ordinal-ignore-case comparison), then removes case-insensitive duplicates.
        /// Detected names with no configured match pass through as-is.
        /// </summary>
        /// <param name="detected">Detected DC names per domain.</param>
        /// <param name="configured">Configured DC names per domain.</param>
        public static Dictionary<string, List<string>> PreferConfigured(
            Dictionary<string, List<string>> detected,
            Dictionary<string, List<string>> configured)
        {
            // Per domain, every configured spelling (ordinal-ignore-case compare); the first
            // configured spelling wins.
            var configuredSpellings = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // A null configured map counts as empty. Domain keys merge case-insensitively, and the
            // first-seen spelling of each DC is kept.
            foreach (var domain in configured ?? new Dictionary<string, List<string>>())
            {
                if (!configuredSpellings.TryGetValue(domain.Key, out var spellings))
                    configuredSpellings[domain.Key] = spellings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var name in domain.Value ?? new List<string>())
                    if (!spellings.ContainsKey(name))
                        spellings[name] = name;
            }

            // Per domain: map each detected name onto its configured spelling.
            var preferred = new Dictionary<string, List<string>>();
            // Output domain keys keep their detected spelling. A domain with no configured entry
            // is only de-duplicated. Example: detected ["DC01","dc01","dc02"] with configured
            // ["Dc01"] gives ["Dc01","dc02"].
            foreach (var domain in detected)
            {
                configuredSpellings.TryGetValue(domain.Key, out var spellings);
                preferred[domain.Key] = domain.Value
                    .Select(dc => spellings != null && spellings.TryGetValue(dc, out var configuredName) ? configuredName : dc)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            return preferred;
        }
    }
}
