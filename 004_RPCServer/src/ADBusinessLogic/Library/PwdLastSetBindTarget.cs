using System;

namespace ADBusinessLogic.Library
{
    /// <summary>
    /// Builds the LDAP path used to bind to a user object: the current server when one is known,
    /// otherwise the domain.
    /// </summary>
    internal static class PwdLastSetBindTarget
    {
        internal enum BoundTo
        {
            Domain,
            Server
        }

        /// <param name="domain">The domain name used when no server is known.</param>
        /// <param name="getCurrentServerName">Returns the current server name; may return null or throw.</param>
        /// <param name="serverName">The trimmed server name used, or null.</param>
        internal static string Resolve(string domain, string userDn, Func<string> getCurrentServerName,
            out string serverName, out BoundTo boundTo)
        {
            // A null delegate, a throwing delegate and a blank result all lead to the domain bind.
            serverName = TryGetServerName(getCurrentServerName);

            if (string.IsNullOrWhiteSpace(serverName))
            {
                // Whitespace-only names are reported as null, so callers need only test serverName
                // for null.
                serverName = null;
                boundTo = BoundTo.Domain;
                return "LDAP://" + domain + "/" + userDn;
            }

            serverName = serverName.Trim();
            boundTo = BoundTo.Server;
            return "LDAP://" + serverName + "/" + userDn;
        }

        /// <summary>
        /// Never throws. A fault in the lookup is treated exactly like having no server.
        /// </summary>
        private static string TryGetServerName(Func<string> getCurrentServerName)
        {
            if (getCurrentServerName == null) return null;

            try
            {
                return getCurrentServerName();
            }
            catch
            {
                return null;
            }
        }
    }
}
