/*
 * Builds the whole control tree of the dockable property panel in one pass and wires every event
 * it needs. Top-docked header, tool strip and separator sit above a scrollable content area, with
 * a bottom bar that holds the Apply button. The content area holds a placeholder for when no
 * document is open, a thumbnail preview, a category label, an action flow and a two-column
 * property table split into two collapsible groups. Each option in the menu writes its matching
 * property and then raises that property's Changed event. The method ends by filling the combo
 * lists, loading m_loadedValues, applying the light theme and running the layout passes, so the
 * fields it creates must exist before any other member uses them.
 */
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
#pragma warning restore CS8622
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using PropertyTools.Utilities;
using WinFomsTimer = System.Windows.Forms.Timer;

#nullable disable

namespace PropertyTools.UI
{
    // Designer-style UI for the dockable property panel.
    internal sealed partial class PropertyPanelControl : UserControl
    {
        /// <summary>
        /// Creates every child control and field used by the rest of the class, then runs the
        /// initial value load, theme and layout. It has to run before any handler, property setter
        /// or layout method that reads these fields.
        /// </summary>
        private void InitializeComponents()
        {
            Dock = DockStyle.Fill;
            Padding = new Padding(0);
            // A 220 by 276 floor stops docking hosts from shrinking the panel below the size the
            // fixed tool-strip positions assume.
            MinimumSize = new Size(220, 276);
            // Resize has two subscribers: this one, and the UpdatePreviewVisibility lambda added
            // further down. Both run on every resize, in the order they were added.
            Resize += PropertyPanelControl_Resize;
            // The timer is created with a 180 ms interval and a Tick handler but is not started
            // here, so nothing ticks until other code calls Start.
            m_layoutRefreshTimer = new WinFomsTimer
            {
                Interval = 180
            };
            m_layoutRefreshTimer.Tick += LayoutRefreshTimer_Tick;

            // The header starts at height zero. It still docks at the top but takes no space until
            // something gives it a height.
            m_headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 0,
                Padding = new Padding(GroupSeparatorRowHeight, 0, GroupSeparatorRowHeight, 0)
            };

            // The label fills the header panel, so its visible area follows the header's height
            // and padding.
            m_headerLabel = new Label
            {
                Text = "Contoso Property Editor",
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            m_headerPanel.Controls.Add(m_headerLabel);

            // The accent strip also starts at zero height and only takes space once it is given a
            // height.
            m_headerAccentPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 0
            };

            m_toolPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = LabelColumnMinWidth,
                Padding = new Padding(8, 8, 8, 6)
            };

            // OwnerDraw means the tooltip paints nothing itself. ToolTip_Draw does all the
            // painting, and ToolTip_Popup is where the popup size can be set before drawing.
            m_toolTip = new ToolTip
            {
                OwnerDraw = true,
                ShowAlways = true,
                InitialDelay = 400
            };
            m_toolTip.Popup += ToolTip_Popup;
            m_toolTip.Draw += ToolTip_Draw;
            // The location is a starting point only, because UpdateButtonPositions runs at the end
            // of this method.
            m_updateButton = new Button
            {
                Size = new Size(26, 26),
                Location = new Point(2, 34),
                AccessibleName = "Refresh property panel",
                AccessibleDescription = "Refreshes the property values from the current Inventor target."
            };
            m_toolTip.SetToolTip(m_updateButton, "Refresh values in property edit panel");
            // Keeping the refresh button out of the tab order lets keyboard focus move straight
            // between the property editors.
            m_updateButton.TabStop = false;
            m_updateButton.Click += UpdateButton_Click;
            m_updateButton.MouseEnter += UpdateButton_MouseEnter;
            m_updateButton.MouseLeave += UpdateButton_MouseLeave;

