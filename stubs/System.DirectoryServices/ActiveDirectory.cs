// Stands in for the namespace System.DirectoryServices.ActiveDirectory. The callers only import it (no type of
// it is used); this one type makes the namespace exist so those using directives compile.
namespace System.DirectoryServices.ActiveDirectory
{
    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException() { }
        public ActiveDirectoryObjectNotFoundException(string message) : base(message) { }
    }
}
