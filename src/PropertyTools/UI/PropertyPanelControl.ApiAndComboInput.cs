/*
 * Holds the panel's settings and loaded-value state, exposes them to the host through events,
 * probes and properties, and handles keyboard and selection input for the configured combo boxes.
 * Most setters follow one pattern: return early when the value is unchanged, store it, sync the
 * matching menu item's Checked state if that item exists, then re-run layout, colors or
 * apply-state. Editable combos narrow their items by prefix as the user types. Drop-down-list
 * combos use a shared timed search buffer instead. Category header items toggle expand and
 * collapse rather than being committed as values. Combos whose value is not in their list are
 * recolored and tracked in a set, and that styling is cleared when the user commits a selection.
 */
using PropertyTools.Configuration;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    internal sealed partial class PropertyPanelControl : UserControl
    {
        /// <summary>
        /// Changing this through AllowEditingReadOnlyFiles re-runs UpdateApplyState, so the apply
        /// availability follows the new setting at once.
        /// </summary>
        private bool m_allowEditingReadOnlyFiles = true;
        private bool m_useScopePill = true;
        private bool m_useCategoryColorsForScopePill = true;
        /// <summary>
        /// Read and written only through RelaxMandatoryOnMultiSelect, which has no side effects.
        /// </summary>
        private MandatoryRelaxMode m_relaxMandatoryOnMultiSelect = MandatoryRelaxMode.RelaxWithDialog;
        private bool m_hideScrollbar = true;
        private bool m_group1Expanded = true;
        private bool m_group2Expanded = true;
        /// <summary>
        /// One search buffer is shared by every configured combo via ConfiguredCombo_KeyPress;
        /// HandleComboKeyPress clears it after 1.5 seconds without a key press.
        /// </summary>
        private string m_testListFilter = string.Empty;
        private PanelColors m_currentColors = PanelColors.Light;
        private List<ConfiguredPropertyRow> m_configuredPropertyRows = new List<ConfiguredPropertyRow>();
        /// <summary>
        /// Both touched-id sets are handed out as the same instances by the Get...Ids methods, so
        /// callers see later additions without calling again.
        /// </summary>
        private HashSet<int> m_touchedDefinedYesNoPropertyIds = new HashSet<int>();
        private HashSet<int> m_touchedConfiguredPropertyIds = new HashSet<int>();
        /// <summary>
        /// Keyed by label instance; the regular and hover fonts below are the two fonts those
        /// labels switch between.
        /// </summary>
        private readonly HashSet<Label> m_hoveredPropertyLabels = new HashSet<Label>();
        private readonly Dictionary<Label, bool> m_propertyLabelReadOnlyStates = new Dictionary<Label, bool>();
        private List<ConfiguredGroupRow> m_configuredGroupRows = new List<ConfiguredGroupRow>();
        private List<bool> m_configuredGroupExpandedStates = new List<bool>();
        private List<Panel> m_configuredGroupSeparators = new List<Panel>();
        /// <summary>
        /// ShowPreview treats any value above zero as shown, so zero is the only hidden size.
        /// </summary>
        private int m_previewSize = PreviewSizeLarge;
        /// <summary>
        /// Placeholder used before any document is loaded: active-document scope, "(Not available)"
        /// as the file name, HasDocument, CanEdit and IsReadOnly all false, no model state, and an
        /// empty property list.
        /// </summary>
        private PropertyPanelValues m_loadedValues = new PropertyPanelValues(
            PropertyEditScope.ActiveDocument,
            "(Not available)", string.Empty, string.Empty,
            false, false, false, string.Empty, string.Empty, string.Empty,
            false, false, ModelStateInfo.None, null,
            Array.Empty<PropertyPanelPropertyValue>(),
            null, string.Empty);

        private string m_targetFileBaseName = string.Empty;
        private string m_targetFileMsSuffix = string.Empty;
        private string m_targetFileMsSuffixLong = string.Empty;

        // Hover fonts for property labels
        private readonly Font m_propertyLabelRegularFont = new Font("Segoe UI", 8.5f, FontStyle.Regular);
        /// <summary>
        /// Same family and size as the regular font, so only the weight changes when a label is
        /// hovered.
        /// </summary>
        private readonly Font m_propertyLabelHoverFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);

        /// <summary>
        /// Membership here is what RemoveNotInListStylingCombo checks before restoring colors; a
        /// combo missing from this set keeps whatever styling it has.
        /// </summary>
        private readonly HashSet<ComboBox> m_notInListCombos = new HashSet<ComboBox>();

        private Color m_propertyAreaBackground = PanelColors.Light.Background;

        private readonly HashSet<TextBox> m_variesTextBoxes = new HashSet<TextBox>();
        private readonly HashSet<ComboBox> m_variesComboBoxes = new HashSet<ComboBox>();

        public PropertyPanelControl()
        {
            InitializeComponents();
        }

        public event EventHandler? ApplyRequested;

        public event EventHandler? LabelColumnWidthChanged;

        public event EventHandler? ScopeChanged;

        public event EventHandler? UpdateMassRequested;

        public event EventHandler? UpdateRequested;

        public event EventHandler? ShowPreviewChanged;

        public event EventHandler? ShowDocumentCategoryChanged;

        public event EventHandler? HideScrollbarChanged;

        public event EventHandler? ApplyPropertiesAutomaticallyChanged;

        public event EventHandler? AllowScrollWheelInListsChanged;

        public event EventHandler? UseScopePillChanged;

        public event EventHandler? UseCategoryColorsForScopePillChanged;

        public event EventHandler? ConfigurePropertiesRequested;

        public event EventHandler? PropertiesCopyRequested;

        public event EventHandler? PropertiesPasteRequested;

        public event EventHandler? OpenIPropertiesRequested;

        /// <summary>
        /// Host-supplied callbacks; each may be null, and callers in this part check for that
        /// before invoking.
        /// </summary>
        public Func<bool>? CanCopyPropertiesProbe { get; set; }

        public Func<bool>? HasPropertiesCacheProbe { get; set; }

        internal ExpressionPickerSourceProbeDelegate? ExpressionPickerSource { get; set; }

        /// <summary>
        /// Returns a nullable info struct; IsAutoSizeActiveForCurrentDocument turns a null probe, a
        /// null result or a thrown exception into "not active".
        /// </summary>
        internal Func<System.Nullable<ExpressionPickerDialog.AutoSizeInfo>>? AutoSizeProbe { get; set; }

        internal Action? RunAutoSizeCallback { get; set; }

        internal Action? DeactivateAutoSizeCallback { get; set; }

        internal Func<IWin32Window>? InventorMainWindowProbe { get; set; }

        private bool IsAutoSizeActiveForCurrentDocument()
        {
            if (AutoSizeProbe == null)
            {
                return false;
            }

            // The probe runs host code, so a failure is logged and treated as inactive to let the
            // expression-indicator update continue.
            try
            {
                var autoSizeInfo = AutoSizeProbe();
                return autoSizeInfo?.Active ?? false;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(PropertyPanelControl), "AutoSize probe failed while updating expression indicators.", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns 0 when no user width is stored; RestoreLabelColumnWidth maps 0 back to "no user
        /// width", so the value round-trips.
        /// </summary>
        public int PersistedLabelColumnWidth
        {
            get { return m_userLabelColumnWidth.GetValueOrDefault(); }
        }

        public bool ShowPreview
        {
            get { return m_previewSize > 0; }
            // Turning the preview on always restores PreviewSizeLarge, even if a different size
            // had been set through PreviewSize.
            set { SetPreviewSize(value ? PreviewSizeLarge : 0); }
        }

        public bool ApplyPropertiesAutomatically
        {
            get { return m_applyPropertiesAutomatically; }
            set
            {
                // Early return keeps repeat assignments from touching the menu item.
                if (m_applyPropertiesAutomatically == value)
                    return;

                m_applyPropertiesAutomatically = value;
                // The menu item can be null, so the field is stored first and the menu is synced
                // only when it exists.
                if (m_applyPropertiesAutomaticallyMenuItem != null)
                    m_applyPropertiesAutomaticallyMenuItem.Checked = value;
            }
        }

        public bool AllowScrollWheelInLists
        {
            get { return m_allowScrollWheelInLists; }
            set
            {
                if (m_allowScrollWheelInLists == value)
                    return;

                m_allowScrollWheelInLists = value;
                if (m_allowScrollWheelInListsMenuItem != null)
                    m_allowScrollWheelInListsMenuItem.Checked = value;

                // Pushes the new setting to the editors that already exist, so it applies without
                // rebuilding rows.
                PropagateScrollWheelSettingToEditors();
            }
        }

        public bool UseScopePill
        {
            get { return m_useScopePill; }
            set
            {
                if (m_useScopePill == value)
                    return;

                m_useScopePill = value;
                if (m_useScopePillMenuItem != null)
                    m_useScopePillMenuItem.Checked = value;
                // The category-color option only matters while the pill is shown, so its menu item
                // is enabled exactly when UseScopePill is true.
                if (m_useCategoryColorsForScopePillMenuItem != null)
                    m_useCategoryColorsForScopePillMenuItem.Enabled = value;

                // Scope control visibility is updated before the tool panel layout, so the layout
                // measures the control that will actually be shown.
                UpdateScopeControlVisibility();
                UpdateToolPanelLayout();
            }
        }

        public bool UseCategoryColorsForScopePill
        {
            get { return m_useCategoryColorsForScopePill; }
            set
            {
                if (m_useCategoryColorsForScopePill == value)
                    return;

                m_useCategoryColorsForScopePill = value;
                if (m_useCategoryColorsForScopePillMenuItem != null)
                    m_useCategoryColorsForScopePillMenuItem.Checked = value;

                // Re-applies toggle colors with the current palette so the change shows without a
                // theme switch.
                ApplyScopeToggleColors(m_currentColors);
            }
        }

        internal int? PreviewSize
        {
            get { return m_previewSize; }
            // Assigning null is ignored; the getter never returns null, since it wraps the int
            // field.
            set
            {
                if (value.HasValue)
                    SetPreviewSize(value.Value);
            }
        }

        public bool ShowDocumentCategory
        {
            get { return m_showDocumentCategory; }
            set
            {
                if (m_showDocumentCategory == value)
                    return;

                m_showDocumentCategory = value;
                if (m_showDocumentCategoryMenuItem != null)
                    m_showDocumentCategoryMenuItem.Checked = value;

                // Showing or hiding the category changes content height, so the scroll range is
                // recomputed before layout and repaint.
                UpdateDocumentCategoryVisibility();
                UpdateContentScrollRange();
                m_contentPanel?.PerformLayout();
                m_contentPanel?.Invalidate();
            }
        }

        public bool HideScrollbar
        {
            get { return m_hideScrollbar; }
            set
            {
                if (m_hideScrollbar == value)
                    return;

                m_hideScrollbar = value;
                if (m_hideScrollbarMenuItem != null)
                    m_hideScrollbarMenuItem.Checked = value;

                // The scrollbar flag is forwarded only when the content panel is a
                // ScrollbarVisibilityPanel; padding and scroll range are updated in either case.
                if (m_contentPanel is ScrollbarVisibilityPanel scrollbarPanel)
                    scrollbarPanel.HideScrollbar = value;

                UpdateContentPanelPaddingForScrollbarMode();
                UpdateContentScrollRange();
                m_contentPanel?.PerformLayout();
                m_contentPanel?.Invalidate();
            }
        }

        public bool AllowEditingReadOnlyFiles
        {
            get { return m_allowEditingReadOnlyFiles; }
            set
            {
                if (m_allowEditingReadOnlyFiles == value)
                    return;

                m_allowEditingReadOnlyFiles = value;
                UpdateApplyState();
            }
        }

        internal MandatoryRelaxMode RelaxMandatoryOnMultiSelect
        {
            get { return m_relaxMandatoryOnMultiSelect; }
            // Plain storage with no side effects, like RelaxMandatoryOnSingleComponent below.
            set { m_relaxMandatoryOnMultiSelect = value; }
        }

        internal MandatoryRelaxMode RelaxMandatoryOnSingleComponent
        {
            get { return m_relaxMandatoryOnSingleComponent; }
            set { m_relaxMandatoryOnSingleComponent = value; }
        }

        public bool ShowDebugGroups { get; set; }

        internal bool ForceRebuildConfiguredRows { get; set; }

        public PropertyPanelValues LoadedValues
        {
            get { return m_loadedValues; }
        }

        public PropertyPanelValues CurrentValues
        {
            get
            {
                // Snapshot that combines the loaded metadata with live editor state: the
                // description comes from the text box (falling back to the loaded description when
                // the box is null) and the property values are rebuilt from the editors. The last
                // two positions are always null and an empty string, whatever was loaded.
                return new PropertyPanelValues(
                    m_loadedValues.Scope,
                    m_loadedValues.TargetFileName,
                    m_loadedValues.TargetFilePath,
                    m_loadedValues.DocumentCategory,
                    m_loadedValues.HasDocument,
                    m_loadedValues.CanEdit,
                    m_loadedValues.IsReadOnly,
                    m_descriptionTextBox?.Text ?? m_loadedValues.Description,
                    m_loadedValues.Author,
                    m_loadedValues.MassDisplay,
                    m_loadedValues.IsPartOrAssembly,
                    m_loadedValues.PhysicalPropertiesUpToDate,
                    m_loadedValues.ModelState,
                    m_loadedValues.Thumbnail,
                    BuildCurrentDefinedPropertyValues(),
                    null, string.Empty);
            }
        }

        public IReadOnlyList<PropertyPanelPropertyValue> CurrentDefinedPropertyValues
        {
            // Calls BuildCurrentDefinedPropertyValues on every read instead of caching, so each
            // access reflects the editors at that moment.
            get { return BuildCurrentDefinedPropertyValues(); }
        }

        internal bool CanApplyPendingChanges
        {
            get { return m_canApply; }
        }

        internal bool HasUserEditedValues
        {
            get { return m_hasUserEditedValues; }
        }

        public IReadOnlyCollection<int> GetTouchedDefinedYesNoPropertyIds()
        {
            return m_touchedDefinedYesNoPropertyIds;
        }

        public IReadOnlyCollection<int> GetTouchedConfiguredPropertyIds()
        {
            return m_touchedConfiguredPropertyIds;
        }

        public PropertyEditScope SelectedScope
        {
            get { return m_selectedScope; }
        }

        internal void RestoreLabelColumnWidth(int width)
        {
            // Any width of zero or less clears the stored user width; for example 0 becomes null
            // and 180 stays 180. ApplyBestLabelColumnWidth then lays out the label column from
            // that.
            m_userLabelColumnWidth = width <= 0 ? null : width;
            ApplyBestLabelColumnWidth();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // Double-buffers the entire control tree at the Win32 level.
                cp.ExStyle |= WS_EX_COMPOSITED;
                return cp;
            }
        }

        /// <summary>
        /// True when at least one linked-list mapping has a ListId whose items include a category.
        /// Mappings without an id, and ids missing from LinkedListItemsById, are skipped; a null
        /// mapping list or dictionary gives false.
        /// </summary>
        private static bool HasCategoryItemsInAnyLinkedList(PropertyPanelPropertyValue property)
        {
            if (property.LinkedListMappings == null || property.LinkedListItemsById == null)
                return false;
            foreach (var mapping in property.LinkedListMappings)
            {
                if (!mapping.ListId.HasValue) continue;
                if (property.LinkedListItemsById.TryGetValue(mapping.ListId.Value, out var items)
                    && HasCategoryItems(items))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only an exactly empty value on a non-category item counts; whitespace values do not, and
        /// a null list gives false.
        /// </summary>
        private static bool HasEmptyLeafValue(IReadOnlyList<PropertyPanelListItemDefinition> items) =>
            items is not null && items.Any(item => !item.IsCategory && item.Value == string.Empty);

        /// <summary>
        /// Counts how many category ancestors an item has by following ParentCategoryId. Example:
        /// item with parent 5, category 5 with parent 2, and category 2 with no parent gives level
        /// 2. Each step does a linear search of items.
        /// </summary>
        private static int GetListItemLevel(
            PropertyPanelListItemDefinition item,
            IReadOnlyList<PropertyPanelListItemDefinition> items)
        {
            var level = 0;
            var parentId = item.ParentCategoryId;
            var visited = new HashSet<int>();

            // visited.Add fails on a repeated id, so a cycle such as 5 -> 2 -> 5 stops the walk
            // instead of looping forever.
            while (parentId.HasValue && visited.Add(parentId.Value))
            {
                PropertyPanelListItemDefinition? parent = null;
                foreach (var candidate in items)
                {
                    if (candidate.Id == parentId.Value && candidate.IsCategory)
                    {
                        parent = candidate;
                        break;
                    }
                }
                // A parent id that is missing, or that points to a non-category item, ends the
                // walk; only ancestors actually found are counted.
                if (parent == null)
                    break;
                level++;
                parentId = parent.ParentCategoryId;
            }

            return level;
        }

        // Unified event handlers for configured (definition-driven) editor controls

        private void ConfiguredCombo_TextUpdate(object? sender, EventArgs e)
        {
            // When typing in an editable ComboBox, filter items based on the typed prefix
            if (sender is not ApplyShortcutComboBox combo || combo.Tag is not PropertyPanelPropertyValue property)
                return;

            // Filters from the full option list every time, so deleting characters widens the
            // match again.
            var fullList = GetListOptions(property);
            FilterComboItems(combo, fullList);
        }

        private void ConfiguredCombo_KeyPress(object? sender, KeyPressEventArgs e)
        {
            // Only combos whose Tag carries a property get custom search; other combos keep the
            // default key handling.
            if (sender is not ComboBox combo || combo.Tag is not PropertyPanelPropertyValue)
                return;

            // Buffer and timestamp are passed by ref, so each key press builds on the previous one
            // through the shared fields.
            HandleComboKeyPress(combo, ref e, ref m_testListFilter, ref m_testListFilterUpdatedUtc);
        }


        /// <summary>
        /// Handles incremental type-to-search for non-editable combo boxes.
        /// </summary>
        private void HandleComboKeyPress(ComboBox comboBox, ref KeyPressEventArgs e, ref string filterBuffer, ref DateTime updatedUtc)
        {
            // Only intercept printable characters, Backspace and Escape.
            if (char.IsControl(e.KeyChar) && e.KeyChar != '\b' && e.KeyChar != (char)Keys.Escape)
                return;

            // Suppress the built-in select-by-first-letter behavior
            // and implement our own incremental search on the Items collection
            e.Handled = true;

            // Example: typing "a" then "b" within 1.5 seconds searches "ab"; after a 2-second
            // pause, "b" starts a new search.
            var now = DateTime.UtcNow;
            if (now - updatedUtc > TimeSpan.FromSeconds(1.5))
                filterBuffer = string.Empty;
            updatedUtc = now;

            // Backspace drops the last character and Escape clears the buffer; either way, the
            // search below runs again on what is left.
            if (e.KeyChar == '\b')
            {
                if (filterBuffer.Length > 0)
                    filterBuffer = filterBuffer.Substring(0, filterBuffer.Length - 1);
            }
            else if (e.KeyChar == (char)Keys.Escape)
            {
                filterBuffer = string.Empty;
            }
            else if (!char.IsControl(e.KeyChar))
            {
                filterBuffer = $"{filterBuffer}{e.KeyChar}";
            }

            // A buffer emptied by Backspace or Escape makes JumpToFirstMatch return at once, so
            // the current selection is left as it is.
            JumpToFirstMatch(comboBox, filterBuffer);
        }


        /// <summary>
        /// ComboBox.FindString returns the first item that starts with the text, ignoring case. On
        /// a match, that item is selected and the list opened; on a miss, a beep plays and the
        /// buffer keeps the failing text until it times out or is trimmed.
        /// </summary>
        private static void JumpToFirstMatch(ComboBox comboBox, string filterText)
        {
            if (string.IsNullOrWhiteSpace(filterText))
                return;

            var matchIndex = comboBox.FindString(filterText);
            if (matchIndex >= 0)
            {
                comboBox.SelectedIndex = matchIndex;
                comboBox.DroppedDown = true;
            }
            else
            {
                System.Media.SystemSounds.Beep.Play();
            }
        }


        /// <summary>
        /// Filters combo box items based on typed text (prefix match, case-insensitive).
        /// </summary>
        private void FilterComboItems(ApplyShortcutComboBox comboBox, string[] allItems)
        {
            // Skips work while a filter pass is already running or values are being loaded.
            if (m_isFiltering || m_isLoading) return;

            // Text and selection are captured before Items is rebuilt and written back afterwards,
            // so the user's typing and caret survive the rebuild.
            var currentText = comboBox.Text;
            var selStart = comboBox.SelectionStart;
            var selLength = comboBox.SelectionLength;

            // If there's selected text (from autocomplete), use text up to selection start for filtering
            var filterText = selLength > 0 && selStart <= currentText.Length
                ? currentText.Substring(0, selStart)
                : currentText;

            // Filter items that start with the filter text (case-insensitive)
            var matchingItems = new List<string>();
            foreach (var item in allItems)
            {
                // An empty or whitespace filter keeps every item.
                if (string.IsNullOrWhiteSpace(filterText) ||
                    item.StartsWith(filterText, StringComparison.OrdinalIgnoreCase))
                {
                    matchingItems.Add(item);
                }
            }

            m_isFiltering = true;
            try
            {
                var wasDropped = comboBox.DroppedDown;

                comboBox.BeginUpdate();
                comboBox.Items.Clear();
                comboBox.Items.AddRange(matchingItems.ToArray());
                comboBox.EndUpdate();
                // Width is recomputed for the new, possibly narrower, item set.
                UpdateComboDropDownWidth(comboBox);

                // Opens the list only if it was closed and nothing is selected, so an already-open
                // list is not reopened.
                if (!wasDropped && comboBox.SelectedIndex < 0)
                {
                    comboBox.DroppedDown = true;
                }

                comboBox.Text = currentText;
                comboBox.SelectionStart = selStart;
                comboBox.SelectionLength = selLength;

                // Ensure cursor stays visible during filtering updates
                Cursor.Current = Cursors.Default;
            }
            finally
            {
                m_isFiltering = false;
            }
        }

        private void ConfiguredComboBox_SelectionChangeCommitted(object? sender, EventArgs e)
        {
            // A category header is not a value: committing it toggles its expansion and returns
            // before anything is marked as edited.
            if (sender is ApplyShortcutComboBox comboBox &&
                comboBox.SelectedItem is ComboListItem categoryItem &&
                categoryItem.IsCategory)
            {
                // User selected a category header - toggle expand/collapse
                // Use BeginInvoke to avoid rebuilding the ComboBox items mid-event
                BeginInvoke(new Action(() => ToggleComboCategory(comboBox, categoryItem)));
                return;
            }

            // Any other committed selection counts as a user edit and refreshes the linked-list
            // rows affected by this editor.
            m_hasUserEditedValues = true;
            RefreshLinkedListRowsFromEditors(sender as Control);

            // Clear not-in-list styling when user selects an item.
            if (sender is ApplyShortcutComboBox asc && asc.NotInList)
            {
                var shortDisplay = asc.NotInListDisplayText ?? "";
                var shortSel = asc.SelectedIndex;
                PropertyToolsLog.WriteAlways("ConfiguredComboBox_SelectionChangeCommitted",
                    $"Clearing NotInList for value='{shortDisplay}'  " +
                    $"selIdx={shortSel}", null);
                BeginInvoke(new Action(() =>
                {
                    m_notInListCombos.Remove(asc);
                    asc.NotInList = false;
                    asc.NotInListDisplayText = null;
                    asc.BackColor = m_currentColors.ComboBoxBackground;
                    asc.ForeColor = m_currentColors.ComboBoxForeground;
                    asc.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
                    asc.Invalidate();

                    var comboRow = m_configuredPropertyRows.FirstOrDefault(r => r.ComboBox == asc);
                    if (comboRow != null)
                        TryTransitionCompliantRow(comboRow);

                    PropertyToolsLog.WriteAlways("ConfiguredComboBox_SelectionChangeCommitted",
                        "NotInList cleared via BeginInvoke", null);
                }));
            }
        }

        private void ConfiguredComboBox_MouseUp(object? sender, MouseEventArgs e)
        {
        }

        private void ConfiguredComboBox_KeyDown(object? sender, KeyEventArgs e)
        {
            // Only acts while the list is open and the highlighted item is a category header;
            // other Enter or Space presses keep their default behavior.
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
            {
                // User pressed Enter/Space - check if selected item is a category
                if (sender is ApplyShortcutComboBox comboBox &&
                    comboBox.DroppedDown &&
                    comboBox.SelectedItem is ComboListItem categoryItem &&
                    categoryItem.IsCategory)
                {
                    e.Handled = true;
                    // SuppressKeyPress stops the key from reaching KeyPress, so a Space here is
                    // not appended to the shared search buffer.
                    e.SuppressKeyPress = true;
                    // Use BeginInvoke to avoid rebuilding the ComboBox items mid-event
                    BeginInvoke(new Action(() => ToggleComboCategory(comboBox, categoryItem)));
                }
            }
        }

        /// <summary>
        /// Toggles expand/collapse state for a category and rebuilds the list.
        /// </summary>
        private void ToggleComboCategory(ApplyShortcutComboBox comboBox, ComboListItem categoryItem)
        {
            if (!categoryItem.CategoryId.HasValue)
                return;

            var categoryId = categoryItem.CategoryId.Value;
            // Toggles through the set: Add fails if the id is already expanded, which then removes
            // it. Example: with {3}, toggling 3 gives {} and toggling 7 gives {3, 7}.
            if (!comboBox.ExpandedCategoryIds.Add(categoryId))
                comboBox.ExpandedCategoryIds.Remove(categoryId);

            // The selected value is read before the items are replaced and restored after, and the
            // list is reopened so the user can keep browsing.
            var selectedValue = GetComboSelectedValue(comboBox);
            if (comboBox.Tag is PropertyPanelPropertyValue property)
            {
                ResetComboItems(comboBox, GetComboListItems(property, comboBox.ExpandedCategoryIds));
                SetComboText(comboBox, selectedValue);
                comboBox.DroppedDown = true;
            }
            else
            {
                // Without a property in Tag the items cannot be rebuilt, so the selection is just
                // cleared.
                comboBox.SelectedIndex = -1;
            }

            // Expansion can change what is selected, so apply availability is recomputed
            // afterwards.
            UpdateApplyState();
        }

        private void ConfiguredEditor_Leave(object? sender, EventArgs e)
        {
            // When user clicks away from a combo box or checkbox, refresh linked-list badges.
            RefreshLinkedListRowsFromEditors(sender as Control);
        }

        private void ComboBox_DropDown(object? sender, EventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                UpdateComboDropDownWidth(comboBox);
            }
        }

        /// <summary>
        /// Widens the drop-down to the widest of: the combo, each item's text plus 24, and the
        /// current text plus 24. When more items exist than MaxDropDownItems, scrollbar width is
        /// added. Example: combo 120 wide, longest item 200 px, 10 items with MaxDropDownItems 8
        /// gives 224 plus the scrollbar width.
        /// </summary>
        private void UpdateComboDropDownWidth(ComboBox? comboBox)
        {
            if (comboBox is null)
            {
                return;
            }

            var desiredWidth = comboBox.Width;

            foreach (var item in comboBox.Items)
            {
                var itemText = GetComboItemDisplayText(item);
                desiredWidth = Math.Max(
                    desiredWidth,
                    TextRenderer.MeasureText(
                        itemText,
                        comboBox.Font,
                        Size.Empty,
                        TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 24);
            }

            var currentText = comboBox.Text ?? string.Empty;
            if (!string.IsNullOrEmpty(currentText))
            {
                desiredWidth = Math.Max(
                    desiredWidth,
                    TextRenderer.MeasureText(
                        currentText,
                        comboBox.Font,
                        Size.Empty,
                        TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 24);
            }

            if (comboBox.Items.Count > comboBox.MaxDropDownItems)
            {
                desiredWidth += SystemInformation.VerticalScrollBarWidth;
            }

            // Clamping needs the combo's screen position, so it runs only once the handle exists.
            // Example: a combo at x 1800 on a screen whose working area ends at 1920 gets max(120,
            // 112) = 120 as the limit.
            if (comboBox.IsHandleCreated)
            {
                var screen = System.Windows.Forms.Screen.FromControl(comboBox);
                var comboLocation = comboBox.PointToScreen(Point.Empty);
                desiredWidth = Math.Min(desiredWidth, Math.Max(comboBox.Width, screen.WorkingArea.Right - comboLocation.X - 8));
            }

            // The final Max keeps the drop-down at least as wide as the combo, even after
            // clamping.
            comboBox.DropDownWidth = Math.Max(comboBox.Width, desiredWidth);
        }


        /// <summary>
        /// Checks if the current combo box value is not one of the valid list items.
        /// Only meaningful for list-only properties (ListOnly = true).
        /// </summary>
        private static bool IsValueNotInList(ConfiguredPropertyRow? row)
        {
            // Null rows, properties that are not list-only, and rows in expression edit mode never
            // count as out of list.
            if (row?.Property == default || !row.Property.ListOnly || row.IsExpressionEditMode)
                return false;

            // Material selectors are not checked against the list.
            if (IsMaterialSelectorProperty(row.Property))
            {
                return false;
            }

            string value;
            // The value is read from the first editor present, in this order: combo, tree
            // drop-down, text box; with none of these, the property's stored text is used.
            if (row.ComboBox != default)
            {
                value = GetComboSelectedValue(row.ComboBox) ?? string.Empty;
            }
            else if (row.TreeDropDown != null)
            {
                value = row.TreeDropDown.SelectedValue ?? string.Empty;
            }
            else if (row.TextBox != null)
            {
                value = row.TextBox.Text ?? string.Empty;
            }
            else
            {
                // No control — value lives only in the property object
                value = row.Property.TextValue ?? string.Empty;
            }

            // "*varies*" is a placeholder for multi-selection, not a real list conflict
            if (string.Equals(value, "*varies*", StringComparison.Ordinal))
                return false;

            // Empty value when blank is allowed is not a conflict
            if (string.IsNullOrEmpty(value))
            {
                // An empty value conflicts only when the property does not allow blank values.
                return !row.Property.AllowBlank;
            }

            // Check linked list values first
            if (row.Property.HasLinkedList)
            {
                // Matching is ordinal and case-sensitive, against the values of every linked list;
                // for example "steel" does not match "Steel". When HasLinkedList is set but no
                // linked values exist, any non-empty value is reported as not in the list.
                if (row.Property.LinkedListValuesById != null)
                {
                    foreach (var values in row.Property.LinkedListValuesById.Values)
                    {
                        foreach (var item in values)
                        {
                            if (string.Equals(item, value, StringComparison.Ordinal))
                                return false;
                        }
                    }
                }
            }
            else
            {
                // Check ListValues
                if (row.Property.ListValues != null)
                {
                    foreach (var item in row.Property.ListValues)
                    {
                        if (string.Equals(item, value, StringComparison.Ordinal))
                            return false;
                    }
                }
            }

            // Reached only when no list entry matched exactly.
            return true;
        }

        private void ApplyNotInListStylingCombo(System.Windows.Forms.ComboBox comboBox, string textValue)
        {
            if (comboBox is null)
            {
                return;
            }

            // For the custom combo, NormalBackColor is recorded before BackColor is overwritten
            // below; the NotInList flag and display text are set as well.
            if (comboBox is ApplyShortcutComboBox asc)
            {
                asc.NormalBackColor = comboBox.BackColor;
                asc.NotInList = true;
                asc.NotInListDisplayText = textValue ?? string.Empty;
                PropertyToolsLog.WriteAlways("ApplyNotInListStylingCombo",
                    $"text='{textValue}'  " +
                    $"dotnetText='{comboBox.Text}'  " +
                    $"selIdx={comboBox.SelectedIndex}  " +
                    $"itemCount={comboBox.Items.Count}", null);
            }

            comboBox.BackColor = s_notInListBackColor;
            comboBox.ForeColor = s_notInListForeColor;
            comboBox.Font = s_notInListFont;
            // Tracking the combo here is what lets RemoveNotInListStylingCombo and the selection
            // handler undo the styling later.
            m_notInListCombos.Add(comboBox);
            comboBox.Invalidate();
        }

        private void RemoveNotInListStylingCombo(System.Windows.Forms.ComboBox comboBox, bool listOnly)
        {
            if (comboBox is null)
            {
                return;
            }

            // Does nothing unless the combo is in the tracked set, so calling it on an unstyled
            // combo leaves that combo unchanged.
            if (m_notInListCombos.Remove(comboBox))
            {
                if (comboBox is ApplyShortcutComboBox asc)
                {
                    asc.NotInList = false;
                    asc.NotInListDisplayText = null;
                }
                // The drop-down style is reset from listOnly: DropDownList for list-only
                // properties, DropDown otherwise. The colors then come from the current palette
                // rather than from any saved value.
                comboBox.DropDownStyle = listOnly
                    ? System.Windows.Forms.ComboBoxStyle.DropDownList
                    : System.Windows.Forms.ComboBoxStyle.DropDown;
                comboBox.BackColor = m_currentColors.ComboBoxBackground;
                comboBox.ForeColor = m_currentColors.ComboBoxForeground;
                comboBox.Font = new Font("Segoe UI", 8.5f, FontStyle.Regular);
            }
        }
    }
}
