/*
 * Builds and refreshes the editor rows of the property panel. CreateConfiguredPropertyRow picks
 * one editor kind per property: a mass readout with a refresh button, a Yes/No check box, a fixed
 * structure list, a library/material combo pair, a list combo or tree drop-down, or a single-line
 * text box. It wraps that editor, with the label and its hidden indicator icons, in a
 * ConfiguredPropertyRow. PopulateConfiguredPropertyValues later matches stored rows to freshly
 * loaded values by Id and pushes text, read-only state, list items and styling into the editor
 * each row holds. The "*varies*" helpers keep styled boxes in sets so their Enter handlers are
 * attached and detached exactly once.
 */
using PropertyTools.Configuration;
using Control = System.Windows.Forms.Control;

namespace PropertyTools.UI;
    internal sealed partial class PropertyPanelControl : UserControl
    {
        /// <summary>
        /// The branch order decides the editor kind. The mass special property is checked first, so
        /// it wins over the property's Type. Yes/No comes next. Structure and material selectors
        /// must precede the generic HasList test, or they would get an ordinary list combo. Each
        /// branch fills only its own editor variables and leaves the others null, and
        /// PopulateConfiguredPropertyValues relies on those nulls to know which refresh path
        /// applies.
        /// </summary>
        private ConfiguredPropertyRow CreateConfiguredPropertyRow(PropertyPanelPropertyValue property, int rowIndex)
        {
            // Four indicator picture boxes become children of the label and are docked at its
            // right edge, all hidden at first. Only the expression indicator reacts to clicks.
            Label controlLabel = CreatePropertyLabel(property.DisplayName);
            PictureBox expressionIndicator = CreateExpressionIndicator();
            controlLabel.Controls.Add(expressionIndicator);
            expressionIndicator.Click += ExpressionIndicator_Click;
            PictureBox notInListIndicator = CreateNotInListIndicator();
            controlLabel.Controls.Add(notInListIndicator);
            PictureBox typeConflictIndicator = CreateTypeConflictIndicator();
            controlLabel.Controls.Add(typeConflictIndicator);
            PictureBox mandatoryBadge = CreateMandatoryIndicator();
            controlLabel.Controls.Add(mandatoryBadge);
            // Each branch must assign both editorControl and editorHost. The nullable editor
            // fields start null and stay null unless their branch sets them.
            Control editorControl;
            Panel editorHost;
            ApplyShortcutTextBox? textBox = null;
            CheckBox? checkBox = null;
            ApplyShortcutComboBox? comboBox = null;
            Label? massValueLabel = null;
            Button? massUpdateButton = null;
            ApplyShortcutComboBox? materialLibraryComboBox = null;
            ApplyShortcutComboBox? materialComboBox = null;
            // The catalog lookup is keyed by property name. The definition's own name is then
            // compared case-insensitively, so only that one special entry gets the read-only mass
            // readout.
            if (SpecialPropertyCatalog.TryGet(property.Name, out SpecialPropertyDefinition? definition)
                && string.Equals(definition.Name, "¤ Physical Mass", StringComparison.OrdinalIgnoreCase))
            {
                // The label starts empty. PopulateConfiguredPropertyValues writes the normalized
                // mass text into it, and AutoEllipsis trims values that do not fit the row width.
                var valueLabel = new Label
                {
                    AutoSize = false,
                    AutoEllipsis = true,
                    Dock = DockStyle.Fill,
                    Font = new Font("Segoe UI", 8.5f),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Margin = Padding.Empty,
                    Text = string.Empty
                };
                massValueLabel = valueLabel;

                // TabStop is false, so keyboard tab order moves past the refresh button to the
                // next editor.
                var updateButton = new Button
                {
                    Text = "⟳",
                    Size = new Size(24, 22),
                    Dock = DockStyle.Right,
                    FlatStyle = FlatStyle.Flat,
                    TabStop = false,
                    Margin = new Padding(2, 0, 0, 0),
                    AccessibleName = "Update mass calculation",
                    AccessibleDescription = "Forces Inventor to recalculate the physical mass."
                };
                massUpdateButton = updateButton;
                updateButton.Click += UpdateMassButton_Click;
                m_toolTip.SetToolTip(updateButton, "Update physical properties");
                // Right-click on the mass value copies the visible text without switching rows
                valueLabel.ContextMenuStrip = CreateMassCopyContextMenu(() => valueLabel.Text, updateButton);
    
                var massHost = new Panel
                {
                    Dock = DockStyle.Fill,
                    Height = 23,
                    Margin = new Padding(0, 2, 0, 2),
                    Padding = Padding.Empty
                };
                // The label is added first, which puts it at the front of the z-order. WinForms
                // docks in reverse z-order, so the right-docked button is placed first and the
                // fill label takes the remaining width.
                massHost.Controls.Add(valueLabel);
                massHost.Controls.Add(updateButton);
                // Here one panel serves as both editor control and host, because the mass row has
                // no single input control.
                editorControl = massHost;
                editorHost = massHost;
            }
            else if (property.Type == PropertyPanelPropertyType.YesNo)
            {
                // Tag holds the property Id here, while the combo branches store the whole
                // property object.
                var boolCheckBox = new ThemedCheckBox
                {
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(0, 3, 0, 3),
                    Text = string.Empty,
                    Tag = property.Id
                };
                // The check box has no ApplyShortcutRequested event wired. Keyboard handling goes
                // through CheckBox_KeyDown instead.
                boolCheckBox.CheckedChanged += EditorValueChanged;
                boolCheckBox.KeyDown += CheckBox_KeyDown;
                boolCheckBox.Leave += ConfiguredEditor_Leave;
                checkBox = boolCheckBox;
                editorControl = boolCheckBox;
                // The check box is left-anchored inside a 22-pixel host rather than filled, so it
                // keeps its natural size.
                var yesNoHost = new Panel
                {
                    Dock = DockStyle.Fill,
                    Height = 22,
                    Margin = new Padding(0, 2, 0, 2),
                    Padding = Padding.Empty
                };
                yesNoHost.Controls.Add(boolCheckBox);
                editorHost = yesNoHost;
            }
            else if (IsBomStructureProperty(property))
            {
                // The structure combo is a DropDownList filled from the catalog's fixed values.
                // Text cannot be typed into it, so only SelectedIndexChanged reports edits.
                ApplyPropertyLabelAlignment(controlLabel, PropertyLabelAlignmentMode.ComboEditor);
                var bomStructureComboBox = CreateComboBox();
                bomStructureComboBox.HasCategoryItems = false;
                ResetComboItems(bomStructureComboBox, SpecialPropertyCatalog.BomStructureValues);
                bomStructureComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
                bomStructureComboBox.DrawItem += ComboBox_DrawItem;
                bomStructureComboBox.ApplyShortcutRequested += EditorApplyShortcutRequested;
                bomStructureComboBox.SelectedIndexChanged += EditorValueChanged;
                bomStructureComboBox.SelectionChangeCommitted += ConfiguredComboBox_SelectionChangeCommitted;
                bomStructureComboBox.MouseUp += ConfiguredComboBox_MouseUp;
                bomStructureComboBox.KeyDown += ConfiguredComboBox_KeyDown;
                bomStructureComboBox.Leave += ConfiguredEditor_Leave;
                bomStructureComboBox.KeyPress += ConfiguredCombo_KeyPress;
                bomStructureComboBox.Tag = property;
                comboBox = bomStructureComboBox;
                editorControl = bomStructureComboBox;
                editorHost = CreateComboEditorHost(bomStructureComboBox);
            }
            else if (IsMaterialSelectorProperty(property))
            {
                // The library combo reports changes to
                // MaterialLibraryComboBox_SelectedIndexChanged, not EditorValueChanged. Only the
                // material combo signals an edited value.
                ApplyPropertyLabelAlignment(controlLabel, PropertyLabelAlignmentMode.ComboEditor);
                var libraryCombo = CreateComboBox();
                libraryCombo.HasCategoryItems = false;
                ResetComboItems(libraryCombo, property.ListValues ?? Array.Empty<string>());
                libraryCombo.DropDownStyle = ComboBoxStyle.DropDownList;
                libraryCombo.DrawItem += ComboBox_DrawItem;
                libraryCombo.SelectedIndexChanged += MaterialLibraryComboBox_SelectedIndexChanged;
                libraryCombo.SelectionChangeCommitted += ConfiguredComboBox_SelectionChangeCommitted;
                libraryCombo.KeyDown += ConfiguredComboBox_KeyDown;
                libraryCombo.Leave += ConfiguredEditor_Leave;
                libraryCombo.KeyPress += ConfiguredCombo_KeyPress;
                libraryCombo.Tag = property;
                // The material combo is created empty. Its items depend on the chosen library and
                // are loaded during population.
                var materialCombo = CreateComboBox();
                materialCombo.HasCategoryItems = false;
                materialCombo.DropDownStyle = ComboBoxStyle.DropDownList;
                materialCombo.DrawItem += ComboBox_DrawItem;
                materialCombo.SelectedIndexChanged += EditorValueChanged;
                materialCombo.SelectionChangeCommitted += ConfiguredComboBox_SelectionChangeCommitted;
                materialCombo.KeyDown += ConfiguredComboBox_KeyDown;
                materialCombo.Leave += ConfiguredEditor_Leave;
                materialCombo.KeyPress += ConfiguredCombo_KeyPress;
                materialCombo.Tag = property;
                // Two 24-pixel rows hold the library and material combos. The inner margins of 2
                // pixels separate them.
                var materialLayout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 2,
                    Margin = Padding.Empty,
                    Padding = Padding.Empty
                };
                materialLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
                materialLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
                libraryCombo.Dock = DockStyle.Fill;
                libraryCombo.Margin = new Padding(0, 0, 0, 2);
                materialCombo.Dock = DockStyle.Fill;
                materialCombo.Margin = new Padding(0, 2, 0, 0);
                materialLayout.Controls.Add(libraryCombo, 0, 0);
                materialLayout.Controls.Add(materialCombo, 0, 1);
                materialLibraryComboBox = libraryCombo;
                materialComboBox = materialCombo;
                editorControl = materialLayout;
                // The host height comes from the shared row height minus 4, matching its top and
                // bottom margins of 2. For example, 60 - 4 = 56, and the 1-pixel padding leaves 54
                // pixels for the 48-pixel layout.
                var materialHost = new Panel
                {
                    Dock = DockStyle.Fill,
                    Height = GetConfiguredPropertyRowHeight(property) - 4,
                    Margin = new Padding(0, 2, 0, 2),
                    Padding = new Padding(1)
                };
                materialHost.Controls.Add(materialLayout);
                editorHost = materialHost;
            }
            else if (property.HasList)
            {
                ApplyPropertyLabelAlignment(controlLabel, PropertyLabelAlignmentMode.ComboEditor);
                // A tree drop-down is used only when the list is restricted to its values and
                // categories appear, either in its own items or in any linked list. A free-text
                // list with categories still gets a flat combo.
                bool hasTreeDisplay = property.ListOnly
                    && (HasCategoryItems(property.ListItems)
                        || (property.HasLinkedList && HasCategoryItemsInAnyLinkedList(property)));
                if (hasTreeDisplay)
                {
                    CategorizedTreeDropDown treeDropDown = CreateTreeDropDown(property);
                    treeDropDown.ApplyShortcutRequested += EditorApplyShortcutRequested;
                    treeDropDown.EscapeRequested += EditorEscapeRequested;
                    treeDropDown.ValueSelected += EditorValueChanged;
                    treeDropDown.Leave += ConfiguredEditor_Leave;
                    treeDropDown.Tag = property;
                    editorControl = treeDropDown;
                    editorHost = CreateComboEditorHost(treeDropDown);
    
                    // The tree row returns early and passes the tree drop-down as an extra
                    // constructor argument. Its text, check box, combo and material fields stay
                    // null.
                    return new ConfiguredPropertyRow(property, rowIndex, controlLabel, expressionIndicator,
                        editorHost, editorControl, textBox, checkBox, comboBox, massValueLabel, massUpdateButton,
                        materialLibraryComboBox, materialComboBox, treeDropDown)
                    { NotInListIndicator = notInListIndicator };
                }
    
                // HasCategoryItems starts false. PopulateConfiguredPropertyValues recomputes it
                // from the loaded items. Items are loaded here only when ListValues exists.
                var editorComboBox = CreateComboBox();
                editorComboBox.HasCategoryItems = false;
                if (property.ListValues is not null)
                {
                    ResetComboItems(editorComboBox, GetComboListItems(property));
                }
                // A list-only property gets a DropDownList so nothing outside the list can be
                // typed. Otherwise the combo accepts free text.
                editorComboBox.DropDownStyle = property.ListOnly ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
                editorComboBox.DrawItem += ComboBox_DrawItem;
                editorComboBox.ApplyShortcutRequested += EditorApplyShortcutRequested;
                editorComboBox.EscapeRequested += EditorEscapeRequested;
                // TextChanged covers typed text in DropDown mode, and SelectedIndexChanged covers
                // picks from the list. Both route to the same handler.
                editorComboBox.TextChanged += EditorValueChanged;
                editorComboBox.SelectedIndexChanged += EditorValueChanged;
                editorComboBox.SelectionChangeCommitted += ConfiguredComboBox_SelectionChangeCommitted;
                editorComboBox.MouseUp += ConfiguredComboBox_MouseUp;
                editorComboBox.KeyDown += ConfiguredComboBox_KeyDown;
                editorComboBox.Leave += ConfiguredEditor_Leave;
                // List-only combos use a KeyPress handler, and free-text combos use a TextUpdate
                // handler instead. Both store the property object in Tag.
                if (property.ListOnly)
                {
                    editorComboBox.KeyPress += ConfiguredCombo_KeyPress;
                    editorComboBox.Tag = property;
                }
                else
                {
                    editorComboBox.TextUpdate += ConfiguredCombo_TextUpdate;
                    editorComboBox.Tag = property;
                }
                comboBox = editorComboBox;
                editorControl = editorComboBox;
                editorHost = CreateComboEditorHost(editorComboBox);
            }
            else
            {
                // This is the fallback for any property that is not special, Yes/No or list-based:
                // a single-line text box with text-editor label alignment.
                ApplyPropertyLabelAlignment(controlLabel, PropertyLabelAlignmentMode.TextEditor);
                var editorTextBox = CreateSingleLineTextBox();
                editorTextBox.ApplyShortcutRequested += EditorApplyShortcutRequested;
                editorTextBox.EscapeRequested += EditorEscapeRequested;
                editorTextBox.TextChanged += EditorValueChanged;
                editorTextBox.Leave += ConfiguredEditor_Leave;
                textBox = editorTextBox;
                editorControl = editorTextBox;
                editorHost = CreateTextEditorHost(editorTextBox);
            }
    
            // Only this final construction sets all three optional indicators on the row.
            return new ConfiguredPropertyRow(
                property,
                rowIndex,
                controlLabel,
                expressionIndicator,
                editorHost,
                editorControl,
                textBox,
                checkBox,
                comboBox,
                massValueLabel,
                massUpdateButton,
                materialLibraryComboBox,
                materialComboBox)
            {
                NotInListIndicator = notInListIndicator,
                TypeConflictIndicator = typeConflictIndicator,
                MandatoryBadge = mandatoryBadge
            };
        }
    
        /// <summary>
        /// A material row needs two stacked 24-pixel combos plus margins, so it is 60 pixels tall.
        /// Every other row is 28.
        /// </summary>
        private static int GetConfiguredPropertyRowHeight(PropertyPanelPropertyValue property)
        {
            return IsMaterialSelectorProperty(property) ? 60 : 28;
        }
    
        /// <summary>
        /// Requires the loaded values and the row list to be set, because both are dereferenced
        /// with the null-forgiving operator. Editing is allowed only when the loaded values permit
        /// it and the file is either not read-only or read-only editing is allowed. For example,
        /// CanEdit true, IsReadOnly true and the override off gives editEnabled false.
        /// </summary>
        private void PopulateConfiguredPropertyValues(IReadOnlyList<PropertyPanelPropertyValue> definedProperties)
        {
            bool editEnabled = m_loadedValues!.CanEdit
                && (!m_loadedValues.IsReadOnly || m_allowEditingReadOnlyFiles);
    
            // The rows are indexed by Id. A duplicate Id keeps its last entry, because the indexer
            // overwrites earlier ones.
            var definedById = new Dictionary<int, PropertyPanelPropertyValue>(definedProperties.Count);
            foreach (PropertyPanelPropertyValue definedProperty in definedProperties)
            {
                definedById[definedProperty.Id] = definedProperty;
            }
    
            foreach (ConfiguredPropertyRow row in m_configuredPropertyRows!)
            {
                // A row with no matching loaded property is skipped, and its editor keeps whatever
                // it showed before.
                if (!definedById.TryGetValue(row.Property.Id, out PropertyPanelPropertyValue? definedProperty))
                {
                    continue;
                }
    
                // The row's property is replaced with the fresh instance so later handlers and
                // indicators read current values.
                row.Property = definedProperty;
                row.Label.Text = definedProperty.DisplayName;
                UpdateExpressionIndicator(row);
                UpdateMandatoryBadgeForRow(row, definedProperty);
    
                // A row is editable only if the panel allows editing and the property itself is
                // not read-only.
                bool rowEditEnabled = editEnabled && !definedProperty.IsReadOnly;
                // A "*varies*" value is detected case-insensitively before any editor is updated.
                bool isVaries = string.Equals(definedProperty.TextValue, "*varies*", StringComparison.OrdinalIgnoreCase);
    
                if (row.TextBox is not null)
                {
                    row.TextBox.ReadOnly = !rowEditEnabled;
                    // In expression edit mode the box shows the expression instead of the value.
                    // Null falls back to empty text, and the text is written only when it differs
                    // from what is shown.
                    string displayText = row.IsExpressionEditMode
                        ? definedProperty.ExpressionText ?? string.Empty
                        : definedProperty.TextValue ?? string.Empty;
                    if (!string.Equals(row.TextBox.Text, displayText, StringComparison.Ordinal))
                    {
                        row.TextBox.Text = displayText;
                    }
                    // Varies coloring is applied only to editable rows. A read-only row shows
                    // "*varies*" in the normal color.
                    ApplyVariesStyling(row.TextBox, isVaries && rowEditEnabled);
                }
                else if (row.TreeDropDown is not null)
                {
                    // Tree items are rebuilt on every refresh. In expression mode the selected
                    // value is not overwritten, so the text being edited survives.
                    row.TreeDropDown.IsReadOnly = !rowEditEnabled;
                    row.TreeDropDown.SetItems(definedProperty.ListItems, definedProperty.ListOnly);
                    if (!row.IsExpressionEditMode)
                    {
                        row.TreeDropDown.SelectedValue = definedProperty.TextValue ?? string.Empty;
                    }
                }
                else if (row.ComboBox is not null)
                {
                    // Normal list editors stay ListOnly; expression mode uses text editing only.
                    row.ComboBox.DropDownStyle = row.IsExpressionEditMode
                        ? ComboBoxStyle.DropDown
                        : definedProperty.ListOnly ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
                    // ApplyShortcutComboBox rows use IsReadOnly instead of Enabled, and their
                    // category flag is recomputed from the fresh items.
                    if (row.ComboBox is ApplyShortcutComboBox applyShortcutComboBox)
                    {
                        applyShortcutComboBox.HasCategoryItems = HasCategoryItems(definedProperty.ListItems);
                        // Equality here means the state is wrong. For example, with the row
                        // editable and IsReadOnly true, it is set to false. Otherwise nothing is
                        // written.
                        if (applyShortcutComboBox.IsReadOnly == rowEditEnabled)
                        {
                            applyShortcutComboBox.IsReadOnly = !rowEditEnabled;
                        }
                    }
                    else if (row.ComboBox.Enabled != rowEditEnabled)
                    {
                        row.ComboBox.Enabled = rowEditEnabled;
                    }
                    string displayValue = row.IsExpressionEditMode
                        ? definedProperty.ExpressionText ?? string.Empty
                        : definedProperty.TextValue ?? string.Empty;
                    // The expanded category Ids are captured before the items are rebuilt, so
                    // category expansion survives the reset.
                    var expandedCategoryIds = row.ComboBox is ApplyShortcutComboBox appShortcutComboBox ? appShortcutComboBox.ExpandedCategoryIds : null;
                    ResetComboItems(row.ComboBox, GetComboListItems(definedProperty, expandedCategoryIds));
                    // A list-only linked list with an empty value falls back to its first leaf
                    // item, as long as the combo has items. Expression mode keeps the empty text.
                    if (!row.IsExpressionEditMode
                        && definedProperty.HasLinkedList
                        && definedProperty.ListOnly
                        && string.IsNullOrEmpty(displayValue)
                        && row.ComboBox.Items.Count > 0)
                    {
                        displayValue = GetFirstLeafComboValue(row.ComboBox);
                    }
                    SetComboText(row.ComboBox, displayValue);
                    // The drop-down width is recomputed after the items change, so it fits the new
                    // entries.
                    UpdateComboDropDownWidth(row.ComboBox);
    
                    bool isCombovaries = isVaries && rowEditEnabled && !row.IsExpressionEditMode;
                    // Turning varies styling on also switches the combo to DropDown, overriding
                    // the list-only style set above.
                    ApplyVariesStylingCombo(row.ComboBox, isCombovaries);
                    // The not-in-list indicator is refreshed only after the final text is set,
                    // since it depends on that text.
                    UpdateNotInListIndicator(row);
                }
                else if (row.MaterialLibraryComboBox is not null && row.MaterialComboBox is not null)
                {
                    // Both material combos follow the row's editable state through IsReadOnly.
                    if (row.MaterialLibraryComboBox is ApplyShortcutComboBox libApplyShortcutCombo)
                    {
                        libApplyShortcutCombo.IsReadOnly = !rowEditEnabled;
                    }
                    if (row.MaterialComboBox is ApplyShortcutComboBox matApplyShortcutCombo)
                    {
                        matApplyShortcutCombo.IsReadOnly = !rowEditEnabled;
                    }
                    // Order matters here. The library items are loaded and the library is selected
                    // first, because the material list is built from that library before the
                    // material is set.
                    ResetComboItems(
                        row.MaterialLibraryComboBox,
                        definedProperty.ListValues ?? Array.Empty<string>());
                    (string library, string material) = SplitMaterialSelectorValue(definedProperty.TextValue);
                    SetComboText(row.MaterialLibraryComboBox, library);
                    ResetComboItems(row.MaterialComboBox, GetMaterialNamesForLibrary(library));
                    SetComboText(row.MaterialComboBox, material);
                    UpdateComboDropDownWidth(row.MaterialLibraryComboBox);
                    UpdateComboDropDownWidth(row.MaterialComboBox);
                }
                else if (row.MassValueLabel is not null)
                {
                    // The mass text is normalized to a single line and assigned only when it
                    // changed.
                    string massText = NormalizeSingleLineValue(definedProperty.TextValue);
                    if (!string.Equals(row.MassValueLabel.Text, massText, StringComparison.Ordinal))
                    {
                        row.MassValueLabel.Text = massText;
                    }
                    if (row.MassUpdateButton is not null)
                    {
                        // The refresh button is enabled only when the mass property exists and the
                        // loaded physical properties are not up to date.
                        row.MassUpdateButton.Enabled = definedProperty.Exists && !m_loadedValues.PhysicalPropertiesUpToDate;
                    }
                }
    
                // The check box sits outside the editor chain above. Only Yes/No rows create one,
                // so this applies just to them.
                if (row.CheckBox is not null)
                {
                    if (row.CheckBox.Enabled != rowEditEnabled)
                    {
                        row.CheckBox.Enabled = rowEditEnabled;
                    }
                    if (row.CheckBox.Checked != definedProperty.BoolValue)
                    {
                        row.CheckBox.Checked = definedProperty.BoolValue;
                    }
                }
    
                // The tooltip is refreshed last so it reflects the updated property and editor
                // state.
                UpdateConfiguredPropertyRowTooltip(row);
            }
        }
    
        /// <summary>Applies or removes the "*varies*" visual styling on a text box.</summary>
        private void ApplyVariesStyling(TextBox? textBox, bool isVaries)
        {
            // A null box is ignored. The set's Add returns true only the first time, so the Enter
            // handler is attached once. Remove returns true only if the box was present, so the
            // handler is detached once.
            if (textBox is null)
            {
                return;
            }
    
            if (isVaries)
            {
                textBox.ForeColor = s_variesForeColor;
                if (m_variesTextBoxes.Add(textBox))
                {
                    textBox.Enter += VariesTextBox_Enter;
                }
            }
            else
            {
                textBox.ForeColor = SystemColors.WindowText;
                if (m_variesTextBoxes.Remove(textBox))
                {
                    textBox.Enter -= VariesTextBox_Enter;
                }
            }
        }
    
        /// <summary>Clears "*varies*" text when the user focuses the field to type a new value.</summary>
        private static void VariesTextBox_Enter(object? sender, EventArgs e)
        {
            if (sender is not TextBox tb)
            {
                return;
            }
            // Focusing clears only the placeholder text. Any other text stays, so a real value is
            // never wiped on Enter.
            if (string.Equals(tb.Text, "*varies*", StringComparison.OrdinalIgnoreCase))
            {
                tb.Text = string.Empty;
                tb.ForeColor = SystemColors.WindowText;
            }
        }
    
        /// <summary>Applies or removes the "*varies*" visual styling on a combo box.</summary>
        private void ApplyVariesStylingCombo(ComboBox? comboBox, bool isVaries)
        {
            if (comboBox is null)
            {
                return;
            }
    
            // A DropDownList can only show its item text, so DropDown is forced to display a value
            // that is not one of the items.
            if (isVaries)
            {
                comboBox.DropDownStyle = ComboBoxStyle.DropDown;
                comboBox.ForeColor = s_variesForeColor;
                if (m_variesComboBoxes.Add(comboBox))
                {
                    comboBox.Enter += VariesCombo_Enter;
                }
            }
            else
            {
                // Clearing the styling does not restore DropDownList.
                // PopulateConfiguredPropertyValues sets the style again before each call.
                comboBox.ForeColor = SystemColors.WindowText;
                if (m_variesComboBoxes.Remove(comboBox))
                {
                    comboBox.Enter -= VariesCombo_Enter;
                }
            }
        }
    
        /// <summary>Clears "*varies*" text when the user focuses the combo to pick a new value.</summary>
        private static void VariesCombo_Enter(object? sender, EventArgs e)
        {
            if (sender is not ComboBox cb)
            {
                return;
            }
            // Clears the placeholder and resets the color only if the combo still shows
            // "*varies*".
            if (string.Equals(cb.Text, "*varies*", StringComparison.OrdinalIgnoreCase))
            {
                cb.Text = string.Empty;
                cb.ForeColor = SystemColors.WindowText;
            }
        }
    
        /// <summary>
        /// The split happens at the first '|' only. "Lib|Steel|A" gives ("Lib", "Steel|A"), "Lib"
        /// gives ("Lib", ""), and null gives ("", ""), because splitting an empty string yields one
        /// empty part.
        /// </summary>
        private static (string Library, string Material) SplitMaterialSelectorValue(string? value)
        {
            string[] parts = (value ?? string.Empty).Split(new[] { '|' }, 2);
            return (
                parts.Length > 0 ? parts[0] : string.Empty,
                parts.Length > 1 ? parts[1] : string.Empty);
        }
    
        /// <summary>
        /// The caret color depends on whether the dark theme palette is active.
        /// </summary>
        private Color GetGroupArrowRestColor()
        {
            // Subtle neutral caret.
            return IsDarkThemePalette() ? Color.FromArgb(155, 162, 175) : Color.FromArgb(110, 110, 110);
        }

        /// <summary>
        /// The expression indicator uses a hand cursor because it is the only clickable indicator.
        /// Its hover handlers and tooltip are wired here, and its visibility is set during
        /// population.
        /// </summary>
        private PictureBox CreateExpressionIndicator()
        {
            var pictureBox = new PictureBox
            {
                Visible = false,
                Size = new Size(15, 15),
                Dock = DockStyle.Right,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.Transparent,
                SizeMode = PictureBoxSizeMode.CenterImage,
                Cursor = Cursors.Hand,
                TabStop = false
            };
            SetToolTip(pictureBox, "Property controlled with expression.\nClick to edit or finish edit");
            pictureBox.MouseEnter += ExpressionIndicator_MouseEnter;
            pictureBox.MouseLeave += ExpressionIndicator_MouseLeave;
            return pictureBox;
        }
    
        /// <summary>
        /// Starts hidden. UpdateNotInListIndicator shows it after the combo text is set.
        /// </summary>
        private PictureBox CreateNotInListIndicator()
        {
            var pictureBox = new PictureBox
            {
                Visible = false,
                Size = new Size(15, 15),
                Dock = DockStyle.Right,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.Transparent,
                SizeMode = PictureBoxSizeMode.CenterImage,
                Cursor = Cursors.Default,
                TabStop = false
            };
            SetToolTip(pictureBox, "Value is not an allowed value for this property");
            return pictureBox;
        }
    
        /// <summary>
        /// Type conflict indicator, hidden by default.
        /// </summary>
        private PictureBox CreateTypeConflictIndicator()
        {
            // No tooltip is assigned at creation.
            return new PictureBox
            {
                Visible = false,
                Size = new Size(15, 15),
                Dock = DockStyle.Right,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.Transparent,
                SizeMode = PictureBoxSizeMode.CenterImage,
                Cursor = Cursors.Default,
                TabStop = false
            };
        }
    
        /// <summary>
        /// Mandatory badge, hidden by default; shown or hidden by
        /// <c>UpdateMandatoryBadgeForRow</c>.
        /// </summary>
        private PictureBox CreateMandatoryIndicator()
        {
            var pictureBox = new PictureBox
            {
                Visible = false,
                Size = new Size(15, 15),
                Dock = DockStyle.Right,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.Transparent,
                SizeMode = PictureBoxSizeMode.CenterImage,
                Cursor = Cursors.Default,
                TabStop = false
            };
            SetToolTip(pictureBox, "Mandatory — a value is required before applying.");
            return pictureBox;
        }
    
        /// <summary>
        /// Shows the mandatory badge for mandatory properties that are not Yes/No.
        /// </summary>
        private void UpdateMandatoryBadgeForRow(ConfiguredPropertyRow row, PropertyPanelPropertyValue property)
        {
            // The badge is shown only for mandatory properties other than Yes/No, and a row
            // without a badge is left unchanged.
            bool showBadge = property.IsMandatory
                && property.Type != PropertyPanelPropertyType.YesNo;
            if (row.MandatoryBadge is null)
            {
                return;
            }
            bool wasVisible = row.MandatoryBadge.Visible;
            row.MandatoryBadge.Visible = showBadge;
            if (showBadge && row.MandatoryBadge.Image is null)
            {
                // The source image is loaded once and cached in a field, and each badge gets its
                // own Bitmap copy. If loading returns null, the badge stays visible without an
                // image, and the load is retried on the next call because ??= checks for null
                // again.
                Bitmap? source = m_mandatorySourceImage ??= PropertyTools.Utilities.ThemeImageHelper.LoadResourceBitmap("Mandatory.png");
                if (source is not null)
                {
                    row.MandatoryBadge.Image = new Bitmap(source);
                }
            }
            // Label ellipsis and the type conflict indicator are adjusted only when the badge's
            // visibility actually flips.
            if (wasVisible != showBadge)
            {
                // While the badge is shown, the label text is not ellipsized automatically.
                row.Label.AutoEllipsis = !showBadge;
                // The type conflict indicator shares the right edge with the badge.
                UpdateTypeConflictIndicator(row);
            }
        }
    }
