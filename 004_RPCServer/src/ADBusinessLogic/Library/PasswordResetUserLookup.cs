using System;

namespace ADBusinessLogic.Library
{
    /// <summary>
    /// Finds a user by <c>userName</c> through the configured identity attribute and, when that
    /// search comes back empty and the request carried a <c>userDn</c>, by that distinguished name.
    /// </summary>
    internal static class PasswordResetUserLookup
    {
        internal enum ResolvedBy
        {
            NotFound,
            IdentityAttribute,
            UserDn
        }

        /// <param name="userName">The requested user name.</param>
        /// <param name="userDn">The requested distinguished name; may be null/blank.</param>
        /// <param name="findByIdentityAttribute">Searches by the configured identity attribute.</param>
        /// <param name="findByDn">Looks the account up by its distinguished name.</param>
        /// <param name="resolvedBy">Which step produced the hit.</param>
        internal static T Resolve<T>(string userName, string userDn,
            Func<string, T> findByIdentityAttribute, Func<string, T> findByDn,
            out ResolvedBy resolvedBy)
            where T : class
        {
            if (findByIdentityAttribute == null) throw new ArgumentNullException(nameof(findByIdentityAttribute));
            if (findByDn == null) throw new ArgumentNullException(nameof(findByDn));

            // The identity-attribute search always runs first, even when userDn is supplied. A hit
            // there wins over the DN, and userName is passed through unchecked.
            T found = findByIdentityAttribute(userName);
            if (found != null)
            {
                resolvedBy = ResolvedBy.IdentityAttribute;
                return found;
            }

            // A null or whitespace userDn skips the second lookup, so findByDn never receives a
            // blank value.
            if (!string.IsNullOrWhiteSpace(userDn))
            {
                found = findByDn(userDn);
                if (found != null)
                {
                    resolvedBy = ResolvedBy.UserDn;
                    return found;
                }
            }

            // resolvedBy is assigned on every path, and NotFound always comes with a null return.
            resolvedBy = ResolvedBy.NotFound;
            return null;
        }
    }
}
