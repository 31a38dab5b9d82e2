using System;
using System.IO;
using System.Text;

namespace RPCServer.Library
{
    internal static class LogFilePath
    {
        // Returns true when logName is a bare file name (no directories, no
        // traversal) and its resolved location stays directly inside
        // basePath. On success fullPath holds the confined location; on
        // failure fullPath is null.
        internal static bool TryResolve(string basePath, string logName, out string fullPath)
        {
            fullPath = null;

            if (string.IsNullOrWhiteSpace(basePath)) return false;
            if (string.IsNullOrWhiteSpace(logName)) return false;

            // Invalid file-name characters include the directory separators, so any name with a
            // folder part is refused.
            if (logName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            // Names made only of dots, such as "." or "..", are refused.
            if (logName.Trim('.').Length == 0) return false;

            string root, candidate;
            try
            {
                // GetFullPath throws on malformed paths, and that is treated as a rejection.
                root = Path.GetFullPath(basePath);
                candidate = Path.GetFullPath(Path.Combine(root, logName));
            }
            catch (Exception)
            {
                return false;
            }

            // With basePath "C:\logs\" and name "a.txt", parent "C:\logs" equals the trimmed root
            // and passes. A name that resolves one level deeper fails.
            var parent = Path.GetDirectoryName(candidate);
            var rootTrimmed = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(parent, rootTrimmed, StringComparison.OrdinalIgnoreCase)) return false;

            fullPath = candidate;
            return true;
        }

        // Sanitizes a raw client-supplied log name so it is fit to echo into
        // a log line: control characters (newlines, tabs, escape codes) are
        // escaped and the result is truncated, so a crafted name can neither
        // forge log lines nor flood the log file.
        internal static string ForLog(string logName)
        {
            if (logName == null) return "(null)";

            const int MaxLen = 128;
            var sb = new StringBuilder(Math.Min(logName.Length, MaxLen) + 16);
            var i = 0;
            // The length is checked before each append, and an escaped character adds 4, so the
            // text can reach 131 characters before the marker.
            for (; i < logName.Length && sb.Length < MaxLen; i++)
            {
                var c = logName[i];
                if (char.IsControl(c)) sb.Append("\\x").Append(((int)c).ToString("x2"));
                else sb.Append(c);
            }
            // The marker is added only when input characters were left unread.
            if (i < logName.Length) sb.Append("...(truncated)");
            return sb.ToString();
        }
    }
}
