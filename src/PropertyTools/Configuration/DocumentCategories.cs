using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Drawing;

namespace PropertyTools.Configuration;

/// <summary>
/// Reads and writes configurable document categories from the shared XML document.
/// </summary>
internal static class DocumentCategoriesSerializer
{
    public static IReadOnlyList<DocumentCategoryDefinition> ReadDocumentCategories(XDocument configurationDocument)
    {
        // A missing DocCategory element means categories were never configured, so the four
        // built-in defaults are returned. This differs from an existing DocCategory with no
        // Categories child, which yields an empty list.
        XElement docCategoryRoot = configurationDocument.Root?.Element("DocCategory");
        if (docCategoryRoot == null)
        {
            return new List<DocumentCategoryDefinition>
            {
                new() { Id = 1, Name = "Part", SortOrder = 0, Rules = new List<DocumentCategoryRule> { new() { Id = 1, SourceType = "File extension", Operator = DocumentCategoryRuleOperators.Is, Value = "ipt" } } },
                new() { Id = 2, Name = "Assembly", SortOrder = 1, Rules = new List<DocumentCategoryRule> { new() { Id = 1, SourceType = "File extension", Operator = DocumentCategoryRuleOperators.Is, Value = "iam" } } },
                new() { Id = 3, Name = "Drawing", SortOrder = 2, Rules = new List<DocumentCategoryRule> { new() { Id = 1, SourceType = "File extension", Operator = DocumentCategoryRuleOperators.Is, Value = "idw/dwg" } } },
                new() { Id = 4, Name = "Virtual", SortOrder = 3, Rules = new List<DocumentCategoryRule> { new() { Id = 1, SourceType = "Special", Operator = DocumentCategoryRuleOperators.Is, Value = "Virtual" } } },
            };
        }

        XElement categoriesRoot = docCategoryRoot.Element("Categories");
        if (categoriesRoot == null)
        {
            // Returns an empty list rather than the defaults, so that a user who saved an empty
            // list keeps it.
            return Array.Empty<DocumentCategoryDefinition>();
        }

        List<DocumentCategoryDefinition> definitions = new();
        int fallbackCategoryId = 1;
        int fallbackSortOrder = 0;
        foreach (XElement categoryElement in categoriesRoot.Elements("Category"))
        {
            string name = categoryElement.Attribute("Name")?.Value?.Trim();
            // A category without a usable name is skipped entirely, along with its rules and
            // groups, and it consumes no fallback id or sort order.
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            // Fallback ids count up from 1 independently of parsed ids, so they can collide with
            // explicit ones. For example, an explicit Id="1" followed by a category with no Id
            // gives two categories with id 1.
            int id = int.TryParse(categoryElement.Attribute("Id")?.Value, out int parsedId)
                ? parsedId
                : fallbackCategoryId++;
            // A missing or invalid SortOrder takes the next fallback value, counting from 0 among
            // such categories only.
            int sortOrder = int.TryParse(categoryElement.Attribute("SortOrder")?.Value, out int parsedSortOrder)
                ? parsedSortOrder
                : fallbackSortOrder++;

            Color? baseAccent = ParseHexColor(categoryElement.Attribute("AccentColor")?.Value);
            // Light and dark accents fall back to the base accent when absent or unparsable, so a
            // category with only AccentColor gets the same colour in both themes.
            Color? lightAccent = ParseHexColor(categoryElement.Attribute("LightAccentColor")?.Value) ?? baseAccent;
            Color? darkAccent = ParseHexColor(categoryElement.Attribute("DarkAccentColor")?.Value) ?? baseAccent;

            DocumentCategoryDefinition definition = new()
            {
                Id = id,
                Name = name,
                SortOrder = sortOrder,
                AccentColor = baseAccent,
                LightAccentColor = lightAccent,
                DarkAccentColor = darkAccent,
            };

            int fallbackRuleId = 1;
            foreach (XElement ruleElement in categoryElement.Elements("Rule"))
            {
                // Rule ids fall back per category, restarting at 1 for each category.
                int ruleId = int.TryParse(ruleElement.Attribute("Id")?.Value, out int parsedRuleId)
                    ? parsedRuleId
                    : fallbackRuleId++;

                definition.Rules.Add(new DocumentCategoryRule
                {
                    Id = ruleId,
                    SourceType = ruleElement.Attribute("SourceType")?.Value ?? "File extension",
                    PropertyName = ruleElement.Attribute("PropertyName")?.Value ?? string.Empty,
                    Operator = ruleElement.Attribute("Operator")?.Value ?? DocumentCategoryRuleOperators.Is,
                    Value = ruleElement.Attribute("Value")?.Value ?? string.Empty,
                });
            }

            foreach (XElement groupElement in categoryElement.Elements("Group"))
            {
                // Group elements whose Id is missing or not an integer are dropped silently.
                if (int.TryParse(groupElement.Attribute("Id")?.Value, out int groupId))
                {
                    definition.GroupIds.Add(groupId);
                }
            }

            definitions.Add(definition);
        }

        // Orders by SortOrder with Id as the tie-breaker, so equal or duplicate sort orders still
        // give a repeatable order.
        definitions.Sort((left, right) =>
        {
            int compare = left.SortOrder.CompareTo(right.SortOrder);
            return compare != 0 ? compare : left.Id.CompareTo(right.Id);
        });

        // Renumbers sort orders to 0..n-1 after sorting. For example, stored orders 5, 2, 9 become
        // 1, 0, 2.
        for (int index = 0; index < definitions.Count; index++)
        {
            definitions[index].SortOrder = index;
        }

        return definitions;
    }

