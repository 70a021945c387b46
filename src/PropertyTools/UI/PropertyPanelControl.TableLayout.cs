/*
 * Builds and lays out a two-column property table, with labels in column 0 and editors or group
 * headers in column 1. Factory methods create labels, editors, editor hosts and group header
 * controls with fixed sizes, fonts and margins, and row helpers place them in m_propertyTable. The
 * label column width is measured from the label text, clamped to the space available, and shared
 * with the action panel padding. Rows 0 to 7 are a fixed block shown only when ShowDebugGroups is
 * set; configured rows are appended from row 8 and are rebuilt or just refreshed as the loaded
 * values change. Rows are hidden by setting their height to zero, never by removing them, so row
 * indexes stored in tags and row records stay valid until the next clear.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    internal sealed partial class PropertyPanelControl : UserControl
    {
        /// <summary>
        /// Each property label fills its cell, is right-aligned and ends in an ellipsis when it is
        /// too narrow, so its width comes from the label column, not from its text.
        /// </summary>
        private Label CreatePropertyLabel(string text)
        {
            var label = new Label
            {
                Text = text,
                AutoEllipsis = true,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleRight,
                Font = m_propertyLabelRegularFont,
                Margin = new Padding(0, 2, GroupSeparatorRowHeight, 2)
            };
            // Every label made here gets its own painting, hover and mouse-up handlers. Labels
            // built any other way get none of this behaviour.
            label.Paint += PropertyLabel_PaintSingleLine;
            label.MouseEnter += PropertyLabel_MouseEnter;
            label.MouseMove += PropertyLabel_MouseMove;
            label.MouseLeave += PropertyLabel_MouseLeave;
            label.MouseUp += PropertyLabel_MouseUp;

            return label;
        }

        /// <summary>
        /// A null label is ignored. The padding moves the text vertically so it lines up with the
        /// kind of editor beside it: 1 px at the bottom for text editors, 2 px at the top for combo
        /// editors, and none otherwise.
        /// </summary>
        private static void ApplyPropertyLabelAlignment(Label label, PropertyLabelAlignmentMode alignmentMode)
        {
            if (label == null)
            {
                return;
            }

            label.Padding = alignmentMode switch
            {
                PropertyLabelAlignmentMode.TextEditor => new Padding(0, 0, 0, 1),
                PropertyLabelAlignmentMode.ComboEditor => new Padding(0, 2, 0, 0),
                _ => Padding.Empty
            };
        }

        /// <summary>
        /// The 20 by 20 button has no image or click handler here, so callers must attach both.
        /// Only the accessible name and description are set.
        /// </summary>
        private static Button CreateGroupToggleButton()
        {
            return new Button
            {
                AutoSize = false,
                Size = new Size(20, 20),
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                ImageAlign = ContentAlignment.MiddleCenter,
                AccessibleName = "Toggle property group",
                AccessibleDescription = "Expands or collapses the property group."
            };
        }

        /// <summary>
        /// A new Font is created for each header label rather than shared.
        /// </summary>
        private static Label CreateGroupHeaderLabel(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Dock = DockStyle.Fill,
                Height = 24,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 2, 0, 2)
            };
        }

        /// <summary>
        /// The text box fills whatever host it is placed in, because it has no margin and no
        /// auto-sizing.
        /// </summary>
        private static ApplyShortcutTextBox CreateSingleLineTextBox()
        {
            return new ApplyShortcutTextBox
            {
                AutoSize = false,
                Multiline = false,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 8.5f),
                Dock = DockStyle.Fill,
                Margin = Padding.Empty
            };
        }

        /// <summary>
        /// The editor is added with its own Dock setting unchanged, so a text box from
        /// CreateSingleLineTextBox fills this 23 px host.
        /// </summary>
        private static Panel CreateTextEditorHost(Control editor)
        {
            Panel host = new Panel
            {
                Dock = DockStyle.Fill,
                Height = 23,
                Margin = new Padding(0, 2, 0, 2),
                Padding = Padding.Empty
            };
            host.Controls.Add(editor);
            return host;
        }

        /// <summary>
        /// Unlike the text host, this one positions the editor by hand instead of docking it.
        /// </summary>
        private static Panel CreateComboEditorHost(Control editor)
        {
            Panel host = new Panel
            {
                Dock = DockStyle.Fill,
                Height = 24,
                Margin = new Padding(0, 2, 0, 2),
                Padding = Padding.Empty
            };

            // Undocking the editor lets it sit at a 1 px inset from the top-left corner.
            editor.Dock = DockStyle.None;
            editor.Location = new Point(1, 1);
            // Anchoring to both left and right keeps the right gap fixed when it is added, so the
            // editor stretches with the host.
            editor.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // The width is client width minus 2, which leaves a 1 px gap on each side. For
            // example, a 200 px host gives a 198 px editor. Math.Max keeps the result from going
            // negative when the host is narrower than 2 px.
            editor.Width = Math.Max(0, host.ClientSize.Width - 2);
            host.Controls.Add(editor);
            return host;
        }

        /// <summary>
        /// With OwnerDrawFixed the items are drawn by a handler rather than by the system, and
        /// every item is 19 px tall. Because IntegralHeight is false, the drop-down is not resized
        /// to a whole number of items. It shows at most 12 items before scrolling.
        /// </summary>
        private ApplyShortcutComboBox CreateComboBox()
        {
            ApplyShortcutComboBox comboBox = new ApplyShortcutComboBox
            {
                DrawMode = DrawMode.OwnerDrawFixed,
                Font = new Font("Segoe UI", 8.5f),
                Dock = DockStyle.None,
                Height = 19,
                FlatStyle = FlatStyle.Flat,
                IntegralHeight = false,
                ItemHeight = 19,
                Margin = Padding.Empty,
                MaxDropDownItems = 12
            };
            comboBox.DropDown += ComboBox_DropDown;

            return comboBox;
        }

        /// <summary>
        /// Colours are copied from m_currentColors when the control is created, so a later theme
        /// change needs a separate update to reach this control.
        /// </summary>
        private CategorizedTreeDropDown CreateTreeDropDown(PropertyPanelPropertyValue property)
        {
            CategorizedTreeDropDown treeDropDown = new CategorizedTreeDropDown
            {
                Font = new Font("Segoe UI", 8.5f),
                Dock = DockStyle.None,
                Height = 19,
                Margin = Padding.Empty,
                TextBackColor = m_currentColors.ComboBoxBackground,
                TextForeColor = m_currentColors.ComboBoxForeground,
                ReadOnlyBackColor = m_currentColors.ReadOnlyTextBoxBackground,
                ReadOnlyForeColor = m_currentColors.ReadOnlyTextBoxForeground,
                SelectionBackColor = m_currentColors.ButtonHoverBackground,
                SelectionForeColor = m_currentColors.ButtonForeground
            };

            // SetItems gets the list-only flag together with the items.
            treeDropDown.SetItems(property.ListItems, property.ListOnly);
            // The selection is set only for a non-empty text value, so an empty value leaves
            // whatever SetItems selected.
            if (!string.IsNullOrEmpty(property.TextValue))
            {
                treeDropDown.SelectedValue = property.TextValue;
            }

            return treeDropDown;
        }

        /// <summary>
        /// The RowStyle is appended while the controls go to rowIndex. Style and controls match
        /// only when rowIndex equals the number of row styles before the call.
        /// </summary>
        private void AddPropertyRow(int rowIndex, Control label, Control editor)
        {
            m_propertyTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            m_propertyTable.Controls.Add(label, 0, rowIndex);
            m_propertyTable.Controls.Add(editor, 1, rowIndex);
        }

        /// <summary>
        /// This follows the same rule as AddPropertyRow: rowIndex must equal the current row style
        /// count so the 28 px style belongs to this row.
        /// </summary>
        private void AddGroupHeaderRow(int rowIndex, Button toggleButton, Label headerLabel)
        {
            m_propertyTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            m_propertyTable.Controls.Add(toggleButton, 0, rowIndex);
            m_propertyTable.Controls.Add(headerLabel, 1, rowIndex);
        }

        /// <summary>
        /// A width the user has set wins over the measured width. Passing false means a computed
        /// width is never saved as an override.
        /// </summary>
        private void ApplyBestLabelColumnWidth()
        {
            SetLabelColumnWidth(m_userLabelColumnWidth ?? CalculateBestLabelColumnWidth(), false);
        }

        /// <summary>
        /// The method starts at the minimum width and widens to the longest single-line label text
        /// plus 16 px. For example, labels measuring 90 and 120 px give 136, which is then clamped
        /// to the available space.
        /// </summary>
        private int CalculateBestLabelColumnWidth()
        {
            int width = LabelColumnMinWidth;
            foreach (Label label in GetMeasuredPropertyLabels())
            {
                Size textSize = TextRenderer.MeasureText(label.Text, label.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
                width = Math.Max(width, textSize.Width + 16);
            }

            return ClampLabelColumnWidth(width);
        }

        /// <summary>
        /// Labels are measured whether or not they are visible. Fixed labels come first, if their
        /// array exists, then the configured row labels.
        /// </summary>
        private IEnumerable<Label> GetMeasuredPropertyLabels()
        {
            if (m_propertyLabels != null)
            {
                foreach (Label label in m_propertyLabels)
                {
                    yield return label;
                }
            }

            foreach (ConfiguredPropertyRow row in m_configuredPropertyRows)
            {
                yield return row.Label;
            }
        }

        /// <summary>
        /// The available width is the larger of the table host width and the content panel width
        /// inside its padding.
        /// </summary>
        private int ClampLabelColumnWidth(int width)
        {
            int availableWidth = Math.Max(m_propertyTableHost.ClientSize.Width, m_contentPanel.ClientSize.Width - m_contentPanel.Padding.Horizontal);
            // Before layout the width can be zero or less. Then only the lower bound applies,
            // because there is no upper limit to compute.
            if (availableWidth <= 0)
            {
                return Math.Max(LabelColumnMinWidth, width);
            }

            // The upper bound leaves PreviewSizeMedium pixels for the rest of the row. Taking the
            // larger of that and LabelColumnMinWidth keeps max at or above min, so Math.Clamp
            // cannot throw. In a narrow panel the width simply becomes the minimum.
            int maximumLabelWidth = Math.Max(LabelColumnMinWidth, availableWidth - PreviewSizeMedium);
            return Math.Clamp(width, LabelColumnMinWidth, maximumLabelWidth);
        }

        /// <summary>
        /// When persistOverride is true, the clamped value is stored, so later calls to
        /// ApplyBestLabelColumnWidth reuse it instead of measuring again.
        /// </summary>
        private void SetLabelColumnWidth(int width, bool persistOverride)
        {
            int clampedWidth = ClampLabelColumnWidth(width);
            if (persistOverride)
            {
                m_userLabelColumnWidth = clampedWidth;
            }

            m_propertyTable.ColumnStyles[0].Width = clampedWidth;
            // The left padding of the action panel is set to the label column width, so its
            // contents start under the editor column.
            m_actionPanel.Padding = new Padding(clampedWidth, m_actionPanel.Padding.Top, m_actionPanel.Padding.Right, m_actionPanel.Padding.Bottom);
            UpdateLabelResizeHandleBounds();
            UpdatePreviewLayout();
        }

        /// <summary>
        /// Begin and EndPanelUpdate wrap every path in try/finally, so the early return in
        /// non-debug mode still ends the update.
        /// </summary>
        private void UpdateGroupLayout()
        {
            BeginPanelUpdate();
            try
            {
                // Outside debug mode, the fixed header rows 0 and 3 collapse to zero height and
                // the rest of the fixed block is hidden.
                if (!ShowDebugGroups)
                {
                    m_propertyTable.RowStyles[0].Height = 0f;
                    m_propertyTable.RowStyles[3].Height = 0f;
                    SetGroupRowVisible(1, false);
                    SetGroupRowVisible(2, false);
                    SetGroupRowVisible(4, false);
                    SetGroupRowVisible(5, false);
                    SetGroupRowVisible(6, false);
                    SetGroupRowVisible(7, false);
                    m_group1HeaderLabel.Visible = false;
                    m_group2HeaderLabel.Visible = false;
                    m_actionPanel.Visible = false;
                    // Showing configured rows resets every one of them to full height, including
                    // rows in collapsed groups. ApplyConfiguredGroupStates must run afterwards to
                    // collapse them again.
                    SetConfiguredPropertyRowsVisible(true);
                    // Group states apply only with two or more group rows, because
                    // RebuildConfiguredPropertyRows creates group rows only in that case.
                    if (m_configuredGroupRows.Count >= 2)
                    {
                        ApplyConfiguredGroupStates();
                    }

                    UpdatePreviewVisibility();
                    UpdateContentScrollRange();
                    UpdateLabelResizeHandleBounds();
                    return;
                }

                // In debug mode the two fixed toggle buttons are moved into header rows 0 and 3,
                // and each group shows or hides its own fixed rows.
                ReparentGroupButton(m_group1ToggleButton, m_descriptionLabel, 0, m_group1Expanded);
                ReparentGroupButton(m_group2ToggleButton, m_testListLabel, 3, m_group2Expanded);
                SetGroupHeaderState(0, m_group1Expanded);
                SetGroupHeaderState(3, m_group2Expanded);
                SetGroupRowVisible(1, m_group1Expanded);
                SetGroupRowVisible(2, m_group1Expanded);
                SetGroupRowVisible(4, m_group2Expanded);
                SetGroupRowVisible(5, m_group2Expanded);
                SetGroupRowVisible(6, m_group2Expanded);
                // Row 7 needs both the expanded group and a part or assembly. The action panel
                // also needs a loaded document.
                SetGroupRowVisible(7, m_group2Expanded && m_loadedValues.IsPartOrAssembly);
                m_actionPanel.Visible = m_group2Expanded && m_loadedValues.HasDocument && m_loadedValues.IsPartOrAssembly;
                SetConfiguredPropertyRowsVisible(false);
                UpdateGroupHeaderButtons();
                UpdatePreviewVisibility();
                UpdateContentScrollRange();
                UpdateLabelResizeHandleBounds();
            }
            finally
            {
                EndPanelUpdate();
            }
        }

        /// <summary>
        /// Hiding sets a row's height to 0 instead of removing it. The bounds checks skip any
        /// stored index that lies past the current row styles.
        /// </summary>
        private void SetConfiguredPropertyRowsVisible(bool visible)
        {
            foreach (ConfiguredGroupRow groupRow in m_configuredGroupRows)
            {
                groupRow.ToggleButton.Visible = visible;
                groupRow.HeaderLabel.Visible = visible;
                if (groupRow.TableRowIndex < m_propertyTable.RowStyles.Count)
                {
                    m_propertyTable.RowStyles[groupRow.TableRowIndex].Height = visible ? 28f : 0f;
                }
            }

            foreach (ConfiguredPropertyRow row in m_configuredPropertyRows)
            {
                row.Label.Visible = visible;
                row.EditorHost.Visible = visible;
                if (row.RowIndex < m_propertyTable.RowStyles.Count)
                {
                    // A property row gets its height back from GetConfiguredPropertyRowHeight
                    // rather than a fixed 28 px, because row heights vary by property.
                    m_propertyTable.RowStyles[row.RowIndex].Height = visible ? GetConfiguredPropertyRowHeight(row.Property) : 0f;
                }
            }

            foreach (Panel separator in m_configuredGroupSeparators)
            {
                separator.Visible = visible;
                // Separator rows are found through the int row index stored in their Tag when they
                // were built.
                if (separator.Tag is int rowIndex && rowIndex < m_propertyTable.RowStyles.Count)
                {
                    m_propertyTable.RowStyles[rowIndex].Height = visible ? GroupSeparatorRowHeight : 0f;
                }
            }
        }

        /// <summary>
        /// Existing controls are reused when the shape of the property list is unchanged, and
        /// rebuilt otherwise.
        /// </summary>
        private void UpdateConfiguredPropertyRows()
        {
            // A null property list counts as empty. A single group counts as no groups, which
            // matches the rule used when rows are rebuilt.
            IReadOnlyList<PropertyPanelPropertyValue> properties = m_loadedValues.DefinedProperties ?? Array.Empty<PropertyPanelPropertyValue>();
            IReadOnlyList<PropertyGroupRenderInfo> propertyGroups = m_loadedValues.DefinedPropertyGroups;
            int expectedGroupCount = propertyGroups != null && propertyGroups.Count >= 2 ? propertyGroups.Count : 0;
            bool rebuildRows = ForceRebuildConfiguredRows
                || m_configuredPropertyRows.Count != properties.Count
                || m_configuredGroupRows.Count != expectedGroupCount;
            // The force flag is used up here, so it causes at most one rebuild.
            if (ForceRebuildConfiguredRows) ForceRebuildConfiguredRows = false;
            if (!rebuildRows)
            {
                // Counts are equal at this point, so indexing both lists is in range. Rows are
                // compared by position: for example, five properties with one changed Type cause a
                // rebuild, while changed values alone do not.
                for (int index = 0; index < properties.Count; index++)
                {
                    if (m_configuredPropertyRows[index].Property.Id != properties[index].Id
                        || m_configuredPropertyRows[index].Property.Type != properties[index].Type
                        || m_configuredPropertyRows[index].Property.HasList != properties[index].HasList
                        || m_configuredPropertyRows[index].Property.HasLinkedList != properties[index].HasLinkedList)
                    {
                        rebuildRows = true;
                        break;
                    }
                }
            }

            if (rebuildRows)
            {
                RebuildConfiguredPropertyRows();
            }
            else
            {
                // Without a rebuild, only values and colours are refreshed on the controls that
                // already exist.
                PopulateConfiguredPropertyValues(properties);
                ApplyConfiguredPropertyTheme();
            }

            // With a window handle, the preview layout is queued through BeginInvoke and runs
            // after the current message. Without a handle, BeginInvoke would throw, so the layout
            // runs at once.
            if (IsHandleCreated)
            {
                BeginInvoke((Action)UpdatePreviewLayout);
            }
            else
            {
                UpdatePreviewLayout();
            }
        }

        /// <summary>
        /// Rows are appended starting at row 8, so the clear that runs first must trim the table
        /// back to its 8 fixed rows.
        /// </summary>
        private void RebuildConfiguredPropertyRows()
        {
            ClearConfiguredPropertyRows();

            IReadOnlyList<PropertyPanelPropertyValue> properties = m_loadedValues.DefinedProperties;
            IReadOnlyList<PropertyGroupRenderInfo> propertyGroups = m_loadedValues.DefinedPropertyGroups;
            // With no properties, the method returns after clearing and the table keeps only its
            // fixed rows.
            if (properties == null || properties.Count == 0)
            {
                return;
            }

            int tableRowIndex = 8;
            if (propertyGroups != null && propertyGroups.Count >= 2)
            {
                // Expanded states are reset from CollapsedByDefault, so any states the user set
                // are lost on rebuild.
                m_configuredGroupExpandedStates.Clear();
                int propertyIndex = 0;
                foreach (PropertyGroupRenderInfo group in propertyGroups)
                {
                    bool expanded = !group.CollapsedByDefault;
                    m_configuredGroupExpandedStates.Add(expanded);

                    Button toggleButton = CreateGroupToggleButton();
                    Label headerLabel = CreateGroupHeaderLabel(group.Name);

                    int groupIndex = m_configuredGroupRows.Count;
                    // The Tag holds the group's position in m_configuredGroupRows, and the shared
                    // click handler uses it to find the group.
                    toggleButton.Tag = groupIndex;
                    toggleButton.Click += ConfiguredGroupToggleButton_Click;
                    toggleButton.MouseEnter += ConfiguredGroupToggleButton_MouseEnter;
                    toggleButton.MouseLeave += ConfiguredGroupToggleButton_MouseLeave;

                    // Every group except the first is preceded by a full-width separator row. Its
                    // Tag holds its row index.
                    if (groupIndex > 0)
                    {
                        Panel separator = new Panel
                        {
                            Dock = DockStyle.Fill,
                            Margin = Padding.Empty,
                            BackColor = m_currentColors.Background
                        };
                        separator.Tag = tableRowIndex;
                        separator.Paint += GroupSeparator_Paint;
                        // RowCount is raised before each control is added, so the target row
                        // always exists.
                        m_propertyTable.RowCount = tableRowIndex + 1;
                        m_propertyTable.RowStyles.Add(new RowStyle(SizeType.Absolute, GroupSeparatorRowHeight));
                        m_propertyTable.Controls.Add(separator, 0, tableRowIndex);
                        m_propertyTable.SetColumnSpan(separator, 2);
                        m_configuredGroupSeparators.Add(separator);
                        tableRowIndex++;
                    }

                    m_propertyTable.RowCount = tableRowIndex + 1;
                    m_propertyTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
                    m_propertyTable.Controls.Add(toggleButton, 0, tableRowIndex);
                    m_propertyTable.Controls.Add(headerLabel, 1, tableRowIndex);
                    int headerRowIndex = tableRowIndex;
                    int firstPropertyIndex = m_configuredPropertyRows.Count;

                    tableRowIndex++;

                    // Properties are handed out in order, group.PropertyCount at a time, until
                    // they run out. For example, counts 2 and 3 with four properties give: header
                    // 8, rows 9 and 10, separator 11, header 12, rows 13 and 14. The second group
                    // then holds only 2 rows.
                    for (int groupPropertyIndex = 0; groupPropertyIndex < group.PropertyCount && propertyIndex < properties.Count; groupPropertyIndex++, propertyIndex++)
                    {
                        PropertyPanelPropertyValue property = properties[propertyIndex];
                        ConfiguredPropertyRow row = CreateConfiguredPropertyRow(property, tableRowIndex);
                        m_configuredPropertyRows.Add(row);

                        m_propertyTable.RowCount = tableRowIndex + 1;
                        m_propertyTable.RowStyles.Add(new RowStyle(SizeType.Absolute, GetConfiguredPropertyRowHeight(property)));
                        m_propertyTable.Controls.Add(row.Label, 0, tableRowIndex);
                        m_propertyTable.Controls.Add(row.EditorHost, 1, tableRowIndex);
                        tableRowIndex++;
                    }

                    // A group row records the range of its properties by their first index and
                    // their count, not by table rows.
                    m_configuredGroupRows.Add(new ConfiguredGroupRow(groupIndex, headerRowIndex, toggleButton, headerLabel, firstPropertyIndex, m_configuredPropertyRows.Count - firstPropertyIndex));
                }

                // States are applied only after all groups are built, so every row they refer to
                // already exists.
                ApplyConfiguredGroupStates();
            }
            else
            {
                // Without two or more groups, each property gets one row, with no headers or
                // separators.
                foreach (PropertyPanelPropertyValue property in properties)
                {
                    ConfiguredPropertyRow row = CreateConfiguredPropertyRow(property, tableRowIndex);
                    m_configuredPropertyRows.Add(row);

                    m_propertyTable.RowCount = tableRowIndex + 1;
                    m_propertyTable.RowStyles.Add(new RowStyle(SizeType.Absolute, GetConfiguredPropertyRowHeight(property)));
                    m_propertyTable.Controls.Add(row.Label, 0, tableRowIndex);
                    m_propertyTable.Controls.Add(row.EditorHost, 1, tableRowIndex);
                    tableRowIndex++;
                }
            }

            PopulateConfiguredPropertyValues(properties);
            ApplyConfiguredPropertyTheme();
            // Editors created here get the scroll-wheel setting applied again, since they did not
            // exist when it was first set.
            PropagateScrollWheelSettingToEditors();
        }

        private void ClearConfiguredPropertyRows()
        {
            // The expression picker is closed before any editor is disposed.
            CloseExpressionPickerDialog();

            foreach (ConfiguredGroupRow groupRow in m_configuredGroupRows)
            {
                // A toggle button is removed from whatever parent it has now, and this is skipped
                // if it is already disposed.
                if (!groupRow.ToggleButton.IsDisposed)
                {
                    groupRow.ToggleButton.Parent?.Controls.Remove(groupRow.ToggleButton);
                    groupRow.ToggleButton.Dispose();
                }

                m_propertyTable.Controls.Remove(groupRow.HeaderLabel);
                groupRow.HeaderLabel.Dispose();
            }

            m_configuredGroupRows.Clear();
            m_configuredGroupExpandedStates.Clear();

            foreach (Panel separator in m_configuredGroupSeparators)
            {
                m_propertyTable.Controls.Remove(separator);
                separator.Dispose();
            }

            m_configuredGroupSeparators.Clear();

            // RemoveAll also drops the tooltips of the fixed buttons, so those two are set again.
            m_toolTip?.RemoveAll();

            if (m_updateButton != null)
            {
                m_toolTip?.SetToolTip(m_updateButton, "Refresh values in property edit panel");
            }

            if (m_menuButton != null)
            {
                m_toolTip?.SetToolTip(m_menuButton, "Configure user options");
            }

            // Entries for each label are taken out of the hover and read-only maps, so no disposed
            // label stays in them.
            foreach (ConfiguredPropertyRow row in m_configuredPropertyRows)
            {
                m_hoveredPropertyLabels.Remove(row.Label);
                m_propertyLabelReadOnlyStates.Remove(row.Label);
                m_propertyTable.Controls.Remove(row.Label);
                m_propertyTable.Controls.Remove(row.EditorHost);
                row.EditorHost.Dispose();
                row.Label.Dispose();
            }

            m_configuredPropertyRows.Clear();
            m_variesTextBoxes.Clear();
            m_variesComboBoxes.Clear();

            // Row styles beyond the 8 fixed rows are removed and RowCount is reset, so the next
            // rebuild starts again at row 8.
            while (m_propertyTable.RowStyles.Count > 8)
            {
                m_propertyTable.RowStyles.RemoveAt(m_propertyTable.RowStyles.Count - 1);
            }

            m_propertyTable.RowCount = 8;
        }
    }
}
