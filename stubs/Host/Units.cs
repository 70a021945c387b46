// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's UnitsOfMeasure: a
// document's length and mass display units and precision, value-to-text formatting, and text-to-value parsing.
// Values are in the host's database units: centimetres, kilograms, radians.
using System.Globalization;
using Inventor;

namespace StandInHost;

/// <summary>A unit the stand-in knows: its symbol, the host's enum name for it, its kind and its size in database units.</summary>
public sealed class HostUnit
{
    public HostUnit(string symbol, string enumName, string kind, double factor)
    {
        Symbol = symbol;
        EnumName = enumName;
        Kind = kind;
        Factor = factor;
    }

    public string Symbol { get; }

    public string EnumName { get; }

    /// <summary>"length", "mass", "angle" or "unitless".</summary>
    public string Kind { get; }

    /// <summary>The size of one unit in database units.</summary>
    public double Factor { get; }

    public override string ToString() => Symbol;

    public static readonly HostUnit[] All =
    {
        new("mm", "kMillimeterLengthUnits", "length", 0.1),
        new("cm", "kCentimeterLengthUnits", "length", 1.0),
        new("m", "kMeterLengthUnits", "length", 100.0),
        new("in", "kInchLengthUnits", "length", 2.54),
        new("ft", "kFootLengthUnits", "length", 30.48),
        new("kg", "kKilogramMassUnits", "mass", 1.0),
        new("g", "kGramMassUnits", "mass", 0.001),
        new("lbmass", "kLbMassMassUnits", "mass", 0.45359237),
        new("slug", "kSlugMassUnits", "mass", 14.5939029),
        new("deg", "kDegreeAngleUnits", "angle", Math.PI / 180.0),
        new("rad", "kRadianAngleUnits", "angle", 1.0),
        new("ul", "kUnitlessUnits", "unitless", 1.0),
    };

    /// <summary>By symbol ("mm", "kg"; "lb" for lbmass) or enum name; null when unknown.</summary>
    public static HostUnit? Find(string? name)
    {
        string key = (name ?? string.Empty).Trim();
        if (key == "lb")
        {
            key = "lbmass";
        }

        return All.FirstOrDefault(unit => unit.Symbol == key || unit.EnumName == key);
    }
}

public class HostUnitsOfMeasure : UnitsOfMeasure
{
    private readonly HostDocument m_document;
    private HostUnit m_length = HostUnit.Find("mm")!;
    private HostUnit m_mass = HostUnit.Find("kg")!;
    private int m_lengthPrecision = 3;
    private int m_massPrecision = 3;

    internal HostUnitsOfMeasure(HostDocument document)
    {
        m_document = document;
    }

    public ObjectTypeEnum Type => HostErrors.Named<ObjectTypeEnum>("kUnitsOfMeasureObject");

    /// <summary>The document's length unit; reported as kDefaultDisplayLengthUnits while the declarations lack its own name.</summary>
    public UnitsTypeEnum LengthUnits
    {
        get => HostErrors.NamedOr(m_length.EnumName, UnitsTypeEnum.kDefaultDisplayLengthUnits);
        set
        {
            if (HostUnit.Find(value.ToString()) is { Kind: "length" } unit)
            {
                Change(ref m_length, unit);
            }
        }
    }

    public HostUnit LengthUnit => m_length;

    public HostUnit MassUnit => m_mass;

    /// <summary>Read late-bound by the add-in (its text names the unit, e.g. kKilogramMassUnits).</summary>
    public object MassUnits => Enum.TryParse(m_mass.EnumName, out UnitsTypeEnum named) ? named : m_mass.EnumName;

    /// <summary>Read late-bound by the add-in (its text names the digits, e.g. kThreeDecimalPlacesPrecision).</summary>
    public object MassDisplayPrecision => (CustomPropertyPrecisionEnum)m_massPrecision;

    public int LengthDisplayPrecision => m_lengthPrecision;

    public int MassPrecision => m_massPrecision;

    /// <summary>The unit a specifier names: a UnitsTypeEnum (the kDefaultDisplay* ones mean this document's units) or a unit text.</summary>
    public HostUnit ResolveUnit(object UnitsSpecifier)
    {
        string name = UnitsSpecifier?.ToString() ?? string.Empty;
        return name switch
        {
            "kDefaultDisplayLengthUnits" => m_length,
            "kDefaultDisplayMassUnits" => m_mass,
            "kDefaultDisplayAngleUnits" or "kDefaultDisplayAngularUnits" => HostUnit.Find("deg")!,
            _ => HostUnit.Find(name) ?? throw HostErrors.InvalidArgument($"Unknown units '{name}'."),
        };
    }

