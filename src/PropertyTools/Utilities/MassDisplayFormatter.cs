/*
 * Reads the mass of a part or assembly document and formats it for display in a chosen unit and
 * precision. TryReadMass gets the mass, treated as kilograms, and the override flag through
 * late-bound property reads on the component definition's MassProperties. The formatting methods
 * convert that value locally or let the document's UnitsOfMeasure format it. A DocumentSettings
 * option is resolved against the document's mass units and display precision. When no document is
 * used, it falls back to kilograms and three digits. Accumulate sums masses over many items
 * weighted by occurrence counts, and the tooltip reports how many occurrences had a known mass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Inventor;
using PropertyTools.Configuration;

namespace PropertyTools.Utilities;

internal static class MassDisplayFormatter
{
    /// <summary>
    /// These are multipliers applied to a kilogram value, so 2 kg times LbmassPerKilogram gives
    /// about 4.409 lbmass.
    /// </summary>
    private const double LbmassPerKilogram = 2.2046226218487757d;
    private const double SlugPerKilogram = 0.06852176585679176d;
    private const double GramPerKilogram = 1000d;
    /// <summary>
    /// Used whenever a precision is not explicit and the document cannot supply one.
    /// </summary>
    private const int DefaultMassPrecisionDigits = 3;

    /// <summary>
    /// Kilograms sums only the known masses. IncludedCount counts the occurrences that had a mass,
    /// and TotalCount counts every occurrence, including those with unknown mass.
    /// </summary>
    internal readonly record struct MassAccumulationResult(double Kilograms, int IncludedCount, int TotalCount);

    /// <summary>
    /// Example: masses [2.0, null, 1.5] with counts [3, 2] gives 2.0*3 + 1.5*1 = 7.5 kg, with 4 of
    /// 6 occurrences included; the third item has no count, so it counts once. Counts of zero or
    /// below are raised to 1. Null masses give (0, 0, 0).
    /// </summary>
    internal static MassAccumulationResult Accumulate(IReadOnlyList<double?>? masses, IReadOnlyList<int>? occurrenceCounts = null)
    {
        double totalKilograms = 0.0;
        int includedCount = 0;
        // This value survives only when masses is null; otherwise the loop recomputes it from the
        // occurrence counts.
        int totalCount = masses?.Count ?? 0;

        if (masses != null)
        {
            totalCount = 0;
            for (int index = 0; index < masses.Count; index++)
            {
                int occurrenceCount = occurrenceCounts != null && index < occurrenceCounts.Count
                    ? Math.Max(1, occurrenceCounts[index])
                    : 1;
                totalCount += occurrenceCount;

                double? mass = masses[index];
                if (!mass.HasValue)
                {
                    continue;
                }

                totalKilograms += mass.Value * occurrenceCount;
                includedCount += occurrenceCount;
            }
        }

        return new MassAccumulationResult(totalKilograms, includedCount, totalCount);
    }

    /// <summary>
    /// Does not consult a document, so a DocumentSettings unit becomes kilograms and a DocumentSettings precision becomes
    /// three digits.
    /// </summary>
    internal static string FormatKilograms(double massInKilograms, MassDisplayUnitOption unitOption,
        MassDisplayPrecisionOption precisionOption)
    {
        MassDisplayUnitOption resolvedUnit = unitOption == MassDisplayUnitOption.DocumentSettings
            ? MassDisplayUnitOption.Kilogram
            : unitOption;
        int resolvedPrecisionDigits = precisionOption switch
        {
            MassDisplayPrecisionOption.Zero => 0,
            MassDisplayPrecisionOption.One => 1,
            MassDisplayPrecisionOption.Two => 2,
            MassDisplayPrecisionOption.Three => 3,
            MassDisplayPrecisionOption.Four => 4,
            _ => DefaultMassPrecisionDigits,
        };

        double convertedValue = ConvertFromKilograms(massInKilograms, resolvedUnit);
        // "F" with the digit count rounds to that many decimals and uses the current culture's
        // separator, so 1.23456 kg at Two becomes "1.23 kg".
        return string.Format(CultureInfo.CurrentCulture, "{0:F" + resolvedPrecisionDigits + "} {1}",
            convertedValue, GetUnitSuffix(resolvedUnit));
    }

    /// <summary>
    /// Returns empty when no occurrence had a known mass. Otherwise it gives, for example,
    /// "Accumulated mass: 7.50 kg (4 of 6)".
    /// </summary>
    internal static string FormatAccumulatedTooltip(string formattedMass, MassAccumulationResult result)
    {
        if (result.IncludedCount <= 0)
        {
            return string.Empty;
        }

        return $"Accumulated mass: {formattedMass} ({result.IncludedCount} of {result.TotalCount})";
    }

    /// <summary>
    /// Produces one line per unit in the fixed order kg, lbmass, slug, gram. Each line is indented
    /// by two spaces, and the final line break is trimmed.
    /// </summary>
    internal static string FormatMassConversions(double massInKilograms, int precisionDigits)
    {
        StringBuilder builder = new();
        AppendMassConversion(builder, massInKilograms, MassDisplayUnitOption.Kilogram, precisionDigits);
        AppendMassConversion(builder, massInKilograms, MassDisplayUnitOption.Lbmass, precisionDigits);
        AppendMassConversion(builder, massInKilograms, MassDisplayUnitOption.Slug, precisionDigits);
        AppendMassConversion(builder, massInKilograms, MassDisplayUnitOption.Gram, precisionDigits);
        return builder.ToString().TrimEnd('\r', '\n');
    }

    private static void AppendMassConversion(StringBuilder builder, double massInKilograms,
        MassDisplayUnitOption unitOption, int precisionDigits)
    {
        double convertedValue = ConvertFromKilograms(massInKilograms, unitOption);
        builder.Append("  ")
            .Append(string.Format(CultureInfo.CurrentCulture, "{0:F" + precisionDigits + "} {1}",
                convertedValue, GetUnitSuffix(unitOption)))
            .AppendLine();
    }

    /// <summary>
    /// Returns null when the mass cannot be read. Unlike FormatMassValue, it never asks the
    /// document to format the text; it always converts locally and adds no override status. When
    /// showUnit is false, only the number is returned.
    /// </summary>
    internal static string? FormatMassForCustomProperty(Document? document, MassDisplayUnitOption unitOption,
        MassDisplayPrecisionOption precisionOption, bool showUnit)
    {
        if (!TryReadMass(document, out double massInKilograms, out _))
        {
            return null;
        }

        MassDisplayUnitOption resolvedUnit = unitOption == MassDisplayUnitOption.DocumentSettings
            ? ResolveDocumentMassUnit(document)
            : unitOption;
        int resolvedPrecisionDigits = ResolvePrecisionDigits(document, precisionOption);
        double convertedValue = ConvertFromKilograms(massInKilograms, resolvedUnit);

        if (!showUnit)
        {
            return string.Format(CultureInfo.CurrentCulture, "{0:F" + resolvedPrecisionDigits + "}",
                convertedValue);
        }

        return string.Format(CultureInfo.CurrentCulture, "{0:F" + resolvedPrecisionDigits + "} {1}",
            convertedValue, GetUnitSuffix(resolvedUnit));
    }

    /// <summary>
    /// Returns empty when the mass cannot be read or formats to blank. Otherwise it appends "
    /// (Overridden)" or " (Calculated)" according to the MassOverridden flag.
    /// </summary>
    internal static string ReadMassDisplay(Document? document, MassDisplayUnitOption unitOption,
        MassDisplayPrecisionOption precisionOption, bool includeStatus = true)
    {
        double massInKilograms;
        bool isOverridden;
        if (!TryReadMass(document, out massInKilograms, out isOverridden))
        {
            return string.Empty;
        }

        string massDisplay = FormatMassValue(document, massInKilograms, unitOption, precisionOption);
        if (string.IsNullOrWhiteSpace(massDisplay))
        {
            return string.Empty;
        }

        if (!includeStatus)
        {
            return massDisplay;
        }

        return massDisplay + (isOverridden ? " (Overridden)" : " (Calculated)");
    }

    internal static bool IsSupportedMassDocument(Document? document)
    {
        return document != null &&
               (document.DocumentType == DocumentTypeEnum.kAssemblyDocumentObject ||
                document.DocumentType == DocumentTypeEnum.kPartDocumentObject);
    }

    /// <summary>
    /// Returns false for unsupported documents and when reading RequiresUpdate throws, so any
    /// failure counts as not up to date.
    /// </summary>
    internal static bool IsPhysicalPropertiesUpToDate(Document? document)
    {
        if (!IsSupportedMassDocument(document))
        {
            return false;
        }

        try
        {
            return !document!.RequiresUpdate;
        }
        catch
        {
            return false;
        }
    }

    internal static bool TryReadMass(Document? document, out double massInKilograms, out bool isOverridden)
    {
        // The out values are reset first, so every false return leaves 0 and false.
        massInKilograms = 0d;
        isOverridden = false;

        if (!IsSupportedMassDocument(document))
        {
            return false;
        }

        try
        {
            // The cast is chosen by DocumentType, and MassProperties is then read through
            // InvokeMember on the runtime object, so one path serves both definition types.
            object componentDefinition = document!.DocumentType == DocumentTypeEnum.kAssemblyDocumentObject
                ? (object)((AssemblyDocument)document).ComponentDefinition
                : (object)((PartDocument)document).ComponentDefinition;
            object? massProperties = componentDefinition.GetType().InvokeMember(
                "MassProperties",
                BindingFlags.GetProperty,
                null,
                componentDefinition,
                null);
            if (massProperties == null)
            {
                return false;
            }

            object? rawMass = massProperties.GetType().InvokeMember(
                "Mass",
                BindingFlags.GetProperty,
                null,
                massProperties,
                null);
            if (rawMass == null)
            {
                return false;
            }

            // The value is taken as kilograms with no unit conversion; every later conversion
            // starts from it.
            massInKilograms = Convert.ToDouble(rawMass, CultureInfo.InvariantCulture);

            // A failure to read the override flag is caught here, so the mass read still succeeds
            // and is reported as calculated.
            try
            {
                object? rawOverride = massProperties.GetType().InvokeMember(
                    "MassOverridden",
                    BindingFlags.GetProperty,
                    null,
                    massProperties,
                    null);
                if (rawOverride != null)
                {
                    isOverridden = Convert.ToBoolean(rawOverride, CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                isOverridden = false;
            }

            return true;
        }
        catch (Exception exception)
        {
            PropertyToolsLog.Write("MassDisplayFormatter", "Reading mass failed.", exception);
            return false;
        }
    }

    /// <summary>
    /// Uses three tiers. When both options are DocumentSettings, the document formats the value in
    /// its default display units. When only precision is DocumentSettings, the document formats it
    /// in the named unit. Otherwise, or when either attempt returns blank or null, it converts
    /// locally; for example, Gram with Two turns 0.5 kg into "500.00 gram".
    /// </summary>
    internal static string FormatMassValue(Document? document, double massInKilograms,
        MassDisplayUnitOption unitOption, MassDisplayPrecisionOption precisionOption)
    {
        bool useInventorDefaults = unitOption == MassDisplayUnitOption.DocumentSettings &&
                                   precisionOption == MassDisplayPrecisionOption.DocumentSettings;
        if (useInventorDefaults)
        {
            string? inventorFormattedFromDocumentUnits = TryFormatWithInventor(document, massInKilograms,
                "kDefaultDisplayMassUnits");
            if (!string.IsNullOrWhiteSpace(inventorFormattedFromDocumentUnits))
            {
                return inventorFormattedFromDocumentUnits;
            }
        }

        if (precisionOption == MassDisplayPrecisionOption.DocumentSettings)
        {
            string? inventorFormatted = TryFormatWithInventor(document, massInKilograms,
                GetInventorMassUnitName(unitOption));
            if (!string.IsNullOrWhiteSpace(inventorFormatted))
            {
                return inventorFormatted;
            }
        }

        MassDisplayUnitOption resolvedUnit = unitOption == MassDisplayUnitOption.DocumentSettings
            ? ResolveDocumentMassUnit(document)
            : unitOption;
        int resolvedPrecisionDigits = ResolvePrecisionDigits(document, precisionOption);
        double convertedValue = ConvertFromKilograms(massInKilograms, resolvedUnit);
        return string.Format(CultureInfo.CurrentCulture, "{0:F" + resolvedPrecisionDigits + "} {1}",
            convertedValue, GetUnitSuffix(resolvedUnit));
    }

    private static string? TryFormatWithInventor(Document? document, double massInKilograms,
        string? inventorMassUnitName)
    {
        // Returns null when there is no UnitsOfMeasure or no unit name, and the caller then falls
        // back to local formatting.
        if (document?.UnitsOfMeasure == null || string.IsNullOrWhiteSpace(inventorMassUnitName))
        {
            return null;
        }

        try
        {
            // The name is parsed case-sensitively as a UnitsTypeEnum member, and an unknown name
            // returns null.
            if (!Enum.TryParse(inventorMassUnitName, false, out UnitsTypeEnum unitsType))
            {
                return null;
            }

            return document.UnitsOfMeasure.GetStringFromValue(massInKilograms, unitsType);
        }
        catch (COMException exception)
        {
            PropertyToolsLog.Write("MassDisplayFormatter", "Formatting mass using document units failed.", exception);
            return null;
        }
        catch (InvalidOperationException exception)
        {
            PropertyToolsLog.Write("MassDisplayFormatter", "Formatting mass using document units failed.", exception);
            return null;
        }
    }

    /// <summary>
    /// Maps the text form of MassUnits by substring, checked in order: "lb", "slug", "gram" without
    /// "kilo", then "kilo". For example, text containing "Kilogram" holds "gram" but also "kilo",
    /// so it maps to Kilogram rather than Gram. Unmatched text and any exception give Kilogram.
    /// </summary>
    private static MassDisplayUnitOption ResolveDocumentMassUnit(Document? document)
    {
        if (document?.UnitsOfMeasure == null)
        {
            return MassDisplayUnitOption.Kilogram;
        }

        try
        {
            object? unitObject = document.UnitsOfMeasure.GetType().InvokeMember(
                "MassUnits",
                BindingFlags.GetProperty,
                null,
                document.UnitsOfMeasure,
                null);

            string unitText = unitObject?.ToString() ?? string.Empty;
            if (unitText.IndexOf("lb", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return MassDisplayUnitOption.Lbmass;
            }

            if (unitText.IndexOf("slug", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return MassDisplayUnitOption.Slug;
            }

            if (unitText.IndexOf("gram", StringComparison.OrdinalIgnoreCase) >= 0 &&
                unitText.IndexOf("kilo", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return MassDisplayUnitOption.Gram;
            }

            if (unitText.IndexOf("kilo", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return MassDisplayUnitOption.Kilogram;
            }
        }
        catch
        {
        }

        return MassDisplayUnitOption.Kilogram;
    }

    /// <summary>
    /// Explicit options map straight to 0–4 digits; DocumentSettings and any other value read the
    /// document's precision.
    /// </summary>
    private static int ResolvePrecisionDigits(Document? document, MassDisplayPrecisionOption precisionOption)
    {
        return precisionOption switch
        {
            MassDisplayPrecisionOption.Zero => 0,
            MassDisplayPrecisionOption.One => 1,
            MassDisplayPrecisionOption.Two => 2,
            MassDisplayPrecisionOption.Three => 3,
            MassDisplayPrecisionOption.Four => 4,
            _ => TryReadDocumentPrecisionDigits(document),
        };
    }

    /// <summary>
    /// Matches the text of MassDisplayPrecision by substring, checked from "Zero" up to "Four", so
    /// the first word found decides. Unreadable or unmatched text gives three digits.
    /// </summary>
    private static int TryReadDocumentPrecisionDigits(Document? document)
    {
        if (document?.UnitsOfMeasure == null)
        {
            return DefaultMassPrecisionDigits;
        }

        try
        {
            object? precisionObject = document.UnitsOfMeasure.GetType().InvokeMember(
                "MassDisplayPrecision",
                BindingFlags.GetProperty,
                null,
                document.UnitsOfMeasure,
                null);

            string precisionTypeText = precisionObject?.ToString() ?? string.Empty;
            if (precisionTypeText.IndexOf("Zero", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 0;
            }

            if (precisionTypeText.IndexOf("One", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 1;
            }

            if (precisionTypeText.IndexOf("Two", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 2;
            }

            if (precisionTypeText.IndexOf("Three", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 3;
            }

            if (precisionTypeText.IndexOf("Four", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return 4;
            }
        }
        catch
        {
        }

        return DefaultMassPrecisionDigits;
    }

    /// <summary>
    /// Kilogram, DocumentSettings and any other value return the input unchanged. Callers resolve
    /// DocumentSettings before converting.
    /// </summary>
    private static double ConvertFromKilograms(double massInKilograms, MassDisplayUnitOption unitOption)
    {
        return unitOption switch
        {
            MassDisplayUnitOption.Lbmass => massInKilograms * LbmassPerKilogram,
            MassDisplayUnitOption.Slug => massInKilograms * SlugPerKilogram,
            MassDisplayUnitOption.Gram => massInKilograms * GramPerKilogram,
            _ => massInKilograms,
        };
    }

    /// <summary>
    /// Any unit not listed, including DocumentSettings, is labelled "kg", matching
    /// ConvertFromKilograms, which leaves those values in kilograms.
    /// </summary>
    private static string GetUnitSuffix(MassDisplayUnitOption unitOption)
    {
        return unitOption switch
        {
            MassDisplayUnitOption.Lbmass => "lbmass",
            MassDisplayUnitOption.Slug => "slug",
            MassDisplayUnitOption.Gram => "gram",
            _ => "kg",
        };
    }

    /// <summary>
    /// Returns UnitsTypeEnum member names that TryFormatWithInventor parses. A name that fails to
    /// parse makes that formatter return null, and FormatMassValue then falls back to local
    /// formatting.
    /// </summary>
    private static string GetInventorMassUnitName(MassDisplayUnitOption unitOption)
    {
        return unitOption switch
        {
            MassDisplayUnitOption.DocumentSettings => "kDefaultDisplayMassUnits",
            MassDisplayUnitOption.Lbmass => "kLbMassMassUnits",
            MassDisplayUnitOption.Slug => "kSlugMassUnits",
            MassDisplayUnitOption.Gram => "kGramMassUnits",
            MassDisplayUnitOption.Kilogram => "kKilogramMassUnits",
            _ => "kDefaultDisplayMassUnits",
        };
    }
}
