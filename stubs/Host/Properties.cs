// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's iProperties:
// PropertySets (the four standard sets every document has, plus any added), PropertySet (indexer by name that
// throws when missing, Add for custom properties) and Property (Name, Value, and the late-bound Expression:
// "=text <Other Property> text" is evaluated against the document's other properties).
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using Inventor;

namespace StandInHost;

/// <summary>What owns a PropertySets: a document or a virtual component.</summary>
public interface IPropertyOwner
{
    HostPropertySets PropertySets { get; }

    /// <summary>Called after any property value, expression or membership change.</summary>
    void OnPropertyChanged(HostProperty? property);
}

public class HostPropertySets : PropertySets
{
    public const string SummaryInformation = "Summary Information";
    public const string DocumentSummaryInformation = "Document Summary Information";
    public const string DesignTracking = "Design Tracking Properties";
    public const string UserDefined = "Inventor User Defined Properties";

    /// <summary>The standard sets: name, internal name (format id), display name, and the properties each always has.</summary>
    internal static readonly (string Name, string InternalName, string DisplayName, string[] Properties)[] Standard =
    {
        (SummaryInformation, "{F29F85E0-4FF9-1068-AB91-08002B27B3D9}", "Summary Information",
            new[] { "Title", "Subject", "Author", "Keywords", "Comments", "Last Saved By", "Revision Number" }),
        (DocumentSummaryInformation, "{D5CDD502-2E9C-101B-9397-08002B2CF9AE}", "Document Summary Information",
            new[] { "Category", "Manager", "Company" }),
        // The stand-in's own format id for this set.
        (DesignTracking, "{6C1F0C52-6F5B-4C8E-9A52-0D5A3E1F7B10}", "Design Tracking Properties",
            new[] { "Part Number", "Description", "Stock Number", "Project", "Designer", "Engineer", "Cost Center",
                    "Vendor", "Material", "Catalog Web Link", "Standard", "Specification" }),
        (UserDefined, "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}", "User Defined Properties", Array.Empty<string>()),
    };

    internal readonly List<HostPropertySet> Items = new();

    internal HostPropertySets(IPropertyOwner owner)
    {
        Owner = owner;
        foreach (var standard in Standard)
        {
            var set = new HostPropertySet(this, standard.Name, standard.InternalName, standard.DisplayName, isStandard: true);
            foreach (string name in standard.Properties)
            {
                set.AddProperty(name, string.Empty, isStandard: true);
            }

            Items.Add(set);
        }
    }

    public IPropertyOwner Owner { get; }

    public int Count => Items.Count;

    /// <summary>By name, internal name or 1-based number; throws when missing.</summary>
    public PropertySet this[object Index] =>
        Index is string key && Items.FirstOrDefault(set => string.Equals(set.InternalName, key, StringComparison.OrdinalIgnoreCase)) is { } byId
            ? byId
            : HostErrors.Find(Items, Index, set => set.Name, "PropertySets");

    public PropertySet Add(string Name, object InternalName = null!)
    {
        Placement.EnsureUnique(Items, set => set.Name, Name, "property set");
        string internalName = HostErrors.IsMissing(InternalName) ? Guid.NewGuid().ToString("B").ToUpperInvariant() : InternalName.ToString();
        var set = new HostPropertySet(this, Name, internalName, Name, isStandard: false);
        Items.Add(set);
        Owner.OnPropertyChanged(null);
        return set;
    }

    /// <summary>The first property of this name in any set (standard sets first); null when none.</summary>
    public HostProperty? FindProperty(string name) =>
        Items.SelectMany(set => set.Items).FirstOrDefault(property => string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The property's value as text, or "" when the set or property is missing.</summary>
    public string ValueText(string setName, string propertyName) =>
        Items.FirstOrDefault(set => set.Name == setName)?.Find(propertyName)?.ValueText ?? string.Empty;

    /// <summary>Sets a property, adding it to a non-standard set (such as the custom one) when it is missing.</summary>
    public void SetValue(string setName, string propertyName, object value)
    {
        var set = (HostPropertySet)this[setName];
        if (set.Find(propertyName) is { } property)
        {
            property.Value = value;
        }
        else
        {
            set.Add(value, propertyName);
        }
    }

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
}

public class HostPropertySet : PropertySet
{
    private readonly HostPropertySets m_owner;
    internal readonly List<HostProperty> Items = new();