    /// <summary>Formats a database value in the given units with the document's precision, e.g. "2.000 mm".</summary>
    public string GetStringFromValue(double Value, object UnitsSpecifier)
    {
        HostUnit unit = ResolveUnit(UnitsSpecifier);
        int digits = unit.Kind switch
        {
            "mass" => m_massPrecision,
            "angle" => 2,
            _ => m_lengthPrecision,
        };
        string number = (Value / unit.Factor).ToString("F" + digits, CultureInfo.CurrentCulture);
        return unit.Kind == "unitless" ? number : number + " " + unit.Symbol;
    }

    internal void Load(string? length, string? mass, int? lengthPrecision, int? massPrecision)
    {
        m_length = HostUnit.Find(length) is { Kind: "length" } l ? l : m_length;
        m_mass = HostUnit.Find(mass) is { Kind: "mass" } m ? m : m_mass;
        m_lengthPrecision = lengthPrecision ?? m_lengthPrecision;
        m_massPrecision = massPrecision ?? m_massPrecision;
    }

    private void Change<T>(ref T field, T value)
    {
        if (!EqualityComparer<T>.Default.Equals(field, value))
        {
            field = value;
            m_document.MarkChanged();
        }
    }
}

/// <summary>
/// Evaluates parameter expressions: numbers with optional units, other parameters by name, + - * / and parentheses.
/// A bare number is in the expression's own units. The result is in database units.
/// </summary>
public static class ExpressionEvaluator
{
    public static double Evaluate(string expression, HostUnit unit, Func<string, double?> parameter)
    {
        var parser = new Parser(expression ?? string.Empty, unit, parameter);
        double value = parser.Sum();
        parser.SkipSpaces();
        if (!parser.AtEnd)
        {
            throw HostErrors.InvalidArgument($"Cannot read the expression '{expression}'.");
        }

        return value;
    }

    private sealed class Parser
    {
        private readonly string m_text;
        private readonly HostUnit m_unit;
        private readonly Func<string, double?> m_parameter;
        private int m_position;

        public Parser(string text, HostUnit unit, Func<string, double?> parameter)
        {
            m_text = text;
            m_unit = unit;
            m_parameter = parameter;
        }

        public bool AtEnd => m_position >= m_text.Length;

        public void SkipSpaces()
        {
            while (!AtEnd && char.IsWhiteSpace(m_text[m_position]))
            {
                m_position++;
            }
        }

        public double Sum()
        {
            double value = Product();
            while (true)
            {
                SkipSpaces();
                if (Accept('+'))
                {
                    value += Product();
                }
                else if (Accept('-'))
                {
                    value -= Product();
                }
                else
                {
                    return value;
                }
            }
        }

        private double Product()
        {
            double value = Factor();
            while (true)
            {
                SkipSpaces();
                if (Accept('*'))
                {
                    // A scale factor is unitless: undo the database conversion of one side.
                    value = value * Factor() / m_unit.Factor;
                }
                else if (Accept('/'))
                {
                    value = value / Factor() * m_unit.Factor;
                }
                else
                {
                    return value;
                }
            }
        }

        private double Factor()
        {
            SkipSpaces();
            if (Accept('-'))
            {
                return -Factor();
            }

            if (Accept('('))
            {
                double inner = Sum();
                SkipSpaces();
                if (!Accept(')'))
                {
                    throw HostErrors.InvalidArgument($"Missing ')' in '{m_text}'.");
                }

                return inner;
            }

            int start = m_position;
            while (!AtEnd && (char.IsDigit(m_text[m_position]) || m_text[m_position] == '.'))
            {
                m_position++;
            }

            if (m_position > start)
            {
                double number = double.Parse(m_text.Substring(start, m_position - start), CultureInfo.InvariantCulture);
                SkipSpaces();
                string word = Word(peek: true);
                if (HostUnit.Find(word) is { } unit)
                {
                    Word(peek: false);
                    return number * unit.Factor;
                }

                return number * m_unit.Factor;
            }

            string name = Word(peek: false);
            if (name.Length > 0 && m_parameter(name) is { } value)
            {
                return value;
            }

            throw HostErrors.InvalidArgument($"Cannot read '{(name.Length > 0 ? name : m_text)}' in the expression '{m_text}'.");
        }

        private string Word(bool peek)
        {
            int end = m_position;
            while (end < m_text.Length && (char.IsLetterOrDigit(m_text[end]) || m_text[end] == '_'))
            {
                end++;
            }

            string word = m_text.Substring(m_position, end - m_position);
            if (!peek)
            {
                m_position = end;
            }

            return word;
        }

        private bool Accept(char c)
        {
            if (!AtEnd && m_text[m_position] == c)
            {
                m_position++;
                return true;
            }

            return false;
        }
    }
}
