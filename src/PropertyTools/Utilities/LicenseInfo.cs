/*
 * Holds license data in get-only properties. The parameterless constructor gives an empty license
 * in the Invalid state. The internal constructor stores the given values and replaces null strings
 * and a null module array with empty ones. The alias and expiry properties are derived from the
 * stored fields on each access.
 */
using System.Collections.Generic;

namespace PropertyTools.Utilities
{
    /// <summary>
    /// Immutable view of license data.
    /// </summary>
    public sealed class LicenseInfo
    {
        public string LicenseId { get; }

        public string Customer { get; }

        public DateTime ValidFrom { get; }

        public DateTime ValidUntil { get; }

        public int MaxSeats { get; }

        public int MaxInventorYear { get; }

        public IReadOnlyList<string> Modules { get; }

        public string SignerId { get; }

        public string KeyId { get; }

        public LicenseState State { get; }

        /// <summary>
        /// IsValid only compares State with the enum's zero value.
        /// </summary>
        public bool IsValid => State != default;

        /// <summary>
        /// IsExpired depends only on the Grace state, not on comparing ValidUntil with the current
        /// date.
        /// </summary>
        public bool IsExpired => State == LicenseState.Grace;

        /// <summary>Alias for <see cref="Customer"/>.</summary>
        public string Name => Customer;

        /// <summary>Alias for <see cref="MaxSeats"/>.</summary>
        public int Count => MaxSeats;

        /// <summary>Month (1-12) from <see cref="ValidUntil"/>.</summary>
        public int ExpiryMonth => ValidUntil == default ? 0 : ValidUntil.Month;

        /// <summary>Year from <see cref="ValidUntil"/>.</summary>
        public int ExpiryYear => ValidUntil == default ? 0 : ValidUntil.Year;

        /// <summary>
        /// The dates stay DateTime.MinValue and MaxSeats stays 0, so ExpiryMonth and ExpiryYear
        /// report 0 for this empty license.
        /// </summary>
        public LicenseInfo()
        {
            State = LicenseState.Invalid;
            Modules = Array.Empty<string>();
            Customer = string.Empty;
            LicenseId = string.Empty;
            SignerId = string.Empty;
            KeyId = string.Empty;
            MaxInventorYear = 0;
        }

        internal LicenseInfo(
            string licenseId,
            string customer,
            DateTime validFrom,
            DateTime validUntil,
            int maxSeats,
            string[] modules,
            string signerId,
            string keyId,
            LicenseState state,
            int maxInventorYear = 0)
        {
            LicenseId = licenseId ?? string.Empty;
            Customer = customer ?? string.Empty;
            ValidFrom = validFrom;
            ValidUntil = validUntil;
            MaxSeats = maxSeats;
            // The modules array is stored by reference and exposed as its IReadOnlyList view.
            Modules = modules ?? Array.Empty<string>();
            SignerId = signerId ?? string.Empty;
            KeyId = keyId ?? string.Empty;
            State = state;
            // A maxInventorYear left at its default stays 0, the same as in the empty license.
            MaxInventorYear = maxInventorYear;
        }
    }
}
