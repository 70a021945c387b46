// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's parameters: a
// definition's Parameters with its UserParameters (add by expression, indexer by name that throws when missing,
// delete), each Parameter's Expression and Value, and "exposed as property", which keeps a custom iProperty of
// the parameter's name in step with its value, formatted per its CustomPropertyFormat.
using System.Collections;
using System.Globalization;
using Inventor;

namespace StandInHost;

public class HostParameters : Parameters
{
    internal HostParameters(HostDocument document)
    {
        Document = document;
        Users = new HostUserParameters(this);
    }

    public HostDocument Document { get; }

    /// <summary>Parameters of the model itself (e.g. a sheet metal Thickness), not user parameters.</summary>
    internal readonly List<HostParameter> ModelParameters = new();

    public HostUserParameters Users { get; }

    public UserParameters UserParameters => Users;

    /// <summary>
    /// Only the model and user parameters kept here are counted. The host's collection also holds
    /// reference, derived and table parameters, which this stub does not model.
    /// </summary>
    public int Count => ModelParameters.Count + Users.Items.Count;

    /// <summary>Any parameter by name or 1-based number; throws when missing.</summary>
    public HostParameter this[object Index] => HostErrors.Find(All().ToList(), Index, parameter => parameter.Name, "Parameters");

    internal IEnumerable<HostParameter> All() => ModelParameters.Concat(Users.Items);