            m_menuContextMenu = new ContextMenuStrip();
            // Large is checked at start, which matches m_previewContainer being created at
            // PreviewSizeLarge height further down. With CheckOnClick, clicking an item that is
            // already checked unchecks it.
            m_previewLargeMenuItem = new ToolStripMenuItem("Large thumbnail") { CheckOnClick = true, Checked = true };
            m_previewMediumMenuItem = new ToolStripMenuItem("Medium thumbnail") { CheckOnClick = true };
            m_previewSmallMenuItem = new ToolStripMenuItem("Small thumbnail") { CheckOnClick = true };
            m_previewNoneMenuItem = new ToolStripMenuItem("No thumbnail") { CheckOnClick = true };
            // Each size item passes one size constant, and zero stands for no thumbnail.
            // SetPreviewSize is the single path both the options menu and the thumbnail menu use.
            m_previewLargeMenuItem.Click += (s, e) => SetPreviewSize(PreviewSizeLarge);
            m_previewMediumMenuItem.Click += (s, e) => SetPreviewSize(PreviewSizeMedium);
            m_previewSmallMenuItem.Click += (s, e) => SetPreviewSize(PreviewSizeSmall);
            m_previewNoneMenuItem.Click += (s, e) => SetPreviewSize(0);
            // Each option item starts checked from its backing field. CheckOnClick flips Checked
            // before Click is raised, so the handler reads the new state and copies it into the
            // public property.
            m_showDocumentCategoryMenuItem = new ToolStripMenuItem("Show Document Category") { CheckOnClick = true, Checked = m_showDocumentCategory };
            m_showDocumentCategoryMenuItem.Click += (s, e) =>
            {
                ShowDocumentCategory = m_showDocumentCategoryMenuItem.Checked;
                // The event is raised after the property is assigned, so subscribers that read
                // ShowDocumentCategory see the new value.
                ShowDocumentCategoryChanged?.Invoke(this, EventArgs.Empty);
            };
            m_hideScrollbarMenuItem = new ToolStripMenuItem("Hide scrollbar") { CheckOnClick = true, Checked = m_hideScrollbar };
            m_hideScrollbarMenuItem.Click += (s, e) =>
            {
                HideScrollbar = m_hideScrollbarMenuItem.Checked;
                HideScrollbarChanged?.Invoke(this, EventArgs.Empty);
            };

            // Same pattern as the other options: the new checked state goes into
            // ApplyPropertiesAutomatically, then ApplyPropertiesAutomaticallyChanged is raised.
            m_applyPropertiesAutomaticallyMenuItem = new ToolStripMenuItem("Apply properties automatically") { CheckOnClick = true, Checked = m_applyPropertiesAutomatically };
            m_applyPropertiesAutomaticallyMenuItem.Click += (s, e) =>
            {
                ApplyPropertiesAutomatically = m_applyPropertiesAutomaticallyMenuItem.Checked;
                ApplyPropertiesAutomaticallyChanged?.Invoke(this, EventArgs.Empty);
            };

            // Same pattern: the new checked state goes into AllowScrollWheelInLists, then
            // AllowScrollWheelInListsChanged is raised.
            m_allowScrollWheelInListsMenuItem = new ToolStripMenuItem("Allow scroll wheel in property lists") { CheckOnClick = true, Checked = m_allowScrollWheelInLists };
            m_allowScrollWheelInListsMenuItem.Click += (s, e) =>
            {
                AllowScrollWheelInLists = m_allowScrollWheelInListsMenuItem.Checked;
                AllowScrollWheelInListsChanged?.Invoke(this, EventArgs.Empty);
            };

            // Same pattern: the new checked state goes into UseScopePill, then UseScopePillChanged
            // is raised.
            m_useScopePillMenuItem = new ToolStripMenuItem("Use pill-style scope switch") { CheckOnClick = true, Checked = m_useScopePill };
            m_useScopePillMenuItem.Click += (s, e) =>
            {
                UseScopePill = m_useScopePillMenuItem.Checked;
                UseScopePillChanged?.Invoke(this, EventArgs.Empty);
            };

