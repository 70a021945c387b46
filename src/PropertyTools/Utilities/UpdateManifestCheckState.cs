using PropertyTools.Utilities;
using System.Net.Http;
using System.Security.Cryptography;
#nullable enable
namespace PropertyTools.Utilities
{
    /// <summary>
    /// Enumerates the state of a manifest update check.
    /// </summary>
    internal enum UpdateManifestCheckState
    {
        /// <summary>
        /// Represents the not checked option.
        /// </summary>
        NotChecked,
        /// <summary>
        /// Represents the checking option.
        /// </summary>
        Checking,
        /// <summary>
        /// Represents a manifest response that did not advertise a newer version.
        /// </summary>
        NoUpdateAvailable,
        /// <summary>
        /// Represents a manifest response that did advertise a newer version.
        /// </summary>
        UpdateAvailable,
        /// <summary>
        /// Represents unavailable status.
        /// </summary>
        Unavailable
    }
}
