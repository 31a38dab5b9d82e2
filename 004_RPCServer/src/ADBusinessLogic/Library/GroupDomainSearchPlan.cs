using System.Collections.Generic;

namespace ADBusinessLogic.Library
{
    /// <summary>
    /// Order-stable de-dup of the search domain list — primary FIRST, then the remaining
    /// configured domains, case-insensitive, skipping blanks.
    /// </summary>
    internal static class GroupDomainSearchPlan
    {
        public static List<string> Build(string primaryDomain, IEnumerable<string> configuredDomains)
        {
            var plan = new List<string>();
            var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            // Example: primary "a.local" with configured ["A.LOCAL","b.local"," "] gives
            // ["a.local","b.local"]. The first-seen spelling is kept.
            if (!string.IsNullOrWhiteSpace(primaryDomain) && seen.Add(primaryDomain))
                plan.Add(primaryDomain);

            if (configuredDomains != null)
            {
                foreach (var domain in configuredDomains)
                {
                    if (!string.IsNullOrWhiteSpace(domain) && seen.Add(domain))
                        plan.Add(domain);
                }
            }

            return plan;
        }
    }
}
