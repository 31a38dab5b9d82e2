using System;
using ADBusinessLogic.Configurations;

namespace ZenvaDor.Library
{
    /// <summary>
    /// Pure rules with no WMI or I/O, so they can be exercised without a real service.
    /// </summary>
    public static class ServiceLogonAccountRule
    {
        /// <summary>
        /// The account a service should log on as: domain\user, or the user alone when no domain is configured.
        /// </summary>
        public static string ExpectedAccount(string ldapDomain, string ldapUser)
        {
            if (string.IsNullOrWhiteSpace(ldapUser))
            {
                // Null means no service account is configured; the caller reports it as a
                // configuration warning.
                return null;
            }
            if (string.IsNullOrWhiteSpace(ldapDomain))
            {
                return ldapUser;
            }
            // e.g. "CORP" and "svc-sync" give "CORP\svc-sync".
            return ldapDomain + "\\" + ldapUser;
        }

        /// <summary>
        /// cfg must not be null; it is dereferenced directly.
        /// </summary>
        public static (ServiceLogonVerdict Verdict, string Type, string Message) Check(
            ADBusinessLogic.Configurations.DorrivioConfig cfg, string serviceName, string startName, string helpCenterUrl)
        {
            string expectedAccount = ExpectedAccount(cfg.LdapDomain, cfg.LdapUser);
            ServiceLogonVerdict verdict = Evaluate(startName, expectedAccount, cfg.NTLM);
            var logon = Describe(verdict, serviceName, startName, expectedAccount, helpCenterUrl);
            return (verdict, logon.Type, logon.Message);
        }

        /// <summary>
        /// Decides how the service logon account should be reported: a system account is a warning (services need
        /// elevated rights), the configured service account passes, and Local System passes only when NTLM is enabled
        /// (the account Setup deliberately uses then). A blank value means the logon account could not be read.
        /// </summary>
        public static ServiceLogonVerdict Evaluate(string startName, string expectedAccount, bool ntlm)
        {
            string account = startName?.Trim();
            if (string.IsNullOrEmpty(account))
            {
                return ServiceLogonVerdict.Unknown;
            }
            // This check must come before IsSystemAccount, or Local System under NTLM would become
            // a warning. Network and Local Service stay warnings even with NTLM.
            if (ntlm && IsLocalSystem(account))
            {
                return ServiceLogonVerdict.LocalSystemForNtlm;
            }
            if (IsSystemAccount(account))
            {
                return ServiceLogonVerdict.SystemAccount;
            }
            if (!string.Equals(account, expectedAccount?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return ServiceLogonVerdict.OtherAccount;
            }
            return ServiceLogonVerdict.ConfiguredAccount;
        }

        /// <summary>
        /// The diagnostic type and the user-facing message for a verdict. A non-system account that does not match the
        /// configured one is a warning, a matching account is a success, and anything unreadable is informational.
        /// </summary>
        public static (string Type, string Message) Describe(
            ServiceLogonVerdict verdict, string serviceName, string startName, string expectedAccount, string helpCenterUrl)
        {
            // Built for every verdict but only used in the two warning messages.
            string fix = "Please configure this service to log on using the designated service account: " + expectedAccount + ".";
            string helpLink = string.IsNullOrWhiteSpace(helpCenterUrl) ? "" : "\r\n" + helpCenterUrl;
            switch (verdict)
            {
                case ServiceLogonVerdict.SystemAccount:
                    return ("warning", serviceName + " is running under a system account (e.g., Local System or Network Service).\r\n" + fix + helpLink);
                case ServiceLogonVerdict.OtherAccount:
                    return ("warning", $"{serviceName} is running under account: {startName}, but the configured service account is: {expectedAccount}.\r\n{fix}{helpLink}");
                case ServiceLogonVerdict.LocalSystemForNtlm:
                    return ("success", serviceName + " is running as Local System, which setup uses when NTLM is enabled.");
                case ServiceLogonVerdict.ConfiguredAccount:
                    return ("success", serviceName + " is correctly running under the configured service account: " + startName);
                default:
                    return ("info", "Could not verify the service logon account.");
            }
        }

        public static bool IsLocalSystem(string startName)
        {
            string acct = startName?.Trim().ToUpperInvariant();
            // Uppercased first, so "LocalSystem" and "nt authority\system" both match.
            return acct == "LOCALSYSTEM" || acct == ".\\LOCALSYSTEM" || acct == "NT AUTHORITY\\SYSTEM";
        }

        public static bool IsSystemAccount(string startName)
        {
            string acct = startName?.Trim().ToUpperInvariant();
            return IsLocalSystem(startName) || acct == "NT AUTHORITY\\NETWORKSERVICE" || acct == "NT AUTHORITY\\LOCALSERVICE";
        }
    }
}
