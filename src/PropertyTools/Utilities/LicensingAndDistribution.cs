using NSec.Cryptography;
using PropertyTools.Utilities;

namespace PropertyTools.Utilities
{
    /// <summary>
    /// Represents the license state names.
    /// </summary>
    public enum LicenseState
    {
        /// <summary>
        /// Invalid is value 0, so a default or unset LicenseState reads as invalid rather than as
        /// Active or Grace.
        /// </summary>
        Invalid,
        Active,
        Grace
    }

    /// <summary>
    /// Enumerates the available add-on working states.
    /// </summary>
    internal enum AddonWorkingState
    {
        /// <summary>
        /// Represents the freeware option.
        /// </summary>
        Freeware,

        /// <summary>
        /// Represents the donation option.
        /// </summary>
        Donation,

        /// <summary>
        /// Represents the reseller option.
        /// </summary>
        Reseller,

        /// <summary>
        /// Represents the licensed option.
        /// </summary>
        Licensed
    }
}