    /// <summary>
    /// Replaces the whole Categories element. Passing null or an empty list leaves DocCategory
    /// present but with no Categories child, which a later read returns as an empty list rather
    /// than the defaults.
    /// </summary>
    public static void SetDocumentCategories(XDocument configurationDocument, IReadOnlyList<DocumentCategoryDefinition> definitions)
    {
        XElement configurationRoot = configurationDocument.Root;
        if (configurationRoot == null)
        {
            // A document without a root element is left unchanged.
            return;
        }

        XElement docCategoryRoot = configurationRoot.Element("DocCategory");
        if (docCategoryRoot == null)
        {
            docCategoryRoot = new XElement("DocCategory");
            configurationRoot.Add(docCategoryRoot);
        }

        // Removed before the empty check so that saving no categories actually clears the old
        // ones.
        docCategoryRoot.Element("Categories")?.Remove();

        if (definitions == null || definitions.Count == 0)
        {
            return;
        }

        XElement categoriesRoot = new("Categories");
        for (int index = 0; index < definitions.Count; index++)
        {
            DocumentCategoryDefinition definition = definitions[index];
            XElement categoryElement = new(
                "Category",
                new XAttribute("Id", definition.Id),
                new XAttribute("Name", definition.Name?.Trim() ?? string.Empty),
                new XAttribute("SortOrder", index));

            if (definition.LightAccentColor is { } lightAccent)
            {
                // Colours are written as #RRGGBB. The alpha channel is not stored.
                categoryElement.SetAttributeValue("LightAccentColor", $"#{lightAccent.R:X2}{lightAccent.G:X2}{lightAccent.B:X2}");
            }

            if (definition.DarkAccentColor is { } darkAccent)
            {
                categoryElement.SetAttributeValue("DarkAccentColor", $"#{darkAccent.R:X2}{darkAccent.G:X2}{darkAccent.B:X2}");
            }

            // AccentColor is written when it is set, or otherwise when light and dark are set and
            // equal. In the second case the light colour is used, so a read sees the same base
            // colour.
            if (definition.AccentColor is { } accentColor ||
                (definition.LightAccentColor is { } fallbackLightAccent && definition.LightAccentColor.Equals(definition.DarkAccentColor)))
            {
                Color resolvedAccent = definition.AccentColor ?? definition.LightAccentColor!.Value;
                categoryElement.SetAttributeValue("AccentColor", $"#{resolvedAccent.R:X2}{resolvedAccent.G:X2}{resolvedAccent.B:X2}");
            }

            foreach (DocumentCategoryRule rule in definition.Rules)
            {
                categoryElement.Add(new XElement(
                    "Rule",
                    new XAttribute("Id", rule.Id),
                    new XAttribute("SourceType", rule.SourceType),
                    new XAttribute("PropertyName", rule.PropertyName ?? string.Empty),
                    new XAttribute("Operator", string.IsNullOrWhiteSpace(rule.Operator) ? DocumentCategoryRuleOperators.Is : rule.Operator),
                    new XAttribute("Value", string.IsNullOrWhiteSpace(rule.Value) ? string.Empty : rule.Value)));
            }

            foreach (int groupId in definition.GroupIds)
            {
                categoryElement.Add(new XElement("Group", new XAttribute("Id", groupId)));
            }

            categoriesRoot.Add(categoryElement);
        }

        docCategoryRoot.Add(categoriesRoot);
    }

