/*
 * Converts the mass unit and mass precision options to the strings shown to users and parses those
 * strings back. Each parse method is the inverse of its display method. Unknown text gives
 * DocumentSettings.
 */
namespace PropertyTools.Configuration;

internal static class MassDisplayOptions
{
    internal static string ToDisplayString(MassDisplayUnitOption option) => option switch
    {
        MassDisplayUnitOption.DocumentSettings => "Document Settings",
        MassDisplayUnitOption.Lbmass => "lbmass",
        MassDisplayUnitOption.Slug => "slug",
        MassDisplayUnitOption.Gram => "gram",
        MassDisplayUnitOption.Kilogram => "kilogram",
        _ => "Document Settings"
    };

    internal static string ToDisplayString(MassDisplayPrecisionOption option) => option switch
    {
        MassDisplayPrecisionOption.DocumentSettings => "Document Settings",
        MassDisplayPrecisionOption.Zero => "0",
        MassDisplayPrecisionOption.One => "1",
        MassDisplayPrecisionOption.Two => "2",
        MassDisplayPrecisionOption.Three => "3",
        MassDisplayPrecisionOption.Four => "4",
        _ => "Document Settings"
    };

    /// <summary>
    /// Matching is case-sensitive after trimming, so "Kilogram" and "Document Settings" both give
    /// DocumentSettings.
    /// </summary>
    internal static MassDisplayUnitOption ParseUnitDisplayName(string? value) => value?.Trim() switch
    {
        "lbmass" => MassDisplayUnitOption.Lbmass,
        "slug" => MassDisplayUnitOption.Slug,
        "gram" => MassDisplayUnitOption.Gram,
        "kilogram" => MassDisplayUnitOption.Kilogram,
        _ => MassDisplayUnitOption.DocumentSettings
    };

    /// <summary>
    /// Only the digits 0 to 4 are recognized; "5" or "2.0" gives DocumentSettings.
    /// </summary>
    internal static MassDisplayPrecisionOption ParsePrecisionDisplayName(string? value) => value?.Trim() switch
    {
        "0" => MassDisplayPrecisionOption.Zero,
        "1" => MassDisplayPrecisionOption.One,
        "2" => MassDisplayPrecisionOption.Two,
        "3" => MassDisplayPrecisionOption.Three,
        "4" => MassDisplayPrecisionOption.Four,
        _ => MassDisplayPrecisionOption.DocumentSettings
    };
}