            m_useCategoryColorsForScopePillMenuItem = new ToolStripMenuItem("Use category colours on scope switch") { CheckOnClick = true, Checked = m_useCategoryColorsForScopePill };
            // Enablement comes from m_useScopePill as it is at this moment. The click handler
            // below writes only its own property and raises its event.
            m_useCategoryColorsForScopePillMenuItem.Enabled = m_useScopePill;
            m_useCategoryColorsForScopePillMenuItem.Click += (s, e) =>
            {
                UseCategoryColorsForScopePill = m_useCategoryColorsForScopePillMenuItem.Checked;
                UseCategoryColorsForScopePillChanged?.Invoke(this, EventArgs.Empty);
            };
            // Item order sets the menu layout: the scope-switch pair, a separator, the four
            // thumbnail sizes, a separator, the four display and behaviour toggles, a separator,
            // then Configure.
            m_menuContextMenu.Items.Add(m_useScopePillMenuItem);
            m_menuContextMenu.Items.Add(m_useCategoryColorsForScopePillMenuItem);
            m_menuContextMenu.Items.Add(new ToolStripSeparator());
            m_menuContextMenu.Items.Add(m_previewLargeMenuItem);
            m_menuContextMenu.Items.Add(m_previewMediumMenuItem);
            m_menuContextMenu.Items.Add(m_previewSmallMenuItem);
            m_menuContextMenu.Items.Add(m_previewNoneMenuItem);
            m_menuContextMenu.Items.Add(new ToolStripSeparator());
            m_menuContextMenu.Items.Add(m_showDocumentCategoryMenuItem);
            m_menuContextMenu.Items.Add(m_hideScrollbarMenuItem);
            m_menuContextMenu.Items.Add(m_applyPropertiesAutomaticallyMenuItem);
            m_menuContextMenu.Items.Add(m_allowScrollWheelInListsMenuItem);
            m_menuContextMenu.Items.Add(new ToolStripSeparator());
            var configureMenuItem = new ToolStripMenuItem("Configure Properties...");
            // This item keeps no state. It only raises ConfigurePropertiesRequested and leaves any
            // dialog to subscribers.
            configureMenuItem.Click += (s, e) => ConfigurePropertiesRequested?.Invoke(this, EventArgs.Empty);
            m_menuContextMenu.Items.Add(configureMenuItem);

            // The menu button sits at x 52, with the refresh button at x 2, leaving a gap of 24 px
            // between the two 26 px buttons until UpdateButtonPositions repositions them.
            m_menuButton = new Button
            {
                Text = "☰",
                Size = new Size(26, 26),
                Location = new Point(52, 34),
                AccessibleName = "Property panel options",
                AccessibleDescription = "Open property panel options menu."
            };
            m_menuButton.Click += MenuButton_Click;
            m_menuButton.MouseEnter += MenuButton_MouseEnter;
            m_menuButton.MouseLeave += MenuButton_MouseLeave;
            m_toolTip.SetToolTip(m_menuButton, "Configure user options");

            // The segmented toggle and the radio pair below overlap around x 180 in the same tool
            // panel. UpdateScopeControlVisibility runs once all of them have been added.
            m_scopeToggle = new ThemedSegmentedToggle
            {
                Segments = new[] { "Active", "Selected" },
                Location = new Point(180, 39),
                Font = new Font("Segoe UI", 8.5f),
                AccessibleName = "Property edit scope",
                AccessibleDescription = "Choose whether to edit the active document or the selected component occurrence."
            };
            // SelectedIndex is set before SelectedScopeChanged is subscribed, so this initial
            // choice does not run ScopeToggle_SelectedScopeChanged.
            m_scopeToggle.SelectedIndex = 0;
            m_scopeToggle.SelectedScopeChanged += ScopeToggle_SelectedScopeChanged;

            m_activeDocumentRadioButton = new RadioButton
            {
                Text = "Active",
                AutoSize = true,
                Location = new Point(180, 40),
                AccessibleName = "Edit active document",
                AccessibleDescription = "Edits the properties of the active Inventor document."
            };
            // Both radio buttons share m_toolPanel as their parent, so auto-check keeps exactly
            // one of them checked.
            m_activeDocumentRadioButton.CheckedChanged += ScopeRadioButton_CheckedChanged;

