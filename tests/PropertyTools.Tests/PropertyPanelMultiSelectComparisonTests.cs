/*
 * Checks that PropertyPanelMultiSelectComparison.MergeMultiSelectValues, given one property list
 * per selected document, turns a property whose text differs between them into "*varies*" and
 * keeps one whose text is equal. The merged values come out in the order of the inputs'
 * properties.
 */
using System.Collections.Generic;
using PropertyTools.Configuration;
using PropertyTools.UI;

namespace PropertyTools.Tests;

public sealed class PropertyPanelMultiSelectComparisonTests
{
    [Fact]
    public void Merge_DifferingValuesVary_EqualValuesStay()
    {
        var first = new[] { Text(1, "Part Number", "A-100"), Text(2, "Vendor", "ACME") };
        var second = new[] { Text(1, "Part Number", "A-200"), Text(2, "Vendor", "ACME") };

        IReadOnlyList<PropertyPanelPropertyValue> merged =
            PropertyPanelMultiSelectComparison.MergeMultiSelectValues(new[] { first, second });

        Assert.Equal(new[] { "*varies*", "ACME" }, merged.Select(v => v.TextValue).ToArray());
    }

    /// <summary>
    /// Builds a text property that exists and is editable, optional, blank-allowed and without
    /// lists or linked lists, so only the id, name and TextValue vary between calls; the name is
    /// used as both name and display name.
    /// </summary>
    private static PropertyPanelPropertyValue Text(int id, string name, string value) =>
        new(id, name, name, PropertyPanelPropertyType.Text, IsCustom: false, IsReadOnly: false, IsMandatory: false,
            Exists: true, TextValue: value, BoolValue: false, HasList: false, ListOnly: false, AllowBlank: true,
            ListValues: Array.Empty<string>(), ListItems: Array.Empty<PropertyPanelListItemDefinition>(),
            HasLinkedList: false, LinkedListPropertyName: null, LinkedListPropertyId: null,
            LinkedListMappings: Array.Empty<PropertyPanelLinkedListMapping>(),
            LinkedListValuesById: new Dictionary<int, IReadOnlyList<string>>(),
            LinkedListItemsById: new Dictionary<int, IReadOnlyList<PropertyPanelListItemDefinition>>(),
            LinkedListOnlyById: new Dictionary<int, bool>(),
            ExpressionText: string.Empty, Tooltip: string.Empty);
}
