/*
 * Lays out the panel's tool row and apply button, builds snapshots of property values from the row
 * editors, and refreshes rows whose drop-down items depend on another property's current value. It
 * also manages collapsing and expanding the two property groups, the inline badges that sit beside
 * each row label, and moving rows into and out of expression editing. The shared state is the list
 * in m_configuredPropertyRows, the values loaded into m_loadedValues, and the m_isLoading and
 * m_isRefreshingLinkedLists flags. Snapshots from BuildCurrentDefinedPropertyValues feed both the
 * linked-list refresh and the change detection. Rows in expression edit mode route editor text
 * into ExpressionText instead of TextValue.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows.Forms;
using System.Xml.Linq;
using Inventor;
using InvCommand    = Inventor.CommandTypesEnum;
using InvEnvironment = Inventor.EnvironmentTypesEnum;
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using DrawingColor = System.Drawing.Color;
using DrawingPoint = System.Drawing.Point;
using DrawingPointF = System.Drawing.PointF;
using DrawingSize = System.Drawing.Size;

namespace PropertyTools.UI;

internal sealed partial class PropertyPanelControl : UserControl
{
    /// <summary>
    /// Puts the update button at the left and the menu button at the right, and stretches the
    /// target-file label across the top row. It then centres either the scope toggle or the two
    /// radio buttons between the buttons. When the scope toggle is visible it takes the place of
    /// the radio buttons and the method returns early.
    /// </summary>
    private void UpdateToolPanelLayout()
    {
        if (m_toolPanel is null)
            return;

        const int rowY = 6;
        const int buttonY = 34;
        const int sideMargin = 2;
        var spacing = GroupSeparatorRowHeight;
        // The right edge is 8 px in from the client edge but never below 8, so a panel 300 px wide
        // gives 292 and a collapsed panel gives no negative coordinate.
        var toolPanelRight = Math.Max(8, m_toolPanel.ClientSize.Width - 8);

        if (m_updateButton is not null)
            m_updateButton.Location = new DrawingPoint(sideMargin, buttonY);

        if (m_menuButton is not null)
            m_menuButton.Location = new DrawingPoint(Math.Max(sideMargin, toolPanelRight - m_menuButton.Width), buttonY);

        if (m_targetFileLabel is not null)
        {
            m_targetFileLabel.Location = new DrawingPoint(8, rowY);
            // Leaves 8 px on each side but keeps the label at least 120 px wide, even in a
            // narrower panel.
            m_targetFileLabel.Width = Math.Max(120, m_toolPanel.ClientSize.Width - 16);
        }

        if (m_scopeToggle is not null && m_scopeToggle.Visible)
        {
            var scopeWidth = m_scopeToggle.PreferredSize.Width;
            var innerGap = spacing;
            var idealCenterStart = Math.Max(8, (m_toolPanel.ClientSize.Width - scopeWidth) / 2);
            var minSegmentStart = m_updateButton is not null ? m_updateButton.Right + innerGap : 8;
            var maxSegmentStart = m_menuButton is not null ? m_menuButton.Left - innerGap : toolPanelRight;
            // The centred start is clamped between the update and menu buttons. With width 300,
            // toggle 100, update Right 80, menu Left 260 and gap 10: ideal 100, min 90, max 250,
            // so the start is Min(100, Max(90, 150)) = 100. With a 200 px toggle the left bound
            // wins at 90 and the toggle overruns the right bound.
            var segmentStart = Math.Min(
                Math.Max(idealCenterStart, minSegmentStart),
                Math.Max(minSegmentStart, maxSegmentStart - scopeWidth));
            // Centres the toggle vertically on the update button; a taller toggle gives a negative
            // difference, which clamps to 0.
            var yOffset = m_updateButton is not null
                ? Math.Max(0, (m_updateButton.Height - m_scopeToggle.Height) / 2)
                : 0;
            m_scopeToggle.Location = new DrawingPoint(
                segmentStart,
                buttonY + yOffset + 3);

            return;
        }

        // The radio-button layout needs both buttons, so with either one missing nothing is moved.
        if (m_selectedComponentRadioButton is null || m_activeDocumentRadioButton is null)
            return;

        var selectedComponentWidth = m_selectedComponentRadioButton.PreferredSize.Width;
        var activeDocumentWidth = m_activeDocumentRadioButton.PreferredSize.Width;
        // The two radio buttons are treated as one segment: active document, then the gap, then
        // selected component. The segment is centred and clamped exactly like the scope toggle.
        var totalSegmentWidth = activeDocumentWidth + spacing + selectedComponentWidth;
        var centeredSegmentStart = Math.Max(8, (m_toolPanel.ClientSize.Width - totalSegmentWidth) / 2);
        var leftBoundary = m_updateButton is not null ? m_updateButton.Right + spacing : 8;
        var rightBoundary = m_menuButton is not null ? m_menuButton.Left - spacing : toolPanelRight;
        var clampedSegmentStart = Math.Min(
            Math.Max(centeredSegmentStart, leftBoundary),
            Math.Max(leftBoundary, rightBoundary - totalSegmentWidth));

        m_activeDocumentRadioButton.Location = new DrawingPoint(clampedSegmentStart, buttonY + 6);
        m_selectedComponentRadioButton.Location = new DrawingPoint(
            clampedSegmentStart + activeDocumentWidth + spacing,
            buttonY + 6);
    }

    /// <summary>
    /// Stretches the apply button across the bottom panel inside its padding and centres it
    /// vertically.
    /// </summary>
    private void UpdateButtonPositions()
    {
        if (m_bottomPanel is null || m_applyButton is null)
            return;

        var availableWidth = Math.Max(0, m_bottomPanel.ClientSize.Width - m_bottomPanel.Padding.Horizontal);
        var availableHeight = Math.Max(0, m_bottomPanel.ClientSize.Height - m_bottomPanel.Padding.Vertical);
        // A panel with no room left inside its padding gets a zero-size button at the padding
        // origin rather than negative bounds.
        if (availableWidth <= 0 || availableHeight <= 0)
        {
            m_applyButton.SetBounds(
                m_bottomPanel.Padding.Left,
                m_bottomPanel.Padding.Top,
                0,
                0);
            return;
        }

        // Uses the preferred height, raised to at least 24 and capped at the available height. For
        // example, 40 px available and a preferred 22 gives 24, placed 8 px below the top padding.
        var buttonHeight = Math.Min(
            Math.Max(
                24,
                m_applyButton.GetPreferredSize(new DrawingSize(availableWidth, availableHeight)).Height),
            availableHeight);
        var top = m_bottomPanel.Padding.Top + Math.Max(0, (availableHeight - buttonHeight) / 2);
        m_applyButton.SetBounds(m_bottomPanel.Padding.Left, top, availableWidth, buttonHeight);
    }

    /// <summary>
    /// Copies each row's Property with a record with-expression, so the stored row properties are
    /// left untouched. Editors are read in the order text box, tree drop-down, combo box, then the
    /// material pair, and the first one present wins. Rows with no editor keep their stored text.
    /// </summary>
    private IReadOnlyList<PropertyPanelPropertyValue> BuildCurrentDefinedPropertyValues()
    {
        // With no configured rows, the loaded values are returned, or an empty list when those are
        // null.
        if (m_configuredPropertyRows.Count == 0)
            return m_loadedValues.DefinedProperties ?? Array.Empty<PropertyPanelPropertyValue>();

        var values = new List<PropertyPanelPropertyValue>(m_configuredPropertyRows.Count);
        foreach (var row in m_configuredPropertyRows)
        {
            var textValue = row.Property.TextValue;
            var expressionText = row.Property.ExpressionText ?? string.Empty;

            if (row.TextBox is not null)
            {
                if (row.IsExpressionEditMode)
                    expressionText = row.TextBox.Text ?? string.Empty;
                else
                    textValue = row.TextBox.Text;
            }
            else if (row.TreeDropDown is not null)
            {
                if (row.IsExpressionEditMode)
                    expressionText = row.TreeDropDown.SelectedValue ?? string.Empty;
                else
                    textValue = row.TreeDropDown.SelectedValue;
            }
            else if (row.ComboBox is not null)
            {
                if (row.IsExpressionEditMode)
                    expressionText = row.ComboBox.Text ?? string.Empty;
                else
                    textValue = GetComboSelectedValue(row.ComboBox);
            }
            else if (row.MaterialLibraryComboBox is not null && row.MaterialComboBox is not null)
            {
                // A material row's value is encoded as "library|material", e.g. "Lib|Steel". It is
                // read this way even in expression edit mode.
                textValue = $"{GetComboSelectedValue(row.MaterialLibraryComboBox)}|{GetComboSelectedValue(row.MaterialComboBox)}";
            }

            // The check box state wins; rows without a check box keep their stored bool.
            var boolValue = row.CheckBox?.Checked ?? row.Property.BoolValue;

            values.Add(row.Property with
            {
                TextValue = textValue ?? string.Empty,
                BoolValue = boolValue,
                ExpressionText = expressionText,
            });
        }

        return values;
    }

    /// <summary>
    /// Resolves the name through SpecialPropertyCatalog and compares the catalog definition's name
    /// case-insensitively, so a null property or an unknown name gives false.
    /// </summary>
    private static bool IsBomStructureProperty(PropertyPanelPropertyValue property)
    {
        return property is not null
            && SpecialPropertyCatalog.TryGet(property.Name, out var definition)
            && string.Equals(definition.Name, "¤ BOM Structure", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMaterialSelectorProperty(PropertyPanelPropertyValue property)
    {
        return property is not null
            && SpecialPropertyCatalog.TryGet(property.Name, out var definition)
            && string.Equals(definition.Name, "¤ Material Selector", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Finds the first asset library whose display name matches case-insensitively and returns its
    /// material display names. Blank names are dropped and the rest are sorted case-insensitively.
    /// </summary>
    private static IReadOnlyList<string> GetMaterialNamesForLibrary(string libraryName)
    {
        if (string.IsNullOrWhiteSpace(libraryName))
            return Array.Empty<string>();

        try
        {
            var inventorApp = AddInServer.InventorApp;
            var libraries = inventorApp?.AssetLibraries;
            if (libraries is null)
            {
                return Array.Empty<string>();
            }

            // The Inventor collections are indexed from 1, so both loops run from 1 to Count
            // inclusive.
            for (int i = 1; i <= libraries.Count; i++)
            {
                var lib = libraries[i];
                if (string.Equals(lib?.DisplayName, libraryName, StringComparison.OrdinalIgnoreCase))
                {
                    var names = new List<string>();
                    var matAssets = lib.MaterialAssets;
                    for (int j = 1; j <= matAssets.Count; j++)
                    {
                        var mat = matAssets[j];
                        var name = mat?.DisplayName;
                        if (!string.IsNullOrWhiteSpace(name))
                            names.Add(name);
                    }
                    names.Sort(StringComparer.OrdinalIgnoreCase);
                    return names;
                }
            }
        }
        catch { }

        // A blank library name, no matching library, and any exception thrown during the lookup
        // all end with an empty list.
        return Array.Empty<string>();
    }

    /// <summary>
    /// A Yes/No property counts as edited only if the user touched it and either it does not exist
    /// yet or its bool differs, so toggling back to the loaded value is no change. Other types
    /// count only once m_hasUserEditedValues is set, and then compare expression and text
    /// ordinally, with null treated as empty.
    /// </summary>
    private bool HasUserEditedConfiguredProperty(PropertyPanelPropertyValue loadedValue, PropertyPanelPropertyValue currentValue)
    {
        if (loadedValue.Type == PropertyPanelPropertyType.YesNo)
        {
            return m_touchedDefinedYesNoPropertyIds.Contains(loadedValue.Id)
                && (!loadedValue.Exists || loadedValue.BoolValue != currentValue.BoolValue);
        }

        if (!m_hasUserEditedValues)
            return false;

        return !string.Equals(loadedValue.ExpressionText ?? string.Empty, currentValue.ExpressionText ?? string.Empty, StringComparison.Ordinal)
            || !string.Equals(loadedValue.TextValue ?? string.Empty, currentValue.TextValue ?? string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// Indexes the current values by Id, where a later duplicate overwrites an earlier one. Loaded
    /// properties with no current counterpart are skipped, and the first edited match returns true.
    /// </summary>
    private bool HasConfiguredPropertyChanges()
    {
        var currentValues = CurrentDefinedPropertyValues;
        var currentById = new Dictionary<int, PropertyPanelPropertyValue>(currentValues.Count);
        foreach (var currentValue in currentValues)
            currentById[currentValue.Id] = currentValue;

        foreach (var loadedValue in m_loadedValues.DefinedProperties)
        {
            if (currentById.TryGetValue(loadedValue.Id, out var matchingValue)
                && HasUserEditedConfiguredProperty(loadedValue, matchingValue))
                return true;
        }

        return false;
    }

    /// <summary>
    /// For each row that has a linked list and is not in expression mode, reads the source
    /// property's current value, picks the mapped list, and pushes it into the editor. The flag
    /// blocks re-entry from the change events these updates raise, and nothing runs while loading.
    /// The combo passed as changedEditor is not reset.
    /// </summary>
    private void RefreshLinkedListRowsFromEditors(Control? changedEditor)
    {
        if (m_isLoading || m_isRefreshingLinkedLists || m_configuredPropertyRows.Count == 0)
            return;

        m_isRefreshingLinkedLists = true;
        try
        {
            var currentValues = BuildCurrentDefinedPropertyValues();
            // The lookup is keyed by both Name and DisplayName, case-insensitively, so a link may
            // name either one.
            var valueLookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in currentValues)
            {
                if (!string.IsNullOrWhiteSpace(property.Name))
                    valueLookup[property.Name] = property.TextValue ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(property.DisplayName))
                    valueLookup[property.DisplayName] = property.TextValue ?? string.Empty;
            }

            var changedAny = false;
            // Rows are handled in list order. An auto-selected value is written back into the
            // lookup, so a row later in the list that is linked to it sees the new value in the
            // same pass. Earlier rows do not see it until the next refresh.
            for (var index = 0; index < m_configuredPropertyRows.Count; index++)
            {
                var row = m_configuredPropertyRows[index];
                if (!row.Property.HasLinkedList || row.IsExpressionEditMode)
                    continue;

                var linkedPropertyName = ResolveLinkedSourcePropertyName(currentValues, row.Property);
                if (string.IsNullOrWhiteSpace(linkedPropertyName))
                    continue;

                // A source that cannot be found is treated as an empty string, which still matches
                // a mapping whose Value is null or empty.
                var sourceValue = valueLookup.TryGetValue(linkedPropertyName, out var resolvedSourceValue)
                    ? resolvedSourceValue
                    : string.Empty;
                var oldItems = row.Property.ListItems;

                if (row.TreeDropDown is not null)
                {
                    var linkedListItems = ResolveLinkedListItems(row.Property, sourceValue, out var linkedListOnly);
                    // Lists are compared only by their sequence of item Ids.
                    var itemsChanged = !AreSameItemsList(oldItems, linkedListItems);
                    var leafValues = GetLeafValues(linkedListItems);
                    var updatedProperty = row.Property with
                    {
                        ListOnly = linkedListOnly,
                        ListValues = leafValues,
                        ListItems = linkedListItems,
                    };
                    row.Property = updatedProperty;
                    row.TreeDropDown.Tag = updatedProperty;
                    // Tree drop-downs are refreshed even when they are the changed editor, and
                    // each one reached sets changedAny.
                    row.TreeDropDown.SetItems(linkedListItems, updatedProperty.ListOnly);

                    // When items changed, auto-select the first leaf (mirrors ComboBox behaviour)
                    if (itemsChanged && linkedListOnly && leafValues.Count > 0)
                    {
                        // Selects the first leaf only when the list is list-only and actually
                        // changed, and records it so dependent rows cascade.
                        row.TreeDropDown.SelectedValue = leafValues[0];
                        UpdateValueLookup(valueLookup, updatedProperty, leafValues[0]);
                    }

                    changedAny = true;
                }
                else if (row.ComboBox is not null)
                {
                    var linkedListItems = ResolveLinkedListItems(row.Property, sourceValue, out var linkedListOnly);
                    var itemsChanged = !AreSameItemsList(oldItems, linkedListItems);
                    var leafValues = GetLeafValues(linkedListItems);
                    // When the items changed, the old text is dropped so a value from the previous
                    // list is not carried over.
                    var currentText = itemsChanged ? string.Empty : row.ComboBox.Text ?? string.Empty;
                    var updatedProperty = row.Property with
                    {
                        ListOnly = linkedListOnly,
                        ListValues = leafValues,
                        ListItems = linkedListItems,
                    };
                    row.Property = updatedProperty;
                    row.ComboBox.Tag = updatedProperty;
                    if (row.ComboBox is ApplyShortcutComboBox li)
                        li.HasCategoryItems = HasCategoryItems(linkedListItems);
                    var linkedCombo = row.ComboBox as ApplyShortcutComboBox;
                    // The expanded category ids are captured before the reset so that the rebuilt
                    // items keep the same categories open.
                    var expandedCats = linkedCombo?.ExpandedCategoryIds;

                    if (!ReferenceEquals(row.ComboBox, changedEditor))
                    {
                        // When the combo is open, the whole refresh is queued to run later with no
                        // changed editor. The row's Property is already updated, but its combo
                        // still shows the old items until then.
                        if (row.ComboBox.DroppedDown)
                        {
                            // Can't reset items while dropped down — defer until after dropdown closes.
                            BeginInvoke(new System.Action(() => RefreshLinkedListRowsFromEditors(null)));
                            continue;
                        }
                        ResetComboItems(row.ComboBox, GetComboListItems(updatedProperty, expandedCats));
                        row.ComboBox.DropDownStyle = updatedProperty.ListOnly
                            ? ComboBoxStyle.DropDownList
                            : ComboBoxStyle.DropDown;
                        if (updatedProperty.ListOnly && row.ComboBox.Items.Count > 0)
                        {
                            // A list-only combo falls back to its first leaf when the items
                            // changed or no text is left.
                            if (itemsChanged || string.IsNullOrEmpty(currentText))
                            {
                                currentText = GetFirstLeafComboValue(row.ComboBox);
                                UpdateValueLookup(valueLookup, updatedProperty, currentText);
                            }
                        }
                        // A free-text combo keeps its text unless the items changed, in which case
                        // the text is cleared.
                        SetComboText(row.ComboBox, currentText);
                        changedAny = true;
                    }
                }
            }

            // The apply state is refreshed only if some editor was actually updated.
            if (changedAny)
                UpdateApplyState();
        }
        finally
        {
            // Clearing the flag in finally keeps later refreshes possible even after an exception.
            m_isRefreshingLinkedLists = false;
        }
    }

    /// <summary>
    /// The first mapping whose Value equals the source case-insensitively, with null treated as
    /// empty, picks the list. No mappings or no match gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> ResolveLinkedListValues(PropertyPanelPropertyValue property, string sourceValue)
    {
        if (property.LinkedListMappings is null)
            return Array.Empty<string>();

        foreach (var mapping in property.LinkedListMappings)
        {
            if (!string.Equals(mapping.Value ?? string.Empty, sourceValue ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                continue;

            return property.ListValuesById(mapping.ListId);
        }

        return Array.Empty<string>();
    }

    /// <summary>
    /// Works like ResolveLinkedListValues but returns item definitions. It also reports whether the
    /// chosen list is list-only; listOnly stays false when nothing matches.
    /// </summary>
    private static IReadOnlyList<PropertyPanelListItemDefinition> ResolveLinkedListItems(PropertyPanelPropertyValue property, string sourceValue, out bool listOnly)
    {
        listOnly = false;
        if (property.LinkedListMappings is null)
            return Array.Empty<PropertyPanelListItemDefinition>();

        foreach (var mapping in property.LinkedListMappings)
        {
            if (!string.Equals(mapping.Value ?? string.Empty, sourceValue ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                continue;

            listOnly = property.ListOnlyById(mapping.ListId);
            return property.ListItemsById(mapping.ListId);
        }

        return Array.Empty<PropertyPanelListItemDefinition>();
    }

    /// <summary>
    /// A link by id wins when some current value has that Id and a non-blank name. Otherwise it
    /// falls back to the stored LinkedListPropertyName, or empty.
    /// </summary>
    private static string ResolveLinkedSourcePropertyName(IReadOnlyList<PropertyPanelPropertyValue> currentValues, PropertyPanelPropertyValue property)
    {
        if (property.LinkedListPropertyId.HasValue)
        {
            foreach (var current in currentValues)
            {
                if (current.Id == property.LinkedListPropertyId.Value && !string.IsNullOrWhiteSpace(current.Name))
                    return current.Name!;
            }
        }

        return property.LinkedListPropertyName ?? string.Empty;
    }

    /// <summary>
    /// Category items are skipped, null values become empty strings, and order is kept.
    /// </summary>
    private static IReadOnlyList<string> GetLeafValues(IReadOnlyList<PropertyPanelListItemDefinition> items)
    {
        if (items is null || items.Count == 0)
            return Array.Empty<string>();

        var leaves = new List<string>();
        foreach (var item in items)
        {
            if (!item.IsCategory)
                leaves.Add(item.Value ?? string.Empty);
        }

        return leaves;
    }

    /// <summary>
    /// Order-sensitive ordinal comparison; the same reference, including two nulls, counts as
    /// equal.
    /// </summary>
    private static bool AreStringListsEqual(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        if (ReferenceEquals(left, right))
            return true;

        if (left is null || right is null || left.Count != right.Count)
            return false;

        for (var index = 0; index < left.Count; index++)
        {
            if (!string.Equals(left[index], right[index], StringComparison.Ordinal))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Only item Ids are compared, in order, so changed text under the same Id still counts as the
    /// same list.
    /// </summary>
    private static bool AreSameItemsList(IReadOnlyList<PropertyPanelListItemDefinition> left, IReadOnlyList<PropertyPanelListItemDefinition> right)
    {
        if (ReferenceEquals(left, right))
            return true;

        if (left is null || right is null || left.Count != right.Count)
            return false;

        for (var index = 0; index < left.Count; index++)
        {
            if (left[index].Id != right[index].Id)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Writes under both keys, matching how RefreshLinkedListRowsFromEditors built the lookup.
    /// </summary>
    private static void UpdateValueLookup(
        Dictionary<string, string> valueLookup,
        PropertyPanelPropertyValue property,
        string newValue)
    {
        if (!string.IsNullOrWhiteSpace(property.Name))
            valueLookup[property.Name] = newValue;

        if (!string.IsNullOrWhiteSpace(property.DisplayName))
            valueLookup[property.DisplayName] = newValue;
    }

    /// <summary>
    /// When the group is expanded, the toggle button moves onto the first property label, because
    /// the header row shrinks to zero height. When collapsed, it goes back to table cell (0,
    /// headerRowIndex). An expanded group with no label leaves the button where it is.
    /// </summary>
    private void ReparentGroupButton(Button button, Label firstPropertyLabel, int headerRowIndex, bool expanded)
    {
        if (expanded && firstPropertyLabel is not null)
        {
            if (!ReferenceEquals(button.Parent, firstPropertyLabel))
            {
                m_propertyTable.Controls.Remove(button);
                firstPropertyLabel.Controls.Add(button);
                button.BringToFront();
            }

            return;
        }

        if (expanded || ReferenceEquals(button.Parent, m_propertyTable))
            return;

        button.Parent?.Controls.Remove(button);
        m_propertyTable.Controls.Add(button, 0, headerRowIndex);
    }

    private void SetGroupHeaderState(int rowIndex, bool expanded)
    {
        var styles = m_propertyTable.RowStyles;
        // An expanded group hides its header row (height 0); a collapsed one shows it at 28 px.
        styles[rowIndex].Height = expanded ? 0f : 28f;
    }

    /// <summary>
    /// Hides or shows both cells of the row and sets its height to 28 or 0 to match.
    /// </summary>
    private void SetGroupRowVisible(int rowIndex, bool visible)
    {
        var labelControl = m_propertyTable.GetControlFromPosition(0, rowIndex);
        var valueControl = m_propertyTable.GetControlFromPosition(1, rowIndex);
        if (labelControl is not null)
            labelControl.Visible = visible;
        if (valueControl is not null)
            valueControl.Visible = visible;

        var styles = m_propertyTable.RowStyles;
        styles[rowIndex].Height = visible ? 28f : 0f;
    }

    private void UpdateLabelResizeHandleBounds()
    {
        // Treats column 0's width as pixels and puts an 8 px handle just left of that boundary; a
        // width of 150.4 rounds to 150, so the handle starts at 142.
        var splitterX = (int)Math.Round(m_propertyTable.ColumnStyles[0].Width);
        var top = m_propertyTable.Top + 2;
        var height = Math.Max(24, m_propertyTable.Height - 4);
        m_labelResizeHandle.SetBounds(splitterX - 8, top, 8, height);
        m_labelResizeHandle.BringToFront();
    }

    private void PropertyTableHost_Resize(object? sender, EventArgs e)
    {
        // The label column width is settled first so the combo layout profile works from the new
        // column size.
        ApplyBestLabelColumnWidth();
        ApplyComboLayoutProfile();
        ScheduleLayoutRefresh();
    }

    private void RefreshGroupButtonImage(Button button, bool expanded, bool hovered)
    {
        // Each arrow source image is loaded once and then cached in its field.
        var src = expanded
            ? m_groupExpandedSourceImage ??= ThemeImageHelper.LoadResourceBitmap("Up.png")
            : m_groupCollapsedSourceImage ??= ThemeImageHelper.LoadResourceBitmap("Down.png");

        var target = hovered ? GetHoverIconColor() : GetGroupArrowRestColor();
        var old = button.Image;
        button.Image = ThemeImageHelper.CreateThemedBitmap(src, 16, target);
        // The previous image is disposed only after the button holds the new themed bitmap.
        old?.Dispose();
    }

    private void UpdateGroupHeaderButtons()
    {
        ApplyGroupToggleTheme(m_group1ToggleButton, m_group1Expanded);
        ApplyGroupToggleTheme(m_group2ToggleButton, m_group2Expanded);

        // Header labels show only while a group is collapsed, in white or black to suit the theme.
        var headerColor = IsDarkThemePalette() ? DrawingColor.White : DrawingColor.Black;
        m_group1HeaderLabel.Visible = !m_group1Expanded;
        m_group2HeaderLabel.Visible = !m_group2Expanded;
        m_group1HeaderLabel.ForeColor = headerColor;
        m_group2HeaderLabel.ForeColor = headerColor;
    }

    /// <summary>
    /// Refreshes the type-conflict badge first because its visibility counts toward the padding. A
    /// not-in-list value hides the expression badge. The label's right padding reserves 16 px for
    /// each visible badge, so expression plus mandatory gives 32.
    /// </summary>
    private void UpdateExpressionIndicator(ConfiguredPropertyRow row)
    {
        if (row?.ExpressionIndicator is null)
            return;
        UpdateTypeConflictIndicator(row, null);
        var typeConflict = row.TypeConflictIndicator?.Visible ?? false;
        var notInList = IsValueNotInList(row);
        var hasExpression = !notInList && HasExpressionIndicator(row);
        var indicatorSize = 15;

        row.ExpressionIndicator.Size = new DrawingSize(indicatorSize, indicatorSize);
        row.ExpressionIndicator.Visible = hasExpression;

        const int indicatorGap = 1;
        var badgeCount = (hasExpression ? 1 : 0)
            + (notInList ? 1 : 0)
            + (typeConflict ? 1 : 0)
            + ((row.MandatoryBadge?.Visible ?? false) ? 1 : 0);
        var reservedInlineIconWidth = badgeCount > 0
            ? badgeCount * (indicatorSize + indicatorGap)
            : 0;
        row.Label.Padding = reservedInlineIconWidth > 0
            ? new Padding(0, 0, reservedInlineIconWidth, 0)
            : Padding.Empty;

        if (hasExpression)
            ApplyExpressionIndicatorTheme(row.ExpressionIndicator, row.Property.IsReadOnly, row.ExpressionIndicatorHovered);

        // Passing the computed notInList keeps UpdateNotInListIndicator from recalculating the
        // padding set above.
        UpdateNotInListIndicator(row, notInList);
    }

    private void RefreshExpressionIndicators()
    {
        foreach (var row in m_configuredPropertyRows)
            UpdateExpressionIndicator(row);
    }

    /// <summary>
    /// With an override it only sets the indicator and the combo styling. Without one it recomputes
    /// the label padding itself and hides the expression badge when the value is not in the list.
    /// </summary>
    private void UpdateNotInListIndicator(ConfiguredPropertyRow row, bool? overrideNotInList = null)
    {
        if (row?.NotInListIndicator is null)
            return;

        var notInList = overrideNotInList ?? IsValueNotInList(row);
        var indicatorSize = 15;
        row.NotInListIndicator.Size = new DrawingSize(indicatorSize, indicatorSize);
        row.NotInListIndicator.Visible = notInList;

        // Keep label padding in sync with the correct indicator count.
        if (overrideNotInList is null)
        {
            var typeConflict = row.TypeConflictIndicator?.Visible ?? false;
            const int indicatorGap = 1;
            var badgeCount = ((row.ExpressionIndicator?.Visible ?? false) ? 1 : 0)
                + (notInList ? 1 : 0)
                + (typeConflict ? 1 : 0)
                + ((row.MandatoryBadge?.Visible ?? false) ? 1 : 0);
            var reserved = badgeCount > 0 ? badgeCount * (indicatorSize + indicatorGap) : 0;
            row.Label.Padding = reserved > 0 ? new Padding(0, 0, reserved, 0) : Padding.Empty;
            // Only sync expression indicator in committed mode (overrideNotInList is null)
            if (notInList && row.ExpressionIndicator is not null)
                row.ExpressionIndicator.Visible = false;
        }

        if (notInList)
        {
            if (row.NotInListIndicator.Image is null)
            {
                // The warning source image is loaded once, and each row gets its own Bitmap copy.
                var warningSrc = m_notInListSourceImage ??= ThemeImageHelper.LoadResourceBitmap("Exclemation.png");
                if (warningSrc is not null)
                    row.NotInListIndicator.Image = new Bitmap(warningSrc);
            }

            ApplyNotInListStylingCombo(row.ComboBox, row.Property.TextValue);
        }
        else
        {
            RemoveNotInListStylingCombo(row.ComboBox, row.Property.ListOnly);
        }
    }

    /// <summary>
    /// Yes/No rows never show it. A stored expression does. Otherwise the first non-null text among
    /// text box, tree drop-down, combo, mass label and stored value is checked for a leading "="
    /// after whitespace, so "  =a+b" returns true.
    /// </summary>
    private static bool HasExpressionIndicator(ConfiguredPropertyRow row)
    {
        if (row is null || row.Property.Type == PropertyPanelPropertyType.YesNo)
            return false;

        if (!string.IsNullOrWhiteSpace(row.Property.ExpressionText))
            return true;

        var editorText = row.TextBox?.Text
            ?? row.TreeDropDown?.SelectedValue
            ?? row.ComboBox?.Text
            ?? row.MassValueLabel?.Text
            ?? row.Property.TextValue
            ?? string.Empty;

        return !string.IsNullOrWhiteSpace(editorText)
            && editorText.TrimStart().StartsWith("=", StringComparison.Ordinal);
    }

    /// <summary>
    /// Closes the expression picker and puts the committed TextValue back into the editor. A combo
    /// also gets its list-only style and list options restored.
    /// </summary>
    private void ExitExpressionEditMode(ConfiguredPropertyRow row)
    {
        if (row is null || !row.IsExpressionEditMode)
            return;

        CloseExpressionPickerDialog();

        // The flag is cleared before the editor text changes, so any value snapshot taken during
        // those changes reads the editor as a plain value.
        row.IsExpressionEditMode = false;

        var committedValue = row.Property.TextValue ?? string.Empty;

        if (row.TextBox is not null)
        {
            if (row.TextBox.Text != committedValue)
                row.TextBox.Text = committedValue;

            // The caret goes back to the start, with nothing selected.
            row.TextBox.SelectionStart = 0;
            row.TextBox.SelectionLength = 0;
        }
        else if (row.TreeDropDown is not null)
        {
            row.TreeDropDown.SelectedValue = committedValue;
        }
        else if (row.ComboBox is not null)
        {
            row.ComboBox.DropDownStyle = row.Property.ListOnly ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
            ResetComboItems(row.ComboBox, GetListOptions(row.Property));
            SetComboText(row.ComboBox, committedValue);
        }

        UpdateExpressionIndicator(row);
    }

    /// <summary>
    /// Leaves expression mode on every row, refreshes each row's tooltip, and recomputes the apply
    /// state once at the end.
    /// </summary>
    internal void ExitExpressionEditMode()
    {
        foreach (var row in m_configuredPropertyRows)
        {
            ExitExpressionEditMode(row);
            UpdateConfiguredPropertyRowTooltip(row);
        }

        UpdateApplyState();
    }

    /// <summary>
    /// Loads the stored expression into the row's editor, puts the caret at the end and focuses it.
    /// It does not set IsExpressionEditMode itself.
    /// </summary>
    private void ShowExpressionInRowEditor(ConfiguredPropertyRow row)
    {
        var expressionText = row.Property.ExpressionText ?? string.Empty;

        if (row.TextBox is not null)
        {
            if (row.TextBox.Text != expressionText)
                row.TextBox.Text = expressionText;
            row.TextBox.SelectionStart = row.TextBox.TextLength;
            row.TextBox.SelectionLength = 0;
            row.TextBox.Focus();
        }
        else if (row.TreeDropDown is not null)
        {
            row.TreeDropDown.SelectedValue = expressionText;
            row.TreeDropDown.Focus();
        }
        else if (row.ComboBox is not null)
        {
            // The combo is forced to DropDown so an expression can be typed even for a list-only
            // property.
            row.ComboBox.DropDownStyle = ComboBoxStyle.DropDown;
            ResetComboItems(row.ComboBox, GetListOptions(row.Property));
            SetComboText(row.ComboBox, expressionText);
            row.ComboBox.SelectionStart = row.ComboBox.Text.Length;
            row.ComboBox.SelectionLength = 0;
            row.ComboBox.Focus();
        }
    }
}