            m_selectedComponentRadioButton = new RadioButton
            {
                Text = "Selected",
                AutoSize = true,
                Location = new Point(250, 40),
                AccessibleName = "Edit selected component",
                AccessibleDescription = "Edits the properties of the selected component occurrence when available."
            };
            m_selectedComponentRadioButton.CheckedChanged += ScopeRadioButton_CheckedChanged;
            // Unlike the toggle, this is set after both handlers are attached, so
            // ScopeRadioButton_CheckedChanged runs once during construction.
            m_activeDocumentRadioButton.Checked = true;

            // This menu belongs to the target file label. Its Opening handler,
            // TargetFileContextMenu_Opening, runs each time before it is shown.
            m_targetFileContextMenu = new ContextMenuStrip();
            m_copyFileNameMenuItem = new ToolStripMenuItem("Copy file name");
            m_copyFilePathOnlyMenuItem = new ToolStripMenuItem("Copy file path");
            m_copyFilePathMenuItem = new ToolStripMenuItem("Copy file Path and name");
            m_openInExplorerMenuItem = new ToolStripMenuItem("Open in file explorer");
            m_propertiesCopyMenuItem = new ToolStripMenuItem("Properties Copy");
            m_propertiesPasteMenuItem = new ToolStripMenuItem("Properties Paste...");
            m_copyFileNameMenuItem.Click += CopyFileNameMenuItem_Click;
            m_copyFilePathOnlyMenuItem.Click += CopyFilePathOnlyMenuItem_Click;
            m_copyFilePathMenuItem.Click += CopyFilePathMenuItem_Click;
            m_openInExplorerMenuItem.Click += OpenInExplorerMenuItem_Click;
            m_propertiesCopyMenuItem.Click += PropertiesCopyMenuItem_Click;
            m_propertiesPasteMenuItem.Click += PropertiesPasteMenuItem_Click;
            // Separators split the items into three groups: file name and path actions, property
            // copy and paste, and the iProperties dialog.
            m_openIPropertiesMenuItem = new ToolStripMenuItem("Open iProperties") { ToolTipText = "Open Inventor's standard iProperties dialog for the current target." };
            m_openIPropertiesMenuItem.Click += OpenIPropertiesMenuItem_Click;
            m_targetFileContextMenu.Items.Add(m_copyFileNameMenuItem);
            m_targetFileContextMenu.Items.Add(m_copyFilePathOnlyMenuItem);
            m_targetFileContextMenu.Items.Add(m_copyFilePathMenuItem);
            m_targetFileContextMenu.Items.Add(m_openInExplorerMenuItem);
            m_targetFileContextMenu.Items.Add(new ToolStripSeparator());
            m_targetFileContextMenu.Items.Add(m_propertiesCopyMenuItem);
            m_targetFileContextMenu.Items.Add(m_propertiesPasteMenuItem);
            m_targetFileContextMenu.Items.Add(new ToolStripSeparator());
            m_targetFileContextMenu.Items.Add(m_openIPropertiesMenuItem);
            m_targetFileContextMenu.Opening += TargetFileContextMenu_Opening;

            // The label is 252 by 22 at (8, 6) and sits above the buttons at y 34. Right-click
            // opens m_targetFileContextMenu through ContextMenuStrip.
            m_targetFileLabel = new Label
            {
                Location = new Point(8, 6),
                Size = new Size(252, 22),
                Text = "(No document open)",
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ContextMenuStrip = m_targetFileContextMenu,
                AccessibleName = "Target file",
                AccessibleDescription = "Displays the current target file and provides file actions on right click."
            };
            // Registering the label with empty text means the tooltip shows nothing for it until
            // other code assigns text.
            m_toolTip.SetToolTip(m_targetFileLabel, string.Empty);
            m_targetFileLabel.Paint += TargetFileLabel_Paint;
            m_targetFileLabel.MouseHover += TargetFileLabel_MouseHover;
            m_targetFileLabel.MouseLeave += TargetFileLabel_MouseLeave;
            // ToolPanel_Resize is hooked before the children are added, so it also runs for later
            // size changes of the tool panel.
            m_toolPanel.Resize += ToolPanel_Resize;
            m_toolPanel.Controls.Add(m_updateButton);
            m_toolPanel.Controls.Add(m_menuButton);
            m_toolPanel.Controls.Add(m_scopeToggle);
            m_toolPanel.Controls.Add(m_activeDocumentRadioButton);
            m_toolPanel.Controls.Add(m_selectedComponentRadioButton);
            m_toolPanel.Controls.Add(m_targetFileLabel);
            // This runs only after both the segmented toggle and the radio buttons are children of
            // the tool panel, because both sets of scope controls must already exist.
            UpdateScopeControlVisibility();

