// Stands in for System.DirectoryServices.DirectoryServicesCOMException: the COM error ADSI raises, carrying
// the server's own message (e.g. "... AcceptSecurityContext error, data 52e ...") as ExtendedErrorMessage.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    public class DirectoryServicesCOMException : COMException
    {
        internal DirectoryServicesCOMException(string message, int hresult, string serverMessage, Exception inner) : base(message, inner)
        {
            HResult = hresult;
            ExtendedErrorMessage = serverMessage ?? "";
            // AD puts the Win32 code in "data XXX" (binds) or first in the message ("0000052D: ...").
            var m = serverMessage == null ? Match.Empty : Regex.Match(serverMessage, @"data ([0-9a-fA-F]+)");
            if (m.Success) ExtendedError = int.Parse(m.Groups[1].Value, NumberStyles.HexNumber);
            else if (serverMessage != null && Regex.IsMatch(serverMessage, "^[0-9a-fA-F]{8}:"))
                ExtendedError = int.Parse(serverMessage.Substring(0, 8), NumberStyles.HexNumber);
        }

        public int ExtendedError { get; }
        public string ExtendedErrorMessage { get; } = "";
    }
}
