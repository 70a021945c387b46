/*
 * Shows and hides the warning marks on property rows and runs the expression-editing workflow for
 * the property panel. It also handles label hover and painting, dragging the label column width,
 * and the Apply, Update and Escape commands. In the expression workflow, the label context menu or
 * the expression indicator puts one row into expression mode. Every other row first writes its
 * editor text back to its property and leaves expression mode, so only one row edits an expression
 * at a time. A picker dialog then inserts property tokens into that row's editor. The dialog is
 * tracked in m_expressionPickerDialog, so at most one picker stays open. Escape, through
 * TryEscapeActiveEditor or EditorEscapeRequested, first closes an open dropdown, then leaves
 * expression mode, and otherwise restores the editor from the stored property value.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using PropertyTools.Configuration;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    internal sealed partial class PropertyPanelControl : UserControl
    {
        /// <summary>
        /// Recomputes the type-conflict mark for one row from the tooltip text that
        /// GetTypeConflictTooltip returns, and restyles the row's text box to match. Callers can
        /// pass overrideTextValue to check text that is not yet stored in the property. Rows
        /// without an indicator control are skipped entirely.
        /// </summary>
        private void UpdateTypeConflictIndicator(ConfiguredPropertyRow row, string overrideTextValue = null)
        {
            if (row?.TypeConflictIndicator == null)
            {
                return;
            }

            string textValue = overrideTextValue ?? row.Property?.TextValue;
            var tooltip = GetTypeConflictTooltip(row.Property, textValue);

            bool showIndicator = tooltip != null;
            row.TypeConflictIndicator.Visible = showIndicator;
            SetToolTip(row.TypeConflictIndicator, tooltip ?? string.Empty);

            // The source image is loaded once into m_typeConflictSourceImage and reused. Each row
            // gets its own Bitmap copy, and only the first time its indicator is shown.
            if (showIndicator && row.TypeConflictIndicator.Image == null)
            {
                var src = m_typeConflictSourceImage
                          ?? (m_typeConflictSourceImage = ThemeImageHelper.LoadResourceBitmap("Exclemation.png"));
                if (src != null)
                {
                    row.TypeConflictIndicator.Image = new Bitmap(src);
                }
            }

            // Visual marking on the editor itself
            if (row.TextBox != null)
            {
                if (showIndicator)
                {
                    row.TextBox.BackColor = Color.FromArgb(255, 243, 205); // Light orange marking
                    row.TextBox.ForeColor = Color.FromArgb(90, 40, 40);    // Dark red text
                    row.TextBox.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                }
                else
                {
                    // Reset to theme colors
                    row.TextBox.BackColor = GetTypeConflictBaseBackColor(row.TextBox);
                    row.TextBox.ForeColor = GetTypeConflictBaseForeColor(row.TextBox);
                    row.TextBox.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
                }
            }

            // Update label padding to make room for indicator
            int indicatorCount =
                (row.ExpressionIndicator?.Visible == true ? 1 : 0) +
                (row.NotInListIndicator?.Visible == true ? 1 : 0) +
                (row.MandatoryBadge?.Visible == true ? 1 : 0) +
                (showIndicator ? 1 : 0);
            const int indPx = 15; // icon width

            int rightPadding = indicatorCount > 0 ? (indicatorCount * (indPx + 1)) : 0;
            row.Label.Padding = rightPadding > 0
                ? new Padding(0, 0, rightPadding, 0)
                : Padding.Empty;
        }

        /// <summary>
        /// Gives the theme background a text box returns to once its conflict marking is removed;
        /// read-only editors get the read-only background.
        /// </summary>
        private Color GetTypeConflictBaseBackColor(TextBox textBox)
        {
            return textBox.ReadOnly ? m_currentColors.ReadOnlyTextBoxBackground : m_currentColors.TextBoxBackground;
        }

        private Color GetTypeConflictBaseForeColor(TextBox textBox)
        {
            return textBox.ReadOnly ? GetReadOnlyEditorTextColor(m_currentColors) : m_currentColors.TextBoxForeground;
        }

        /// <summary>
        /// Returns a warning text only for Number properties whose text is not empty and parses as
        /// a number in neither the current culture nor the invariant culture; all other cases
        /// return null. For example, "1,5" may pass under a comma-decimal culture, while "abc"
        /// fails both and yields a message. When the property carries an expression, the message
        /// names the expression as the source of the bad value.
        /// </summary>
        internal static string GetTypeConflictTooltip(PropertyPanelPropertyValue property, string overrideTextValue = null)
        {
            if (property == null)
            {
                return null;
            }

            if (property.Type == PropertyPanelPropertyType.Number)
            {
                string text = overrideTextValue ?? property.TextValue ?? string.Empty;
                if (string.IsNullOrWhiteSpace(text))
                {
                    return null;
                }

                if (!double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out _) &&
                    !double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _))
                {
                    if (string.IsNullOrWhiteSpace(property.ExpressionText))
                    {
                        return $"Value '{text}' is not a valid number for this Number property.";
                    }
                    else
                    {
                        return $"Expression '{property.ExpressionText}' evaluates to '{text}' which is not a valid number.";
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a fixed tuple of row, host, top-inset and combo heights; GetComboLayoutMetrics
        /// forwards to it.
        /// </summary>
        private static (int RowHeight, int HostHeight, int TopInset, int ComboHeight) GetReleaseComboLayoutMetrics()
        {
            return (32, 26, 2, 17);
        }

        /// <summary>
        /// Pushes the current m_allowScrollWheelInLists setting to the two test combos and to every
        /// combo and tree dropdown in the configured rows. Row editors that a row lacks are
        /// skipped.
        /// </summary>
        private void PropagateScrollWheelSettingToEditors()
        {
            SetComboScrollWheel(m_testListComboBox);
            SetComboScrollWheel(m_testComboComboBox);
            foreach (ConfiguredPropertyRow row in m_configuredPropertyRows)
            {
                SetComboScrollWheel(row.ComboBox);
                SetComboScrollWheel(row.MaterialLibraryComboBox);
                SetComboScrollWheel(row.MaterialComboBox);
                if (row.TreeDropDown != null)
                {
                    row.TreeDropDown.AllowScrollWheel = m_allowScrollWheelInLists;
                }
            }
        }

        private void SetComboScrollWheel(ApplyShortcutComboBox combo)
        {
            if (combo != null)
            {
                combo.AllowScrollWheel = m_allowScrollWheelInLists;
            }
        }

        private (int RowHeight, int HostHeight, int TopInset, int ComboHeight) GetComboLayoutMetrics()
        {
            return GetReleaseComboLayoutMetrics();
        }

        /// <summary>
        /// Starts a label-column drag on the left button only. It records the screen X position and
        /// the current column width, then captures the mouse so move and up events keep arriving
        /// when the pointer leaves the thin handle.
        /// </summary>
        private void LabelResizeHandle_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            m_isResizingLabelColumn = true;
            m_labelResizeStartScreenX = Cursor.Position.X;
            m_labelResizeStartWidth = (int)Math.Round(m_propertyTable.ColumnStyles[0].Width);
            m_labelResizeHandle.Capture = true;
        }

        /// <summary>
        /// The width follows the screen-space cursor delta from the drag start, not e.X; the
        /// handle's own coordinates would shift if it moves with the column. For example, a start
        /// at X 500 with width 120 and the cursor now at 530 asks for width 150. The result is
        /// stored as a user override.
        /// </summary>
        private void LabelResizeHandle_MouseMove(object sender, MouseEventArgs e)
        {
            if (!m_isResizingLabelColumn)
            {
                return;
            }

            int deltaX = Cursor.Position.X - m_labelResizeStartScreenX;
            SetLabelColumnWidth(m_labelResizeStartWidth + deltaX, persistOverride: true);
        }

        /// <summary>
        /// A left double-click drops the user override, returns the column to its computed best
        /// width and ends any drag in progress.
        /// </summary>
        private void LabelResizeHandle_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            m_isResizingLabelColumn = false;
            m_labelResizeHandle.Capture = false;
            m_userLabelColumnWidth = null;
            ApplyBestLabelColumnWidth();
            LabelColumnWidthChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Ends the drag and raises LabelColumnWidthChanged once per drag, not on every move.
        /// </summary>
        private void LabelResizeHandle_MouseUp(object sender, MouseEventArgs e)
        {
            if (!m_isResizingLabelColumn)
            {
                return;
            }

            m_isResizingLabelColumn = false;
            m_labelResizeHandle.Capture = false;
            LabelColumnWidthChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only the two known group buttons react; any other sender is ignored.
        /// </summary>
        private void GroupToggleButton_MouseEnter(object sender, EventArgs e)
        {
            if (sender == m_group1ToggleButton)
            {
                RefreshGroupButtonImage(m_group1ToggleButton, m_group1Expanded, hovered: true);
                return;
            }

            if (sender == m_group2ToggleButton)
            {
                RefreshGroupButtonImage(m_group2ToggleButton, m_group2Expanded, hovered: true);
            }
        }

        private void GroupToggleButton_MouseLeave(object sender, EventArgs e)
        {
            if (sender == m_group1ToggleButton)
            {
                RefreshGroupButtonImage(m_group1ToggleButton, m_group1Expanded, hovered: false);
                return;
            }

            if (sender == m_group2ToggleButton)
            {
                RefreshGroupButtonImage(m_group2ToggleButton, m_group2Expanded, hovered: false);
            }
        }

        /// <summary>
        /// Tracks the label as hovered and applies the hover theme. A label missing from
        /// m_propertyLabelReadOnlyStates is treated as editable. Refresh repaints at once, so the
        /// custom paint handler picks up the new colors.
        /// </summary>
        private void PropertyLabel_MouseEnter(object sender, EventArgs e)
        {
            var label = sender as Label;
            if (label != null)
            {
                m_hoveredPropertyLabels.Add(label);
                bool isReadOnlyLabel;
                ApplyLabelTheme(label, m_currentColors, m_propertyLabelReadOnlyStates.TryGetValue(label, out isReadOnlyLabel) && isReadOnlyLabel, hovered: true);
                label.Refresh();
            }
        }

        /// <summary>
        /// Paints the label text on one line, right-aligned and with an ellipsis, in the space left
        /// free by visible child controls. Children docked right have their widths subtracted from
        /// the text width. Undocked children starting within 5 px of the left edge push the text
        /// start past their right edge plus 2 px. For example, on a 200 px label with a left icon
        /// ending at 16 and two right-docked 15 px icons: the 2 px inset gives X 2 and width 196,
        /// the icon shifts it to X 20 and width 178, and the right icons leave width 148.
        /// </summary>
        private static void PropertyLabel_PaintSingleLine(object sender, PaintEventArgs e)
        {
            var label = sender as Label;
            if (label == null || string.IsNullOrEmpty(label.Text))
            {
                return;
            }

            using (var backgroundBrush = new SolidBrush(label.BackColor))
            {
                e.Graphics.FillRectangle(backgroundBrush, label.ClientRectangle);

                int leftControlsMaxX = 0;
                int rightControlsMinWidth = 0;
                foreach (Control child in label.Controls)
                {
                    if (!child.Visible)
                    {
                        continue;
                    }

                    if (child.Dock == DockStyle.Right)
                    {
                        rightControlsMinWidth += child.Width;
                        continue;
                    }

                    if (child.Left < 5)
                    {
                        leftControlsMaxX = Math.Max(leftControlsMaxX, child.Right);
                    }
                }

                Rectangle textBounds = label.ClientRectangle;
                textBounds.Inflate(-2, 0);
                if (leftControlsMaxX > 0)
                {
                    textBounds.X += leftControlsMaxX + 2;
                    textBounds.Width -= (leftControlsMaxX + 2);
                }

                if (rightControlsMinWidth > 0)
                {
                    textBounds.Width -= rightControlsMinWidth;
                }

                TextRenderer.DrawText(
                    e.Graphics,
                    label.Text,
                    label.Font,
                    textBounds,
                    label.ForeColor,
                    label.BackColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Replays the enter logic when the pointer moves over a label not yet recorded as hovered,
        /// so a label reached without an enter event still gets hover styling.
        /// </summary>
        private void PropertyLabel_MouseMove(object sender, MouseEventArgs e)
        {
            var label = sender as Label;
            if (label != null && !m_hoveredPropertyLabels.Contains(label))
            {
                PropertyLabel_MouseEnter(sender, EventArgs.Empty);
            }
        }

        private void PropertyLabel_MouseLeave(object sender, EventArgs e)
        {
            var label = sender as Label;
            if (label != null)
            {
                m_hoveredPropertyLabels.Remove(label);
                bool isReadOnlyLabel;
                ApplyLabelTheme(label, m_currentColors, m_propertyLabelReadOnlyStates.TryGetValue(label, out isReadOnlyLabel) && isReadOnlyLabel, hovered: false);
                label.Refresh();
            }
        }

        /// <summary>
        /// A right-button release on a property label opens the expression menu, but only when the
        /// label maps to a configured row that CanEditRowAsExpression accepts.
        /// </summary>
        private void PropertyLabel_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
            {
                return;
            }
            var label = sender as Label;
            if (label == null)
            {
                return;
            }
            ConfiguredPropertyRow row;
            if (!TryGetConfiguredPropertyRowByLabel(label, out row))
            {
                return;
            }
            if (!CanEditRowAsExpression(row))
            {
                return;
            }
            ShowExpressionEditContextMenu(label, row, e.Location);
        }

        /// <summary>
        /// A row can be edited as an expression only if it is editable, is not a YesNo property,
        /// and is neither a mass row nor a material-library row. The loaded target must also allow
        /// editing: CanEdit must be true, and it must either not be read-only or have read-only
        /// editing enabled by m_allowEditingReadOnlyFiles.
        /// </summary>
        private bool CanEditRowAsExpression(ConfiguredPropertyRow row)
        {
            if (row == null || row.Property == null)
            {
                return false;
            }
            if (row.Property.IsReadOnly)
            {
                return false;
            }
            if (row.Property.Type == PropertyPanelPropertyType.YesNo)
            {
                return false;
            }
            if (row.MassValueLabel != null)
            {
                return false;
            }
            if (row.MaterialLibraryComboBox != null)
            {
                return false;
            }
            return m_loadedValues.CanEdit && (!m_loadedValues.IsReadOnly || m_allowEditingReadOnlyFiles);
        }

        /// <summary>
        /// Builds a new single-item menu each time it is shown, at the click point in label
        /// coordinates.
        /// </summary>
        private void ShowExpressionEditContextMenu(Label label, ConfiguredPropertyRow row, System.Drawing.Point location)
        {
            var menu = new ContextMenuStrip();
            var item = new ToolStripMenuItem("Edit expression");
            item.Click += delegate
            {
                BeginExpressionEditFromContextMenu(row);
            };
            menu.Items.Add(item);
            menu.Closed += delegate
            {
            };
            menu.Show(label, location);
        }

        /// <summary>
        /// The row's rights are checked again because the menu click can come after state has
        /// changed. Without an expression, the row is seeded from the editor text: "42" becomes
        /// "=42", and "=x" first becomes "==x" and is then normalized back to "=x". With an
        /// existing expression, the editor text is committed first and the expression is
        /// normalized.
        /// </summary>
        private void BeginExpressionEditFromContextMenu(ConfiguredPropertyRow row)
        {
            if (row == null || !CanEditRowAsExpression(row))
            {
                return;
            }

            bool hadExpression = !string.IsNullOrWhiteSpace(row.Property.ExpressionText);
            if (!hadExpression)
            {
                string currentText = row.TextBox != null ? row.TextBox.Text : row.Property.TextValue ?? string.Empty;
                string normalized = NormalizeExpressionLeadingEquals("=" + (currentText ?? string.Empty));
                row.Property = row.Property with { ExpressionText = normalized };
            }
            else
            {
                CommitEditorTextToProperty(row);
                row.Property = row.Property with { ExpressionText = NormalizeExpressionLeadingEquals(row.Property.ExpressionText) };
            }

            // Every other row commits its editor text and leaves expression mode, so only this row
            // is in expression mode when the picker opens.
            foreach (ConfiguredPropertyRow other in m_configuredPropertyRows)
            {
                if (other == row)
                {
                    continue;
                }
                CommitEditorTextToProperty(other);
                ExitExpressionEditMode(other);
                UpdateConfiguredPropertyRowTooltip(other);
            }

            row.IsExpressionEditMode = true;
            ShowExpressionInRowEditor(row);
            UpdateExpressionIndicator(row);
            UpdateConfiguredPropertyRowTooltip(row);
            UpdateApplyState();
            OpenExpressionPickerDialog(row);
        }

        /// <summary>
        /// Writes the visible editor value back into the property's TextValue, choosing the text
        /// box, then the combo, then the tree dropdown, whichever the row has first. Rows in
        /// expression mode are skipped, so text shown there is never written to TextValue; callers
        /// must therefore commit before switching a row into that mode. The record is replaced only
        /// when the text differs by ordinal comparison.
        /// </summary>
        private static void CommitEditorTextToProperty(ConfiguredPropertyRow row)
        {
            if (row == null || row.Property == null || row.IsExpressionEditMode)
            {
                return;
            }

            if (row.TextBox != null)
            {
                string text = row.TextBox.Text ?? string.Empty;
                if (!string.Equals(text, row.Property.TextValue, StringComparison.Ordinal))
                {
                    row.Property = row.Property with { TextValue = text };
                }
                return;
            }

            if (row.ComboBox != null)
            {
                string value = GetComboSelectedValue(row.ComboBox) ?? string.Empty;
                if (!string.Equals(value, row.Property.TextValue, StringComparison.Ordinal))
                {
                    row.Property = row.Property with { TextValue = value };
                }
                return;
            }

            if (row.TreeDropDown != null)
            {
                string value = row.TreeDropDown.SelectedValue ?? string.Empty;
                if (!string.Equals(value, row.Property.TextValue, StringComparison.Ordinal))
                {
                    row.Property = row.Property with { TextValue = value };
                }
            }
        }

        /// <summary>
        /// Ensures exactly one leading '=': "==a+b" becomes "=a+b", "abc" becomes "=abc", and null
        /// or "" becomes "=". Only leading '=' characters are stripped; later ones stay.
        /// </summary>
        private static string NormalizeExpressionLeadingEquals(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "=";
            }

            int index = 0;
            while (index < text.Length && text[index] == '=')
            {
                index++;
            }

            return "=" + text.Substring(index);
        }

        /// <summary>
        /// Any open picker is closed first, so only one exists at a time. The object and parameter
        /// lists come from ExpressionPickerSource. A throwing source is logged and leaves the lists
        /// empty, and a null result is replaced by an empty list.
        /// </summary>
        private void OpenExpressionPickerDialog(ConfiguredPropertyRow row)
        {
            CloseExpressionPickerDialog();

            IReadOnlyList<ExpressionPickerDialog.PropertyEntry> objects = Array.Empty<ExpressionPickerDialog.PropertyEntry>();
            IReadOnlyList<ExpressionPickerDialog.PropertyEntry> parameters = Array.Empty<ExpressionPickerDialog.PropertyEntry>();
            try
            {
                ExpressionPickerSource?.Invoke(out objects, out parameters);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelControl", "Expression picker source probe failed.", ex);
            }

            // The callbacks insert a chosen property token into this row, and run or deactivate
            // auto-size. After either auto-size action, indicators are refreshed and the lists are
            // queried again. The dialog is updated through m_expressionPickerDialog, so nothing is
            // refreshed once it has closed. Exceptions in those callbacks are logged and never
            // escape to the dialog.
            var dialog = new ExpressionPickerDialog(
                row.Property?.DisplayName ?? string.Empty,
                objects ?? Array.Empty<ExpressionPickerDialog.PropertyEntry>(),
                parameters ?? Array.Empty<ExpressionPickerDialog.PropertyEntry>(),
                propertyName => InsertExpressionTokenIntoRow(row, propertyName),
                AutoSizeProbe,
                m_currentColors,
                () =>
                {
                    try
                    {
                        RunAutoSizeCallback?.Invoke();
                        RefreshExpressionIndicators();
                        IReadOnlyList<ExpressionPickerDialog.PropertyEntry> freshObjects = Array.Empty<ExpressionPickerDialog.PropertyEntry>();
                        IReadOnlyList<ExpressionPickerDialog.PropertyEntry> freshParams = Array.Empty<ExpressionPickerDialog.PropertyEntry>();
                        ExpressionPickerSource?.Invoke(out freshObjects, out freshParams);
                        m_expressionPickerDialog?.RefreshContent(freshObjects, freshParams);
                    }
                    catch (Exception ex)
                    {
                        PropertyToolsLog.Write("PropertyPanelControl", "AutoSize refresh in expression picker failed.", ex);
                    }
                },
                () =>
                {
                    try
                    {
                        DeactivateAutoSizeCallback?.Invoke();
                        RefreshExpressionIndicators();
                        IReadOnlyList<ExpressionPickerDialog.PropertyEntry> freshObjects = Array.Empty<ExpressionPickerDialog.PropertyEntry>();
                        IReadOnlyList<ExpressionPickerDialog.PropertyEntry> freshParams = Array.Empty<ExpressionPickerDialog.PropertyEntry>();
                        ExpressionPickerSource?.Invoke(out freshObjects, out freshParams);
                        m_expressionPickerDialog?.RefreshContent(freshObjects, freshParams);
                    }
                    catch (Exception ex)
                    {
                        PropertyToolsLog.Write("PropertyPanelControl", "AutoSize deactivate in expression picker failed.", ex);
                    }
                });
            // The field is cleared only if it still points at this dialog, so a closing older
            // dialog cannot drop the reference to a newer one.
            dialog.FormClosed += delegate
            {
                if (ReferenceEquals(m_expressionPickerDialog, dialog))
                {
                    m_expressionPickerDialog = null;
                }
            };
            m_expressionPickerDialog = dialog;

            Rectangle panelScreen = RectangleToScreen(ClientRectangle);
            dialog.PositionRelativeToPanel(panelScreen);

            // The owner is chosen in this order: the window from InventorMainWindowProbe, then
            // this control's form, then no owner. A throwing probe is logged and treated as
            // returning nothing.
            IWin32Window owner = null;
            try
            {
                owner = InventorMainWindowProbe?.Invoke();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelControl", "InventorMainWindowProbe failed.", ex);
            }
            if (owner != null)
            {
                dialog.Show(owner);
            }
            else
            {
                Form host = FindForm();
                if (host != null)
                {
                    dialog.Show(host);
                }
                else
                {
                    dialog.Show();
                }
            }
        }

        /// <summary>
        /// The field is cleared before Close, so the dialog's FormClosed handler finds a different
        /// reference and leaves the field alone. Disposed dialogs are skipped, and a failing Close
        /// is logged.
        /// </summary>
        internal void CloseExpressionPickerDialog()
        {
            ExpressionPickerDialog dlg = m_expressionPickerDialog;
            m_expressionPickerDialog = null;
            if (dlg != null && !dlg.IsDisposed)
            {
                try
                {
                    dlg.Close();
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write("PropertyPanelControl", "Closing expression picker dialog failed.", ex);
                }
            }
        }

        /// <summary>
        /// Replaces the current selection in the row's editor with "&lt;name&gt;" and leaves the
        /// caret right after it. For example, with "=A+" and the caret at 3, inserting "Name" gives
        /// "=A+&lt;Name&gt;" with the caret at 9. The text box is tried first, then the combo; rows
        /// with neither are ignored.
        /// </summary>
        private void InsertExpressionTokenIntoRow(ConfiguredPropertyRow row, string propertyName)
        {
            if (row == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return;
            }

            string token = "<" + propertyName + ">";

            if (row.TextBox != null && !row.TextBox.IsDisposed)
            {
                row.TextBox.Focus();
                int selStart = row.TextBox.SelectionStart;
                int selLen = row.TextBox.SelectionLength;
                string oldText = row.TextBox.Text ?? string.Empty;
                string newText = oldText.Remove(selStart, selLen).Insert(selStart, token);
                row.TextBox.Text = newText;
                row.TextBox.SelectionStart = selStart + token.Length;
                row.TextBox.SelectionLength = 0;
                return;
            }

            // Combo selection values can be out of range, so a start outside the text appends at
            // the end. The removed length is clipped so that Remove never runs past the end of the
            // text.
            if (row.ComboBox != null && !row.ComboBox.IsDisposed)
            {
                row.ComboBox.Focus();
                int selStart = row.ComboBox.SelectionStart;
                int selLen = row.ComboBox.SelectionLength;
                string oldText = row.ComboBox.Text ?? string.Empty;
                if (selStart < 0 || selStart > oldText.Length)
                {
                    selStart = oldText.Length;
                    selLen = 0;
                }
                string newText = oldText.Remove(selStart, Math.Min(selLen, Math.Max(0, oldText.Length - selStart))).Insert(selStart, token);
                row.ComboBox.Text = newText;
                row.ComboBox.SelectionStart = selStart + token.Length;
                row.ComboBox.SelectionLength = 0;
            }
        }

        /// <summary>
        /// Hover state is stored on the row so the indicator's theme can be restored with the right
        /// hovered flag later.
        /// </summary>
        private void ExpressionIndicator_MouseEnter(object sender, EventArgs e)
        {
            ConfiguredPropertyRow row;
            if (TryGetConfiguredPropertyRow(sender as Control, out row))
            {
                row.ExpressionIndicatorHovered = true;
                ApplyExpressionIndicatorTheme(row.ExpressionIndicator, row.Property.IsReadOnly, true);
            }
        }

        private void ExpressionIndicator_MouseLeave(object sender, EventArgs e)
        {
            ConfiguredPropertyRow row;
            if (TryGetConfiguredPropertyRow(sender as Control, out row))
            {
                row.ExpressionIndicatorHovered = false;
                ApplyExpressionIndicatorTheme(row.ExpressionIndicator, row.Property.IsReadOnly, false);
            }
        }

        /// <summary>
        /// Toggles expression mode for rows that already have an expression; clicks on rows without
        /// one do nothing. Leaving expression mode does not close the picker.
        /// </summary>
        private void ExpressionIndicator_Click(object sender, EventArgs e)
        {
            ConfiguredPropertyRow row;
            if (!TryGetConfiguredPropertyRow(sender as Control, out row))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(row.Property.ExpressionText))
            {
                return;
            }

            if (row.IsExpressionEditMode)
            {
                ExitExpressionEditMode(row);
                UpdateConfiguredPropertyRowTooltip(row);
                UpdateApplyState();
                return;
            }

            // The row is committed before IsExpressionEditMode is set, because
            // CommitEditorTextToProperty ignores rows already in expression mode.
            CommitEditorTextToProperty(row);
            row.IsExpressionEditMode = true;
            foreach (ConfiguredPropertyRow other in m_configuredPropertyRows)
            {
                if (other == row)
                {
                    continue;
                }
                CommitEditorTextToProperty(other);
                ExitExpressionEditMode(other);
                UpdateConfiguredPropertyRowTooltip(other);
            }
            ShowExpressionInRowEditor(row);
            UpdateConfiguredPropertyRowTooltip(row);
            UpdateApplyState();
            OpenExpressionPickerDialog(row);
        }

        /// <summary>
        /// Does nothing until m_applyButtonPendingFont exists. The button is highlighted, and given
        /// a tab stop, when changes can be applied or mandatory fields are flagged. Otherwise it
        /// uses the normal font and muted text.
        /// </summary>
        private void UpdateApplyButtonAppearance()
        {
            if (m_applyButtonPendingFont == null)
            {
                return;
            }

            bool shouldHighlight = m_canApply || m_mandatoryAccentActive;
            m_applyButton.Font = shouldHighlight ? m_applyButtonPendingFont : Font;
            m_applyButton.ForeColor = shouldHighlight ? m_currentColors.ButtonForeground : m_currentColors.ReadOnlyTextBoxForeground;
            m_applyButton.FlatAppearance.MouseOverBackColor = shouldHighlight ? m_currentColors.ButtonHoverBackground : m_currentColors.ButtonBackground;
            m_applyButton.TabStop = shouldHighlight;
            UpdateButtonImages();
            UpdateButtonPositions();
        }

        /// <summary>
        /// Sets the label, accessible text and tooltip by priority: flagged mandatory fields come
        /// first, then a read-only file, then the normal state. Every branch repositions the
        /// buttons after changing the text.
        /// </summary>
        private void UpdateApplyButtonText()
        {
            bool isReadOnly = m_loadedValues.IsReadOnly;
            if (m_mandatoryAccentActive)
            {
                m_applyButton.Text = "Apply (check highlighted fields)";
                m_applyButton.AccessibleDescription = "Mandatory fields are empty. Fill highlighted fields and apply again.";
                if (m_toolTip != null)
                {
                    m_toolTip.SetToolTip(m_applyButton, "One or more mandatory fields must be filled before applying.");
                }
                UpdateButtonPositions();
                return;
            }

            if (isReadOnly)
            {
                m_applyButton.Text = "Apply (Readonly)";
                m_applyButton.AccessibleDescription = "File is read-only. Check out to edit.";
                if (m_toolTip != null)
                {
                    m_toolTip.SetToolTip(m_applyButton, "File is read-only. Check out to edit.");
                }
                UpdateButtonPositions();
                return;
            }

            m_applyButton.Text = "Apply";
            m_applyButton.AccessibleDescription = "Writes the edited properties to the current Inventor target when pending changes exist.";
            if (m_toolTip != null)
            {
                m_toolTip.SetToolTip(m_applyButton, string.Empty);
            }
            UpdateButtonPositions();
        }

        /// <summary>
        /// Leaves expression mode on all rows before raising UpdateRequested.
        /// </summary>
        private void UpdateButton_Click(object sender, EventArgs e)
        {
            ExitExpressionEditMode();
            UpdateRequested?.Invoke(this, EventArgs.Empty);
        }

        private void ApplyButton_Click(object sender, EventArgs e)
        {
            ApplyPendingChanges();
        }
        private void UpdateMassButton_Click(object sender, EventArgs e)
        {
            UpdateMassRequested?.Invoke(this, EventArgs.Empty);
        }

        private void EditorApplyShortcutRequested(object sender, EventArgs e)
        {
            TryApplyFromShortcut();
        }

        /// <summary>
        /// Finds the row whose editor sent the event by reference. A row in expression mode only
        /// leaves that mode. A material row restores its library, reloads the material list for
        /// that library, and then restores the material. Any other row restores its editor from
        /// TextValue. m_isLoading is raised around the programmatic writes and cleared in finally
        /// even if one throws.
        /// </summary>
        private void EditorEscapeRequested(object sender, EventArgs e)
        {
            var editor = sender as Control;
            ConfiguredPropertyRow row = null;
            foreach (ConfiguredPropertyRow candidate in m_configuredPropertyRows)
            {
                if (ReferenceEquals(editor, candidate.TextBox)
                    || ReferenceEquals(editor, candidate.ComboBox)
                    || ReferenceEquals(editor, candidate.TreeDropDown)
                    || ReferenceEquals(editor, candidate.MaterialLibraryComboBox)
                    || ReferenceEquals(editor, candidate.MaterialComboBox))
                {
                    row = candidate;
                    break;
                }
            }

            if (row == null)
            {
                return;
            }

            if (row.IsExpressionEditMode)
            {
                ExitExpressionEditMode(row);
                UpdateConfiguredPropertyRowTooltip(row);
            }
            else if (row.MaterialLibraryComboBox != null && row.MaterialComboBox != null)
            {
                var (savedLibrary, savedMaterialName) = SplitMaterialSelectorValue(row.Property.TextValue);
                m_isLoading = true;
                try
                {
                    SetComboText(row.MaterialLibraryComboBox, savedLibrary);
                    ResetComboItems(row.MaterialComboBox, GetMaterialNamesForLibrary(savedLibrary));
                    SetComboText(row.MaterialComboBox, savedMaterialName);
                }
                finally
                {
                    m_isLoading = false;
                }
                // Removing the id from m_touchedConfiguredPropertyIds stops the restored row from
                // counting as edited; UpdateApplyState then recomputes the button state.
                m_touchedConfiguredPropertyIds.Remove(row.Property.Id);
            }
            else
            {
                string text = row.Property.TextValue ?? string.Empty;
                m_isLoading = true;
                try
                {
                    if (row.TextBox != null && row.TextBox.Text != text)
                    {
                        row.TextBox.Text = text;
                    }
                    else if (row.ComboBox != null)
                    {
                        SetComboText(row.ComboBox, text);
                    }
                    else if (row.TreeDropDown != null)
                    {
                        row.TreeDropDown.SelectedValue = text;
                    }
                }
                finally
                {
                    m_isLoading = false;
                }
                m_touchedConfiguredPropertyIds.Remove(row.Property.Id);
            }

            UpdateApplyState();
        }

        /// <summary>
        /// Raises ApplyRequested only when TryApplyWithComplianceCheck passes, and reports whether
        /// it did.
        /// </summary>
        private bool TryApplyFromShortcut()
        {
            if (!TryApplyWithComplianceCheck())
            {
                return false;
            }
            ApplyRequested?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Handles Escape for the first row, in row order, that has a focused editor. An open combo
        /// or tree dropdown is closed first, and that consumes the key without restoring anything.
        /// Otherwise the row is restored or leaves expression mode through EditorEscapeRequested.
        /// Returns false only when no editor has focus.
        /// </summary>
        internal bool TryEscapeActiveEditor()
        {
            ConfiguredPropertyRow row = null;
            Control editor = null;
            foreach (ConfiguredPropertyRow candidate in m_configuredPropertyRows)
            {
                if (candidate.TextBox?.Focused == true)
                {
                    editor = candidate.TextBox;
                    row = candidate;
                }
                else if (candidate.ComboBox?.Focused == true)
                {
                    editor = candidate.ComboBox;
                    row = candidate;
                }
                else if (candidate.TreeDropDown?.Focused == true)
                {
                    editor = candidate.TreeDropDown;
                    row = candidate;
                }
                else if (candidate.MaterialLibraryComboBox?.Focused == true)
                {
                    editor = candidate.MaterialLibraryComboBox;
                    row = candidate;
                }
                else if (candidate.MaterialComboBox?.Focused == true)
                {
                    editor = candidate.MaterialComboBox;
                    row = candidate;
                }

                if (row != null)
                {
                    break;
                }
            }

            if (row == null)
            {
                DebugLog("TryEscapeActiveEditor: no focused editor row found");
                return false;
            }

            if (editor is ApplyShortcutComboBox focusedComboBox && focusedComboBox.DroppedDown)
            {
                DebugLog($"TryEscapeActiveEditor: closing open combo dropdown for property id={row.Property.Id}");
                focusedComboBox.DroppedDown = false;
                return true;
            }

            if (row.TreeDropDown?.CloseDropDownIfOpen() == true)
            {
                DebugLog($"TryEscapeActiveEditor: closing open tree dropdown for property id={row.Property.Id}");
                return true;
            }

            DebugLog($"TryEscapeActiveEditor: restoring row for property id={row.Property.Id}, exprMode={row.IsExpressionEditMode}");
            EditorEscapeRequested(editor, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Logs the current apply flags, then raises ApplyRequested only if the compliance check
        /// passes.
        /// </summary>
        private void ApplyPendingChanges()
        {
            PropertyToolsLog.Write("PropertyPanelControl", $"ApplyPendingChanges: m_canApply={m_canApply}, mandatoryAccent={m_mandatoryAccentActive}");
            if (!TryApplyWithComplianceCheck())
            {
                return;
            }
            ApplyRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
