namespace ADBusinessLogic.Library
{
    public static class ArtifactName
    {
        // Composes a zip name from a prefix and a version string, with the
        // version's dots replaced by dashes. Returns "{prefix}{version-with-dashes}.zip",
        // or "{prefix}.zip" when the version is null/empty.
        public static string Build(string prefix, string version)
        {
            // Example: prefix "pkg-" and version "1.2.3" give "pkg-1-2-3.zip".
            var suffix = string.IsNullOrEmpty(version) ? string.Empty : version.Replace(".", "-");
            return $"{prefix}{suffix}.zip";
        }
    }
}
