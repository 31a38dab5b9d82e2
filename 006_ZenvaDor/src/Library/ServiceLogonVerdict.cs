/*
 * Possible verdicts about a service logon account, with Unknown as zero.
 */
namespace ZenvaDor.Library
{
    public enum ServiceLogonVerdict
    {
        Unknown = 0,
        ConfiguredAccount = 1,
        LocalSystemForNtlm = 2,
        SystemAccount = 3,
        OtherAccount = 4,
    }
}
