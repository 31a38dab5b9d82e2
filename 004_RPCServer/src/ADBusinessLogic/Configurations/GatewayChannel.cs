/*
 * Stores the gateway update channel as a one-word text file, and picks a URL by channel. Read and
 * Write both go through TryWrite, and each one normalizes its value first, so the file only ever
 * receives Stable or Preview. Failures return Stable or false instead of throwing.
 */
using System;
using System.IO;

namespace ADBusinessLogic.Configurations;

public static class GatewayChannel
{
    public const string Stable = "Stable";
    public const string Preview = "Preview";

    /// <summary>
    /// Any value other than Preview selects stableUrl, including null or a typo; the match ignores
    /// case.
    /// </summary>
    public static string ResolveUrl(string channel, string stableUrl, string previewUrl) =>
        string.Equals(channel, Preview, StringComparison.OrdinalIgnoreCase) ? previewUrl : stableUrl;

    internal static string DefaultFilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "CyvoTro ADConnector", "channel.conf");

    public static string Read() => Read(DefaultFilePath);

    public static bool Write(string channel) => Write(DefaultFilePath, channel);

    internal static string Read(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                var content = File.ReadAllText(filePath).Trim();
                if (string.Equals(content, Preview, StringComparison.OrdinalIgnoreCase))
                    return Preview;
                if (string.Equals(content, Stable, StringComparison.OrdinalIgnoreCase))
                    return Stable;
            }
        }
        catch { }
        // A missing, unreadable or unrecognized file is overwritten with Stable, so later reads
        // find a valid value; the result of this write is ignored.
        TryWrite(filePath, Stable);
        return Stable;
    }

    internal static bool Write(string filePath, string channel)
    {
        var normalized = string.Equals(channel, Preview, StringComparison.OrdinalIgnoreCase)
            ? Preview
            : Stable;
        return TryWrite(filePath, normalized);
    }

    private static bool TryWrite(string filePath, string channel)
    {
        try
        {
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(filePath, channel);
            return true;
        }
        catch { return false; }
    }
}
