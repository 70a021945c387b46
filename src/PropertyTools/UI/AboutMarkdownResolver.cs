/*
 * Picks the markdown file for an About view by testing paths in priority order with the caller's
 * existence check. It tries the branding settings' about path first, then About.md in the
 * configuration directory, then About.md in the add-in's Resources folder. It returns the first
 * path that exists.
 */
using System;
using System.IO;

namespace PropertyTools.UI;

internal static class AboutMarkdownResolver
{
    internal static string ResolveMarkdownPath(string addInDirectory, string configurationDirectory, Func<string, bool> fileExists)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(addInDirectory);
        ArgumentNullException.ThrowIfNull(fileExists);

        var configuredPath = PropertyTools.Configuration.FlowBrandingStore.ResolveToAbsolutePath(
            PropertyTools.Configuration.FlowBrandingStore.Load().AboutPath);
        if (!string.IsNullOrWhiteSpace(configuredPath) && fileExists(configuredPath))
        {
            return configuredPath;
        }

        var resourceDirectory = Path.Combine(addInDirectory, "Resources");
        // A blank configuration directory becomes an empty candidate, which the loop skips instead
        // of probing a relative path.
        var deployedConfigPath = string.IsNullOrWhiteSpace(configurationDirectory)
            ? string.Empty
            : Path.Combine(configurationDirectory, "About.md");
        var candidatePaths = new[]
        {
            deployedConfigPath,
            Path.Combine(resourceDirectory, "About.md"),
        };

        foreach (var candidatePath in candidatePaths)
        {
            if (!string.IsNullOrWhiteSpace(candidatePath) && fileExists(candidatePath))
            {
                return candidatePath;
            }
        }

        // An empty string means no file was found, so callers must check for it.
        return string.Empty;
    }
}