    private static Color? ParseHexColor(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return null;
        }

        try
        {
            // A leading # is added when absent, so "FF8800" and "#FF8800" parse alike. Any parse
            // failure gives null, which the reader treats as no colour.
            return ColorTranslator.FromHtml(hex.StartsWith('#') ? hex : "#" + hex);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Represents a configurable document category with an ordered set of matching rules.
/// </summary>
public class DocumentCategoryDefinition
{
    /// <summary>
    /// Gets or sets the stable identifier of the category.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets the display name of the category.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Gets or sets the persisted sort order.
    /// </summary>
    public int SortOrder { get; set; }

    /// <summary>
    /// Gets or sets the category-specific accent color.
    /// </summary>
    public Color? AccentColor { get; set; }

    /// <summary>
    /// Gets or sets the accent color used when the host UI is in light mode.
    /// </summary>
    public Color? LightAccentColor { get; set; }

    /// <summary>
    /// Gets or sets the accent color used when the host UI is in dark mode.
    /// </summary>
    public Color? DarkAccentColor { get; set; }

    /// <summary>
    /// Gets or sets the ordered set of rules evaluated for the category.
    /// </summary>
    public List<DocumentCategoryRule> Rules { get; set; } = new();

    /// <summary>
    /// Gets or sets the group ids currently assigned to the category.
    /// </summary>
    public List<int> GroupIds { get; set; } = new();

    /// <summary>
    /// Copies the Rules and GroupIds lists, and each rule through its own Clone, so editing the
    /// clone's collections leaves the source unaffected.
    /// </summary>
    public DocumentCategoryDefinition Clone()
    {
        return new DocumentCategoryDefinition
        {
            Id = Id,
            Name = Name,
            SortOrder = SortOrder,
            Rules = Rules.ConvertAll(r => r.Clone()),
            GroupIds = new List<int>(GroupIds),
            AccentColor = AccentColor,
            LightAccentColor = LightAccentColor,
            DarkAccentColor = DarkAccentColor,
        };
    }
}

/// <summary>
/// Represents a stable category assignment rule evaluated against document properties.
/// </summary>
public class DocumentCategoryRule
{
    /// <summary>
    /// Gets or sets the stable identifier of the rule within its parent category.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets the rule source type (for example File extension, iProperty, or Special).
    /// </summary>
    public string SourceType { get; set; }

    /// <summary>
    /// Gets or sets the source-specific property name used by the rule, such as an iProperty name.
    /// </summary>
    public string PropertyName { get; set; }

    /// <summary>
    /// Gets or sets the operator applied after the source value is evaluated.
    /// </summary>
    public string Operator { get; set; }

    /// <summary>
    /// Gets or sets the comparison value persisted for the rule.
    /// </summary>
    public string Value { get; set; }

    public DocumentCategoryRule Clone()
    {
        return new DocumentCategoryRule
        {
            Id = Id,
            SourceType = SourceType,
            PropertyName = PropertyName,
            Operator = Operator,
            Value = Value,
        };
    }
}

/// <summary>
/// Provides stable identifiers for supported document category rule operators.
/// </summary>
public static class DocumentCategoryRuleOperators
{
    /// <summary>
    /// Matches the resolved text value exactly.
    /// </summary>
    public const string Is = "Is";

    /// <summary>
    /// Matches values that are not an exact match for the resolved text value.
    /// </summary>
    public const string IsNot = "Is not";

    /// <summary>
    /// Matches when the requested property or file extension exists.
    /// </summary>
    public const string Exists = "Exists";

    /// <summary>
    /// Matches when the requested property or file extension does not exist.
    /// </summary>
    public const string DoesNotExist = "Do not exist";

    /// <summary>
    /// The comparison ignores case, so "exists" and "DO NOT EXIST" both count as existence
    /// operators.
    /// </summary>
    public static bool IsExistenceOperator(string operatorName)
    {
        return string.Equals(operatorName, Exists, StringComparison.OrdinalIgnoreCase)
               || string.Equals(operatorName, DoesNotExist, StringComparison.OrdinalIgnoreCase);
    }
}
