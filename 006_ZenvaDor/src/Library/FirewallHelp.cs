/*
 * Adds one shared firewall-requirements note to a result's failure bucket, and Update keeps it to
 * a single entry however many port checks fail.
 */
namespace ZenvaDor.Library
{
    public static class FirewallHelp
    {
        public const string Text =
            "Your server should have its firewall configured to match the requirements in the " +
            "“Firewall Requirements” section of this help center article " +
            "https://help.example/s/article/ad-integration-1";

        public static void Add(DiagnosticResult result)
        {
            result.Update("failure", "firewallRequirements_help", Text);
        }
    }
}
