/*
 * Shows a resizable, themed dialog that lists source property values as owner-drawn check rows and
 * returns the indices the user chose to paste. Check state lives in a set of item indices rather
 * than in the list box, which stays in single-selection mode. Mouse clicks and the Space key
 * toggle entries in that set, and a "Select all" box both drives and mirrors it. Each row is
 * painted by hand with optional mandatory and illegal-value badges, a checkbox, and red text for
 * flagged values. On an OK close the set becomes a sorted SelectedIndices list; badge images load
 * lazily and are disposed when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    internal sealed class PropertiesPasteDialog : Form
    {
        /// <summary>
        /// Item i of the list box shows property i, so list indices double as indices into this
        /// collection.
        /// </summary>
        private readonly IReadOnlyList<PropertyPanelPropertyValue> m_properties;
        private readonly ListBox m_list;
        private readonly CheckBox m_selectAll;
        /// <summary>
        /// Indices of rows ticked for pasting; the constructor ticks every row.
        /// </summary>
        private readonly HashSet<int> m_checkedIndices = new HashSet<int>();
        private readonly DialogTheme m_theme;
        /// <summary>
        /// Set while UpdateSelectAllState changes the Select all box, so the CheckedChanged event
        /// this raises does not reset every row.
        /// </summary>
        private bool m_updatingSelectAll;
        private Bitmap m_mandatoryImage;
        private Bitmap m_illegalImage;

        /// <summary>
        /// Stays empty unless the dialog closes with OK; it then holds the ticked indices in
        /// ascending order.
        /// </summary>
        internal IReadOnlyList<int> SelectedIndices { get; private set; } = Array.Empty<int>();

        internal PropertiesPasteDialog(
            IReadOnlyList<PropertyPanelPropertyValue> properties,
            string sourceFileName,
            int targetCount)
        {
            // A null list gives an empty dialog and an empty result.
            m_properties = properties ?? Array.Empty<PropertyPanelPropertyValue>();

            Text = "Property Paste";
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 480);
            MinimumSize = new Size(360, 320);

            m_theme = DialogTheme.Get(AddInServer.InventorApp);
            BackColor = m_theme.FormBackground;
            ForeColor = m_theme.ContentForeground;
            TrySetDialogIcon("PropertyPaste.png", m_theme);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(12),
                BackColor = m_theme.FormBackground,
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var caption = string.IsNullOrWhiteSpace(sourceFileName)
                ? "Properties to paste"
                : $"Properties from \"{sourceFileName}\"";
            // targetCount is only displayed, e.g. 3 gives "3 target components" and 1 the singular
            // form.
            var targetText = targetCount == 1 ? "1 target component" : $"{targetCount} target components";
            var captionLabel = new Label
            {
                Text = caption + "    →    " + targetText,
                AutoSize = true,
                ForeColor = m_theme.ContentForeground,
                Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 8),
            };
            layout.Controls.Add(captionLabel, 0, 0);

            m_selectAll = new CheckBox
            {
                Text = "Select all",
                AutoSize = true,
                Checked = true,
                ForeColor = m_theme.ContentForeground,
                BackColor = m_theme.FormBackground,
                Margin = new Padding(0, 0, 0, 6),
            };
            m_selectAll.CheckedChanged += SelectAll_CheckedChanged;
            layout.Controls.Add(m_selectAll, 0, 1);

            m_list = new ListBox
            {
                Dock = DockStyle.Fill,
                IntegralHeight = false,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 22,
                SelectionMode = SelectionMode.One,
                BackColor = m_theme.ContentBackground,
                ForeColor = m_theme.ContentForeground,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 0, 0, 10),
            };

            for (int i = 0; i < m_properties.Count; i++)
            {
                var property = m_properties[i];
                // An empty value shows as "(empty)", e.g. a property named Title with no text
                // displays as "Title  =  (empty)".
                var valueText = string.IsNullOrEmpty(property.TextValue) ? "(empty)" : property.TextValue;
                var display = property.DisplayName + "  =  " + valueText;
                m_list.Items.Add(display);
                m_checkedIndices.Add(i);
            }

            m_list.MouseUp += List_MouseUp;
            m_list.KeyDown += List_KeyDown;
            m_list.DrawItem += List_DrawItem;
            layout.Controls.Add(m_list, 0, 2);

            var buttonRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Margin = new Padding(0),
                BackColor = m_theme.FormBackground,
            };

            var cancelButton = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                AutoSize = true,
                Padding = new Padding(8, 2, 8, 2),
                ForeColor = m_theme.ButtonForeground,
                BackColor = m_theme.ButtonBackground,
            };

            var okButton = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                AutoSize = true,
                Padding = new Padding(8, 2, 8, 2),
                ForeColor = m_theme.ButtonForeground,
                BackColor = m_theme.ButtonBackground,
            };

            if (m_theme.IsDarkMode)
            {
                okButton.FlatStyle = FlatStyle.Flat;
                okButton.FlatAppearance.BorderColor = m_theme.ButtonBorder;
                cancelButton.FlatStyle = FlatStyle.Flat;
                cancelButton.FlatAppearance.BorderColor = m_theme.ButtonBorder;
            }

            buttonRow.Controls.Add(cancelButton);
            buttonRow.Controls.Add(okButton);
            layout.Controls.Add(buttonRow, 0, 3);

            Controls.Add(layout);
            AcceptButton = okButton;
            CancelButton = cancelButton;
            // The closing handler captures the result before the form goes away, and the closed
            // handler then frees the badge images.
            FormClosing += OnFormClosing;
            FormClosed += OnFormClosed;
        }

        private void SelectAll_CheckedChanged(object sender, EventArgs e)
        {
            // Skips the change that UpdateSelectAllState itself makes to the box.
            if (m_updatingSelectAll)
            {
                return;
            }

            SetAllChecked(m_selectAll.Checked);
        }

        /// <summary>
        /// Rebuilds the set from scratch: ticking adds every index from 0 to Count - 1, and
        /// unticking leaves it empty. The list is repainted because ticks exist only in the
        /// drawing.
        /// </summary>
        private void SetAllChecked(bool check)
        {
            m_checkedIndices.Clear();
            if (check)
            {
                for (int i = 0; i < m_list.Items.Count; i++)
                {
                    m_checkedIndices.Add(i);
                }
            }
            m_list.Invalidate();
        }

        private void UpdateSelectAllState()
        {
            if (m_updatingSelectAll)
            {
                return;
            }

            m_updatingSelectAll = true;
            try
            {
                // Ticked only when every row is ticked and there is at least one row. For example,
                // 5 of 5 ticks it, while 4 of 5 unticks it; the guard keeps the other four rows
                // ticked.
                m_selectAll.Checked = m_checkedIndices.Count == m_list.Items.Count && m_list.Items.Count > 0;
            }
            finally
            {
                m_updatingSelectAll = false;
            }
        }

        private void List_MouseUp(object sender, MouseEventArgs e)
        {
            // IndexFromPoint gives -1 below the last item. A click anywhere on a row, not only on
            // its drawn checkbox, toggles it.
            int hitIndex = m_list.IndexFromPoint(e.Location);
            if (hitIndex < 0 || hitIndex >= m_list.Items.Count)
            {
                return;
            }

            // Remove returns false when the index was not ticked, so the inner branch adds it;
            // together the two calls act as a toggle.
            if (!m_checkedIndices.Remove(hitIndex))
            {
                m_checkedIndices.Add(hitIndex);
            }

            m_list.Invalidate();
            UpdateSelectAllState();
        }

        private void List_KeyDown(object sender, KeyEventArgs e)
        {
            int selected = m_list.SelectedIndex;
            // Space toggles the focused row the same way a click does, and the key is then marked
            // handled.
            if (e.KeyCode == Keys.Space && selected >= 0 && selected < m_list.Items.Count)
            {
                if (!m_checkedIndices.Remove(selected))
                {
                    m_checkedIndices.Add(selected);
                }

                m_list.Invalidate();
                UpdateSelectAllState();
                e.Handled = true;
            }
        }

        private void List_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Skips any index outside the property list, such as -1.
            if (e.Index < 0 || e.Index >= m_properties.Count)
            {
                return;
            }

            var property = m_properties[e.Index];
            var displayText = m_list.GetItemText(m_list.Items[e.Index]);
            bool isChecked = m_checkedIndices.Contains(e.Index);
            bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

            Graphics g = e.Graphics;
            Rectangle bounds = e.Bounds;

            Color rowBackColor = isSelected ? SystemColors.Highlight : m_theme.ContentBackground;
            using (var backBrush = new SolidBrush(rowBackColor))
            {
                g.FillRectangle(backBrush, bounds);
            }

            const int warningIconSize = 15;
            const int warningIconSpacing = 2;
            // Room for two badges is always reserved, so checkboxes and text line up whether a row
            // has zero, one or two badges. With bounds.X = 0, the checkbox sits at 1 + 32 + 3 = 36
            // and the text starts at 36 + 13 + 5 = 54.
            const int warningIconsWidth = 2 * warningIconSize + warningIconSpacing;
            int iconX = bounds.X + 1;
            bool showMandatory = PropertyCompliance.IsMandatoryBadgeVisible(property);
            bool showIllegal = PropertyCompliance.HasIllegalValue(property);
            // With the 22-pixel item height, the badge top is (22 - 15) / 2 = 3 pixels down and
            // the checkbox top is (22 - 13) / 2 = 4.
            int iconY = bounds.Y + (bounds.Height - warningIconSize) / 2;

            if (showMandatory)
            {
                // The mandatory badge comes first; when it is absent, the illegal badge takes the
                // first slot.
                DrawWarningIcon(g, GetMandatoryImage(), 'M', iconX, iconY, warningIconSize, rowBackColor);
                iconX += warningIconSize + warningIconSpacing;
            }

            if (showIllegal)
            {
                DrawWarningIcon(g, GetIllegalImage(), '!', iconX, iconY, warningIconSize, rowBackColor);
                iconX += warningIconSize + warningIconSpacing;
            }

            int checkBoxSize = 13;
            int checkBoxX = bounds.X + 1 + warningIconsWidth + 3;
            var checkBoxRect = new Rectangle(
                checkBoxX,
                bounds.Y + (bounds.Height - checkBoxSize) / 2,
                checkBoxSize,
                checkBoxSize);
            var checkState = isChecked
                ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal
                : System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal;
            CheckBoxRenderer.DrawCheckBox(g, checkBoxRect.Location, checkState);

            // Text turns red when a mandatory property is blank or the value is illegal; a
            // selected row uses the system highlight text colour instead.
            bool flag = (showMandatory && string.IsNullOrWhiteSpace(property.TextValue)) || showIllegal;
            Color textColor = isSelected
                ? SystemColors.HighlightText
                : flag ? Color.FromArgb(200, 40, 40) : m_theme.ContentForeground;

            int textLeft = checkBoxRect.Right + 5;
            int textRight = bounds.Right - 2;
            var textFlags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
            TextRenderer.DrawText(
                g,
                displayText,
                e.Font,
                new Rectangle(textLeft, bounds.Y, Math.Max(0, textRight - textLeft), bounds.Height),
                textColor,
                textFlags);

            if ((e.State & DrawItemState.Focus) == DrawItemState.Focus)
            {
                ControlPaint.DrawFocusRectangle(g, bounds, textColor, rowBackColor);
            }
        }

        /// <summary>
        /// Draws the image scaled into a size-by-size square. When the image is null, it draws a
        /// red-bordered square with the fallback letter centred in it.
        /// </summary>
        private void DrawWarningIcon(Graphics g, Bitmap image, char fallback, int x, int y, int size, Color backColor)
        {
            if (image is not null)
            {
                g.DrawImage(image, new Rectangle(x, y, size, size));
                return;
            }

            var rect = new Rectangle(x, y, size, size);

            using (var backBrush = new SolidBrush(backColor))
            {
                g.FillRectangle(backBrush, rect);
            }

            using (var borderPen = new Pen(Color.FromArgb(200, 40, 40)))
            {
                g.DrawRectangle(borderPen, rect);
            }

            TextRenderer.DrawText(
                g,
                fallback.ToString(),
                SystemFonts.DefaultFont,
                rect,
                Color.FromArgb(200, 40, 40),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        private Bitmap GetMandatoryImage()
        {
            // Loaded on first use and reused afterwards. A null result is not cached, so a later
            // draw tries again.
            return m_mandatoryImage ??= ThemeImageHelper.LoadResourceBitmap("Mandatory.png");
        }

        private Bitmap GetIllegalImage()
        {
            return m_illegalImage ??= ThemeImageHelper.LoadResourceBitmap("Exclemation.png");
        }

        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            // Releases the lazily loaded badges once the form is closed and clears the fields
            // after disposal.
            m_mandatoryImage?.Dispose();
            m_mandatoryImage = null;
            m_illegalImage?.Dispose();
            m_illegalImage = null;
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancel or the close box leaves SelectedIndices as the empty array.
            if (DialogResult != DialogResult.OK)
            {
                return;
            }

            var ordered = new List<int>(m_checkedIndices);
            // HashSet order is unspecified, so sorting returns indices in list order; e.g. rows
            // ticked in the order 3, 0, 2 yield 0, 2, 3.
            ordered.Sort();
            SelectedIndices = ordered;
        }

        /// <summary>
        /// Sets the title-bar icon from the named embedded image, tinted to the theme. A null load
        /// result returns early and leaves the default icon.
        /// </summary>
        private void TrySetDialogIcon(string resourceFileName, DialogTheme theme)
        {
            try
            {
                using var source = ThemeImageHelper.LoadResourceBitmap(resourceFileName);
                if (source is null)
                {
                    return;
                }

                // Tinted to the theme at 16px.
                var tint = theme.IsDarkMode ? Color.FromArgb(220, 220, 220) : Color.FromArgb(60, 60, 60);
                using var themedBitmap = ThemeImageHelper.CreateThemedBitmap(source, 16, tint, false);
                var handle = themedBitmap.GetHicon();
                Icon = Icon.FromHandle(handle);
            }
            catch
            {
                // Icon loading is best-effort; skip if anything goes wrong
            }
        }
    }
}