    internal HostPropertySet(HostPropertySets owner, string name, string internalName, string displayName, bool isStandard)
    {
        m_owner = owner;
        Name = name;
        InternalName = internalName;
        DisplayName = displayName;
        IsStandard = isStandard;
    }

    public string Name { get; }
    public string InternalName { get; }
    public string DisplayName { get; }

    /// <summary>True for the three built-in sets whose properties are fixed (not the custom set).</summary>
    public bool IsStandard { get; }

    public bool IsCustom => !IsStandard || Name == HostPropertySets.UserDefined;

    public int Count => Items.Count;

    internal IPropertyOwner Owner => m_owner.Owner;

    /// <summary>By name or 1-based number; throws when the property is missing (the add-in relies on that).</summary>
    public Property this[object Index] => HostErrors.Find(Items, Index, property => property.Name, $"Property set '{Name}'");

    public HostProperty? Find(string name) =>
        Items.FirstOrDefault(property => string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase));

    public Property Add(object PropValue, object Name = null!, object PropId = null!)
    {
        if (!IsCustom)
        {
            throw HostErrors.Failed($"Properties cannot be added to the built-in set '{this.Name}'.");
        }

        string name = HostErrors.IsMissing(Name) ? string.Empty : Name.ToString();
        if (name.Length == 0)
        {
            throw HostErrors.InvalidArgument("A custom property needs a name.");
        }

        if (Find(name) != null)
        {
            throw HostErrors.InvalidArgument($"Property set '{this.Name}' already has a property '{name}'.");
        }

        HostProperty property = AddProperty(name, HostErrors.IsMissing(PropValue) ? string.Empty : PropValue, isStandard: false);
        Owner.OnPropertyChanged(property);
        return property;
    }

    internal HostProperty AddProperty(string name, object value, bool isStandard)
    {
        var property = new HostProperty(this, name, value, isStandard);
        Items.Add(property);
        return property;
    }

    public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();

    public override string ToString() => Name;
}

public class HostProperty : Property
{
    private static readonly Regex s_reference = new("<([^<>]+)>", RegexOptions.Compiled);
    private object m_value;
    private string? m_expression;
    private int m_evaluating;

    internal HostProperty(HostPropertySet set, string name, object value, bool isStandard)
    {
        Set = set;
        Name = name;
        m_value = value;
        IsStandard = isStandard;
    }

    public HostPropertySet Set { get; }

    public string Name { get; }

    public string DisplayName => Name;

    /// <summary>True for the properties every document has in a standard set.</summary>
    public bool IsStandard { get; }

    /// <summary>Written by the add-in's panel; a Value with an expression is the expression's result.</summary>
    public object Value
    {
        get => m_expression != null && m_expression.StartsWith("=", StringComparison.Ordinal) ? Evaluate() : m_value;
        set
        {
            m_expression = null;
            m_value = value ?? string.Empty;
            Set.Owner.OnPropertyChanged(this);
        }
    }

    /// <summary>
    /// Read and written late-bound by the add-in. "=..." makes the value follow the text with each &lt;Name&gt;
    /// replaced by that property's value; any other text sets a literal value. Reads back the value's text when
    /// no expression was given.
    /// </summary>
    public string Expression
    {
        get => m_expression ?? ValueText;
        set
        {
            string text = value ?? string.Empty;
            if (text.StartsWith("=", StringComparison.Ordinal))
            {
                m_expression = text;
                Set.Owner.OnPropertyChanged(this);
            }
            else
            {
                Value = text;
            }
        }
    }

    /// <summary>True when the value follows an "=" expression.</summary>
    public bool HasExpression => m_expression != null;

    internal string? StoredExpression => m_expression;

    public string ValueText => Convert.ToString(Value, CultureInfo.CurrentCulture) ?? string.Empty;

    internal void Load(object value, string? expression)
    {
        m_value = value;
        m_expression = string.IsNullOrEmpty(expression) ? null : expression;
    }

    private string Evaluate()
    {
        if (m_evaluating > 0)
        {
            return "#circular reference";
        }

        m_evaluating++;
        try
        {
            return s_reference.Replace(m_expression!.Substring(1), match =>
                Set.Owner.PropertySets.FindProperty(match.Groups[1].Value.Trim())?.ValueText ?? match.Value);
        }
        finally
        {
            m_evaluating--;
        }
    }

    public override string ToString() => Name + " = " + ValueText;
}