            m_separator = new Panel
            {
                Dock = DockStyle.Top,
                Height = 7
            };
            // The 7 px separator is custom-painted, and Separator_Resize handles changes in its
            // width.
            m_separator.Paint += Separator_Paint;
            m_separator.Resize += Separator_Resize;

            m_bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                Padding = new Padding(8, 6, 8, 8)
            };
            // The Apply button has no fixed size or location here. BottomPanel_Resize, hooked
            // below, is the handler wired to place it within the bottom panel.
            m_applyButton = new Button
            {
                Text = "Apply",
                AccessibleName = "Apply property changes",
                AccessibleDescription = "Writes the edited properties to the current Inventor target when pending changes exist."
            };
            m_applyButton.ImageAlign = ContentAlignment.MiddleLeft;
            m_applyButton.TextAlign = ContentAlignment.MiddleCenter;
            // Overlay lets any image and the centred text share the same area, while MiddleLeft
            // pins the image to the left inside the 6 px side padding.
            m_applyButton.TextImageRelation = TextImageRelation.Overlay;
            m_applyButton.Padding = new Padding(6, 0, 6, 0);
            // A bold italic font is built from the button's current font and kept in a field,
            // separate from the font the button shows now.
            m_applyButtonPendingFont = new Font(m_applyButton.Font, FontStyle.Bold | FontStyle.Italic);
            m_applyButton.Click += ApplyButton_Click;
            m_bottomPanel.Controls.Add(m_applyButton);
            m_bottomPanel.Resize += BottomPanel_Resize;

            // AutoScroll lets the content scroll when the table, preview and action panel grow
            // taller than the space between the separator and the bottom bar.
            m_contentPanel = new ScrollbarVisibilityPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(8, GroupSeparatorRowHeight, 13, 8)
            };
            // Called straight after creation because it works on m_contentPanel, so the 13 px
            // right padding set above is only the starting value.
            UpdateContentPanelPaddingForScrollbarMode();

            // The placeholder fills the content area and starts visible, while the property table
            // host starts hidden.
            m_noDocumentPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Visible = true
            };

            m_noDocumentLabel = new Label
            {
                Text = "No document open.",
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                Font = new Font("Segoe UI", 8.5f),
                Padding = new Padding(4, 8, 0, 0)
            };
            m_noDocumentPanel.Controls.Add(m_noDocumentLabel);

            // GrowAndShrink lets the host shrink back as well as grow when groups collapse, so the
            // scroll range follows the visible rows.
            m_propertyTableHost = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Visible = false
            };

            // RowCount 8 matches the rows placed below: two group headers at 0 and 3, and six
            // property rows.
            m_propertyTable = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2,
                RowCount = 8,
                Margin = new Padding(0),
                Padding = new Padding(0, 2, 0, 2)
            };
            // The 108 px label column is a starting width, because ApplyBestLabelColumnWidth runs
            // at the end. The value column takes 100 percent of whatever width is left.
            m_propertyTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108f));
            m_propertyTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            // Both groups use the same hover handlers but have separate click handlers, so only
            // the enter and leave behaviour is shared.
            m_group1ToggleButton = CreateGroupToggleButton();
            m_group1ToggleButton.Click += Group1ToggleButton_Click;
            m_group1ToggleButton.MouseEnter += GroupToggleButton_MouseEnter;
            m_group1ToggleButton.MouseLeave += GroupToggleButton_MouseLeave;
            m_group1HeaderLabel = CreateGroupHeaderLabel("Test Group 1");

            m_group2ToggleButton = CreateGroupToggleButton();
            m_group2ToggleButton.Click += Group2ToggleButton_Click;
            m_group2ToggleButton.MouseEnter += GroupToggleButton_MouseEnter;
            m_group2ToggleButton.MouseLeave += GroupToggleButton_MouseLeave;
            m_group2HeaderLabel = CreateGroupHeaderLabel("Test Group 2");

            m_descriptionLabel = CreatePropertyLabel("Description");
            m_descriptionTextBox = CreateSingleLineTextBox();
            // The description box reports edits through EditorValueChanged and passes its apply
            // shortcut to EditorApplyShortcutRequested.
            m_descriptionTextBox.ApplyShortcutRequested += EditorApplyShortcutRequested;
            m_descriptionTextBox.TextChanged += EditorValueChanged;
            m_descriptionEditorPanel = CreateTextEditorHost(m_descriptionTextBox);

            m_authorLabel = CreatePropertyLabel("Author");
            m_authorTextBox = CreateSingleLineTextBox();
            // The author box is read-only and has no tab stop. No change or shortcut handler is
            // attached, so it only displays a value.
            m_authorTextBox.ReadOnly = true;
            m_authorTextBox.TabStop = false;
            m_authorEditorPanel = CreateTextEditorHost(m_authorTextBox);

            m_testListLabel = CreatePropertyLabel("test_list");
            m_testListComboBox = CreateComboBox();
            // DropDownList allows choosing from the list only, so SelectedIndexChanged alone
            // catches every change.
            m_testListComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            m_testListComboBox.ApplyShortcutRequested += EditorApplyShortcutRequested;
            m_testListComboBox.DrawItem += ComboBox_DrawItem;
            m_testListComboBox.SelectedIndexChanged += EditorValueChanged;
            m_testListEditorPanel = CreateComboEditorHost(m_testListComboBox);

            m_testComboLabel = CreatePropertyLabel("test_combo");
            m_testComboComboBox = CreateComboBox();
            // DropDown also allows typing, so TextChanged catches typed values and
            // SelectedIndexChanged catches picks. A single pick may run EditorValueChanged twice.
            m_testComboComboBox.DropDownStyle = ComboBoxStyle.DropDown;
            m_testComboComboBox.ApplyShortcutRequested += EditorApplyShortcutRequested;
            m_testComboComboBox.DrawItem += ComboBox_DrawItem;
            m_testComboComboBox.TextChanged += EditorValueChanged;
            m_testComboComboBox.SelectedIndexChanged += EditorValueChanged;
            m_testComboEditorPanel = CreateComboEditorHost(m_testComboComboBox);

            m_testBoolLabel = CreatePropertyLabel("test_bool");
            // The checkbox has no editor host panel and is anchored left in its cell.
            // CheckBox_KeyDown gives it keyboard handling beyond the value change.
            m_testBoolCheckBox = new ThemedCheckBox
            {
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 2, 0, 2),
                Text = string.Empty
            };
            m_testBoolCheckBox.CheckedChanged += EditorValueChanged;
            m_testBoolCheckBox.KeyDown += CheckBox_KeyDown;

            m_massLabel = CreatePropertyLabel("Mass");
            // AutoEllipsis cuts long mass text with an ellipsis instead of wrapping it, because
            // the label fills a fixed-height row.
            m_massValueLabel = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 8.5f),
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty,
                Text = string.Empty
            };
            m_updateMassButton = new Button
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
            m_updateMassButton.Click += UpdateMassButton_Click;
            m_toolTip.SetToolTip(m_updateMassButton, "Update physical properties");
            // The lambda reads m_massValueLabel.Text each time it is called, so the menu acts on
            // the current mass text, not the empty text it has now.
            m_massValueLabel.ContextMenuStrip = CreateMassCopyContextMenu(() => m_massValueLabel.Text, m_updateMassButton);
            m_massEditorPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Height = 23,
                Margin = new Padding(0, 2, 0, 2),
                Padding = new Padding(1, 1, 1, 2)
            };
            // The button is added after the label, so it is docked first and takes its 24 px on
            // the right. The fill-docked label gets the rest.
            m_massEditorPanel.Controls.Add(m_massValueLabel);
            m_massEditorPanel.Controls.Add(m_updateMassButton);

            // AddGroupHeaderRow first places each toggle button in its header row. Adding it to
            // the label's Controls then moves it into the first property label of that group,
            // because a control has only one parent.
            AddGroupHeaderRow(0, m_group1ToggleButton, m_group1HeaderLabel);
            AddPropertyRow(1, m_descriptionLabel, m_descriptionEditorPanel);
            m_descriptionLabel.Controls.Add(m_group1ToggleButton);
            // BringToFront puts the button above the label's other children, so it stays visible
            // and clickable inside the label.
            m_group1ToggleButton.BringToFront();
            AddPropertyRow(2, m_authorLabel, m_authorEditorPanel);
            AddGroupHeaderRow(3, m_group2ToggleButton, m_group2HeaderLabel);
            AddPropertyRow(4, m_testListLabel, m_testListEditorPanel);
            m_testListLabel.Controls.Add(m_group2ToggleButton);
            m_group2ToggleButton.BringToFront();
            AddPropertyRow(5, m_testComboLabel, m_testComboEditorPanel);
            AddPropertyRow(6, m_testBoolLabel, m_testBoolCheckBox);
            AddPropertyRow(7, m_massLabel, m_massEditorPanel);
            // Only property labels are included, in row order. Group header labels are left out,
            // so any loop over this array skips rows 0 and 3.
            m_propertyLabels = new[] { m_descriptionLabel, m_authorLabel, m_testListLabel, m_testComboLabel, m_testBoolLabel, m_massLabel };

            // The 8 px handle shows a vertical split cursor. The four mouse handlers drag the
            // label column width, and a double-click has its own handler.
            m_labelResizeHandle = new Panel
            {
                Cursor = Cursors.VSplit,
                Width = 8,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                TabStop = false
            };
            m_labelResizeHandle.MouseDown += LabelResizeHandle_MouseDown;
            m_labelResizeHandle.MouseDoubleClick += LabelResizeHandle_MouseDoubleClick;
            m_labelResizeHandle.MouseMove += LabelResizeHandle_MouseMove;
            m_labelResizeHandle.MouseUp += LabelResizeHandle_MouseUp;
            m_propertyTableHost.Controls.Add(m_propertyTable);
            // The handle is added to the table host next to the table, not into a table cell, so
            // it can sit over the column border. PropertyTableHost_Resize can keep it positioned.
            m_propertyTableHost.Controls.Add(m_labelResizeHandle);
            m_propertyTableHost.Resize += PropertyTableHost_Resize;

            // The left padding of LabelColumnWidth indents the wrapped flow contents by that
            // width. The panel starts hidden.
            m_actionPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(LabelColumnWidth, 6, 0, 4),
                Margin = new Padding(0),
                Visible = false
            };

            m_previewSpacer = new Panel
            {
                Dock = DockStyle.Top,
                Height = 0,
                Visible = false
            };

            // Dock None means the picture box is not laid out by docking. UpdatePreviewLayout, run
            // on every container resize, sets its bounds.
            m_previewPictureBox = new PictureBox
            {
                Dock = DockStyle.None,
                BackColor = Color.Transparent,
                SizeMode = PictureBoxSizeMode.Zoom,
                Margin = Padding.Empty,
                Visible = true
            };

            m_thumbnailContextMenu = new ContextMenuStrip();
            var thumbLarge = new ToolStripMenuItem("Large thumbnail") { CheckOnClick = true };
            var thumbMedium = new ToolStripMenuItem("Medium thumbnail") { CheckOnClick = true };
            var thumbSmall = new ToolStripMenuItem("Small thumbnail") { CheckOnClick = true };
            var thumbNone = new ToolStripMenuItem("No thumbnail") { CheckOnClick = true };
            thumbLarge.Click += (s, e) => SetPreviewSize(PreviewSizeLarge);
            thumbMedium.Click += (s, e) => SetPreviewSize(PreviewSizeMedium);
            thumbSmall.Click += (s, e) => SetPreviewSize(PreviewSizeSmall);
            thumbNone.Click += (s, e) => SetPreviewSize(0);
            m_thumbnailContextMenu.Items.Add(thumbLarge);
            m_thumbnailContextMenu.Items.Add(thumbMedium);
            m_thumbnailContextMenu.Items.Add(thumbSmall);
            m_thumbnailContextMenu.Items.Add(thumbNone);
            // The checks are rebuilt from m_previewSize each time the menu opens, so exactly the
            // item matching the current size is checked. This holds even after CheckOnClick has
            // toggled items or the other menu changed the size. For example, after choosing Small,
            // only Small is checked at the next opening.
            m_thumbnailContextMenu.Opening += (s, e) =>
            {
                thumbLarge.Checked = m_previewSize == PreviewSizeLarge;
                thumbMedium.Checked = m_previewSize == PreviewSizeMedium;
                thumbSmall.Checked = m_previewSize == PreviewSizeSmall;
                thumbNone.Checked = m_previewSize == 0;
            };
            m_previewPictureBox.ContextMenuStrip = m_thumbnailContextMenu;

            m_thumbnailLabel = CreatePropertyLabel("Thumbnail");
            m_thumbnailLabel.Dock = DockStyle.None;
            m_thumbnailLabel.Margin = Padding.Empty;
            // Undocked with no margin, the thumbnail label is placed by layout code rather than by
            // the container, and its right padding keeps space before the image.
            m_thumbnailLabel.Padding = new Padding(0, 0, GroupSeparatorRowHeight, 0);

            m_documentCategoryLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 22,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 9f, FontStyle.Italic),
                Visible = false
            };

            m_previewContainer = new Panel
            {
                Dock = DockStyle.Top,
                Height = PreviewSizeLarge,
                Visible = false,
                Padding = Padding.Empty
            };
            m_previewContainer.Controls.Add(m_previewPictureBox);
            m_previewContainer.Controls.Add(m_thumbnailLabel);
            m_previewContainer.Resize += (s, e) => UpdatePreviewLayout();

            // Docking works from the last-added control back, so the table host ends up topmost,
            // then the action panel, category label and preview container. The fill-docked
            // placeholder takes what is left.
            m_contentPanel.Controls.Add(m_noDocumentPanel);
            m_contentPanel.Controls.Add(m_previewContainer);
            m_contentPanel.Controls.Add(m_documentCategoryLabel);
            m_contentPanel.Controls.Add(m_actionPanel);
            m_contentPanel.Controls.Add(m_propertyTableHost);
            Resize += (s, e) => UpdatePreviewVisibility();

            // Same rule for the whole control: the header is added last and docks at the very top,
            // followed by the accent strip, tool panel and separator. The bottom bar docks at the
            // bottom, and the content panel fills the space between.
            Controls.Add(m_contentPanel);
            Controls.Add(m_bottomPanel);
            Controls.Add(m_separator);
            Controls.Add(m_toolPanel);
            Controls.Add(m_headerAccentPanel);
            Controls.Add(m_headerPanel);

            // The lists are filled before SetValues runs, so the combo items already exist when
            // loaded values are put into the list and combo editors.
            ResetComboItems(m_testListComboBox, s_testListOptions);
            ResetComboItems(m_testComboComboBox, s_testComboOptions);
            UpdateGroupLayout();
            SetValues(m_loadedValues);
            // The theme is applied after every control exists, so it reaches the whole tree built
            // above.
            ApplyTheme(PanelColors.Light);
            // The layout passes run last, once controls, values and theme are in place.
            // ApplyBestLabelColumnWidth then replaces the 108 px starting column width.
            UpdateButtonPositions();
            UpdateToolPanelLayout();
            ApplyComboLayoutProfile();
            ApplyBestLabelColumnWidth();
        }
    }
}
