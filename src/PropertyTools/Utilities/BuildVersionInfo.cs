/*
 * Reads this assembly's version attributes with fallbacks, giving a display string, a four-part
 * file version string and a parsed Version. Each property recomputes its value on every access.
 */
using System.Reflection;

namespace PropertyTools.Utilities
{
    internal static class BuildVersionInfo
    {
        private static readonly Assembly s_assembly = typeof(BuildVersionInfo).Assembly;

        internal static string DisplayVersion
        {
            get
            {
                string? version = s_assembly
                    .GetCustomAttributes<AssemblyMetadataAttribute>()
                    .FirstOrDefault(
                        attribute => string.Equals(
                            attribute.Key,
                            "DisplayVersion",
                            StringComparison.Ordinal))?.Value;
                return version ??
                    s_assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                        ?.InformationalVersion ??
                    (s_assembly.GetName().Version?.ToString(3) ?? "1.0.0");
            }
        }

        internal static string FileVersion
        {
            get
            {
                return s_assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ??
                    (s_assembly.GetName().Version?.ToString() ?? "1.0.0.0");
            }
        }

        internal static Version Current
        {
            get
            {
                return Version.TryParse(FileVersion, out Version? version)
                    ? version!
                    : new Version(1, 0, 0, 0);
            }
        }
    }
}
