using System;
using System.IO;

namespace RPCServer.Library
{
    // How a drive-path containment violation is handled.
    public enum ContainmentAction
    {
        Allow,
        LogOnly,
        Reject,
    }

    // Thrown when a request resolves outside the drive path bound to the
    // RPC key.
    public class PathOutsideRootException : Exception
    {
        public PathOutsideRootException() : base("400:Invalid path") { }
    }

    // Decides whether a path resolved from a remote RPC request is confined
    // to the drive path the request's key was bound to.
    //
    // The comparison runs on normalized forms to make it robust against
    // directory-separator doubling or a trailing separator on either side.
    //
    // Enforcement defaults to rejecting violations; a caller passes enforce
    // as false to only log them.
    internal static class PathContainment
    {
        /// <summary>
        /// A null enforce falls back to this value, so violations are rejected.
        /// </summary>
        internal const bool EnforceByDefault = true;

        internal const string SearchTermReason = "search term contains a path separator";
        internal const string NoRootReason = "drive root is empty";
        internal const string OutsideRootReason = "path resolves outside drive root";
        internal const string UnderRootReason = "path resolves under drive root";

        private static readonly char[] Separators = { '\\', '/' };

        // True when fullPath resolves to root itself or to something below it.
        internal static bool IsUnder(string root, string fullPath, out string resolved)
        {
            // resolved stays empty whenever the check fails before normalization.
            resolved = string.Empty;

            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(fullPath)) return false;

            string rootFull;
            try
            {
                // GetFullPath collapses ".." segments, so "C:\base\..\other" is compared as
                // "C:\other" and fails.
                rootFull = Path.GetFullPath(root);
                resolved = Path.GetFullPath(fullPath);
            }
            catch (Exception)
            {
                // A path that will not normalize is not something this
                // containment is able to vouch for.
                return false;
            }

            // Directories are matched ordinally and case-insensitively:
            // Windows treats path case as insignificant.
            if (resolved.Equals(rootFull, StringComparison.OrdinalIgnoreCase)) return true;

            // Anchor on a separator so a sibling such as "C:\base-ext" is
            // not mistaken for being under "C:\base". A root that already
            // ends in a separator (a drive root like "C:\") needs no
            // appending.
            var anchor = rootFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? rootFull
                : rootFull + Path.DirectorySeparatorChar;

            // For root "C:\base" the anchor is "C:\base\", so "C:\base\x" passes and "C:\base-ext"
            // fails.
            return resolved.StartsWith(anchor, StringComparison.OrdinalIgnoreCase);
        }

        // Search terms (filenameCriteria / dirCriteria) are joined onto a
        // path the caller already confirmed is under the root, but a term
        // carrying its own separator could still point the joined search
        // somewhere else, so both are refused outright.
        internal static bool IsSafeSearchTerm(string term)
        {
            // A null term means no term was given and is allowed. Both '\' and '/' count, since
            // Windows accepts either as a separator.
            return term == null || term.IndexOfAny(Separators) < 0;
        }

        // Decides the action for a resolved path on a single drive.
        internal static ContainmentAction Evaluate(string root, string fullPath, bool? enforce, out string reason)
        {
            reason = null;

            if (IsUnder(root, fullPath, out _)) return ContainmentAction.Allow;

            // An empty root gives NoRootReason here, but it still follows enforce. Only
            // EvaluateSearch forces a rejection for it.
            reason = string.IsNullOrEmpty(root) ? NoRootReason : OutsideRootReason;
            return Violation(enforce);
        }

        internal static ContainmentAction EvaluateSearch(
            string root,
            string fullPath,
            string term,
            bool? enforce,
            out string reason)
        {
            // A drive with no configured root cannot be contained, so a
            // search on it is rejected.
            if (string.IsNullOrEmpty(root))
            {
                // Rejected whatever enforce says, unlike Evaluate.
                reason = NoRootReason;
                return ContainmentAction.Reject;
            }

            // The path is checked before the term, so a failing path reports its own reason.
            var action = Evaluate(root, fullPath, enforce, out reason);
            if (action != ContainmentAction.Allow) return action;

            if (IsSafeSearchTerm(term)) return ContainmentAction.Allow;

            reason = SearchTermReason;
            return Violation(enforce);
        }

        private static ContainmentAction Violation(bool? enforce)
        {
            // ?? binds tighter than ?:, so this reads (enforce ?? EnforceByDefault) ? Reject :
            // LogOnly.
            return enforce ?? EnforceByDefault ? ContainmentAction.Reject : ContainmentAction.LogOnly;
        }

        // Logs the outcome of a containment check at the right level and
        // throws for a rejection. Debug when contained, Warn when allowed in
        // log-only mode, Error when rejected.
        internal static void Apply(
            ContainmentAction action,
            string reason,
            string drive,
            string operation,
            Action<string> debug,
            Action<string> warn,
            Action<string> error)
        {
            if (action == ContainmentAction.Allow)
            {
                debug($"{operation}: {UnderRootReason} (drive={drive})");
                return;
            }

            if (action == ContainmentAction.LogOnly)
            {
                warn($"{operation}: {reason}, allowed while containment is log-only (drive={drive})");
                return;
            }

            error($"{operation}: rejected, {reason} (drive={drive})");
            // Thrown after logging, so the rejection is recorded even if a caller catches it.
            throw new PathOutsideRootException();
        }
    }
}
