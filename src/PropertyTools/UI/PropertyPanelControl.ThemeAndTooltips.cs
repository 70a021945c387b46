/*
 * Applies the panel's current color palette to the configured property rows, group headers and
 * toolbar buttons, and builds and paints the tooltips those controls show.
 * ApplyConfiguredPropertyTheme walks the row, group and separator collections and picks
 * editor-specific colors through helpers that branch on IsDarkThemePalette. Tooltip text is
 * composed by BuildConfiguredPropertyTooltip and the value and expression builders, stored through
 * SetToolTip, then sized in ToolTip_Popup and painted in ToolTip_Draw. Those two handlers split
 * and measure lines the same way so that bold-marked lines fit the box. Button and indicator
 * images are regenerated from cached source bitmaps on each refresh, and the image being replaced
 * is disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.XPath;
using PropertyTools.Configuration;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    internal sealed partial class PropertyPanelControl : UserControl
    {
        /// <summary>
        /// Reads m_currentColors and m_propertyAreaBackground, so both must be set before this
        /// runs. Each row is themed by the first non-null editor in a fixed order: text box, tree
        /// drop-down, combo box, material pair, mass label, check box. A row with none of these
        /// gets only its label and expression indicator themed.
        /// </summary>
        private void ApplyConfiguredPropertyTheme()
        {
            foreach (var row in m_configuredPropertyRows)
            {
                // Hover state is read from m_hoveredPropertyLabels, so a retheme while the pointer
                // rests on a label keeps its hover color and hover font instead of resetting them.
                ApplyLabelTheme(row.Label, m_currentColors, row.Property.IsReadOnly, m_hoveredPropertyLabels.Contains(row.Label));
                ApplyExpressionIndicatorTheme(row.ExpressionIndicator, row.Property.IsReadOnly, row.ExpressionIndicatorHovered);
                if (row.TextBox != null)
                {
                    ApplyTextBoxTheme(row.TextBox, m_currentColors, row.TextBox.ReadOnly);
                    // EditorHost works as a frame around the editor. Its back color shows through
                    // the padding, so padding of 1,1,1,2 draws a one-pixel border with a two-pixel
                    // bottom edge.
                    row.EditorHost.BackColor = GetEditorBorderColor(row.TextBox.ReadOnly);
                    row.EditorHost.Padding = new Padding(1, 1, 1, 2);
                    // The type-conflict indicator is refreshed only on text box rows; no other
                    // editor branch calls it.
                    UpdateTypeConflictIndicator(row, null);
                }
                else if (row.TreeDropDown != null)
                {
                    var readOnlyTreeEditor = row.TreeDropDown.IsReadOnly;
                    row.TreeDropDown.TextBackColor = m_currentColors.ComboBoxBackground;
                    row.TreeDropDown.TextForeColor = m_currentColors.ComboBoxForeground;
                    row.TreeDropDown.ReadOnlyBackColor = m_currentColors.ReadOnlyTextBoxBackground;
                    row.TreeDropDown.ReadOnlyForeColor = GetReadOnlyEditorTextColor(m_currentColors);
                    row.TreeDropDown.SelectionBackColor = m_currentColors.ButtonHoverBackground;
                    row.TreeDropDown.SelectionForeColor = m_currentColors.ButtonForeground;
                    // Invalidate forces a repaint so the new colors appear without waiting for
                    // another paint trigger.
                    row.TreeDropDown.Invalidate();
                    row.EditorHost.BackColor = GetEditorBorderColor(readOnlyTreeEditor);
                    row.EditorHost.Padding = new Padding(1, 1, 1, 2);
                }
                else if (row.ComboBox != null)
                {
                    // Only an ApplyShortcutComboBox can report read-only; a plain ComboBox is
                    // always treated as editable here.
                    var readOnlyEditor = row.ComboBox is ApplyShortcutComboBox applyShortcutComboBox && applyShortcutComboBox.IsReadOnly;
                    if (row.ComboBox is ApplyShortcutComboBox categoryAwareComboBox)
                    {
                        // The category flag is recomputed from the property's list items on every
                        // retheme, so it follows changes to ListItems.
                        categoryAwareComboBox.HasCategoryItems = HasCategoryItems(row.Property.ListItems);
                    }
                    var backgroundColor = readOnlyEditor
                        ? m_currentColors.ReadOnlyTextBoxBackground
                        : m_currentColors.ComboBoxBackground;
                    var foregroundColor = readOnlyEditor
                        ? GetReadOnlyEditorTextColor(m_currentColors)
                        : m_currentColors.ComboBoxForeground;
                    // ApplyComboTheme runs only when the combo's current colors differ from the
                    // target pair, so an unchanged combo is not restyled.
                    if (row.ComboBox.BackColor != backgroundColor || row.ComboBox.ForeColor != foregroundColor)
                    {
                        ApplyComboTheme(row.ComboBox, m_currentColors);
                    }

                    row.EditorHost.BackColor = GetEditorBorderColor(readOnlyEditor);
                    row.EditorHost.Padding = new Padding(1, 1, 1, 2);
                }
                else if (row.MaterialLibraryComboBox != null && row.MaterialComboBox != null)
                {
                    var readOnlyEditor = row.MaterialLibraryComboBox.IsReadOnly;
                    ApplyComboTheme(row.MaterialLibraryComboBox, m_currentColors);
                    ApplyComboTheme(row.MaterialComboBox, m_currentColors);
                    row.EditorHost.BackColor = GetEditorBorderColor(readOnlyEditor);
                    // The material pair uses uniform one-pixel padding, unlike the 1,1,1,2 frame
                    // that the other editors get.
                    row.EditorHost.Padding = new Padding(1);
                }
                else if (row.MassValueLabel != null)
                {
                    ApplyMassEditorTheme(row.EditorHost, row.MassValueLabel);
                    row.MassValueLabel.ForeColor = m_currentColors.ReadOnlyTextBoxForeground;
                    if (row.MassUpdateButton != null)
                    {
                        ApplyButtonTheme(row.MassUpdateButton, m_currentColors);
                    }
                }
                else if (row.CheckBox != null)
                {
                    // The check box host takes the area background, so no frame color shows around
                    // a check box.
                    row.EditorHost.BackColor = m_propertyAreaBackground;
                    row.CheckBox.BackColor = m_propertyAreaBackground;
                    row.CheckBox.ForeColor = m_currentColors.ForegroundText;
                    row.CheckBox.FlatAppearance.BorderColor = m_currentColors.EditorBorder;
                    // The checked fill is white in every palette; only the border and hover fill
                    // follow the theme.
                    row.CheckBox.FlatAppearance.CheckedBackColor = Color.White;
                    row.CheckBox.FlatAppearance.MouseOverBackColor = m_currentColors.ButtonHoverBackground;
                }
            }

            // Group header text is pure white or pure black rather than a palette color, chosen by
            // the same brightness test as the rest of the panel.
            var groupHeaderForeColor = IsDarkThemePalette() ? Color.White : Color.Black;
            foreach (var groupRow in m_configuredGroupRows)
            {
                // A group whose index lies beyond the stored expanded states is treated as
                // collapsed. For example, GroupIndex 3 with three stored states gives collapsed.
                var expanded = groupRow.GroupIndex < m_configuredGroupExpandedStates.Count && m_configuredGroupExpandedStates[groupRow.GroupIndex];
                ApplyGroupToggleTheme(groupRow.ToggleButton, expanded);
                groupRow.HeaderLabel.BackColor = m_propertyAreaBackground;
                groupRow.HeaderLabel.ForeColor = groupHeaderForeColor;
            }
            foreach (var groupSeparator in m_configuredGroupSeparators)
            {
                groupSeparator.BackColor = m_propertyAreaBackground;
                groupSeparator.Invalidate();
            }
        }

        /// <summary>
        /// Records the read-only state per label in m_propertyLabelReadOnlyStates before coloring.
        /// Hover takes priority. Otherwise a read-only label blends gray 25% toward the label
        /// color: Gray (128,128,128) with white label text gives 128 + 127 × 0.25 = 159.75, rounded
        /// to 160 per channel.
        /// </summary>
        private void ApplyLabelTheme(Label label, PanelColors colors, bool readOnly = false, bool hovered = false)
        {
            m_propertyLabelReadOnlyStates[label] = readOnly;
            label.BackColor = m_propertyAreaBackground;
            label.ForeColor = hovered
                ? GetHoveredPropertyLabelColor(readOnly)
                : readOnly
                    ? BlendColor(Color.Gray, colors.LabelText, 0.25f)
                    : colors.LabelText;
            if (hovered)
            {
                label.Font = m_propertyLabelHoverFont;
            }
            else if (ReferenceEquals(label.Font, m_propertyLabelHoverFont))
            {
                label.Font = m_propertyLabelRegularFont;
            }
        }

        private void ApplyGroupToggleTheme(Button button, bool expanded)
        {
            // In dark palettes the toggle sits on the panel's overall background rather than the
            // property area background.
            var buttonBackColor = IsDarkThemePalette() ? m_currentColors.Background : m_propertyAreaBackground;
            button.BackColor = buttonBackColor;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.BorderColor = buttonBackColor;
            // Hover and press fills equal the back color, so the flat button shows no fill change;
            // its state is conveyed only by the image set below.
            button.FlatAppearance.MouseOverBackColor = buttonBackColor;
            button.FlatAppearance.MouseDownBackColor = buttonBackColor;
            button.Text = string.Empty;
            button.ImageAlign = ContentAlignment.MiddleCenter;
            button.Padding = Padding.Empty;
            button.Left = 0;
            // The vertical position depends on the expanded state: 5 pixels from the top when
            // expanded, 2 when collapsed.
            button.Top = expanded ? 5 : 2;
            RefreshGroupButtonImage(button, expanded, hovered: false);
        }

        private Color GetReadOnlyEditorTextColor(PanelColors colors)
        {
            if (!IsDarkThemePalette())
            {
                return colors.ReadOnlyTextBoxForeground;
            }

            // Only soften the read-only text in dark themes. Light themes already read clearly
            // with the editable foreground color and should remain unchanged.
            return BlendColor(colors.ReadOnlyTextBoxForeground, colors.TextBoxForeground, 0.3f);
        }

        /// <summary>
        /// In dark palettes the frame color equals the editor's own fill, so the frame merges with
        /// the editor rather than contrasting with it.
        /// </summary>
        private Color GetEditorBorderColor(bool readOnly)
        {
            if (IsDarkThemePalette())
            {
                return readOnly ? m_currentColors.ReadOnlyTextBoxBackground : m_currentColors.TextBoxBackground;
            }

            // In light themes, keep the host border hidden so editors retain that typical white 3D input look.
            return m_propertyAreaBackground;
        }

        private void ApplyMassEditorTheme(Panel editorHost, Label valueLabel)
        {
            // Either control may be absent; the method then leaves both untouched.
            if (editorHost == null || valueLabel == null)
            {
                return;
            }

            // Mass is read-only, so match mass with the standard read-only textbox fill/border pairing.
            editorHost.BackColor = m_currentColors.ReadOnlyEditorBorder;
            editorHost.Padding = new Padding(1, 1, 1, 2);
            valueLabel.BackColor = m_currentColors.ReadOnlyTextBoxBackground;
            valueLabel.ForeColor = m_currentColors.ReadOnlyTextBoxForeground;
        }

        /// <summary>
        /// Icon color priority is hover, then the auto-size-active color, then the label base
        /// color. The source bitmap is loaded once, cached in m_expressionIndicatorSourceImage and
        /// reused, and a new tinted copy is made on every call.
        /// </summary>
        private void ApplyExpressionIndicatorTheme(PictureBox indicator, bool readOnly, bool hovered = false)
        {
            if (indicator == null)
            {
                return;
            }

            indicator.BackColor = Color.Transparent;
            var autoSizeIndicatorActive = !hovered && IsAutoSizeActiveForCurrentDocument();
            var iconColor = hovered
                ? GetHoverIconColor()
                : autoSizeIndicatorActive
                    ? s_autoSizeActiveIndicatorColor
                    : GetPropertyLabelBaseColor(readOnly);
            // Every call creates a fresh bitmap, so the old one is disposed to keep image handles
            // from piling up across rethemes.
            indicator.Image?.Dispose();
            indicator.Image = ThemeImageHelper.CreateThemedBitmapAtNativeSize(
                m_expressionIndicatorSourceImage ?? (m_expressionIndicatorSourceImage = ThemeImageHelper.LoadResourceBitmap("Fx1515.png"))!,
                iconColor,
                forceOpaque: true);
        }

        /// <summary>
        /// Read-only in dark palettes blends gray 25% toward the label color. Read-only in light
        /// palettes uses the read-only textbox foreground instead, unlike the non-hover path in
        /// ApplyLabelTheme, which blends gray in every palette.
        /// </summary>
        private Color GetPropertyLabelBaseColor(bool readOnly)
        {
            if (!readOnly)
            {
                return m_currentColors.LabelText;
            }

            return IsDarkThemePalette()
                ? BlendColor(Color.Gray, m_currentColors.LabelText, 0.25f)
                : m_currentColors.ReadOnlyTextBoxForeground;
        }

        private Color GetHoveredPropertyLabelColor(bool readOnly)
        {
            // Moves the base color 70% toward ForegroundText. A base of (100,100,100) against
            // black gives 100 − 100 × 0.7 = 30 per channel.
            return BlendColor(GetPropertyLabelBaseColor(readOnly), m_currentColors.ForegroundText, 0.7f);
        }

        private void ApplyTextBoxTheme(TextBox textBox, PanelColors colors, bool readOnly)
        {
            textBox.BackColor = readOnly ? colors.ReadOnlyTextBoxBackground : colors.TextBoxBackground;
            textBox.ForeColor = readOnly
                ? GetReadOnlyEditorTextColor(colors)
                : colors.TextBoxForeground;
        }

        /// <summary>
        /// Static and driven only by the given palette, so it can style any button, including ones
        /// outside the property rows.
        /// </summary>
        private static void ApplyButtonTheme(Button button, PanelColors colors)
        {
            button.BackColor = colors.ButtonBackground;
            button.ForeColor = colors.ButtonForeground;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = colors.ButtonBorder;
            button.FlatAppearance.MouseOverBackColor = colors.ButtonHoverBackground;
            button.FlatAppearance.MouseDownBackColor = colors.ButtonPressedBackground;
        }

        /// <summary>
        /// Every state color equals the toolbar background, so the button never shows a hover or
        /// press fill; UpdateButtonImages gives hover feedback by recoloring the icon instead.
        /// </summary>
        private void ApplyUpdateButtonTheme(Button button, PanelColors colors)
        {
            button.BackColor = colors.ToolbarBackground;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.BorderColor = colors.ToolbarBackground;
            button.FlatAppearance.CheckedBackColor = colors.ToolbarBackground;
            button.FlatAppearance.MouseOverBackColor = colors.ToolbarBackground;
            button.FlatAppearance.MouseDownBackColor = colors.ToolbarBackground;
            button.Text = string.Empty;
            button.ImageAlign = ContentAlignment.MiddleCenter;
            button.Padding = Padding.Empty;
        }

        private void ApplyMenuButtonTheme(Button button, PanelColors colors)
        {
            // Unlike ApplyUpdateButtonTheme, this tolerates a null button and also sets the text
            // color.
            if (button == null)
            {
                return;
            }

            button.BackColor = colors.ToolbarBackground;
            button.ForeColor = colors.LabelText;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.BorderColor = colors.ToolbarBackground;
            button.FlatAppearance.CheckedBackColor = colors.ToolbarBackground;
            button.FlatAppearance.MouseOverBackColor = colors.ToolbarBackground;
            button.FlatAppearance.MouseDownBackColor = colors.ToolbarBackground;
            button.Text = string.Empty;
            button.ImageAlign = ContentAlignment.MiddleCenter;
            button.Padding = Padding.Empty;
        }

        private void UpdateButtonImages()
        {
            // A hovered icon uses the black-or-white hover color and is forced opaque; otherwise
            // it uses the label color.
            var updateIconColor = m_isUpdateButtonHovered ? GetHoverIconColor() : m_currentColors.LabelText;
            var menuIconColor = m_isMenuButtonHovered ? GetHoverIconColor() : m_currentColors.LabelText;
            AssignButtonImage(m_updateButton, ref m_updateButtonSourceImage, "Update.png", 22, updateIconColor, preserveText: false, forceOpaque: m_isUpdateButtonHovered);
            AssignButtonImage(m_menuButton, ref m_menuButtonSourceImage, "Settingswheel.png", 22, menuIconColor, preserveText: true, forceOpaque: m_isMenuButtonHovered);
            if (m_canApply)
            {
                // The apply icon is the button height minus GroupSeparatorRowHeight, with 14
                // pixels as the floor when that difference is smaller.
                var applyIconHeight = Math.Max(14, m_applyButton.Height - GroupSeparatorRowHeight);
                AssignButtonImage(m_applyButton, ref m_applyButtonSourceImage, "Apply.png", applyIconHeight, m_currentColors.ButtonForeground, preserveText: true);
            }
            else
            {
                // The image is detached before it is disposed, so the button never paints a
                // disposed bitmap.
                var previousApplyImage = m_applyButton.Image;
                m_applyButton.Image = null;
                previousApplyImage?.Dispose();
            }
        }

        /// <summary>
        /// The source bitmap is loaded on first use and cached through the ref field, so later
        /// calls only re-tint it. If loading fails, the image is cleared. The button falls back to
        /// the text "Update" only when preserveText is false, so buttons that preserve text keep
        /// whatever they had.
        /// </summary>
        private void AssignButtonImage(
            Button button,
            ref Bitmap? sourceImage,
            string fileName,
            int targetHeight,
            Color iconColor,
            bool preserveText,
            bool forceOpaque = false)
        {
            sourceImage ??= ThemeImageHelper.LoadResourceBitmap(fileName);
            if (sourceImage == null)
            {
                if (!preserveText)
                {
                    button.Text = "Update";
                }

                button.Image?.Dispose();
                button.Image = null;
                return;
            }

            // New image first, then dispose the old one, so the button always holds a live bitmap.
            var previousImage = button.Image;
            button.Image = ThemeImageHelper.CreateThemedBitmap(sourceImage, targetHeight, iconColor, forceOpaque);
            previousImage?.Dispose();
            // Clears any fallback text from an earlier failed load once an image is available.
            if (!preserveText)
            {
                button.Text = string.Empty;
            }
        }

        private Color GetHoverIconColor()
        {
            return IsDarkThemePalette() ? Color.White : Color.Black;
        }

        private bool IsDarkThemePalette()
        {
            // GetBrightness is HSL lightness, (max + min) / 2 over channels scaled to 0–1.
            // (30,30,30) gives about 0.12 and counts as dark. Mid-gray 128 gives about 0.502 and
            // counts as light.
            return m_currentColors.Background.GetBrightness() < 0.5f;
        }

        /// <summary>
        /// Linear interpolation per channel, with amount clamped to 0–1. The three-argument
        /// FromArgb makes the result fully opaque whatever the inputs' alpha. Blending (0,0,0)
        /// toward (200,100,50) at 0.5 gives (100,50,25).
        /// </summary>
        private static Color BlendColor(Color baseColor, Color overlayColor, float amount)
        {
            var clampedAmount = Math.Clamp(amount, 0f, 1f);
            var red = (int)Math.Round(baseColor.R + ((overlayColor.R - baseColor.R) * clampedAmount));
            var green = (int)Math.Round(baseColor.G + ((overlayColor.G - baseColor.G) * clampedAmount));
            var blue = (int)Math.Round(baseColor.B + ((overlayColor.B - baseColor.B) * clampedAmount));
            return Color.FromArgb(red, green, blue);
        }

        /// <summary>
        /// Finds the row whose controls include the editor by reference and stops at the first
        /// match. If the editor is that row's text box, the row is not yet in expression mode, the
        /// row allows expressions and the text starts with '=', the row switches to expression
        /// editing and the picker dialog opens.
        /// </summary>
        private void UpdateConfiguredPropertyTooltipForEditor(Control? editor)
        {
            if (editor == null)
            {
                return;
            }

            foreach (var row in m_configuredPropertyRows)
            {
                if (ReferenceEquals(editor, row.TextBox)
                    || ReferenceEquals(editor, row.ComboBox)
                    || ReferenceEquals(editor, row.TreeDropDown)
                    || ReferenceEquals(editor, row.CheckBox)
                    || ReferenceEquals(editor, row.MassValueLabel)
                    || ReferenceEquals(editor, row.MassUpdateButton)
                    || ReferenceEquals(editor, row.MaterialLibraryComboBox)
                    || ReferenceEquals(editor, row.MaterialComboBox))
                {
                    UpdateExpressionIndicator(row);
                    UpdateConfiguredPropertyRowTooltip(row);
                    if (!row.IsExpressionEditMode
                        && row.TextBox != null
                        && ReferenceEquals(editor, row.TextBox)
                        && CanEditRowAsExpression(row))
                    {
                        var text = row.TextBox.Text ?? string.Empty;
                        if (text.StartsWith("=", StringComparison.Ordinal))
                        {
                            var rawExpression = NormalizeExpressionLeadingEquals(text);
                            // The property is replaced by a copy holding the normalized
                            // expression, while its displayed value stays the same.
                            row.Property = row.Property with
                            {
                                ExpressionText = rawExpression,
                                TextValue = row.Property.TextValue
                            };
                            row.IsExpressionEditMode = true;
                            ShowExpressionInRowEditor(row);
                            UpdateExpressionIndicator(row);
                            UpdateConfiguredPropertyRowTooltip(row);
                            OpenExpressionPickerDialog(row);
                        }
                    }

                    // Returns after the first matching row, so rows later in the list are not
                    // examined.
                    return;
                }
            }
        }

        /// <summary>
        /// The label and the mass label always carry the tooltip. The editor host and editor carry
        /// it only while the row is read-only and are cleared otherwise. SetToolTip ignores a null
        /// control, so rows without a mass label are fine.
        /// </summary>
        private void UpdateConfiguredPropertyRowTooltip(ConfiguredPropertyRow row)
        {
            var tooltip = BuildConfiguredPropertyTooltip(row);
            SetToolTip(row.Label, tooltip);

            var editorShowsEnabledTooltip = IsConfiguredPropertyRowReadOnly(row);
            SetToolTip(row.EditorHost, editorShowsEnabledTooltip ? tooltip : string.Empty);
            SetToolTip(row.Editor, editorShowsEnabledTooltip ? tooltip : string.Empty);
            SetToolTip(row.MassValueLabel, tooltip);
        }

        /// <summary>
        /// Checks editors in the same priority order as the theme pass. A row with only the
        /// material pair falls through to the property's own IsReadOnly flag.
        /// </summary>
        private static bool IsConfiguredPropertyRowReadOnly(ConfiguredPropertyRow row)
        {
            if (row.TextBox != null)
            {
                return row.TextBox.ReadOnly;
            }

            if (row.TreeDropDown != null)
            {
                return row.TreeDropDown.IsReadOnly;
            }

            if (row.ComboBox != null)
            {
                return row.ComboBox is ApplyShortcutComboBox applyShortcutComboBox && applyShortcutComboBox.IsReadOnly;
            }

            if (row.CheckBox != null)
            {
                return !row.CheckBox.Enabled;
            }

            if (row.MassValueLabel != null)
            {
                // Mass is display-only by design; its button updates the value but does not make it user-editable.
                return true;
            }

            return row.Property.IsReadOnly;
        }

        /// <summary>
        /// getText is called when Copy is clicked, so the copy reflects the label's text at that
        /// moment. Copy puts nothing on the clipboard when the stripped text is empty. When a
        /// refresh button is supplied, its menu item clicks it in code and re-reads its Enabled
        /// state each time the menu opens.
        /// </summary>
        private static ContextMenuStrip CreateMassCopyContextMenu(Func<string> getText, Button? refreshButton)
        {
            var menu = new ContextMenuStrip();
            var copyItem = new ToolStripMenuItem("Copy");
            copyItem.Click += (_, _) =>
            {
                var text = StripMassStatusSuffix(getText());
                if (!string.IsNullOrEmpty(text))
                {
                    Clipboard.SetText(text);
                }
            };
            menu.Items.Add(copyItem);

            if (refreshButton != null)
            {
                var refreshItem = new ToolStripMenuItem("Refresh mass");
                refreshItem.Click += (_, _) => refreshButton.PerformClick();
                menu.Opening += (_, _) => refreshItem.Enabled = refreshButton.Enabled;
                menu.Items.Add(refreshItem);
            }

            return menu;
        }

        /// <summary>
        /// Cuts the text at the first " (", so "12.5 kg (stale)" becomes "12.5 kg". Position −1
        /// (not found) and position 0 (text starts with " (") both return the text unchanged.
        /// </summary>
        private static string StripMassStatusSuffix(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var statusStart = text.IndexOf(" (", StringComparison.Ordinal);
            if (statusStart <= 0)
            {
                return text;
            }

            return text.Substring(0, statusStart);
        }

        /// <summary>
        /// Builds a read-only value line, then appends the mass conversions and the multi-select
        /// mass text, each after a blank line and only when non-blank. The same text is set on the
        /// mass label, panel and value label.
        /// </summary>
        private void UpdateMassTooltip(string massDisplay)
        {
            var massTooltip = BuildValueTooltip(m_massLabel.Text, massDisplay, string.Empty, isExpression: false, isReadOnly: true);
            if (!string.IsNullOrWhiteSpace(m_loadedValues?.MassConversions))
            {
                massTooltip += "\n\n" + m_loadedValues.MassConversions;
            }

            if (!string.IsNullOrWhiteSpace(m_multiSelectMassTooltip))
            {
                massTooltip += "\n\n" + m_multiSelectMassTooltip;
            }

            SetToolTip(m_massLabel, massTooltip);
            SetToolTip(m_massEditorPanel, massTooltip);
            SetToolTip(m_massValueLabel, massTooltip);
        }

        /// <summary>
        /// Null text is stored as empty, and SetToolTip is called only when the text differs from
        /// what the control already has.
        /// </summary>
        private void SetToolTip(Control control, string? text)
        {
            if (control == null || m_toolTip == null)
            {
                return;
            }

            var tooltip = text ?? string.Empty;
            if (m_toolTip.GetToolTip(control) != tooltip)
            {
                m_toolTip.SetToolTip(control, tooltip);
            }
        }

        /// <summary>
        /// Disabled controls get no tooltip at all. The size computed here must match ToolTip_Draw:
        /// 6 pixels plus each line's height and 2 pixels of spacing. Two 15-pixel lines give 6 + 17
        /// + 17 = 40. Width is the widest line plus GroupSeparatorRowHeight.
        /// </summary>
        private void ToolTip_Popup(object? sender, PopupEventArgs e)
        {
            if (e.AssociatedControl is { Enabled: false })
            {
                e.Cancel = true;
                return;
            }

            var tooltipText = e.AssociatedControl == null
                ? string.Empty
                : m_toolTip.GetToolTip(e.AssociatedControl) ?? string.Empty;

            // With no text the default size is left in place.
            if (string.IsNullOrEmpty(tooltipText))
            {
                return;
            }

            using var boldFont = new Font(DefaultFont, FontStyle.Bold);
            var lines = tooltipText.Split('\n');
            var maxWidth = 0;
            var height = 6;
            foreach (var rawLine in lines)
            {
                // Text joined with Environment.NewLine is split on '\n' only, so the trailing '\r'
                // is removed before measuring.
                var trimmed = rawLine.TrimEnd('\r');
                var isBold = trimmed.Length > 0 && trimmed[0] == '\u0002';
                var display = isBold ? trimmed.Substring(1) : trimmed;
                var font = isBold ? boldFont : DefaultFont;
                var lineSize = TextRenderer.MeasureText(
                    display,
                    font,
                    Size.Empty,
                    TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
                maxWidth = Math.Max(maxWidth, lineSize.Width);
                height += lineSize.Height + 2;
            }

            e.ToolTipSize = new Size(maxWidth + GroupSeparatorRowHeight, height);
        }

        private void ToolTip_Draw(object? sender, DrawToolTipEventArgs e)
        {
            e.DrawBackground();
            e.DrawBorder();
            using var boldFont = new Font(e.Font, FontStyle.Bold);

            // '\u0002' is the bold-line sentinel: those lines are drawn with a bold font (e.g. the
            // configured tooltip under a calculation result). See BuildCalculatedExpressionTooltip.
            var lines = e.ToolTipText.Split('\n');
            // Drawing starts 3 pixels below the top and 4 pixels from the left, inside the margin
            // that ToolTip_Popup reserves.
            var y = e.Bounds.Y + 3;
            foreach (var raw in lines)
            {
                var line = raw.TrimEnd('\r');
                var bold = line.Length > 0 && line[0] == '\u0002';
                var text = bold ? line.Substring(1) : line;
                var font = bold ? boldFont : e.Font;
                var lineHeight = TextRenderer.MeasureText(
                    text,
                    font,
                    Size.Empty,
                    TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Height;
                TextRenderer.DrawText(
                    e.Graphics,
                    text,
                    font,
                    new Point(e.Bounds.X + 4, y),
                    SystemColors.InfoText,
                    TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
                y += lineHeight + 2;
            }
        }

        /// <summary>
        /// The shown value is read from the live editor, and material rows fall back to
        /// Property.TextValue. The calculated form is used when the property is not YesNo, has a
        /// non-blank expression, and the editor still shows exactly the stored value, so the value
        /// is the expression's result. Otherwise typed text starting with '=' is shown as an
        /// expression.
        /// </summary>
        private string BuildConfiguredPropertyTooltip(ConfiguredPropertyRow row)
        {
            var value = row.Property.TextValue ?? string.Empty;
            var isReadOnly = row.Property.IsReadOnly;

            if (row.CheckBox != null)
            {
                value = row.CheckBox.Checked ? "Yes" : "No";
                isReadOnly = !row.CheckBox.Enabled;
            }
            else if (row.TextBox != null)
            {
                value = row.TextBox.Text;
                isReadOnly = row.TextBox.ReadOnly;
            }
            else if (row.TreeDropDown != null)
            {
                value = row.TreeDropDown.SelectedValue;
                isReadOnly = row.TreeDropDown.IsReadOnly;
            }
            else if (row.ComboBox != null)
            {
                value = row.ComboBox.Text;
                isReadOnly = row.ComboBox is ApplyShortcutComboBox applyShortcutComboBox && applyShortcutComboBox.IsReadOnly;
            }
            else if (row.MassValueLabel != null)
            {
                value = row.MassValueLabel.Text;
                isReadOnly = true;
            }

            var displayName = row.Property.DisplayName;
            var baseValue = row.Property.TextValue ?? string.Empty;
            var expression = row.Property.ExpressionText?.Trim() ?? string.Empty;
            // Ordinal comparison means any edit to the value, even whitespace, switches back to
            // the plain value tooltip.
            if (row.Property.Type != PropertyTools.Configuration.PropertyPanelPropertyType.YesNo
                && !string.IsNullOrWhiteSpace(expression)
                && string.Equals(value ?? string.Empty, baseValue, StringComparison.Ordinal))
            {
                return BuildCalculatedExpressionTooltip(displayName, value, expression, row.Property.Tooltip, isReadOnly);
            }

            var valueStartsWithExpression = row.Property.Type != PropertyTools.Configuration.PropertyPanelPropertyType.YesNo
                && !string.IsNullOrWhiteSpace(value)
                && value.TrimStart().StartsWith("=", StringComparison.Ordinal);
            return BuildValueTooltip(displayName, value, row.Property.Tooltip, valueStartsWithExpression, isReadOnly);
        }

        /// <summary>
        /// Builds two lines plus an optional bold one. The value is flattened to a single line,
        /// while the expression keeps its line breaks and loses its leading '='. For example,
        /// "Length: Value = 25" followed by "Expression = Width * 2".
        /// </summary>
        private static string BuildCalculatedExpressionTooltip(string displayName, string value, string expression, string? configuredTooltip, bool isReadOnly)
        {
            var lines = new List<string>(2)
            {
                $"{displayName}: {(isReadOnly ? "Read-only Value" : "Value")} = {NormalizeTooltipValue(value, preserveLineBreaks: false)}",
                "Expression = " + StripLeadingEquals(NormalizeTooltipValue(expression, preserveLineBreaks: true))
            };
            if (!string.IsNullOrWhiteSpace(configuredTooltip))
            {
                // '\u0002' = bold-line sentinel: the tooltip painter strips it and bolds that line
                lines.Add("\u0002" + configuredTooltip.Trim());
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// isExpression both selects the expression wording and keeps line breaks in the value; a
        /// plain value is flattened to one line.
        /// </summary>
        private static string BuildValueTooltip(string displayName, string value, string? configuredTooltip, bool isExpression, bool isReadOnly)
        {
            var normalizedValue = NormalizeTooltipValue(value, isExpression);
            var valueLine = isExpression
                ? $"{displayName}: Expression = {StripLeadingEquals(normalizedValue)}"
                : $"{displayName}: {(isReadOnly ? "Read-only Value" : "Value")} = {normalizedValue}";
            var baseTooltip = valueLine;
            return string.IsNullOrWhiteSpace(configuredTooltip)
                ? baseTooltip
                : baseTooltip + Environment.NewLine + "\u0002" + configuredTooltip.Trim();
        }

        /// <summary>
        /// Null, empty or whitespace-only input, and anything that is empty after trimming, is
        /// shown as "(empty)".
        /// </summary>
        private static string NormalizeTooltipValue(string? value, bool preserveLineBreaks)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "(empty)";
            }

            var displayValue = preserveLineBreaks ? value.Trim() : NormalizeSingleLineValue(value);
            return string.IsNullOrWhiteSpace(displayValue) ? "(empty)" : displayValue;
        }

        /// <summary>
        /// "\r\n" is replaced before the single characters, so a CRLF becomes one space rather than
        /// two.
        /// </summary>
        private static string NormalizeSingleLineValue(string? value)
        {
            return (value ?? string.Empty)
                .Replace("\r\n", " ")
                .Replace('\r', ' ')
                .Replace('\n', ' ')
                .Trim();
        }

        /// <summary>
        /// Only the first character is tested, so "= a+b" becomes "a+b" and "=" alone becomes
        /// empty. Text with leading spaces before '=' is returned unchanged.
        /// </summary>
        private static string StripLeadingEquals(string value)
        {
            if (string.IsNullOrEmpty(value) || value[0] != '=')
            {
                return value;
            }

            return value.Length == 1 ? string.Empty : value.Substring(1).TrimStart();
        }

        /// <summary>
        /// Throws on null values even in the multi-select case, where values is not otherwise read.
        /// With a multi-selection the label lists one file name per line under a bold heading,
        /// followed by any multi-select mass text. Otherwise the full path is preferred, then the
        /// file name, then empty.
        /// </summary>
        private void UpdateTargetFileTooltip(PropertyPanelValues values)
        {
            ArgumentNullException.ThrowIfNull(values);

            if (m_multiSelectFileNames?.Count > 0)
            {
                // '\u0002' = bold-line sentinel: paints the heading line bold in the tooltip
                var selectionTooltip = "\u0002Selected components:\n" + string.Join("\n", m_multiSelectFileNames);
                if (!string.IsNullOrWhiteSpace(m_multiSelectMassTooltip))
                {
                    selectionTooltip += "\n\n" + m_multiSelectMassTooltip;
                }

                SetToolTip(m_targetFileLabel, selectionTooltip);
                return;
            }

            SetToolTip(
                m_targetFileLabel,
                    !string.IsNullOrWhiteSpace(values.TargetFilePath)
                    ? values.TargetFilePath
                    : (values.TargetFileName ?? string.Empty));
        }
    }
}
