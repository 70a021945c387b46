/*
 * Lays out, sizes and paints the property panel, and applies theme colours to it. Resize events
 * and other callers request a relayout through a restartable timer, so bursts of requests collapse
 * into one refresh. That refresh recomputes which sections are visible, sums their heights into
 * the scroll range and repaints the separators and tables. Group expand and collapse state is
 * applied by hiding rows and setting their table row heights to zero, and the scroll-height
 * calculation depends on those heights. Theme methods store the current palette first, because the
 * background and painting helpers read it afterwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    internal sealed partial class PropertyPanelControl : UserControl
    {
        /// <summary>
        /// Searches every configured property row for one whose editor controls include the given
        /// control, comparing by reference, and returns the first match. The row's label is not
        /// part of this check; label lookups go through TryGetConfiguredPropertyRowByLabel. On a
        /// miss, row is null and the result is false.
        /// </summary>
        private bool TryGetConfiguredPropertyRow(Control control, out ConfiguredPropertyRow row)
        {
            foreach (ConfiguredPropertyRow candidate in m_configuredPropertyRows)
            {
                if (ReferenceEquals(control, candidate.ExpressionIndicator) ||
                    ReferenceEquals(control, candidate.TextBox) ||
                    ReferenceEquals(control, candidate.ComboBox) ||
                    ReferenceEquals(control, candidate.TreeDropDown) ||
                    ReferenceEquals(control, candidate.CheckBox) ||
                    ReferenceEquals(control, candidate.MassValueLabel) ||
                    ReferenceEquals(control, candidate.MassUpdateButton))
                {
                    row = candidate;
                    return true;
                }
            }

            row = null;
            return false;
        }

        /// <summary>
        /// Searches the configured rows by reference for the one that owns this label. A null label
        /// skips the search and returns false with row set to null.
        /// </summary>
        private bool TryGetConfiguredPropertyRowByLabel(Label label, out ConfiguredPropertyRow row)
        {
            if (label != null)
            {
                foreach (ConfiguredPropertyRow candidate in m_configuredPropertyRows)
                {
                    if (ReferenceEquals(label, candidate.Label))
                    {
                        row = candidate;
                        return true;
                    }
                }
            }

            row = null;
            return false;
        }

        private void PropertyPanelControl_Resize(object sender, EventArgs e)
        {
            ScheduleLayoutRefresh();
        }

        /// <summary>
        /// Debounces layout work. Stopping and restarting the timer resets its interval on each
        /// call, so a run of resize events ends in one tick after the last of them. Until the timer
        /// has been created, requests are dropped and the pending flag stays unset.
        /// </summary>
        private void ScheduleLayoutRefresh()
        {
            if (m_layoutRefreshTimer == null)
            {
                return;
            }

            m_layoutRefreshPending = true;
            m_layoutRefreshTimer.Stop();
            m_layoutRefreshTimer.Start();
        }

        /// <summary>
        /// Stops the timer so that each schedule produces only one refresh. The work is skipped
        /// when no refresh is pending or the window handle does not exist yet.
        /// </summary>
        private void LayoutRefreshTimer_Tick(object sender, EventArgs e)
        {
            m_layoutRefreshTimer?.Stop();
            if (!m_layoutRefreshPending || !IsHandleCreated)
            {
                return;
            }

            // The flag is cleared before the work, so a ScheduleLayoutRefresh call made during the
            // refresh sets it again and gets its own tick.
            m_layoutRefreshPending = false;

            // Visibility is settled first because UpdateContentScrollRange reads the Visible flags
            // that these two calls set.
            UpdatePreviewVisibility();
            UpdateDocumentCategoryVisibility();
            UpdateContentScrollRange();
            ApplyComboLayoutProfile();
            InvalidateGroupSeparators();
            m_propertyTable.Invalidate();
            m_propertyTableHost.Invalidate();
            m_contentPanel.Invalidate();
            DeferComboInvalidation();
        }

        /// <summary>
        /// Adds up the heights of the visible sections and sets that total as the content panel's
        /// minimum scroll size. The width is 0, so the panel only scrolls vertically. For example,
        /// a 300 px table, a 40 px action panel and a 120 px preview give 460, plus the panel's
        /// vertical padding. A zero total turns auto-scroll sizing off with Size.Empty.
        /// </summary>
        private void UpdateContentScrollRange()
        {
            int scrollHeight = 0;
            if (m_propertyTableHost.Visible)
            {
                // The table's height is taken from its row styles and not from its current Height,
                // so the range matches the rows even before the table has been laid out again.
                scrollHeight += ComputeExpectedPropertyTableHeight();
            }

            if (m_actionPanel.Visible)
            {
                scrollHeight += m_actionPanel.Height;
            }

            if (m_documentCategoryLabel.Visible)
            {
                scrollHeight += m_documentCategoryLabel.Height;
            }

            if (m_previewContainer.Visible)
            {
                scrollHeight += m_previewContainer.Height;
            }

            // When no document is loaded and nothing else is visible, the no-document label's
            // preferred height keeps the message reachable by scrolling.
            if (scrollHeight <= 0 && m_noDocumentPanel.Visible)
            {
                scrollHeight = m_noDocumentLabel.PreferredHeight + m_noDocumentLabel.Padding.Vertical;
            }

            m_contentPanel.AutoScrollMinSize = scrollHeight > 0 ? new Size(0, scrollHeight + m_contentPanel.Padding.Vertical) : Size.Empty;
        }

        private void UpdateContentPanelPaddingForScrollbarMode()
        {
            if (m_contentPanel == null)
            {
                return;
            }

            // The right padding is 8 when the scrollbar is hidden and 13 otherwise. The top
            // padding always equals GroupSeparatorRowHeight.
            Padding desiredPadding = m_hideScrollbar
                ? new Padding(8, GroupSeparatorRowHeight, 8, 8)
                : new Padding(8, GroupSeparatorRowHeight, 13, 8);
            // Padding is assigned only when it differs, so an unchanged value does not cause a new
            // layout pass.
            if (m_contentPanel.Padding != desiredPadding)
            {
                m_contentPanel.Padding = desiredPadding;
            }
        }

        private void InvalidateGroupSeparators()
        {
            foreach (Panel separator in m_configuredGroupSeparators)
            {
                separator.Invalidate();
            }
        }

        private void Separator_Paint(object sender, PaintEventArgs e)
        {
            using (Pen pen = new Pen(m_currentColors.Accent, 3))
            {
                int leftInset = 20;
                int y = 2;
                int right = Math.Max(leftInset, m_separator.ClientSize.Width - leftInset - 1);
                e.Graphics.DrawLine(pen, leftInset, y, right, y);
            }
        }

        /// <summary>
        /// Draws a 1 px accent line across the vertical middle of a group separator panel. The line
        /// starts at the label column's width, so it lines up with the editor column.
        /// </summary>
        private void GroupSeparator_Paint(object sender, PaintEventArgs e)
        {
            Panel separator = sender as Panel;
            if (separator == null)
            {
                return;
            }

            int leftInset = (int)m_propertyTable.ColumnStyles[0].Width;
            int y = separator.ClientSize.Height / 2;
            int right = separator.ClientSize.Width - 1;
            // When the panel is no wider than the label column, there is no room for the line and
            // nothing is drawn.
            if (leftInset >= right)
            {
                return;
            }

            using (Pen pen = new Pen(m_currentColors.Accent, 1))
            {
                e.Graphics.DrawLine(pen, leftInset, y, right, y);
            }
        }

        /// <summary>
        /// Paints the target file name in the label's own font, followed by an optional suffix in a
        /// separate font. The two strings are centred together as one line. Without a suffix, the
        /// name is drawn alone, centred, with the system's end ellipsis.
        /// </summary>
        private void TargetFileLabel_Paint(object sender, PaintEventArgs e)
        {
            Rectangle bounds = m_targetFileLabel.ClientRectangle;
            Color textColor = m_targetFileLabel.ForeColor;
            Font boldFont = m_targetFileLabel.Font;

            if (string.IsNullOrEmpty(m_targetFileMsSuffix))
            {
                TextRenderer.DrawText(
                    e.Graphics,
                    m_targetFileBaseName,
                    boldFont,
                    bounds,
                    textColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                return;
            }

            // A multi-select label uses a regular-style suffix font; otherwise the suffix is drawn
            // in italic. Both fonts are cached and reused across paints.
            Font regularFont = m_isMultiSelectLabel
                ? GetOrCreateRegularSuffixFont(boldFont)
                : GetOrCreateSuffixFont(boldFont);

            // NoPadding and an unbounded width give the exact single-line width of the text, which
            // the manual positioning below depends on.
            Size baseSize = TextRenderer.MeasureText(
                e.Graphics,
                m_targetFileBaseName,
                boldFont,
                new Size(int.MaxValue, bounds.Height),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            string displaySuffix = m_targetFileMsSuffix;
            // The long suffix is used only if it fits next to the full, untruncated name.
            // Otherwise the short suffix is used, and the name may then be shortened.
            if (!string.IsNullOrEmpty(m_targetFileMsSuffixLong))
            {
                Size longSuffixSize = TextRenderer.MeasureText(
                    e.Graphics,
                    m_targetFileMsSuffixLong,
                    regularFont,
                    new Size(int.MaxValue, bounds.Height),
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                if (baseSize.Width + longSuffixSize.Width <= bounds.Width)
                {
                    displaySuffix = m_targetFileMsSuffixLong;
                }
            }

            Size suffixSize = TextRenderer.MeasureText(
                e.Graphics,
                displaySuffix,
                regularFont,
                new Size(int.MaxValue, bounds.Height),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            int combinedWidth = baseSize.Width + suffixSize.Width;
            int availableWidth = bounds.Width;
            string displayBase = m_targetFileBaseName;

            // When name and suffix overflow, the suffix keeps its full width and the name is cut
            // to the rest. For example, with bounds 200 px wide, a 150 px name and a 60 px suffix,
            // the combined 210 px overflows, so the name is truncated to at most 140 px. The name
            // is then measured again, because the truncated text is usually narrower than the
            // limit.
            if (combinedWidth > availableWidth)
            {
                int maxBaseWidth = availableWidth - suffixSize.Width;
                displayBase = TruncateTextWithEllipsis(e.Graphics, m_targetFileBaseName, boldFont, maxBaseWidth);
                baseSize = TextRenderer.MeasureText(e.Graphics, displayBase, boldFont, new Size(int.MaxValue, bounds.Height), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                combinedWidth = baseSize.Width + suffixSize.Width;
            }

            int lineHeight = Math.Max(baseSize.Height, suffixSize.Height);
            // Centres the combined run. If it still overflows, for instance when the suffix alone
            // is wider than the label, it starts at 0 and the overflow is clipped on the right.
            int x = Math.Max(0, (availableWidth - combinedWidth) / 2);
            int y = Math.Max(0, (bounds.Height - lineHeight) / 2);

            TextRenderer.DrawText(
                e.Graphics,
                displayBase,
                boldFont,
                new Point(x, y),
                textColor,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // The suffix starts exactly where the measured name ends. This is why both
            // measurements and both draws use NoPadding.
            TextRenderer.DrawText(
                e.Graphics,
                displaySuffix,
                regularFont,
                new Point(x + baseSize.Width, y),
                textColor,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Returns a cached italic font that matches the given font's family, size and unit. The
        /// cache is replaced, and the old font disposed, only when the family name or the size
        /// changes. The returned font belongs to this control and must not be disposed by callers.
        /// </summary>
        private Font GetOrCreateSuffixFont(Font boldFont)
        {
            if (m_targetFileSuffixFont == null ||
                m_targetFileSuffixFont.FontFamily.Name != boldFont.FontFamily.Name ||
                m_targetFileSuffixFont.Size != boldFont.Size)
            {
                m_targetFileSuffixFont?.Dispose();
                m_targetFileSuffixFont = new Font(boldFont.FontFamily, boldFont.Size, FontStyle.Italic, boldFont.Unit);
            }
            return m_targetFileSuffixFont;
        }

        /// <summary>
        /// Same caching rule as GetOrCreateSuffixFont, but creates a regular-style font. This font
        /// is kept in its own field, so switching between the two styles does not recreate either
        /// font.
        /// </summary>
        private Font GetOrCreateRegularSuffixFont(Font boldFont)
        {
            if (m_targetFileSuffixRegularFont == null ||
                m_targetFileSuffixRegularFont.FontFamily.Name != boldFont.FontFamily.Name ||
                m_targetFileSuffixRegularFont.Size != boldFont.Size)
            {
                m_targetFileSuffixRegularFont?.Dispose();
                m_targetFileSuffixRegularFont = new Font(boldFont.FontFamily, boldFont.Size, FontStyle.Regular, boldFont.Unit);
            }
            return m_targetFileSuffixRegularFont;
        }

        /// <summary>
        /// Returns the longest prefix of text that fits in maxWidth together with a trailing "...".
        /// It finds that prefix with a binary search over the prefix length. If even the ellipsis
        /// alone does not fit, only "..." is returned, and text that already fits is returned
        /// unchanged.
        /// </summary>
        private static string TruncateTextWithEllipsis(Graphics g, string text, Font font, int maxWidth)
        {
            if (maxWidth <= 0)
            {
                return "...";
            }

            Size fullSize = TextRenderer.MeasureText(
                g,
                text,
                font,
                Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            if (fullSize.Width <= maxWidth)
            {
                return text;
            }

            Size ellipsisSize = TextRenderer.MeasureText(
                g,
                "...",
                font,
                Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            int targetWidth = maxWidth - ellipsisSize.Width;
            if (targetWidth <= 0)
            {
                return "...";
            }

            // The search keeps lower as a length known to fit and upper as the largest length
            // still possible. Rounding mid up ensures the loop makes progress when lower = upper -
            // 1. For example, with 10 characters where up to 6 fit: mid 5 fits (lower 5), mid 8
            // fails (upper 7), mid 6 fits (lower 6), mid 7 fails (upper 6), and the loop ends with
            // 6.
            int lower = 0;
            int upper = text.Length;
            while (lower < upper)
            {
                int mid = (lower + upper + 1) / 2;
                Size size = TextRenderer.MeasureText(
                    g,
                    text.Substring(0, mid),
                    font,
                    Size.Empty,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                if (size.Width <= targetWidth)
                {
                    lower = mid;
                }
                else
                {
                    upper = mid - 1;
                }
            }

            return text.Substring(0, lower) + "...";
        }

        private void Separator_Resize(object sender, EventArgs e)
        {
            m_separator.Invalidate();
        }

        /// <summary>
        /// Applies each group's expanded or collapsed state to its rows, header, toggle button and
        /// tooltip. A group with no saved state in m_configuredGroupExpandedStates is treated as
        /// collapsed.
        /// </summary>
        private void ApplyConfiguredGroupStates()
        {
            Color headerColor = IsDarkThemePalette() ? Color.White : Color.Black;
            for (int groupIndex = 0; groupIndex < m_configuredGroupRows.Count; groupIndex++)
            {
                ConfiguredGroupRow groupRow = m_configuredGroupRows[groupIndex];
                bool isExpanded = groupIndex < m_configuredGroupExpandedStates.Count
                    ? m_configuredGroupExpandedStates[groupIndex]
                    : false;
                // The toggle button is moved into the first property row's label area. If that
                // index is out of range, null is passed instead of a label.
                Label firstPropertyLabel = groupRow.FirstPropertyRowGlobalIndex < m_configuredPropertyRows.Count
                    ? m_configuredPropertyRows[groupRow.FirstPropertyRowGlobalIndex].Label
                    : null;
                ReparentGroupButton(groupRow.ToggleButton, firstPropertyLabel, groupRow.TableRowIndex, isExpanded);
                SetGroupHeaderState(groupRow.TableRowIndex, isExpanded);
                // The header text is shown only while the group is collapsed.
                groupRow.HeaderLabel.Visible = !isExpanded;
                groupRow.HeaderLabel.ForeColor = headerColor;

                // Groups cover consecutive rows in m_configuredPropertyRows. For example, a group
                // with FirstPropertyRowGlobalIndex 3 and PropertyRowCount 4 covers rows 3 to 6,
                // and the bound check stops early if the list is shorter.
                int rowStart = groupRow.FirstPropertyRowGlobalIndex;
                int rowEnd = rowStart + groupRow.PropertyRowCount;
                for (int i = rowStart; i < rowEnd && i < m_configuredPropertyRows.Count; i++)
                {
                    ConfiguredPropertyRow propertyRow = m_configuredPropertyRows[i];
                    propertyRow.Label.Visible = isExpanded;
                    propertyRow.EditorHost.Visible = isExpanded;
                    // A collapsed row keeps its place in the table but gets height 0.
                    // ComputeExpectedPropertyTableHeight then counts it as nothing in the scroll
                    // range.
                    m_propertyTable.RowStyles[propertyRow.RowIndex].Height = isExpanded
                        ? GetConfiguredPropertyRowHeight(propertyRow.Property)
                        : 0f;
                }

                ApplyGroupToggleTheme(groupRow.ToggleButton, isExpanded);
                SetToolTip(groupRow.ToggleButton, isExpanded
                    ? "Collapse " + groupRow.HeaderLabel.Text + " property group"
                    : "Expand " + groupRow.HeaderLabel.Text + " property group");
            }
        }

        /// <summary>
        /// Shows the document category, with an empty string standing in for null. Both tooltips
        /// are set only for a non-blank category, so a blank category leaves them as they were. A
        /// null values argument throws.
        /// </summary>
        private void UpdateCategoryLabel(PropertyPanelValues values)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }

            if (m_documentCategoryLabel == null)
            {
                return;
            }

            m_documentCategoryLabel.Text = values.DocumentCategory ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(values.DocumentCategory))
            {
                string category = "Document category: " + values.DocumentCategory;
                SetToolTip(m_documentCategoryLabel, category);
                if (m_separator != null)
                {
                    SetToolTip(m_separator, category);
                }
            }
        }

        /// <summary>
        /// Changes the preview height and refreshes everything that depends on it. Setting the
        /// current size again does nothing. A size of 0 or less hides the preview through
        /// UpdatePreviewVisibility but leaves the container's height unchanged. ShowPreviewChanged
        /// is raised after every actual change.
        /// </summary>
        private void SetPreviewSize(int size)
        {
            if (m_previewSize == size)
            {
                return;
            }

            m_previewSize = size;
            if (m_previewSize > 0)
            {
                m_previewContainer.Height = m_previewSize;
            }
            UpdatePreviewMenuChecks();
            UpdatePreviewVisibility();
            UpdateDocumentCategoryVisibility();
            UpdateContentScrollRange();
            m_contentPanel?.PerformLayout();
            m_contentPanel?.Invalidate();
            // With a window handle, the picture box layout is posted with BeginInvoke so it runs
            // after the PerformLayout above has taken effect. BeginInvoke needs a handle, so
            // without one the layout runs at once.
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(UpdatePreviewLayout));
            }
            else
            {
                UpdatePreviewLayout();
            }

            ShowPreviewChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateDocumentCategoryVisibility()
        {
            if (m_documentCategoryLabel == null)
            {
                return;
            }

            m_documentCategoryLabel.Visible = m_showDocumentCategory && m_loadedValues != null && m_loadedValues.HasDocument;
        }

        private void UpdatePreviewMenuChecks()
        {
            if (m_previewLargeMenuItem == null)
            {
                return;
            }

            // Checks the menu item whose size equals m_previewSize and unchecks the others. Size 0
            // corresponds to the "none" item. The null check covers only the large item and
            // assumes the four items are created together.
            m_previewLargeMenuItem.Checked = m_previewSize == PreviewSizeLarge;
            m_previewMediumMenuItem.Checked = m_previewSize == PreviewSizeMedium;
            m_previewSmallMenuItem.Checked = m_previewSize == PreviewSizeSmall;
            m_previewNoneMenuItem.Checked = m_previewSize == 0;
        }

        private void UpdatePreviewVisibility()
        {
            // The preview is shown only when a size is chosen and an image is loaded.
            m_previewContainer.Visible = m_previewSize > 0 && m_previewPictureBox.Image != null;
            if (m_previewContainer.Visible)
            {
                UpdatePreviewLayout();
            }
        }

        /// <summary>
        /// Places the thumbnail label in the label column, vertically centred, and puts the picture
        /// box right after it. The picture box is a square whose side equals the container's client
        /// height. A width set by the user takes precedence over the table's first column width.
        /// </summary>
        private void UpdatePreviewLayout()
        {
            if (m_previewPictureBox == null || m_previewContainer == null)
            {
                return;
            }

            int labelWidth = m_userLabelColumnWidth ?? (int)m_propertyTable.ColumnStyles[0].Width;

            if (m_thumbnailLabel != null)
            {
                m_thumbnailLabel.Left = 0;
                m_thumbnailLabel.Top = Math.Max(0, (m_previewContainer.ClientSize.Height - m_thumbnailLabel.Height) / 2);
                m_thumbnailLabel.Width = labelWidth;
            }

            m_previewPictureBox.Top = 0;
            m_previewPictureBox.Left = labelWidth;
            m_previewPictureBox.Height = m_previewContainer.ClientSize.Height;
            m_previewPictureBox.Width = m_previewContainer.ClientSize.Height;
        }

        /// <summary>
        /// Adds the table's vertical padding to the height of every row style, with each height
        /// truncated to an integer. The sum is only meaningful while all rows use absolute heights.
        /// </summary>
        private int ComputeExpectedPropertyTableHeight()
        {
            int height = m_propertyTable.Padding.Vertical;
            for (int i = 0; i < m_propertyTable.RowStyles.Count; i++)
            {
                height += (int)m_propertyTable.RowStyles[i].Height;
            }

            return height;
        }

        private void UpdatePreviewSpacer()
        {
        }

        private static void DebugLog(string message)
        {
            PropertyToolsLog.Write("PropertyPanelControl", message);
        }

        /// <summary>
        /// Applies a colour palette to the header, toolbars, property area and editors; a null
        /// palette is ignored. m_currentColors is stored first because GetPropertyAreaBackground
        /// and the paint handlers read it.
        /// </summary>
        public void ApplyTheme(PanelColors colors)
        {
            if (colors == null)
            {
                return;
            }

            m_currentColors = colors;
            m_propertyAreaBackground = GetPropertyAreaBackground();
            BackColor = colors.Background;

            m_headerPanel.BackColor = colors.HeaderBackground;
            m_headerAccentPanel.BackColor = colors.Accent;
            m_toolPanel.BackColor = colors.ToolbarBackground;
            m_bottomPanel.BackColor = colors.ToolbarBackground;
            m_separator.BackColor = m_propertyAreaBackground;
            m_contentPanel.BackColor = m_propertyAreaBackground;
            m_previewContainer.BackColor = m_propertyAreaBackground;
            m_propertyTable.BackColor = m_propertyAreaBackground;
            m_propertyTableHost.BackColor = m_propertyAreaBackground;
            m_noDocumentPanel.BackColor = m_propertyAreaBackground;
            m_noDocumentLabel.BackColor = m_propertyAreaBackground;
            m_noDocumentLabel.ForeColor = colors.ReadOnlyTextBoxForeground;
            m_targetFileLabel.BackColor = colors.ToolbarBackground;
            m_targetFileLabel.ForeColor = colors.ForegroundText;
            m_targetFileLabel.BorderStyle = BorderStyle.None;

            m_labelResizeHandle.BackColor = m_propertyAreaBackground;
            if (m_documentCategoryLabel != null)
            {
                m_documentCategoryLabel.BackColor = m_propertyAreaBackground;
                m_documentCategoryLabel.ForeColor = colors.ForegroundText;
            }

            ApplyLabelTheme(m_authorLabel, colors, true, false);
            ApplyLabelTheme(m_descriptionLabel, colors, false, false);
            ApplyLabelTheme(m_testBoolLabel, colors, false, false);
            ApplyLabelTheme(m_testComboLabel, colors, false, false);
            ApplyLabelTheme(m_testListLabel, colors, false, false);
            ApplyLabelTheme(m_massLabel, colors, false, false);
            if (m_thumbnailLabel != null)
            {
                ApplyLabelTheme(m_thumbnailLabel, colors, false, false);
            }

            ApplyUpdateButtonTheme(m_updateButton, colors);
            ApplyMenuButtonTheme(m_menuButton, colors);
            ApplyButtonTheme(m_applyButton, colors);
            UpdateApplyButtonAppearance();
            ApplyScopeToggleColors(colors);
            m_testBoolCheckBox.BackColor = m_propertyAreaBackground;
            m_testBoolCheckBox.ForeColor = colors.ForegroundText;
            m_testBoolCheckBox.FlatAppearance.BorderColor = colors.EditorBorder;
            m_testBoolCheckBox.FlatAppearance.CheckedBackColor = Color.White;
            m_testBoolCheckBox.FlatAppearance.MouseOverBackColor = colors.ButtonHoverBackground;

            m_massValueLabel.BackColor = colors.ReadOnlyTextBoxBackground;
            m_massValueLabel.ForeColor = colors.ReadOnlyTextBoxForeground;
            m_massEditorPanel.BackColor = colors.EditorBorder;
            m_massEditorPanel.Padding = new Padding(1, 1, 1, 2);

            ApplyButtonTheme(m_updateMassButton, colors);

            m_actionPanel.BackColor = m_propertyAreaBackground;

            ApplyTextBoxTheme(m_descriptionTextBox, colors, false);
            ApplyTextBoxTheme(m_authorTextBox, colors, true);
            m_descriptionEditorPanel.BackColor = GetEditorBorderColor(false);
            m_descriptionEditorPanel.Padding = new Padding(1);
            m_authorEditorPanel.BackColor = GetEditorBorderColor(true);
            m_authorEditorPanel.Padding = new Padding(1);
            m_testListEditorPanel.BackColor = GetEditorBorderColor(false);
            m_testListEditorPanel.Padding = new Padding(1);
            m_testComboEditorPanel.BackColor = GetEditorBorderColor(false);
            m_testComboEditorPanel.Padding = new Padding(1);
            ApplyComboTheme(m_testListComboBox, colors);
            ApplyComboTheme(m_testComboComboBox, colors);
            // Configured rows are themed after the fixed editors. The repaints that follow make
            // owner-drawn combos and the separator pick up the new colours.
            ApplyConfiguredPropertyTheme();
            m_testListComboBox.Invalidate();
            m_testComboComboBox.Invalidate();
            m_separator.Invalidate();
        }

        /// <summary>
        /// Colours the scope toggle and its radio buttons from the palette. With category colours
        /// turned on, the active pill takes the accent colour, with dark text when the accent's
        /// brightness is above 0.6 and white text otherwise. Otherwise the pill uses fixed light
        /// grey with dark text.
        /// </summary>
        private void ApplyScopeToggleColors(PanelColors colors)
        {
            if (colors == null || m_scopeToggle == null)
            {
                return;
            }

            Color categoryPillBackground = Color.FromArgb(205, 205, 205);
            Color categoryPillForeground = Color.FromArgb(30, 30, 30);
            Color activeBackground = m_useCategoryColorsForScopePill
                ? colors.Accent
                : categoryPillBackground;
            Color activeForeground = m_useCategoryColorsForScopePill
                ? (colors.Accent.GetBrightness() > 0.6f ? categoryPillForeground : Color.White)
                : categoryPillForeground;

            m_scopeToggle.BackColor = colors.ToolbarBackground;
            m_scopeToggle.TrackBackground = colors.SurfaceBackground;
            m_scopeToggle.TrackBorder = colors.ButtonBorder;
            m_scopeToggle.ActiveBackground = activeBackground;
            m_scopeToggle.ActiveForeground = activeForeground;
            m_scopeToggle.InactiveForeground = BlendColor(colors.ForegroundText, colors.ToolbarBackground, 0.35f);
            m_scopeToggle.HoverBackground = colors.ButtonHoverBackground;

            if (m_activeDocumentRadioButton != null)
            {
                m_activeDocumentRadioButton.BackColor = colors.ToolbarBackground;
                m_activeDocumentRadioButton.ForeColor = colors.ForegroundText;
            }

            if (m_selectedComponentRadioButton != null)
            {
                m_selectedComponentRadioButton.BackColor = colors.ToolbarBackground;
                m_selectedComponentRadioButton.ForeColor = colors.ForegroundText;
            }
        }

        /// <summary>
        /// A dark palette or a read-only document gets the plain background. Anything else gets the
        /// surface colour, so editable content stands out in light themes.
        /// </summary>
        private Color GetPropertyAreaBackground()
        {
            if (IsDarkThemePalette() || m_loadedValues.IsReadOnly)
            {
                return m_currentColors.Background;
            }

            return m_currentColors.SurfaceBackground;
        }

        /// <summary>
        /// Recomputes only the property-area background and reapplies it to the same controls that
        /// ApplyTheme colours with it, for use when the read-only state changes without a theme
        /// change.
        /// </summary>
        private void ApplyPropertyAreaBackgrounds()
        {
            m_propertyAreaBackground = GetPropertyAreaBackground();
            m_separator.BackColor = m_propertyAreaBackground;
            m_contentPanel.BackColor = m_propertyAreaBackground;
            m_previewContainer.BackColor = m_propertyAreaBackground;
            m_propertyTable.BackColor = m_propertyAreaBackground;
            m_propertyTableHost.BackColor = m_propertyAreaBackground;
            m_noDocumentPanel.BackColor = m_propertyAreaBackground;
            m_noDocumentLabel.BackColor = m_propertyAreaBackground;
            m_labelResizeHandle.BackColor = m_propertyAreaBackground;
            if (m_documentCategoryLabel != null)
            {
                m_documentCategoryLabel.BackColor = m_propertyAreaBackground;
            }
            ApplyMassEditorTheme(m_massEditorPanel, m_massValueLabel);
            if (m_actionPanel != null)
            {
                m_actionPanel.BackColor = m_propertyAreaBackground;
            }
            if (m_testBoolCheckBox != null)
            {
                m_testBoolCheckBox.BackColor = m_propertyAreaBackground;
            }
        }
    }
}
