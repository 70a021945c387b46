/*
 * Event handlers and compliance checks for a property-editing panel. Mouse, keyboard,
 * group-toggle, scope and context-menu handlers update panel fields and then refresh layout,
 * button images, tooltips or the apply state. Editor changes record which properties were touched
 * and recompute m_canApply. Apply is gated in two stages: a row is non-compliant when it is
 * mandatory, not YesNo and its editor is empty, or when IsValueNotInList reports it. The first
 * blocked attempt highlights those rows and sets m_mandatoryAccentActive; later blocked attempts
 * show a message box, unless the relax mode lets the user override. Per-row MandatoryAccentActive
 * and MandatoryAccentPending flags work with the panel-wide flag to decide how each editor is
 * styled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using PropertyTools.Configuration;
using PropertyTools.Utilities;

namespace PropertyTools.UI;

internal sealed partial class PropertyPanelControl : UserControl
{
    /// <summary>
    /// Recomputes m_canApply from two checks: whether the loaded document may be edited at all, and
    /// whether anything differs from what was loaded. It then restyles the apply button to match.
    /// </summary>
    private void UpdateApplyState()
    {
        // Despite its name, this is an editability test. Example: CanEdit true, IsReadOnly true
        // and m_allowEditingReadOnlyFiles false gives false, so Apply stays disabled whatever the
        // user typed.
        bool hasUserEdits = m_loadedValues.CanEdit && !(m_loadedValues.IsReadOnly && !m_allowEditingReadOnlyFiles);
        // In debug-groups mode only the description counts. It changes only after a user edit, and
        // only if its text differs ordinally from the loaded text, with null on either side
        // treated as empty. So a null loaded description and an empty box count as no change.
        bool hasChanges = ShowDebugGroups
            ? (m_hasUserEditedValues &&
               !string.Equals(m_loadedValues.Description ?? string.Empty, m_descriptionTextBox?.Text ?? string.Empty, StringComparison.Ordinal))
            : HasConfiguredPropertyChanges();

        m_canApply = hasUserEdits && hasChanges;
        UpdateApplyButtonAppearance();
    }

    /// <summary>
    /// Pressing Enter in a checkbox is treated as an apply shortcut; every other key is left to the
    /// default handling.
    /// </summary>
    private void CheckBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
        {
            return;
        }

        // Marking the key handled and suppressing its KeyPress keeps Enter from being processed
        // further once the apply attempt has started.
        e.Handled = true;
        e.SuppressKeyPress = true;
        TryApplyFromShortcut();
    }

    /// <summary>
    /// The hover flags are read by UpdateButtonImages, so each flag must be set before that call
    /// for the hover image to match the pointer state.
    /// </summary>
    private void UpdateButton_MouseEnter(object? sender, EventArgs e)
    {
        m_isUpdateButtonHovered = true;
        UpdateButtonImages();
    }

    private void UpdateButton_MouseLeave(object? sender, EventArgs e)
    {
        m_isUpdateButtonHovered = false;
        UpdateButtonImages();
    }

    private void MenuButton_MouseEnter(object? sender, EventArgs e)
    {
        m_isMenuButtonHovered = true;
        UpdateButtonImages();
    }

    private void MenuButton_MouseLeave(object? sender, EventArgs e)
    {
        m_isMenuButtonHovered = false;
        UpdateButtonImages();
    }

    /// <summary>
    /// The flag is flipped before the layout and tooltip updates read it. The tooltip then
    /// describes the action the next click will take, for example "Collapse X property group" once
    /// the group is expanded.
    /// </summary>
    private void Group1ToggleButton_Click(object? sender, EventArgs e)
    {
        m_group1Expanded = !m_group1Expanded;
        UpdateGroupLayout();
        SetToolTip(m_group1ToggleButton, m_group1Expanded
            ? $"Collapse {m_group1HeaderLabel.Text} property group"
            : $"Expand {m_group1HeaderLabel.Text} property group");
    }

    private void Group2ToggleButton_Click(object? sender, EventArgs e)
    {
        m_group2Expanded = !m_group2Expanded;
        UpdateGroupLayout();
        SetToolTip(m_group2ToggleButton, m_group2Expanded
            ? $"Collapse {m_group2HeaderLabel.Text} property group"
            : $"Expand {m_group2HeaderLabel.Text} property group");
    }

    private void ConfiguredGroupToggleButton_Click(object? sender, EventArgs e)
    {
        // The button's Tag holds the index of its group. A missing or non-int Tag, or an index
        // past the end of the state list, leaves the click ignored.
        if (sender is not Button button || button.Tag is not int groupIndex || groupIndex >= m_configuredGroupExpandedStates.Count)
        {
            return;
        }

        // The panel update is bracketed with try/finally so EndPanelUpdate runs even if applying
        // group states or resizing handles throws.
        BeginPanelUpdate();
        try
        {
            m_configuredGroupExpandedStates[groupIndex] = !m_configuredGroupExpandedStates[groupIndex];
            ApplyConfiguredGroupStates();
            UpdateLabelResizeHandleBounds();

            // The rows list is bounds-checked on its own because it is a different list from the
            // expanded-state list.
            if (groupIndex < m_configuredGroupRows.Count)
            {
                ConfiguredGroupRow label = m_configuredGroupRows[groupIndex];
                SetToolTip(button, m_configuredGroupExpandedStates[groupIndex]
                    ? $"Collapse {label.HeaderLabel.Text} property group"
                    : $"Expand {label.HeaderLabel.Text} property group");
            }
        }
        finally
        {
            EndPanelUpdate();
        }
    }

    private void ConfiguredGroupToggleButton_MouseEnter(object? sender, EventArgs e)
    {
        if (sender is not Button button || button.Tag is not int groupIndex || groupIndex >= m_configuredGroupExpandedStates.Count)
        {
            return;
        }

        // The hover image depends on the group's current expanded state, which is why the same
        // index guard as the click handler is needed.
        RefreshGroupButtonImage(button, m_configuredGroupExpandedStates[groupIndex], hovered: true);
    }

    private void ConfiguredGroupToggleButton_MouseLeave(object? sender, EventArgs e)
    {
        if (sender is not Button button || button.Tag is not int groupIndex || groupIndex >= m_configuredGroupExpandedStates.Count)
        {
            return;
        }

        RefreshGroupButtonImage(button, m_configuredGroupExpandedStates[groupIndex], hovered: false);
    }

    private void ScopeToggle_SelectedScopeChanged(object? sender, EventArgs e)
    {
        // SyncScopeControls sets the pill and the radio buttons in code, which raises these events
        // again. m_syncingScopeControls turns those echoes away, and m_isLoading keeps data
        // loading from firing ScopeChanged.
        if (m_isLoading || m_syncingScopeControls)
        {
            return;
        }

        // Index 0 of the pill maps to ActiveDocument, and any other index maps to
        // SelectedComponent.
        m_selectedScope = m_scopeToggle.SelectedIndex == 0
            ? PropertyEditScope.ActiveDocument
            : PropertyEditScope.SelectedComponent;

        SyncScopeControls();
        ScopeChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ScopeRadioButton_CheckedChanged(object? sender, EventArgs e)
    {
        if (m_isLoading || m_syncingScopeControls)
        {
            return;
        }

        // Both radio buttons share this handler, so the scope is read from the active-document
        // button alone. Its unchecked state means SelectedComponent.
        m_selectedScope = m_activeDocumentRadioButton.Checked
            ? PropertyEditScope.ActiveDocument
            : PropertyEditScope.SelectedComponent;

        SyncScopeControls();
        ScopeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sets the scope from code. The event is raised only when the caller asks for it and the panel
    /// is not loading.
    /// </summary>
    private void SetSelectedScope(PropertyEditScope scope, bool raiseEvent)
    {
        m_selectedScope = scope;
        SyncScopeControls();

        if (raiseEvent && !m_isLoading)
        {
            ScopeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Pushes m_selectedScope into whichever scope controls exist: the pill toggle and both radio
    /// buttons. The guard flag is set for the whole update and reset in finally, so the
    /// CheckedChanged and SelectedScopeChanged handlers ignore the changes made here.
    /// </summary>
    private void SyncScopeControls()
    {
        if (m_syncingScopeControls)
        {
            return;
        }

        m_syncingScopeControls = true;
        try
        {
            bool isActiveDocument = m_selectedScope == PropertyEditScope.ActiveDocument;

            if (m_scopeToggle is not null)
            {
                m_scopeToggle.SetSelectedIndex(isActiveDocument ? 0 : 1, false);
            }

            if (m_activeDocumentRadioButton is not null)
            {
                m_activeDocumentRadioButton.Checked = isActiveDocument;
            }

            if (m_selectedComponentRadioButton is not null)
            {
                m_selectedComponentRadioButton.Checked = !isActiveDocument;
            }
        }
        finally
        {
            m_syncingScopeControls = false;
        }
    }

    /// <summary>
    /// The pill and the radio pair are shown one or the other, never both. If the pill control does
    /// not exist, visibility is left unchanged.
    /// </summary>
    private void UpdateScopeControlVisibility()
    {
        if (m_scopeToggle is null)
            return;

        m_scopeToggle.Visible = m_useScopePill;
        if (m_activeDocumentRadioButton is not null)
            m_activeDocumentRadioButton.Visible = !m_useScopePill;
        if (m_selectedComponentRadioButton is not null)
            m_selectedComponentRadioButton.Visible = !m_useScopePill;
    }

    /// <summary>
    /// Shared change handler for the editors. Changes made while m_isLoading is set are
    /// programmatic fills and are not counted as user edits.
    /// </summary>
    private void EditorValueChanged(object? sender, EventArgs e)
    {
        if (m_isLoading)
        {
            return;
        }

        m_hasUserEditedValues = true;

        // A checkbox carrying an int Tag is recorded by property id in the yes/no touched set. Any
        // other control is matched against the configured rows below.
        if (sender is CheckBox checkBox && checkBox.Tag is int touchedPropertyId)
        {
            m_touchedDefinedYesNoPropertyIds.Add(touchedPropertyId);
        }
        else if (sender is Control editedRowControl)
        {
            // Linear search for the row that owns the sender, matched by reference against each of
            // its five possible editors. The first match is handled and the loop stops.
            foreach (ConfiguredPropertyRow row in m_configuredPropertyRows)
            {
                if (!ReferenceEquals(editedRowControl, row.TextBox) &&
                    !ReferenceEquals(editedRowControl, row.ComboBox) &&
                    !ReferenceEquals(editedRowControl, row.TreeDropDown) &&
                    !ReferenceEquals(editedRowControl, row.MaterialLibraryComboBox) &&
                    !ReferenceEquals(editedRowControl, row.MaterialComboBox))
                {
                    continue;
                }

                m_touchedConfiguredPropertyIds.Add(row.Property.Id);
                // Only a TextBox passes its text to the type-conflict check; every other editor
                // passes null.
                UpdateTypeConflictIndicator(row, editedRowControl is TextBox tb ? tb.Text : null);
                // When the sender is a tree drop-down, the not-in-list styling is removed from the
                // same row's ComboBox.
                if (editedRowControl is PropertyPanelControl.CategorizedTreeDropDown)
                {
                    RemoveNotInListStylingCombo(row.ComboBox, row.Property.ListOnly);
                }
                TryTransitionCompliantRow(row);
                break;
            }
        }

        // When no row still carries the active accent, the panel leaves stage 2. The next blocked
        // Apply then starts again by showing accents rather than the dialog.
        if (m_mandatoryAccentActive)
        {
            bool anyAccentActive = false;
            foreach (ConfiguredPropertyRow row in m_configuredPropertyRows)
            {
                if (row.MandatoryAccentActive)
                {
                    anyAccentActive = true;
                    break;
                }
            }

            if (!anyAccentActive)
            {
                m_mandatoryAccentActive = false;
                UpdateApplyButtonAppearance();
            }
        }

        RefreshLinkedListRowsFromEditors(sender as Control);
        UpdateConfiguredPropertyTooltipForEditor(sender as Control);
        // Runs last so that m_canApply reflects the touched sets and linked rows refreshed above.
        UpdateApplyState();
    }

    private void CopyFileNameMenuItem_Click(object? sender, EventArgs e)
    {
        // A blank file name is ignored, so the clipboard keeps its contents.
        if (string.IsNullOrWhiteSpace(m_loadedValues.TargetFileName))
        {
            return;
        }

        Clipboard.SetText(m_loadedValues.TargetFileName);
    }

    private void CopyFilePathOnlyMenuItem_Click(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(m_loadedValues.TargetFilePath))
        {
            return;
        }

        // Copies only the folder. Example: "C:\Parts\Bracket.ipt" gives "C:\Parts". When
        // GetDirectoryName returns null or blank, as for a root path, nothing is copied.
        string? directory = Path.GetDirectoryName(m_loadedValues.TargetFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Clipboard.SetText(directory);
        }
    }

    private void CopyFilePathMenuItem_Click(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(m_loadedValues.TargetFilePath))
        {
            return;
        }

        Clipboard.SetText(m_loadedValues.TargetFilePath);
    }

    private void OpenInExplorerMenuItem_Click(object? sender, EventArgs e)
    {
        // Explorer's /select switch needs an existing file, so a path that is missing on disk does
        // nothing.
        if (string.IsNullOrWhiteSpace(m_loadedValues.TargetFilePath) || !File.Exists(m_loadedValues.TargetFilePath))
        {
            return;
        }

        // The path is quoted inside the /select argument so that paths containing spaces or commas
        // reach Explorer as one argument.
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"/select,\"{m_loadedValues.TargetFilePath}\"",
            UseShellExecute = true
        });
    }

    private void MenuButton_Click(object? sender, EventArgs e)
    {
        if (m_menuButton is not null)
        {
            // Anchors the menu at the button's bottom-right corner, given in the button's own
            // client coordinates.
            m_menuContextMenu.Show(m_menuButton, m_menuButton.Width, m_menuButton.Height);
        }
    }

    private void TargetFileLabel_MouseHover(object? sender, EventArgs e)
    {
        // The text comes from the ToolTip already set on the label. If there is no ToolTip or no
        // text, nothing is shown.
        string? tooltipText = m_toolTip?.GetToolTip(m_targetFileLabel) ?? string.Empty;
        if (string.IsNullOrEmpty(tooltipText))
        {
            return;
        }

        if (m_targetFileLabel is not null)
        {
            // The point is converted to screen and back to client coordinates, which gives (0,
            // Height + 2). The tooltip therefore appears 2 pixels below the label's left edge and
            // stays for 5000 ms.
            Point screenPoint = m_targetFileLabel.PointToScreen(new Point(0, m_targetFileLabel.Height + 2));
            m_toolTip?.Show(tooltipText, m_targetFileLabel, m_targetFileLabel.PointToClient(screenPoint), 5000);
        }
    }

    private void TargetFileLabel_MouseLeave(object? sender, EventArgs e)
    {
        m_toolTip?.Hide(m_targetFileLabel);
    }

    /// <summary>
    /// Enables each file action only when a document is loaded and the needed name or path is
    /// non-blank. Open-in-Explorer also checks that the file exists at the moment the menu is
    /// refreshed.
    /// </summary>
    private void UpdateTargetFileMenuState()
    {
        bool hasDocument = m_loadedValues.HasDocument;
        bool hasFileName = !string.IsNullOrWhiteSpace(m_loadedValues.TargetFileName);
        bool hasFilePath = !string.IsNullOrWhiteSpace(m_loadedValues.TargetFilePath);

        if (m_copyFileNameMenuItem is not null)
        {
            m_copyFileNameMenuItem.Enabled = hasDocument && hasFileName;
        }

        if (m_copyFilePathOnlyMenuItem is not null)
        {
            m_copyFilePathOnlyMenuItem.Enabled = hasDocument && hasFilePath;
        }

        if (m_copyFilePathMenuItem is not null)
        {
            m_copyFilePathMenuItem.Enabled = hasDocument && hasFilePath;
        }

        if (m_openInExplorerMenuItem is not null)
        {
            m_openInExplorerMenuItem.Enabled = hasDocument && hasFilePath && File.Exists(m_loadedValues.TargetFilePath);
        }
    }

    /// <summary>
    /// These menu items only raise events; the host subscribed to them does the copying, pasting or
    /// opening.
    /// </summary>
    private void PropertiesCopyMenuItem_Click(object? sender, EventArgs e)
    {
        PropertiesCopyRequested?.Invoke(this, EventArgs.Empty);
    }

    private void PropertiesPasteMenuItem_Click(object? sender, EventArgs e)
    {
        PropertiesPasteRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OpenIPropertiesMenuItem_Click(object? sender, EventArgs e)
    {
        OpenIPropertiesRequested?.Invoke(this, EventArgs.Empty);
    }

    private void TargetFileContextMenu_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The probes are optional host callbacks, and an unset probe counts as false. IProperties
        // is enabled only when no multi-selection list is held.
        bool hasSelectableProperties = CanCopyPropertiesProbe?.Invoke() ?? false;
        bool hasPropertiesCache = HasPropertiesCacheProbe?.Invoke() ?? false;
        bool hasIPropertiesEnabled = m_multiSelectFileNames is null;
        bool hasDocument = m_loadedValues.HasDocument;

        UpdateTargetFileMenuState();

        if (m_propertiesCopyMenuItem is not null)
        {
            m_propertiesCopyMenuItem.Enabled = hasDocument && hasSelectableProperties;
        }

        if (m_propertiesPasteMenuItem is not null)
        {
            // Paste is hidden entirely when there is no cache, not just disabled.
            m_propertiesPasteMenuItem.Visible = hasPropertiesCache;
            m_propertiesPasteMenuItem.Enabled = hasDocument && hasPropertiesCache;
        }

        if (m_openIPropertiesMenuItem is not null)
        {
            m_openIPropertiesMenuItem.Enabled = hasIPropertiesEnabled && hasDocument;
        }
    }


    /// <summary>
    /// Returns at the first mandatory, non-YesNo row whose editor is empty, so the log names only
    /// that first row. Rows that are only out of list are not considered here.
    /// </summary>
    private bool HasEmptyMandatoryProperties()
    {
        foreach (var row in m_configuredPropertyRows)
        {
            var prop = row.Property;
            if (prop is not null &&
                prop.IsMandatory &&
                prop.Type != PropertyPanelPropertyType.YesNo &&
                IsEditorEmptyForRow(row))
            {
                PropertyToolsLog.Write("PropertyPanelControl", $"HasEmptyMandatory: '{row.Property.Name}' editor is empty (IsMandatory={row.Property.IsMandatory})");
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The same mandatory-empty test as above plus the out-of-list test. It stops at the first row
    /// that fails either one, and an empty row list gives false.
    /// </summary>
    private bool HasNonCompliantProperties()
    {
        foreach (var row in m_configuredPropertyRows)
        {
            var prop = row.Property;
            if (prop is not null &&
                prop.IsMandatory &&
                prop.Type != PropertyPanelPropertyType.YesNo &&
                IsEditorEmptyForRow(row))
            {
                return true;
            }

            if (IsValueNotInList(row))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The first non-null editor decides, checked in a fixed order. Text made only of whitespace
    /// counts as empty, so "  " is empty. A row with no editor falls back to the property's stored
    /// TextValue.
    /// </summary>
    private static bool IsEditorEmptyForRow(ConfiguredPropertyRow row)
    {
        if (row.TextBox is not null)
        {
            return string.IsNullOrWhiteSpace(row.TextBox.Text);
        }

        if (row.ComboBox is not null)
        {
            return string.IsNullOrWhiteSpace(row.ComboBox.Text);
        }

        if (row.TreeDropDown is not null)
        {
            return string.IsNullOrWhiteSpace(row.TreeDropDown.SelectedValue);
        }

        if (row.MaterialLibraryComboBox is not null)
        {
            return string.IsNullOrWhiteSpace(row.MaterialLibraryComboBox.Text);
        }

        if (row.MaterialComboBox is not null)
        {
            return string.IsNullOrWhiteSpace(row.MaterialComboBox.Text);
        }

        return string.IsNullOrWhiteSpace(row.Property.TextValue);
    }

    /// <summary>
    /// Called after a row's editor changes, and it checks only emptiness, not list membership. An
    /// accented row that is now filled either becomes pending, while stage 2 is active, or returns
    /// to normal. A pending row that is emptied again goes back to the active accent.
    /// </summary>
    private void TryTransitionCompliantRow(ConfiguredPropertyRow row)
    {
        if (row.MandatoryAccentActive && !IsEditorEmptyForRow(row))
        {
            if (m_mandatoryAccentActive)
            {
                // Pending is set after Active is cleared and before restyling, because
                // ApplyMandatoryAccentToRow reads Pending to pick the red-text look.
                row.MandatoryAccentActive = false;
                row.MandatoryAccentPending = true;
                ApplyMandatoryAccentToRow(row, false);
                SetToolTip(row.Label, "Value is valid but not applied — another property is non-compliant.");
            }
            else
            {
                ApplyMandatoryAccentToRow(row, false);
                SetToolTip(row.Label, string.Empty);
            }
        }
        else if (row.MandatoryAccentPending && IsEditorEmptyForRow(row))
        {
            row.MandatoryAccentPending = false;
            row.MandatoryAccentActive = true;
            ApplyMandatoryAccentToRow(row, true);
        }
    }

    /// <summary>
    /// Stage 1 of a blocked Apply. Each non-compliant row gets the full accent. Rows that are
    /// compliant but touched and changed from their loaded values become pending, so the user can
    /// see which edits are waiting on other fields.
    /// </summary>
    private void ShowMandatoryValidationAccent()
    {
        m_mandatoryAccentActive = true;
        foreach (var row in m_configuredPropertyRows)
        {
            bool isNonCompliant = false;

            var prop = row.Property;
            if (prop is not null &&
                prop.IsMandatory &&
                prop.Type != PropertyTools.Configuration.PropertyPanelPropertyType.YesNo &&
                IsEditorEmptyForRow(row))
            {
                ApplyMandatoryAccentToRow(row, true);
                isNonCompliant = true;
            }

            if (IsValueNotInList(row))
            {
                ApplyMandatoryAccentToRow(row, true);
                isNonCompliant = true;
            }

            // The touched check keeps rows whose values came only from loading from being marked
            // pending.
            if (!isNonCompliant && m_touchedConfiguredPropertyIds.Contains(row.Property.Id) && HasRowChangedFromLoaded(row))
            {
                row.MandatoryAccentPending = true;
                ApplyMandatoryAccentToRow(row, false);
                SetToolTip(row.Label, "Value is valid but not applied — another property is non-compliant.");
            }
        }

        UpdateApplyButtonAppearance();
    }

    /// <summary>
    /// Only ComboBox or TextBox text is compared; other editors yield null, which is compared as
    /// empty. With no DefinedProperties the result is false. If the property is not among them, any
    /// non-empty text counts as changed. Example: loaded "Steel" and ComboBox "Steel" gives false.
    /// </summary>
    private bool HasRowChangedFromLoaded(ConfiguredPropertyRow row)
    {
        IReadOnlyList<PropertyPanelPropertyValue>? definedProps = m_loadedValues.DefinedProperties;
        if (definedProps is null)
        {
            return false;
        }

        string? currentText = null;
        if (row.ComboBox is not null)
        {
            currentText = row.ComboBox.Text;
        }
        else if (row.TextBox is not null)
        {
            currentText = row.TextBox.Text;
        }

        foreach (PropertyPanelPropertyValue defined in definedProps)
        {
            if (defined.Id == row.Property.Id)
            {
                return !string.Equals(currentText ?? string.Empty, defined.TextValue ?? string.Empty, StringComparison.Ordinal);
            }
        }

        return currentText is not null && currentText.Length > 0;
    }

    /// <summary>
    /// Clears the pending flag on every row and accents only empty mandatory rows. It neither
    /// clears accents on filled rows nor changes m_mandatoryAccentActive.
    /// </summary>
    private void ApplyMandatoryAccentToEmptyRows()
    {
        foreach (var row in m_configuredPropertyRows)
        {
            row.MandatoryAccentPending = false;
            var prop = row.Property;
            if (prop is not null &&
                prop.IsMandatory &&
                prop.Type != PropertyTools.Configuration.PropertyPanelPropertyType.YesNo &&
                IsEditorEmptyForRow(row))
            {
                ApplyMandatoryAccentToRow(row, true);
            }
        }
    }

    /// <summary>
    /// Pending is reset before restyling so that active rows fall back to normal theme colors
    /// rather than the red pending text.
    /// </summary>
    private void ClearMandatoryAccents()
    {
        m_mandatoryAccentActive = false;
        foreach (var row in m_configuredPropertyRows)
        {
            row.MandatoryAccentPending = false;
            if (row.MandatoryAccentActive)
            {
                ApplyMandatoryAccentToRow(row, false);
            }
        }
    }

    /// <summary>
    /// Picks one of three looks. Active gives a light yellow background with bold red text. Pending
    /// gives red regular text on the normal background. Otherwise the normal theme colors are used,
    /// and read-only text boxes use the read-only colors.
    /// </summary>
    private void ApplyMandatoryAccentToRow(ConfiguredPropertyRow row, bool active)
    {
        row.MandatoryAccentActive = active;
        // Pending matters only when the row is not active; an active row always gets the full
        // accent.
        bool pending = !active && row.MandatoryAccentPending;

        var emptyBg = Color.FromArgb(255, 243, 205);
        var emptyFg = Color.FromArgb(200, 40, 40);
        FontStyle boldStyle = active ? FontStyle.Bold : FontStyle.Regular;

        if (row.TextBox is not null)
        {
            if (active || pending)
            {
                row.TextBox.ForeColor = emptyFg;
                row.TextBox.Font = new Font("Segoe UI", 8.5f, boldStyle);
                row.TextBox.BackColor = active ? emptyBg : (row.TextBox.ReadOnly ? m_currentColors.ReadOnlyTextBoxBackground : m_currentColors.TextBoxBackground);
            }
            else
            {
                row.TextBox.BackColor = row.TextBox.ReadOnly ? m_currentColors.ReadOnlyTextBoxBackground : m_currentColors.TextBoxBackground;
                row.TextBox.ForeColor = row.TextBox.ReadOnly ? GetReadOnlyEditorTextColor(m_currentColors) : m_currentColors.TextBoxForeground;
                row.TextBox.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            }
        }

        if (row.ComboBox is not null)
        {
            if (active || pending)
            {
                row.ComboBox.ForeColor = emptyFg;
                row.ComboBox.Font = new Font("Segoe UI", 8.5f, boldStyle);
                row.ComboBox.BackColor = active ? emptyBg : m_currentColors.TextBoxBackground;
            }
            else
            {
                row.ComboBox.BackColor = m_currentColors.TextBoxBackground;
                row.ComboBox.ForeColor = m_currentColors.TextBoxForeground;
                row.ComboBox.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            }
        }

        if (row.MaterialLibraryComboBox is not null)
        {
            if (active || pending)
            {
                row.MaterialLibraryComboBox.ForeColor = emptyFg;
                row.MaterialLibraryComboBox.Font = new Font("Segoe UI", 8.5f, boldStyle);
                row.MaterialLibraryComboBox.BackColor = active ? emptyBg : m_currentColors.TextBoxBackground;
            }
            else
            {
                row.MaterialLibraryComboBox.BackColor = m_currentColors.TextBoxBackground;
                row.MaterialLibraryComboBox.ForeColor = m_currentColors.TextBoxForeground;
                row.MaterialLibraryComboBox.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            }
        }

        if (row.MaterialComboBox is not null)
        {
            if (active || pending)
            {
                row.MaterialComboBox.ForeColor = emptyFg;
                row.MaterialComboBox.Font = new Font("Segoe UI", 8.5f, boldStyle);
                row.MaterialComboBox.BackColor = active ? emptyBg : m_currentColors.TextBoxBackground;
            }
            else
            {
                row.MaterialComboBox.BackColor = m_currentColors.TextBoxBackground;
                row.MaterialComboBox.ForeColor = m_currentColors.TextBoxForeground;
                row.MaterialComboBox.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            }
        }
    }

    /// <summary>
    /// Lists every non-compliant row with its reason, then every compliant pending row. The "Fixed
    /// but not yet applied" heading is written only once, just before the first pending row.
    /// </summary>
    private string BuildComplianceBlockedMessage()
    {
        System.Text.StringBuilder sb = new();
        sb.AppendLine("Apply blocked — the following fields are non-compliant:");
        sb.AppendLine();

        int nonCompliantCount = 0;
        int pendingCount = 0;

        foreach (ConfiguredPropertyRow row in m_configuredPropertyRows)
        {
            var prop = row.Property;
            bool isEmptyMandatory = prop is not null &&
                prop.IsMandatory &&
                prop.Type != PropertyTools.Configuration.PropertyPanelPropertyType.YesNo &&
                IsEditorEmptyForRow(row);

            bool isNotInList = IsValueNotInList(row);

            if (isEmptyMandatory || isNotInList)
            {
                nonCompliantCount++;
                sb.Append("  • \"");
                sb.Append(row.Property.DisplayName ?? row.Property.Name);
                sb.Append("\" — ");
                if (isEmptyMandatory && isNotInList)
                {
                    sb.AppendLine("mandatory and value is not in list");
                }
                else if (isEmptyMandatory)
                {
                    sb.AppendLine("mandatory field is empty");
                }
                else
                {
                    sb.AppendLine("value is not in the allowed list");
                }
            }
            else if (row.MandatoryAccentPending)
            {
                pendingCount++;
                if (pendingCount == 1)
                {
                    sb.AppendLine();
                    sb.AppendLine("Fixed but not yet applied (shown with red text):");
                }
                sb.Append("  • \"");
                sb.Append(row.Property.DisplayName ?? row.Property.Name);
                sb.AppendLine("\"");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Uses the same two tests and reasons as the blocked message, without pending rows or
    /// headings. These lines feed the relax dialog.
    /// </summary>
    private IReadOnlyList<string> BuildNonCompliantPropertyDescriptions()
    {
        var items = new List<string>();
        foreach (ConfiguredPropertyRow row in m_configuredPropertyRows)
        {
            var prop = row.Property;
            bool isEmptyMandatory = prop is not null &&
                prop.IsMandatory &&
                prop.Type != PropertyPanelPropertyType.YesNo &&
                IsEditorEmptyForRow(row);

            bool isNotInList = IsValueNotInList(row);

            if (isEmptyMandatory || isNotInList)
            {
                string label = row.Property.DisplayName ?? row.Property.Name;
                if (isEmptyMandatory && isNotInList)
                    items.Add($"\"{label}\" — mandatory and value is not in list");
                else if (isEmptyMandatory)
                    items.Add($"\"{label}\" — mandatory field is empty");
                else
                    items.Add($"\"{label}\" — value is not in the allowed list");
            }
        }
        return items;
    }

    /// <summary>
    /// Depending on the configured relax mode, lets the operator proceed with edited values
    /// even though the listed properties are non-compliant. Returns true if applying may proceed.
    /// </summary>
    private bool TryConfirmRelaxOverride(out string scopeLabel)
    {
        // The scope label is assigned before any early return, so the out value is always set.
        // Multi-select is signalled by a non-null file-name list.
        bool isMultiSelect = m_multiSelectFileNames is not null;
        scopeLabel = isMultiSelect ? "multiple components" : "the component";

        // Single-component and multi-select editing each have their own relax mode, and Strict
        // never allows an override.
        MandatoryRelaxMode mode = isMultiSelect ? m_relaxMandatoryOnMultiSelect : m_relaxMandatoryOnSingleComponent;
        if (mode == MandatoryRelaxMode.Strict)
        {
            return false;
        }

        // With no non-compliant rows there is nothing to relax, so the method returns false
        // without showing a dialog.
        IReadOnlyList<string> nonCompliantItems = BuildNonCompliantPropertyDescriptions();
        if (nonCompliantItems.Count == 0)
        {
            return false;
        }

        if (mode == MandatoryRelaxMode.AlwaysRelaxed)
        {
            // Policy already allows editing, nothing left to confirm.
            return true;
        }

        // In any mode other than Strict or AlwaysRelaxed, the user's choice in the dialog decides
        // whether Apply goes ahead.
        return MandatoryRelaxDialog.TryShow(
            FindForm(),
            nonCompliantItems,
            scopeLabel,
            "Apply",
            "edited values");
    }

    /// <summary>
    /// Returns true only when the caller may apply. Trace with an empty mandatory row: the first
    /// call shows accents and returns false, and a second call shows the message box and returns
    /// false. Once every row is compliant, the result follows m_canApply.
    /// </summary>
    private bool TryApplyWithComplianceCheck()
    {
        if (HasNonCompliantProperties())
        {
            if (TryConfirmRelaxOverride(out _))
            {
                // Relaxed override: clear the staged accent and let Apply proceed with
                // the user's edited values even though properties are non-compliant.
                PropertyToolsLog.Write("PropertyPanelControl", "Relax override applied — applying edited values.");
                ClearMandatoryAccents();
                UpdateApplyButtonAppearance();
                return true;
            }

            // The panel-wide accent flag is what separates stage 1 from stage 2.
            // EditorValueChanged clears it once no row is still accented, which sends the next
            // attempt back to stage 1.
            if (!m_mandatoryAccentActive)
            {
                PropertyToolsLog.Write("PropertyPanelControl", "Stage 1: showing compliance accent");
                ShowMandatoryValidationAccent();
            }
            else
            {
                PropertyToolsLog.Write("PropertyPanelControl", "Stage 2: showing compliance dialog");
                MessageBox.Show(
                    BuildComplianceBlockedMessage(),
                    "Flow",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            return false;
        }

        // Clears the stage flag on a successful check so that the apply button returns to its
        // normal look.
        if (m_canApply)
        {
            m_mandatoryAccentActive = false;
            UpdateApplyButtonAppearance();
            return true;
        }

        return false;
    }

    private void ToolPanel_Resize(object? sender, EventArgs e)
    {
        // Resizing the tool panel re-runs its layout.
        UpdateToolPanelLayout();
    }

    private void BottomPanel_Resize(object? sender, EventArgs e)
    {
        // Resizing the bottom panel repositions its buttons.
        UpdateButtonPositions();
    }

}
