// Stands in for the System.DirectoryServices enumerations the callers use (values as in the real package).
namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes
    {
        None = 0, Secure = 1, Encryption = 2, SecureSocketsLayer = 2, ReadonlyServer = 4, Anonymous = 16,
        FastBind = 32, Signing = 64, Sealing = 128, Delegation = 256, ServerBind = 512,
    }

    public enum ReferralChasingOption { None = 0, Subordinate = 32, External = 64, All = 96 }

    public enum SearchScope { Base = 0, OneLevel = 1, Subtree = 2 }

    public enum ExtendedDN { None = -1, HexString = 0, Standard = 1 }

    public enum SortDirection { Ascending = 0, Descending = 1 }
}
