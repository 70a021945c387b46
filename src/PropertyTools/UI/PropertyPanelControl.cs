/*
 * Manages the combo-box editors of the property panel: filling their items, selecting stored
 * values, drawing items in theme colours and sizing their table rows. A property's list values or
 * categorized list items become ComboListItem entries through GetComboListItems. ResetComboItems
 * loads those entries into a combo. SetComboText and FindComboValueIndex then select a stored
 * value by exact ordinal match, and GetComboSelectedValue reads the chosen value back. The shared
 * state is m_configuredPropertyRows, m_currentColors, m_notInListCombos and the m_isLoading flag,
 * which makes change handlers ignore programmatic loads.
 */
namespace PropertyTools.UI
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Linq.Expressions;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using PropertyTools.Configuration;
    using PropertyTools.Utilities;

    internal sealed partial class PropertyPanelControl : UserControl
    {
        /// <summary>
        /// Win32 imports used with the message and redraw flag constants below; the constants are
        /// the standard user32 values named after their Win32 identifiers.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(IntPtr hWnd, int wMsg, bool wParam, int lParam);

        [DllImport("user32.dll", EntryPoint = "RedrawWindow")]
        private static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);

        private const int WM_SETREDRAW = 0x000B;
        private const int WS_EX_COMPOSITED = 0x02000000;
        private const uint RDW_INVALIDATE = 0x0001;
        private const uint RDW_ERASE = 0x0004;
        private const uint RDW_ALLCHILDREN = 0x0080;
        private const uint RDW_UPDATENOW = 0x0100;
        private const string CategoryListItemPrefix = "[+] ";
        private const string ExpandedCategoryListItemPrefix = "[-] ";
        private const int LabelColumnWidth = 108;
        private const int LabelColumnMinWidth = 72;
        private const int LabelResizeHandleWidth = 8;
        private const int GroupHeaderRowHeight = 28;
        private const int GroupSeparatorRowHeight = 10;
        private const int PropertyRowHeight = 28;
        private const float PropertyLabelFontSize = 8.5f;
        private const float PropertyValueFontSize = 8.5f;
        /// <summary>
        /// Fixed row positions in m_propertyTable for the built-in groups and editors; rows for
        /// configured properties are appended from ConfiguredPropertiesStartRowIndex onward.
        /// </summary>
        private const int Group1HeaderRowIndex = 0;
        private const int DescriptionRowIndex = 1;
        private const int AuthorRowIndex = 2;
        private const int Group2HeaderRowIndex = 3;
        private const int TestListRowIndex = 4;
        private const int TestComboRowIndex = 5;
        private const int TestBoolRowIndex = 6;
        private const int MassRowIndex = 7;
        private const int ConfiguredPropertiesStartRowIndex = 8;
        private const int PreviewSizeSmall = 90;
        private const int PreviewSizeMedium = 140;
        private const int PreviewSizeLarge = 200;
        private const char TooltipBoldLineMarker = '\u0002';
        private bool m_isFiltering;
        /// <summary>
        /// While true, selection-change handlers such as
        /// MaterialLibraryComboBox_SelectedIndexChanged return at once, so filling editors from a
        /// document is not treated as a user edit.
        /// </summary>
        private bool m_isLoading;
        private bool m_hasUserEditedValues;
        private bool m_isResizingLabelColumn;
        private bool m_isUpdateButtonHovered;
        private bool m_isMenuButtonHovered;
        private bool m_canApply;
        private bool m_applyPropertiesAutomatically;
        private bool m_allowScrollWheelInLists;
        private PropertyEditScope m_selectedScope;
        private bool m_syncingScopeControls;
        private MandatoryRelaxMode m_relaxMandatoryOnSingleComponent;
        private bool m_isRefreshingLinkedLists;
        private bool m_layoutRefreshPending;
        private bool m_mandatoryAccentActive;
        private int m_panelUpdateSuspendCount;
        private int m_labelResizeStartScreenX;
        private int m_labelResizeStartWidth;
        private EnterKeyboardHook m_enterKeyboardHook;
        private System.Windows.Forms.Timer m_layoutRefreshTimer;
        private DateTime m_testListFilterUpdatedUtc;
        private Panel m_headerPanel;
        private Label m_headerLabel;
        private Panel m_headerAccentPanel;
        private Panel m_toolPanel;
        private Bitmap m_updateButtonSourceImage;
        private Bitmap m_menuButtonSourceImage;
        private Button m_updateButton;
        private Button m_menuButton;
        private ThemedSegmentedToggle m_scopeToggle;
        private RadioButton m_activeDocumentRadioButton;
        private RadioButton m_selectedComponentRadioButton;
        private Label m_targetFileLabel;
        private Label m_authorLabel;
        private ApplyShortcutTextBox m_authorTextBox;
        private Panel m_authorEditorPanel;
        private Label m_descriptionLabel;
        private ApplyShortcutTextBox m_descriptionTextBox;
        private Panel m_descriptionEditorPanel;
        private Label[] m_propertyLabels;
        private TableLayoutPanel m_propertyTable;
        private Panel m_propertyTableHost;
        private Label m_testBoolLabel;
        private ThemedCheckBox m_testBoolCheckBox;
        private Label m_testComboLabel;
        private ApplyShortcutComboBox m_testComboComboBox;
        private Panel m_testComboEditorPanel;
        private Label m_testListLabel;
        private ApplyShortcutComboBox m_testListComboBox;
        private Panel m_testListEditorPanel;
        private Panel m_massEditorPanel;
        private Label m_massValueLabel;
        private Button m_updateMassButton;
        private Label m_thumbnailLabel;
        private Label m_documentCategoryLabel;
        private Panel m_actionPanel;
        private Button m_group1ToggleButton;
        private Button m_group2ToggleButton;
        private Label m_group1HeaderLabel;
        private Label m_group2HeaderLabel;
        private ContextMenuStrip m_menuContextMenu;
        private ContextMenuStrip m_thumbnailContextMenu;
        private ToolStripMenuItem m_previewLargeMenuItem;
        private ToolStripMenuItem m_previewMediumMenuItem;
        private ToolStripMenuItem m_previewSmallMenuItem;
        private ToolStripMenuItem m_previewNoneMenuItem;
        private ToolStripMenuItem m_showDocumentCategoryMenuItem;
        private ToolStripMenuItem m_hideScrollbarMenuItem;
        private ToolStripMenuItem m_applyPropertiesAutomaticallyMenuItem;
        private ToolStripMenuItem m_allowScrollWheelInListsMenuItem;
        private ToolStripMenuItem m_useScopePillMenuItem;
        private ToolStripMenuItem m_useCategoryColorsForScopePillMenuItem;
        private ToolStripMenuItem m_copyFileNameMenuItem;
        private ToolStripMenuItem m_copyFilePathOnlyMenuItem;
        private ToolStripMenuItem m_copyFilePathMenuItem;
        private ToolStripMenuItem m_openInExplorerMenuItem;
        private ToolStripMenuItem m_propertiesCopyMenuItem;
        private ToolStripMenuItem m_propertiesPasteMenuItem;
        private ToolStripMenuItem m_openIPropertiesMenuItem;
        private ContextMenuStrip m_targetFileContextMenu;
        private ToolTip m_toolTip;
        private Bitmap m_groupExpandedSourceImage;
        private Bitmap m_groupCollapsedSourceImage;
        private Panel m_separator;
        private Panel m_labelResizeHandle;
        private Panel m_bottomPanel;
        private Panel m_contentPanel;
        private Panel m_noDocumentPanel;
        private Label m_noDocumentLabel;
        private Label m_massLabel;
        private Button m_applyButton;
        private Panel m_previewContainer;
        private PictureBox m_previewPictureBox;
        private Panel m_previewSpacer;
        private bool m_showDocumentCategory;
        private IReadOnlyList<string> m_multiSelectFileNames;
        private string m_multiSelectMassTooltip;
        private bool m_isMultiSelectLabel;
        private Font m_targetFileSuffixFont;
        private Font m_targetFileSuffixRegularFont;
        private int? m_userLabelColumnWidth;
        private Font m_applyButtonPendingFont;
        private Bitmap m_applyButtonSourceImage;
        private Bitmap m_expressionIndicatorSourceImage;
        private Bitmap m_notInListSourceImage;
        private Bitmap m_typeConflictSourceImage;
        private Bitmap m_mandatorySourceImage;
        private ExpressionPickerDialog m_expressionPickerDialog;

        /// <summary>
        /// Refills a row's material combo after its library combo changes, then reports the change
        /// through EditorValueChanged like any other editor edit.
        /// </summary>
        private void MaterialLibraryComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            ApplyShortcutComboBox libraryCombo = sender as ApplyShortcutComboBox;
            if (m_isLoading || libraryCombo == null)
            {
                return;
            }

            foreach (ConfiguredPropertyRow row in m_configuredPropertyRows)
            {
                // Only the row whose MaterialLibraryComboBox is the sender is handled, matched by
                // reference, and it must also have a material combo.
                if (!ReferenceEquals(row.MaterialLibraryComboBox, libraryCombo) || row.MaterialComboBox == null)
                {
                    continue;
                }

                // The material to keep is read from the property's stored text value, not from the
                // material combo, which is about to be cleared.
                string currentMaterial = SplitMaterialSelectorValue(row.Property.TextValue).Item2;
                ResetComboItems(row.MaterialComboBox, GetMaterialNamesForLibrary(GetComboSelectedValue(libraryCombo)));
                // If the new library also contains the stored material, for example "Steel", it
                // stays selected; otherwise the first material of the new library is selected, and
                // an empty library leaves nothing selected.
                if (!string.IsNullOrWhiteSpace(currentMaterial) && FindComboValueIndex(row.MaterialComboBox, currentMaterial) >= 0)
                {
                    SetComboText(row.MaterialComboBox, currentMaterial);
                }
                else if (row.MaterialComboBox.Items.Count > 0)
                {
                    row.MaterialComboBox.SelectedIndex = 0;
                }

                EditorValueChanged(sender, e);
                // Stops at the first matching row, so at most one row is refreshed for each event.
                return;
            }
        }

        /// <summary>
        /// Skips combos listed in m_notInListCombos so their not-in-list styling is not overwritten
        /// by the normal theme colours.
        /// </summary>
        private void ApplyComboTheme(ComboBox comboBox, PanelColors colors)
        {
            if (m_notInListCombos.Contains(comboBox))
            {
                return;
            }
            bool isReadOnly = comboBox is ApplyShortcutComboBox combo && combo.IsReadOnly;
            comboBox.BackColor = isReadOnly ? colors.ReadOnlyTextBoxBackground : colors.ComboBoxBackground;
            comboBox.ForeColor = isReadOnly ? GetReadOnlyEditorTextColor(colors) : colors.ComboBoxForeground;
            comboBox.FlatStyle = FlatStyle.Flat;
            // ApplyShortcutComboBox repaints through its own RefreshVisualState; a plain ComboBox
            // is only invalidated.
            if (comboBox is ApplyShortcutComboBox shortcutCombo)
            {
                shortcutCombo.RefreshVisualState();
            }
            else
            {
                comboBox.Invalidate();
            }
        }

        /// <summary>
        /// Applies the shared combo metrics to every configured row that has a tree drop-down or a
        /// combo, preferring the tree drop-down when a row has both.
        /// </summary>
        private void ApplyComboLayoutProfile()
        {
            (int rowHeight, int hostHeight, int topInset, int comboHeight) = GetComboLayoutMetrics();

            foreach (ConfiguredPropertyRow row in m_configuredPropertyRows)
            {
                if (row.TreeDropDown != null)
                {
                    // A row whose label is hidden gets height 0, so the row collapses in the table
                    // while keeping its index.
                    ApplyComboRowHeight(row.RowIndex, row.Label.Visible ? rowHeight : 0);
                    ApplyComboLayout(row.EditorHost, row.TreeDropDown, hostHeight, topInset, comboHeight);
                }
                else if (row.ComboBox != null)
                {
                    ApplyComboRowHeight(row.RowIndex, row.Label.Visible ? rowHeight : 0);
                    ApplyComboLayout(row.EditorHost, row.ComboBox, hostHeight, topInset, comboHeight);
                    // Only real ComboBox rows and the two built-in combos get a drop-down width
                    // update; tree drop-downs are laid out but not widened.
                    UpdateComboDropDownWidth(row.ComboBox);
                }
            }

            UpdateComboDropDownWidth(m_testListComboBox);
            UpdateComboDropDownWidth(m_testComboComboBox);
        }

        /// <summary>
        /// Ignores indexes outside the current RowStyles, for example a row index from a row that
        /// has not been added to the table.
        /// </summary>
        private void ApplyComboRowHeight(int rowIndex, int rowHeight)
        {
            if (rowIndex < 0 || rowIndex >= m_propertyTable.RowStyles.Count)
            {
                return;
            }

            m_propertyTable.RowStyles[rowIndex].Height = rowHeight;
        }

        /// <summary>
        /// Sets the host height first, so the combo's width can then be taken from the host's
        /// client width at that new size.
        /// </summary>
        private static void ApplyComboLayout(Panel hostPanel, Control comboBox, int hostHeight, int topInset, int comboHeight)
        {
            if (hostPanel == null || comboBox == null)
            {
                return;
            }

            ApplyShortcutComboBox shortcutCombo = comboBox as ApplyShortcutComboBox;
            if (shortcutCombo != null)
            {
                // Begin and End are paired in a finally block so the combo never stays in
                // programmatic-update state, even if resizing throws.
                shortcutCombo.BeginProgrammaticUpdate();
            }

            try
            {
                hostPanel.Height = hostHeight;
                // Leaves a 1-pixel margin on each side: a host client width of 150 gives a combo
                // at x=1 that is 148 wide, and a width below 2 is clamped to 0.
                comboBox.SetBounds(1, topInset, Math.Max(0, hostPanel.ClientSize.Width - 2), comboHeight);
            }
            finally
            {
                if (shortcutCombo != null)
                {
                    shortcutCombo.EndProgrammaticUpdate();
                }
            }
        }

        /// <summary>
        /// Owner-draw handler that paints each combo item in the current theme colours, with
        /// category entries in bold.
        /// </summary>
        private void ComboBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            if (comboBox == null)
            {
                return;
            }

            // A negative index means no item is being drawn, as with an empty edit area, so only
            // the background is filled.
            if (e.Index < 0)
            {
                ApplyShortcutComboBox shortcutCombo = comboBox as ApplyShortcutComboBox;
                using (SolidBrush emptyBackground = new SolidBrush(shortcutCombo != null && shortcutCombo.IsReadOnly ? m_currentColors.ReadOnlyTextBoxBackground : m_currentColors.ComboBoxBackground))
                {
                    e.Graphics.FillRectangle(emptyBackground, e.Bounds);
                }
                return;
            }

            ApplyShortcutComboBox readOnlyCombo = comboBox as ApplyShortcutComboBox;
            bool isReadOnly = readOnlyCombo != null && readOnlyCombo.IsReadOnly;
            // The item counts as part of the open list only while the combo is dropped down and
            // the item is not being drawn in the edit portion.
            bool isDropDownOpen = comboBox.DroppedDown && (e.State & DrawItemState.ComboBoxEdit) != DrawItemState.ComboBoxEdit;
            // The hover highlight applies only to the selected item in the open list and never to
            // read-only combos, which always draw grey text on the read-only background.
            bool isHovered = !isReadOnly && isDropDownOpen && (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            Color backgroundColor = isReadOnly
                ? m_currentColors.ReadOnlyTextBoxBackground
                : (isHovered ? m_currentColors.ButtonHoverBackground : m_currentColors.ComboBoxBackground);
            Color foregroundColor = isReadOnly ? Color.Gray : (isHovered ? m_currentColors.ButtonForeground : m_currentColors.ComboBoxForeground);

            using (SolidBrush backgroundBrush = new SolidBrush(backgroundColor))
            {
                e.Graphics.FillRectangle(backgroundBrush, e.Bounds);

                Rectangle textBounds = Rectangle.Inflate(e.Bounds, -4, 0);
                string text = GetComboItemDisplayText(comboBox.Items[e.Index]);
                ComboListItem categoryItem = comboBox.Items[e.Index] as ComboListItem;
                // Category headers are drawn in bold.
                Font itemFont = categoryItem != null && categoryItem.IsCategory ? new Font(comboBox.Font, FontStyle.Bold) : comboBox.Font;
                TextRenderer.DrawText(e.Graphics, text, itemFont, textBounds, foregroundColor, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                // The bold font is created for each draw, so it is disposed here; the combo's own
                // font is left alone.
                if (!ReferenceEquals(itemFont, comboBox.Font))
                {
                    itemFont.Dispose();
                }
            }
        }

        /// <summary>
        /// Falls back to ToString for plain items, and null text or a null item becomes an empty
        /// string.
        /// </summary>
        private static string GetComboItemDisplayText(object item)
        {
            ComboListItem listItem = item as ComboListItem;
            return listItem != null
                ? listItem.DisplayText ?? string.Empty
                : item?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Selects value in the combo in one of four ways: by an existing item, by clearing for an
        /// empty value, by showing not-in-list text, or by inserting a new item.
        /// </summary>
        private void SetComboText(ComboBox comboBox, string value)
        {
            ApplyShortcutComboBox shortcutCombo = comboBox as ApplyShortcutComboBox;
            if (shortcutCombo != null)
            {
                shortcutCombo.BeginProgrammaticUpdate();
            }

            try
            {
                string safeValue = value ?? string.Empty;
                int matchIndex = FindComboValueIndex(comboBox, safeValue);
                if (matchIndex >= 0)
                {
                    // The selection changes only when it differs; otherwise any highlighted edit
                    // text is cleared so the text is not left selected.
                    if (comboBox.SelectedIndex != matchIndex)
                    {
                        comboBox.SelectedIndex = matchIndex;
                        if (comboBox.DropDownStyle == ComboBoxStyle.DropDown)
                        {
                            comboBox.SelectionStart = 0;
                            comboBox.SelectionLength = 0;
                        }
                    }
                    else if (comboBox.DropDownStyle == ComboBoxStyle.DropDown && comboBox.SelectionLength > 0)
                    {
                        comboBox.SelectionStart = 0;
                        comboBox.SelectionLength = 0;
                    }

                    UpdateComboDropDownWidth(comboBox);
                    return;
                }

                // An empty value with no matching blank item clears the selection instead of
                // showing an empty entry.
                if (safeValue.Length == 0)
                {
                    comboBox.SelectedIndex = -1;
                    UpdateComboDropDownWidth(comboBox);
                    return;
                }

                // An ApplyShortcutComboBox never gets foreign items: the unknown value is shown as
                // edit text in DropDown style and marked through not-in-list styling.
                if (comboBox is ApplyShortcutComboBox)
                {
                    comboBox.SelectedIndex = -1;
                    if (comboBox.DropDownStyle == ComboBoxStyle.DropDown)
                    {
                        comboBox.Text = safeValue;
                        comboBox.SelectionStart = 0;
                        comboBox.SelectionLength = 0;
                    }

                    ApplyNotInListStylingCombo(comboBox, safeValue);
                    UpdateComboDropDownWidth(comboBox);
                    return;
                }

                // Other combos get the unknown value as a new first item; it stays in the list, so
                // later lookups of the same value find it.
                ComboListItem injectedItem = new ComboListItem(safeValue, safeValue, false, null);
                comboBox.Items.Insert(0, injectedItem);
                comboBox.SelectedIndex = 0;
                if (comboBox.DropDownStyle == ComboBoxStyle.DropDown)
                {
                    comboBox.SelectionStart = 0;
                    comboBox.SelectionLength = 0;
                }

                UpdateComboDropDownWidth(comboBox);
            }
            finally
            {
                if (shortcutCombo != null)
                {
                    shortcutCombo.EndProgrammaticUpdate();
                }
            }
        }

        /// <summary>
        /// Returns the index of the first non-category item whose value equals value, using a
        /// case-sensitive ordinal comparison: "steel" does not match "Steel", and null matches an
        /// empty value.
        /// </summary>
        private static int FindComboValueIndex(ComboBox comboBox, string value)
        {
            string normalizedValue = value ?? string.Empty;
            for (int i = 0; i < comboBox.Items.Count; i++)
            {
                ComboListItem item = comboBox.Items[i] as ComboListItem;
                if (item != null)
                {
                    if (!item.IsCategory && string.Equals(item.Value, normalizedValue, StringComparison.Ordinal))
                    {
                        return i;
                    }
                }
                else if (string.Equals(comboBox.Items[i]?.ToString() ?? string.Empty, normalizedValue, StringComparison.Ordinal))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns, in this order: the selected item's value (empty for a category), the
        /// not-in-list display text, or the combo's raw text.
        /// </summary>
        private static string GetComboSelectedValue(ComboBox comboBox)
        {
            ComboListItem selectedItem = comboBox.SelectedItem as ComboListItem;
            if (selectedItem != null)
            {
                return !selectedItem.IsCategory ? (selectedItem.Value ?? string.Empty) : string.Empty;
            }

            ApplyShortcutComboBox shortcutCombo = comboBox as ApplyShortcutComboBox;
            if (shortcutCombo != null && shortcutCombo.NotInListDisplayText != null && shortcutCombo.NotInListDisplayText.Length > 0)
            {
                return shortcutCombo.NotInListDisplayText;
            }

            return comboBox.Text ?? string.Empty;
        }

        /// <summary>
        /// Returns the value of the first selectable item: a plain item is returned at once,
        /// category entries are skipped, and a combo with no leaf items yields an empty string.
        /// </summary>
        private static string GetFirstLeafComboValue(ComboBox comboBox)
        {
            foreach (object item in comboBox.Items)
            {
                ComboListItem listItem = item as ComboListItem;
                if (listItem == null)
                {
                    return item?.ToString() ?? string.Empty;
                }

                if (!listItem.IsCategory)
                {
                    return listItem.Value ?? string.Empty;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Rebuilds the items only when they differ in DisplayText, Value or IsCategory; identical
        /// lists are left as they are, which keeps the current selection.
        /// </summary>
        private void ResetComboItems(ComboBox comboBox, IReadOnlyList<ComboListItem> items)
        {
            if (comboBox.Items.Count == items.Count)
            {
                bool same = true;
                for (int i = 0; i < items.Count; i++)
                {
                    ComboListItem current = comboBox.Items[i] as ComboListItem;
                    // A current item that is not a ComboListItem always counts as a difference and
                    // forces a rebuild.
                    if (current == null || current.DisplayText != items[i].DisplayText || current.Value != items[i].Value || current.IsCategory != items[i].IsCategory)
                    {
                        same = false;
                        break;
                    }
                }

                if (same)
                {
                    UpdateComboDropDownWidth(comboBox);
                    return;
                }
            }

            // Clearing drops the selection, so callers must select a value again after a rebuild,
            // as the material-library handler does.
            comboBox.BeginUpdate();
            comboBox.Items.Clear();
            foreach (ComboListItem item in items)
            {
                comboBox.Items.Add(item);
            }
            comboBox.EndUpdate();
            UpdateComboDropDownWidth(comboBox);
        }

        /// <summary>
        /// Queues a visual refresh of every combo to run on the UI thread after the current message
        /// has been handled.
        /// </summary>
        private void DeferComboInvalidation()
        {
            // BeginInvoke needs a window handle, and the handle is checked again inside the
            // callback because the control may be destroyed before the callback runs.
            if (!IsHandleCreated)
            {
                return;
            }

            BeginInvoke((Action)(() =>
            {
                if (!IsHandleCreated)
                {
                    return;
                }

                if (m_testListComboBox != null)
                {
                    RefreshComboVisualState(m_testListComboBox);
                }

                if (m_testComboComboBox != null)
                {
                    RefreshComboVisualState(m_testComboComboBox);
                }

                foreach (ConfiguredPropertyRow row in m_configuredPropertyRows)
                {
                    // Tree drop-downs are only invalidated; combo rows go through
                    // RefreshComboVisualState.
                    if (row.TreeDropDown != null)
                    {
                        row.TreeDropDown.Invalidate();
                    }
                    else if (row.ComboBox != null)
                    {
                        RefreshComboVisualState(row.ComboBox);
                    }
                }
            }));
        }

        /// <summary>
        /// Refreshes all combos at once instead of deferring; unlike DeferComboInvalidation, it
        /// also covers the material-library and material combos and leaves out tree drop-downs.
        /// </summary>
        private void SuppressAllComboHighlightsBeforeRedraw()
        {
            if (m_testListComboBox != null)
            {
                RefreshComboVisualState(m_testListComboBox);
            }

            if (m_testComboComboBox != null)
            {
                RefreshComboVisualState(m_testComboComboBox);
            }

            foreach (ConfiguredPropertyRow row in m_configuredPropertyRows)
            {
                if (row.ComboBox != null)
                {
                    RefreshComboVisualState(row.ComboBox);
                }

                if (row.MaterialLibraryComboBox != null)
                {
                    RefreshComboVisualState(row.MaterialLibraryComboBox);
                }

                if (row.MaterialComboBox != null)
                {
                    RefreshComboVisualState(row.MaterialComboBox);
                }
            }
        }

        private static void RefreshComboVisualState(ComboBox comboBox)
        {
            // Combos without a window handle are skipped, since there is nothing on screen to
            // repaint yet.
            if (!comboBox.IsHandleCreated)
            {
                return;
            }

            ApplyShortcutComboBox shortcutCombo = comboBox as ApplyShortcutComboBox;
            if (shortcutCombo != null)
            {
                shortcutCombo.RefreshVisualState();
            }
            else
            {
                comboBox.Invalidate();
            }
        }

        /// <summary>
        /// Same rebuild-only-on-change rule for plain string lists; an existing item that is not a
        /// string always counts as a difference.
        /// </summary>
        private void ResetComboItems(ComboBox comboBox, string[] items)
        {
            if (comboBox.Items.Count == items.Length)
            {
                bool same = true;
                for (int i = 0; i < items.Length; i++)
                {
                    // Both sides are typed string here, so != compares the text ordinally, not by
                    // reference.
                    if (comboBox.Items[i] as string != items[i])
                    {
                        same = false;
                        break;
                    }
                }

                if (same)
                {
                    UpdateComboDropDownWidth(comboBox);
                    return;
                }
            }

            comboBox.BeginUpdate();
            comboBox.Items.Clear();
            comboBox.Items.AddRange(items);
            comboBox.EndUpdate();
            UpdateComboDropDownWidth(comboBox);
        }

        /// <summary>
        /// Same as the array overload, with items added one at a time from a read-only list.
        /// </summary>
        private void ResetComboItems(ComboBox comboBox, IReadOnlyList<string> items)
        {
            if (comboBox.Items.Count == items.Count)
            {
                bool same = true;
                for (int i = 0; i < items.Count; i++)
                {
                    if (comboBox.Items[i] as string != items[i])
                    {
                        same = false;
                        break;
                    }
                }

                if (same)
                {
                    UpdateComboDropDownWidth(comboBox);
                    return;
                }
            }

            comboBox.BeginUpdate();
            comboBox.Items.Clear();
            foreach (string item in items)
            {
                comboBox.Items.Add(item);
            }
            comboBox.EndUpdate();
            UpdateComboDropDownWidth(comboBox);
        }

        /// <summary>
        /// Appends value as a plain string when it is not already listed; FindStringExact matches
        /// case-insensitively, so "steel" is not added when "Steel" exists.
        /// </summary>
        private void EnsureComboContainsValue(ComboBox comboBox, string value)
        {
            // Null or whitespace-only values are never added, but the drop-down width is still
            // updated.
            if (string.IsNullOrWhiteSpace(value) || comboBox.FindStringExact(value) >= 0)
            {
                UpdateComboDropDownWidth(comboBox);
                return;
            }

            comboBox.Items.Add(value);
            UpdateComboDropDownWidth(comboBox);
        }

        /// <summary>
        /// Copies a property's list values into an array, prepending a blank choice only for a
        /// list-only property with no linked list that allows blanks and has no empty entry of its
        /// own.
        /// </summary>
        private static string[] GetListOptions(PropertyPanelPropertyValue property)
        {
            if (property.ListValues == null)
            {
                return Array.Empty<string>();
            }

            IReadOnlyList<string> listValues = property.ListValues;
            bool hasExplicitBlank = false;
            for (int i = 0; i < listValues.Count; i++)
            {
                if (listValues[i] == string.Empty)
                {
                    hasExplicitBlank = true;
                    break;
                }
            }
            // Example: values ["A", "B"] on a list-only property that allows blanks give ["", "A",
            // "B"]; if "" is already present, the list is copied unchanged.
            if (property.ListOnly && !property.HasLinkedList && !hasExplicitBlank && property.AllowBlank)
            {
                string[] offerBlank = new string[listValues.Count + 1];
                offerBlank[0] = string.Empty;
                for (int i = 0; i < listValues.Count; i++)
                {
                    offerBlank[i + 1] = listValues[i];
                }
                return offerBlank;
            }

            string[] options = new string[listValues.Count];
            for (int i = 0; i < listValues.Count; i++)
            {
                options[i] = listValues[i];
            }

            return options;
        }

        /// <summary>
        /// Without any category entry the list stays flat, with each item's display text equal to
        /// its value; otherwise categorized entries are built, honouring the expanded category ids.
        /// </summary>
        private static IReadOnlyList<ComboListItem> GetComboListItems(PropertyPanelPropertyValue property, ISet<int> expandedCategoryIds = null)
        {
            if (!HasCategoryItems(property.ListItems))
            {
                string[] listOptions = GetListOptions(property);
                List<ComboListItem> simpleItems = new List<ComboListItem>(listOptions.Length);
                foreach (string item in listOptions)
                {
                    simpleItems.Add(new ComboListItem(item, item, false, null));
                }

                return simpleItems;
            }

            return GetCategorizedComboListItems(property, expandedCategoryIds);
        }

        private static IReadOnlyList<ComboListItem> GetCategorizedComboListItems(PropertyPanelPropertyValue property, ISet<int> expandedCategoryIds)
        {
            List<ComboListItem> items = new List<ComboListItem>();
            // Adds the leading blank choice under the same conditions as GetListOptions, using
            // HasEmptyLeafValue to detect an existing empty value.
            if (property.ListOnly && !property.HasLinkedList && !HasEmptyLeafValue(property.ListItems) && property.AllowBlank)
            {
                items.Add(new ComboListItem(string.Empty, string.Empty, false, null));
            }

            foreach (PropertyPanelListItemDefinition item in property.ListItems)
            {
                if (!IsListItemVisible(item, property.ListItems, expandedCategoryIds))
                {
                    continue;
                }

                // Each nesting level adds two spaces of indentation to the display text only.
                int level = GetListItemLevel(item, property.ListItems);
                string indentation = new string(' ', level * 2);
                string itemValue = item.Value ?? string.Empty;
                bool isExpanded = expandedCategoryIds != null && expandedCategoryIds.Contains(item.Id);
                // Example: an expanded category "Metals" at level 1 shows as "  [-] Metals", and
                // its leaf "Steel" at level 2 shows as "    Steel" but keeps the value "Steel", so
                // value lookups ignore the indentation.
                string displayText = item.IsCategory
                    ? indentation + (isExpanded ? ExpandedCategoryListItemPrefix : CategoryListItemPrefix) + itemValue
                    : indentation + itemValue;
                // Only category entries carry their Id, which is what lets a chosen category be
                // matched against the expanded set.
                items.Add(new ComboListItem(displayText, itemValue, item.IsCategory, item.IsCategory ? item.Id : (int?)null));
            }

            return items;
        }

        /// <summary>
        /// An item is visible only when every ancestor category is in the expanded set; top-level
        /// items are always visible, and a null set hides every nested item.
        /// </summary>
        private static bool IsListItemVisible(PropertyPanelListItemDefinition item, IReadOnlyList<PropertyPanelListItemDefinition> items, ISet<int> expandedCategoryIds)
        {
            if (!item.ParentCategoryId.HasValue)
            {
                return true;
            }

            int? parentId = item.ParentCategoryId;
            HashSet<int> seenIds = new HashSet<int>();
            // seenIds stops the walk when an id repeats, so a parent cycle cannot loop forever;
            // the item is then treated as visible.
            while (parentId.HasValue && seenIds.Add(parentId.Value))
            {
                if (expandedCategoryIds == null || !expandedCategoryIds.Contains(parentId.Value))
                {
                    return false;
                }

                PropertyPanelListItemDefinition parent = null;
                foreach (PropertyPanelListItemDefinition candidate in items)
                {
                    if (candidate.Id == parentId.Value && candidate.IsCategory)
                    {
                        parent = candidate;
                        break;
                    }
                }

                // When the parent id matches no category entry, the walk ends and the item counts
                // as visible, provided the ids checked so far were expanded.
                parentId = parent == null ? null : parent.ParentCategoryId;
            }

            return true;
        }

        /// <summary>
        /// A null list counts as having no categories, so the flat path is used; otherwise the
        /// result is true as soon as one category entry is found.
        /// </summary>
        private static bool HasCategoryItems(IReadOnlyList<PropertyPanelListItemDefinition> items)
        {
            if (items == null)
            {
                return false;
            }

            foreach (PropertyPanelListItemDefinition item in items)
            {
                if (item.IsCategory)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
