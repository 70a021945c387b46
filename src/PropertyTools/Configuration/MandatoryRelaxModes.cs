/*
 * Converts MandatoryRelaxMode values to labels for display and to tokens for storage, and parses
 * either form back. Parse also accepts the string "true" as RelaxWithDialog. Any text it does not
 * recognize gives Strict.
 */
namespace PropertyTools.Configuration;

/// <summary>Display and persistence strings for <see cref="MandatoryRelaxMode"/>.</summary>
internal static class MandatoryRelaxModes
{
    internal static string ToDisplayString(MandatoryRelaxMode mode) => mode switch
    {
        MandatoryRelaxMode.Strict => "Strict",
        MandatoryRelaxMode.RelaxWithDialog => "Relax with dialog",
        MandatoryRelaxMode.AlwaysRelaxed => "Always relaxed",
        _ => "Strict"
    };

    /// <summary>
    /// Matching is exact after trimming, so "  Always relaxed " parses to AlwaysRelaxed, while
    /// "alwaysrelaxed" or "false" gives Strict. A value written by ToPersistString always parses
    /// back to the same mode.
    /// </summary>
    internal static MandatoryRelaxMode Parse(string? value) => value?.Trim() switch
    {
        "RelaxWithDialog" or "Relax with dialog" => MandatoryRelaxMode.RelaxWithDialog,
        "AlwaysRelaxed" or "Always relaxed" => MandatoryRelaxMode.AlwaysRelaxed,
        "true" => MandatoryRelaxMode.RelaxWithDialog,
        _ => MandatoryRelaxMode.Strict
    };

    /// <summary>
    /// Strict and any undefined enum value are both stored as "Strict".
    /// </summary>
    internal static string ToPersistString(MandatoryRelaxMode mode) => mode switch
    {
        MandatoryRelaxMode.RelaxWithDialog => "RelaxWithDialog",
        MandatoryRelaxMode.AlwaysRelaxed => "AlwaysRelaxed",
        _ => "Strict"
    };
}
