/*
 * Tests MassDisplayFormatter with the thread set to the invariant culture in the constructor and
 * restored in Dispose, so decimal points in the expected strings don't depend on the machine's
 * culture. The theory cases convert kilograms to a chosen unit and round to a chosen precision.
 * FormatMassConversions gives one line per unit.
 */
using System.Globalization;
using System.Threading;
using PropertyTools.Configuration;
using PropertyTools.Utilities;

namespace PropertyTools.Tests;

public sealed class MassDisplayFormatterTests : IDisposable
{
    private readonly CultureInfo m_culture = Thread.CurrentThread.CurrentCulture;

    public MassDisplayFormatterTests() => Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

    public void Dispose() => Thread.CurrentThread.CurrentCulture = m_culture;

    [Theory]
    [InlineData(2.0, "Gram", "Zero", "2000 gram")]
    [InlineData(2.0, "Lbmass", "Three", "4.409 lbmass")]
    [InlineData(2.0, "Slug", "Four", "0.1370 slug")]
    [InlineData(1.23456, "Kilogram", "One", "1.2 kg")]
    // With no document to ask, DocumentSettings means kilograms with three digits.
    [InlineData(1.23456, "DocumentSettings", "DocumentSettings", "1.235 kg")]
    public void FormatKilograms_ConvertsAndRounds(double kilograms, string unit, string precision, string expected)
    {
        // (The option enums are internal, so the cases name them.)
        Assert.Equal(expected, MassDisplayFormatter.FormatKilograms(kilograms,
            (MassDisplayUnitOption)Enum.Parse(typeof(MassDisplayUnitOption), unit),
            (MassDisplayPrecisionOption)Enum.Parse(typeof(MassDisplayPrecisionOption), precision)));
    }

    [Fact]
    public void FormatMassConversions_ListsEveryUnitWithTheGivenDigits()
    {
        // For 1.5 kg with 2 digits, each line starts with two spaces; for example 1.5 × 1000 gives
        // "1500.00 gram". The lines come in kg, lbmass, slug, gram order, and splitting on both
        // newline forms lets either line ending pass.
        string text = MassDisplayFormatter.FormatMassConversions(1.5, 2);

        Assert.Equal(
            new[] { "  1.50 kg", "  3.31 lbmass", "  0.10 slug", "  1500.00 gram" },
            text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
    }
}
