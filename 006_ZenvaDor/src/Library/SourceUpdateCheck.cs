using System;
using System.Globalization;
using System.Runtime.ExceptionServices;

namespace ZenvaDor.Library
{
    /// <summary>
    /// Unknown arises only when the latest version cannot be parsed.
    /// </summary>
    public enum SourceUpdateStatus
    {
        UpToDate,
        Outdated,
        Unknown
    }

    /// <summary>
    /// The result of asking for the LATEST_* version, which can succeed or fail independently of the local version.
    /// Kept separate from the comparison so the failure can be reported.
    /// </summary>
    public sealed class ManifestFetch
    {
        private readonly string latest;
        private readonly Exception error;

        internal ManifestFetch(string latest, Exception error)
        {
            this.latest = latest;
            this.error = error;
        }

        /// <summary>True when the fetch failed because no SSL/TLS secure channel could be created.</summary>
        public bool IsTlsFailure => error != null && error.Message.Contains("Could not create SSL/TLS secure channel");

        /// <summary>The fetched version, or rethrows the original error if the fetch failed so its message still names what went wrong.</summary>
        public string LatestOrThrow()
        {
            if (error != null)
            {
                // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
                ExceptionDispatchInfo.Capture(error).Throw();
            }
            return latest;
        }
    }

    /// <summary>
    /// Decides whether the source Setup is running from is the latest version.
    /// </summary>
    public static class SourceUpdateCheck
    {
        /// <summary>
        /// Compares by the build-date day only, taken from the first ten characters of each version.
        /// </summary>
        public static SourceUpdateStatus Classify(string currentVersion, Func<string> fetchLatest)
        {
            if (!TryDatePart(currentVersion, out DateTime current))
            {
                // An unparsable current version counts as Outdated, and fetchLatest is then never
                // called.
                return SourceUpdateStatus.Outdated;
            }
            // fetchLatest is called here and any exception propagates; Fetch is the variant that
            // captures it.
            if (!TryDatePart(fetchLatest(), out DateTime latest))
            {
                return SourceUpdateStatus.Unknown;
            }

            // The same day counts as UpToDate, so two builds on one day are not told apart.
            return current < latest ? SourceUpdateStatus.Outdated : SourceUpdateStatus.UpToDate;
        }

        /// <summary>
        /// Captures a failure so it can be reported as a result rather than thrown.
        /// </summary>
        public static ManifestFetch Fetch(Func<string> fetchLatest)
        {
            try
            {
                return new ManifestFetch(fetchLatest(), null);
            }
            catch (Exception ex)
            {
                return new ManifestFetch(null, ex);
            }
        }

        private static bool TryDatePart(string version, out DateTime date)
        {
            date = default;
            // Hyphens become dots so both yyyy-MM-dd and yyyy.MM.dd prefixes parse. Anything after
            // the tenth character is ignored.
            return version != null && version.Length >= 10 && DateTime.TryParseExact(version.Substring(0, 10).Replace("-", "."), "yyyy.MM.dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }
    }
}
