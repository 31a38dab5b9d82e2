/*
 * Decides whether a TLS server certificate is accepted: no policy errors passes, and a host name
 * mismatch alone is waived only when the certificate's hash and expiry text equal the pinned
 * values. DescribeRejection returns null to accept or a reason to reject, its certificate overload
 * reducing to the string overload. IsAcceptable tests that result for null, and Validator wraps it
 * in a handshake callback that reports each reason before refusing.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace ADBusinessLogic.Library
{
    internal static class RmqCertificatePolicy
    {
        internal static bool IsAcceptable(SslPolicyErrors errors, X509Certificate certificate,
            string pinnedHash, string pinnedExpireDate)
        {
            return DescribeRejection(errors, certificate, pinnedHash, pinnedExpireDate) == null;
        }

        internal static bool IsAcceptable(SslPolicyErrors errors, string certHash, string certExpireDate,
            string pinnedHash, string pinnedExpireDate)
        {
            return DescribeRejection(errors, certHash, certExpireDate, pinnedHash, pinnedExpireDate) == null;
        }

        /// <summary>
        /// onRejected is checked once here, so a missing handler fails when the callback is built,
        /// not during a handshake; the chain argument is never consulted.
        /// </summary>
        internal static RemoteCertificateValidationCallback Validator(string pinnedHash, string pinnedExpireDate,
            Action<string> onRejected)
        {
            if (onRejected == null) throw new ArgumentNullException(nameof(onRejected));

            return (sender, certificate, chain, errors) =>
            {
                string rejection = DescribeRejection(errors, certificate, pinnedHash, pinnedExpireDate);
                if (rejection == null) return true;

                onRejected(rejection);
                return false;
            };
        }

        internal static string DescribeRejection(SslPolicyErrors errors, X509Certificate certificate,
            string pinnedHash, string pinnedExpireDate)
        {
            // Checked before the null test, so a clean handshake is accepted even without a
            // certificate object.
            if (errors == SslPolicyErrors.None) return null;

            if (certificate == null) return $"no certificate presented ({errors})";

            return DescribeRejection(errors, certificate.GetCertHashString(), certificate.GetExpirationDateString(),
                pinnedHash, pinnedExpireDate);
        }

        internal static string DescribeRejection(SslPolicyErrors errors, string certHash, string certExpireDate,
            string pinnedHash, string pinnedExpireDate)
        {
            if (errors == SslPolicyErrors.None) return null;

            // An equality test, not a flag test: NameMismatch combined with ChainErrors (2 | 4 =
            // 6) is not 2 and is rejected.
            if (errors != SslPolicyErrors.RemoteCertificateNameMismatch)
                return $"certificate errors {errors}; only a name mismatch alone can be waived";

            if (string.IsNullOrEmpty(pinnedHash) || string.IsNullOrEmpty(pinnedExpireDate))
                return "certificate name mismatch and no certificate is pinned in the config" +
                       " (rpcConfig.certHash or certExpireDate is empty)";

            // Case-insensitive: the casing of a hash string depends on how it was produced.
            if (!string.Equals(pinnedHash, certHash, StringComparison.OrdinalIgnoreCase))
                return $"certificate name mismatch and the certificate hash {certHash}" +
                       $" does not match the pinned hash {pinnedHash}";

            // The expiry must match character for character, so the pinned value has to be in the
            // text form GetExpirationDateString produces.
            if (!string.Equals(pinnedExpireDate, certExpireDate, StringComparison.Ordinal))
                return $"certificate name mismatch and the certificate expiry {certExpireDate}" +
                       $" does not match the pinned expiry {pinnedExpireDate}";

            // Reached only for a lone name mismatch whose hash and expiry both match the pinned
            // values.
            return null;
        }
    }
}