    internal double? ValueOf(string name) =>
        All().FirstOrDefault(parameter => string.Equals(parameter.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;

    internal HostParameter AddModelParameter(string name, string expression, HostUnit unit, Action<double>? onChanged = null)
    {
        var parameter = new HostParameter(this, name, unit, isUser: false, onChanged);
        parameter.SetExpression(expression, notify: false);
        ModelParameters.Add(parameter);
        return parameter;
    }

    /// <summary>Re-evaluates every parameter (one may refer to another) and refreshes exposed properties.</summary>
    internal void Recompute()
    {
        foreach (HostParameter parameter in All().ToList())
        {
            parameter.Reevaluate();
        }
    }

    public IEnumerator GetEnumerator() => All().ToList().GetEnumerator();
}

public class HostUserParameters : UserParameters
{
    private readonly HostParameters m_parameters;
    internal readonly List<HostParameter> Items = new();

    internal HostUserParameters(HostParameters parameters)
    {
        m_parameters = parameters;
    }

    public int Count => Items.Count;

    /// <summary>By name or 1-based number; throws when missing.</summary>
    public UserParameter this[object Index] => HostErrors.Find(Items, Index, parameter => parameter.Name, "UserParameters");

    /// <summary>UnitsSpecifier: a UnitsTypeEnum (kDefaultDisplayLengthUnits = the document's length unit) or a unit text.</summary>
    public UserParameter AddByExpression(string Name, string Expression, object UnitsSpecifier)
    {
        if (string.IsNullOrWhiteSpace(Name) || !Name.All(c => char.IsLetterOrDigit(c) || c == '_'))
        {
            throw HostErrors.InvalidArgument($"'{Name}' is not a valid parameter name.");
        }

        if (m_parameters.All().Any(parameter => string.Equals(parameter.Name, Name, StringComparison.OrdinalIgnoreCase)))
        {
            throw HostErrors.InvalidArgument($"A parameter named '{Name}' already exists.");
        }

        HostUnit unit = m_parameters.Document.Units.ResolveUnit(UnitsSpecifier);
        var parameter = new HostParameter(m_parameters, Name, unit, isUser: true, onChanged: null);
        parameter.SetExpression(Expression, notify: false);
        Items.Add(parameter);
        m_parameters.Document.MarkChanged(requiresUpdate: true);
        return parameter;
    }

    internal void Remove(HostParameter parameter) => Items.Remove(parameter);

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
}

public class HostParameter : Parameter, UserParameter
{
    private readonly HostParameters m_owner;
    private readonly Action<double>? m_onChanged;
    private string m_expression = "0";
    private bool m_exposed;

    internal HostParameter(HostParameters owner, string name, HostUnit unit, bool isUser, Action<double>? onChanged)
    {
        m_owner = owner;
        Name = name;
        Unit = unit;
        IsUserParameter = isUser;
        m_onChanged = onChanged;
        Format = new HostCustomPropertyFormat(this);
    }

    public string Name { get; }

    /// <summary>The Parameters collection the parameter belongs to.</summary>
    internal HostParameters Owner => m_owner;

    public HostUnit Unit { get; }

    public string Units => Unit.Symbol;

    public bool IsUserParameter { get; }

    public ObjectTypeEnum Type => HostErrors.Named<ObjectTypeEnum>(IsUserParameter ? "kUserParameterObject" : "kModelParameterObject");

    /// <summary>In database units (cm for lengths).</summary>
    public double Value { get; private set; }

    double Parameter.Value
    {
        get => Value;
        set => SetExpression((value / Unit.Factor).ToString("R", CultureInfo.InvariantCulture) + " " + Unit.Symbol, notify: true);
    }

    public string Expression
    {
        get => m_expression;
        set => SetExpression(value, notify: true);
    }

    public bool ExposedAsProperty
    {
        get => m_exposed;
        set
        {
            m_exposed = value;
            SyncProperty();
        }
    }

    public HostCustomPropertyFormat Format { get; }

    public CustomPropertyFormat CustomPropertyFormat => Format;

    public void Delete()
    {
        if (!IsUserParameter)
        {
            throw HostErrors.Failed($"Model parameter '{Name}' cannot be deleted.");
        }

        m_owner.Users.Remove(this);
        m_owner.Document.MarkChanged(requiresUpdate: true);
    }

    internal void SetExpression(string expression, bool notify)
    {
        double value = ExpressionEvaluator.Evaluate(expression, Unit, name =>
            string.Equals(name, Name, StringComparison.OrdinalIgnoreCase) ? null : m_owner.ValueOf(name));
        m_expression = expression;
        Value = value;
        m_onChanged?.Invoke(value);
        if (notify)
        {
            m_owner.Document.MarkChanged(requiresUpdate: true);
            m_owner.Recompute();
        }
        else
        {
            SyncProperty();
        }
    }

    internal void Reevaluate()
    {
        try
        {
            Value = ExpressionEvaluator.Evaluate(m_expression, Unit, name =>
                string.Equals(name, Name, StringComparison.OrdinalIgnoreCase) ? null : m_owner.ValueOf(name));
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // A parameter it refers to is gone: the host keeps the last value too.
        }

        SyncProperty();
    }

    /// <summary>The value as the exposed custom property shows it.</summary>
    public string FormattedValue
    {
        get
        {
            HostUnit unit = HostUnit.Find(Format.Units) ?? Unit;
            string number = (Value / unit.Factor).ToString("F" + (int)Format.Precision, CultureInfo.InvariantCulture);
            if (!Format.ShowTrailingZeros && number.Contains('.'))
            {
                number = number.TrimEnd('0').TrimEnd('.');
            }

            if (!Format.ShowLeadingZeros && number.StartsWith("0.", StringComparison.Ordinal))
            {
                number = number.Substring(1);
            }

            return Format.ShowUnitsString && unit.Kind != "unitless" ? number + " " + unit.Symbol : number;
        }
    }

    internal void SyncProperty()
    {
        if (!m_exposed)
        {
            return;
        }

        HostPropertySets sets = m_owner.Document.PropertySets;
        var custom = (HostPropertySet)sets[HostPropertySets.UserDefined];
        object value = Format.PropertyType == CustomPropertyTypeEnum.kTextPropertyType
            ? FormattedValue
            : (object)(Value / (HostUnit.Find(Format.Units) ?? Unit).Factor);
        if (custom.Find(Name) is { } property)
        {
            if (!Equals(property.Value, value))
            {
                property.Value = value;
            }
        }
        else
        {
            custom.Add(value, Name);
        }
    }

    public override string ToString() => $"{Name} = {m_expression}";
}

/// <summary>How an exposed parameter's custom property shows its value.</summary>
public class HostCustomPropertyFormat : CustomPropertyFormat
{
    private readonly HostParameter m_parameter;
    private CustomPropertyPrecisionEnum m_precision = CustomPropertyPrecisionEnum.kTwoDecimalPlacesPrecision;
    private CustomPropertyTypeEnum m_type = CustomPropertyTypeEnum.kTextPropertyType;
    private bool m_showLeadingZeros = true;
    private bool m_showTrailingZeros = true;
    private bool m_showUnits = true;
    private string m_units;

    internal HostCustomPropertyFormat(HostParameter parameter)
    {
        m_parameter = parameter;
        m_units = parameter.Unit.Symbol;
    }

    public CustomPropertyPrecisionEnum Precision
    {
        get => m_precision;
        set => Set(ref m_precision, value);
    }

    public CustomPropertyTypeEnum PropertyType
    {
        get => m_type;
        set => Set(ref m_type, value);
    }

    public bool ShowLeadingZeros
    {
        get => m_showLeadingZeros;
        set => Set(ref m_showLeadingZeros, value);
    }

    public bool ShowTrailingZeros
    {
        get => m_showTrailingZeros;
        set => Set(ref m_showTrailingZeros, value);
    }

    public bool ShowUnitsString
    {
        get => m_showUnits;
        set => Set(ref m_showUnits, value);
    }

    public string Units => m_units;

    /// <summary>The units the property shows ("mm", "cm", ...); must be of the parameter's kind.</summary>
    public void set_Units(object Units)
    {
        HostUnit unit = HostUnit.Find(Units?.ToString());
        if (unit == null || unit.Kind != m_parameter.Unit.Kind)
        {
            throw HostErrors.InvalidArgument($"'{Units}' are not {m_parameter.Unit.Kind} units.");
        }

        Set(ref m_units, unit.Symbol);
    }

    private void Set<T>(ref T field, T value)
    {
        field = value;
        m_parameter.SyncProperty();
    }
}
