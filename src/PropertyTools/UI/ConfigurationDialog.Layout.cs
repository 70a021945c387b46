/*
 * Builds the configuration dialog's control tree in code: a four-row main table holding the tab
 * header, an initially hidden module tab header, a bordered content area, and a bottom strip with
 * Help, OK, Cancel and Apply. Each tab's page is a panel docked into m_tabContentPanel and left
 * hidden. The Initialize…Page methods fill those pages through shared helpers: CreateFormTable and
 * AddFormRow for labelled rows, and CreateButtonRow, CreateButtonColumn and CreateFillRow for
 * groups of controls. On every fixed-choice combo box the first selection is made before its
 * change handler is attached, so building the form does not run the editor change logic. Layout is
 * suspended while controls are added, then run once, and afterwards every hidden page is sized to
 * the content area.
 */
namespace PropertyTools.UI;

/// <summary>
/// The dialog's layout: the tab headers, one page per tab, the bottom button strip, and the
/// handlers that the other partial files define.
/// </summary>
internal sealed partial class ConfigurationDialog : Form
{
    /// <summary>
    /// Builds every control the partial files declare. Each page is a plain panel in
    /// m_tabContentPanel; ShowTab makes one of them visible. The fixed-choice combo boxes are filled here,
    /// before LoadConfiguration selects in them. Reports five progress steps, which together with
    /// the constructor's three steps and one step per module make the count ConfigurationButton
    /// gives its loading screen.
    /// </summary>
    private void InitializeComponents(Action<string>? progress)
    {
        // SuspendLayout holds off layout while the controls are added. ResumeLayout(false) at the
        // end does not lay out, and the PerformLayout call after it runs the layout once.
        SuspendLayout();

        Text = "Configuration";
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        ShowInTaskbar = false;
        // ClientSize sets the inner area, but MinimumSize limits the whole window including its
        // border. The smallest allowed client height is therefore somewhat below
        // MinimumDialogHeight.
        ClientSize = new Size(1040, MinimumDialogHeight);
        MinimumSize = new Size(900, MinimumDialogHeight);

        m_mainContentLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(12, 12, 12, 0),
            Margin = Padding.Empty,
        };
        m_mainContentLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Rows 0 (main tab header) and 1 (module tab header) size to their content. Row 2, the tab
        // body, takes all spare height, and row 3 is the button strip at the fixed
        // ButtonStripHeight. The layout has no bottom padding; the strip's own 12-pixel padding
        // makes the bottom gap.
        m_mainContentLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        m_mainContentLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        m_mainContentLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        m_mainContentLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, ButtonStripHeight));

        // Tab header: one row of 28-pixel buttons plus 2 pixels of padding, so the two header rows
        // add up to the 60 pixels AdjustDialogHeightForWrappedTabs takes as a single row each.
        ConfigureTabHeaderPanel(m_tabHeaderPanel);
        ConfigureTabButton(m_generalTabButton, GeneralTabKey);
        ConfigureTabButton(m_colourTabButton, ColourTabKey);
        ConfigureTabButton(m_propertiesTabButton, PropertiesTabKey);
        ConfigureTabButton(m_listsTabButton, ListsTabKey);
        ConfigureTabButton(m_docCategoryTabButton, DocCategoryTabKey);
        ConfigureTabButton(m_groupsTabButton, GroupsTabKey);
        ConfigureTabButton(m_otherTabButton, OtherTabKey);
        // The left-to-right order of the header comes from these Controls.Add calls, not from the
        // ConfigureTabButton calls. WrapContents moves buttons that do not fit onto another row.
        m_tabHeaderPanel.Controls.Add(m_generalTabButton);
        m_tabHeaderPanel.Controls.Add(m_colourTabButton);
        m_tabHeaderPanel.Controls.Add(m_propertiesTabButton);
        m_tabHeaderPanel.Controls.Add(m_listsTabButton);
        m_tabHeaderPanel.Controls.Add(m_docCategoryTabButton);
        m_tabHeaderPanel.Controls.Add(m_groupsTabButton);
        m_tabHeaderPanel.Controls.Add(m_otherTabButton);

        // Module tab header: RegisterModuleTab adds the buttons and shows the row.
        ConfigureTabHeaderPanel(m_moduleTabHeaderPanel);
        // Row 1 is auto-sized, so while its only control is hidden it takes no height.
        m_moduleTabHeaderPanel.Visible = false;

        // The border panel's back colour is the tab outline; its one-pixel padding shows it around
        // the content panel, which holds the pages and the module panels.
        m_tabBodyBorderPanel.Dock = DockStyle.Fill;
        m_tabBodyBorderPanel.Margin = Padding.Empty;
        m_tabBodyBorderPanel.Padding = new Padding(1);
        m_tabContentPanel.Dock = DockStyle.Fill;
        m_tabContentPanel.Margin = Padding.Empty;
        // The 12-pixel padding keeps each page clear of the one-pixel outline drawn by the border
        // panel.
        m_tabContentPanel.Padding = new Padding(12);
        m_tabBodyBorderPanel.Controls.Add(m_tabContentPanel);

        // ShowAlways lets the tooltips, including those set in ConfigureArrowButton, appear even
        // when the dialog is not the active window.
        m_dialogToolTip.ShowAlways = true;

        // Each progress callback fires before its page is built, so a loading screen can name the
        // page in progress; a null progress reports nothing. The last step covers three tabs,
        // because Groups has no page of its own and Other is built in the same step.
        progress?.Invoke("Building General tab…");
        InitializeGeneralPage();
        progress?.Invoke("Building Colour tab…");
        InitializeColourPage();
        progress?.Invoke("Building Properties tab…");
        InitializePropertiesPage();
        progress?.Invoke("Building Lists tab…");
        InitializeListsPage();
        progress?.Invoke("Building Categories, Groups and Other tabs…");
        InitializeDocCategoryPage();
        InitializeOtherPage();

        // Six pages serve seven tab buttons, since Categories and Groups share
        // m_docCategoryTabPage.
        Panel[] pages = { m_generalTabPage, m_colourTabPage, m_propertiesTabPage, m_listsTabPage, m_docCategoryTabPage, m_otherTabPage };
        foreach (Panel page in pages)
        {
            page.Dock = DockStyle.Fill;
            page.Margin = Padding.Empty;
            // Every page starts hidden, and nothing in this method makes one visible.
            page.Visible = false;
            m_tabContentPanel.Controls.Add(page);
        }

        // Each control's row must match the row styles set above; only row 2 is percent-sized, so
        // the tab body must go there to fill the spare height.
        m_mainContentLayout.Controls.Add(m_tabHeaderPanel, 0, 0);
        m_mainContentLayout.Controls.Add(m_moduleTabHeaderPanel, 0, 1);
        m_mainContentLayout.Controls.Add(m_tabBodyBorderPanel, 0, 2);
        m_mainContentLayout.Controls.Add(CreateButtonStrip(), 0, 3);

        Controls.Add(m_mainContentLayout);
        // Escape closes through the Cancel button, whose DialogResult is Cancel. Only CancelButton
        // is set here.
        CancelButton = m_cancelButton;
        // false skips the pending layout. PerformLayout then lays out the whole tree once, with
        // every page in place.
        ResumeLayout(false);
        PerformLayout();

        // Hidden pages take no part in layout, so they are given the content size now; their
        // controls are then laid out at a real size before LoadConfiguration fills and selects
        // in them.
        foreach (Panel page in pages)
        {
            // DisplayRectangle excludes the content panel's 12-pixel padding. For example, a
            // 1000-pixel-wide content panel gives each page a width of 976.
            page.Size = m_tabContentPanel.DisplayRectangle.Size;
        }
        // Categories and Groups share one DocCategoryControl; at this size its category splitter gets
        // its distance before LoadConfiguration selects the first category. ShowTab sets the mode
        // again for the tab shown.
        m_docCategoryControl.SetDisplayMode(DocCategoryControl.DisplayMode.CategoriesOnly);
    }

    /// <summary>
    /// Sets up one header row. Dock Fill with GrowAndShrink auto-size lets the panel grow by whole
    /// button rows when its buttons wrap and shrink back when they fit. The starting height of 30
    /// is one row: 2 pixels of top padding plus a 28-pixel button.
    /// </summary>
    private static void ConfigureTabHeaderPanel(FlowLayoutPanel panel)
    {
        panel.Dock = DockStyle.Fill;
        panel.AutoSize = true;
        panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        panel.WrapContents = true;
        panel.FlowDirection = FlowDirection.LeftToRight;
        panel.Margin = Padding.Empty;
        panel.Padding = new Padding(0, 2, 0, 0);
        panel.Height = 30;
    }

    /// <summary>
    /// The General settings use a three-column form: a label, a field that takes all spare width,
    /// and an optional button or button group. Dock Top with AutoSize keeps the table at content
    /// height, so the page's AutoScroll can scroll it when it is taller than the view.
    /// </summary>
    private void InitializeGeneralPage()
    {
        m_generalTabPage.AutoScroll = true;

        TableLayoutPanel layout = CreateFormTable(3);
        layout.Dock = DockStyle.Top;
        layout.AutoSize = true;
        layout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        ConfigurePropertyEditorLabel(m_configurationFolderLabel, "Configuration folder:");
        ConfigureFieldTextBox(m_configurationFolderTextBox, "Configuration folder", "The folder that holds the Property-tools configuration files.");
        ConfigureSecondaryButton(m_browseButton, "Browse...", "Browse configuration folder", "Selects the folder that holds the configuration files.");
        // The 8-pixel left margin separates Browse from the text box. Its 12-pixel bottom margin
        // equals the text box's own bottom margin, so the row's spacing is the same in every
        // column.
        m_browseButton.Margin = new Padding(8, 0, 0, 12);
        m_browseButton.Click += BrowseButton_Click;
        // With three controls, AddFormRow puts them in columns 0, 1 and 2 and sets no span.
        AddFormRow(layout, m_configurationFolderLabel, m_configurationFolderTextBox, m_browseButton);

        ConfigurePropertyEditorLabel(m_propertyPanelTitleLabel, "Property panel title:");
        ConfigureFieldTextBox(m_propertyPanelTitleTextBox, "Property panel title", "The title shown on the property panel.");
        // With only a label and one field, column 2 is left over. AddFormRow spans the text box
        // over columns 1 and 2 (3 − 2 + 1 = 2), so it reaches the right edge.
        AddFormRow(layout, m_propertyPanelTitleLabel, m_propertyPanelTitleTextBox);

        ConfigurePropertyEditorLabel(m_tabNameLabel, "Ribbon tab name:");
        ConfigureFieldTextBox(m_tabNameTextBox, "Ribbon tab name", "The name of the ribbon tab that holds the commands.");
        AddFormRow(layout, m_tabNameLabel, m_tabNameTextBox);

        ConfigurePropertyEditorLabel(m_aboutDialogLogoLabel, "About dialog logo:");
        ConfigureFieldTextBox(m_aboutDialogLogoTextBox, "About dialog logo", "The image shown in the About dialog.");
        ConfigureSecondaryButton(m_aboutDialogLogoAutoButton, "Auto", "Use default logo", "Uses the logo that comes with the add-in.");
        m_aboutDialogLogoAutoButton.Margin = new Padding(0, 0, 8, 0);
        m_aboutDialogLogoAutoButton.Click += AboutDialogLogoAutoButton_Click;
        ConfigureSecondaryButton(m_aboutDialogLogoBrowseButton, "Browse...", "Browse logo", "Selects the image shown in the About dialog.");
        m_aboutDialogLogoBrowseButton.Margin = Padding.Empty;
        m_aboutDialogLogoBrowseButton.Click += AboutDialogLogoBrowseButton_Click;
        // Auto and Browse share one flow panel so that both fit in the single third column.
        FlowLayoutPanel logoButtons = CreateButtonRow(m_aboutDialogLogoAutoButton, m_aboutDialogLogoBrowseButton);
        logoButtons.Margin = new Padding(8, 0, 0, 12);
        AddFormRow(layout, m_aboutDialogLogoLabel, m_aboutDialogLogoTextBox, logoButtons);

        ConfigureCheckBox(m_enableLoggingCheckBox, "Enable logging");
        // Each toggle calls UpdateLogFolderLinkLabel. The link it refers to is configured just
        // below and starts hidden.
        m_enableLoggingCheckBox.CheckedChanged += (_, _) => UpdateLogFolderLinkLabel();
        // A null label leaves column 0 empty. The check box goes in column 1 and spans to the
        // right edge.
        AddFormRow(layout, null, m_enableLoggingCheckBox);

        m_logFolderLinkLabel.AutoSize = true;
        m_logFolderLinkLabel.Margin = new Padding(0, 0, 0, 12);
        m_logFolderLinkLabel.Visible = false;
        m_logFolderLinkLabel.LinkClicked += LogFolderLinkLabel_LinkClicked;
        AddFormRow(layout, null, m_logFolderLinkLabel);

        ConfigureCheckBox(m_allowEditingReadOnlyCheckBox, "Allow editing properties of read-only files");
        AddFormRow(layout, null, m_allowEditingReadOnlyCheckBox);

        ConfigureRelaxComboBox(m_relaxMandatoryOnMultiSelectComboBox, "Mandatory properties on multi-select", "How mandatory properties are enforced when several components are selected.");
        // A width of 220 with a left anchor keeps the combo at a fixed width instead of stretching
        // across the two columns it spans.
        m_relaxMandatoryOnMultiSelectComboBox.Width = 220;
        m_relaxMandatoryOnMultiSelectComboBox.Anchor = AnchorStyles.Left;
        // These rows have no label field, so CreateCaptionLabel makes a new label for the caption.
        AddFormRow(layout, CreateCaptionLabel("Mandatory properties, multi-select:"), m_relaxMandatoryOnMultiSelectComboBox);

        ConfigureRelaxComboBox(m_relaxMandatoryOnSingleComponentComboBox, "Mandatory properties on a single component", "How mandatory properties are enforced when one component is selected.");
        m_relaxMandatoryOnSingleComponentComboBox.Width = 220;
        m_relaxMandatoryOnSingleComponentComboBox.Anchor = AnchorStyles.Left;
        AddFormRow(layout, CreateCaptionLabel("Mandatory properties, single component:"), m_relaxMandatoryOnSingleComponentComboBox);

        m_themeModeInfoLabel.AutoSize = true;
        // Height 0 in MaximumSize means no height limit; the text wraps at 760 pixels.
        m_themeModeInfoLabel.MaximumSize = new Size(760, 0);
        m_themeModeInfoLabel.Margin = new Padding(0, 12, 0, 12);
        m_themeModeInfoLabel.Click += ThemeModeInfoLabel_Click;
        // The single-control overload places the label in column 0 and spans all three columns.
        AddFormRow(layout, m_themeModeInfoLabel);

        m_generalTabPage.Controls.Add(layout);
        // InitializeModulesSection docks its Modules group to the top of this page later; bringing
        // each later control to the front docks it below the settings above.
        m_generalTabPage.ControlAdded += (_, e) =>
        {
            if (e.Control != layout)
            {
                // Docking runs from the back of the z-order to the front, so a control brought to
                // the front is placed last, under those already docked at the top.
                e.Control.BringToFront();
            }
        };
    }

    private void InitializeColourPage()
    {
        m_colourTabPage.AutoScroll = true;

        // One column: the mode row and the colour table each span it, and neither stretches
        // because both are auto-sized.
        TableLayoutPanel layout = CreateFormTable(1);
        layout.Dock = DockStyle.Top;
        layout.AutoSize = true;
        layout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        ConfigurePropertyEditorLabel(m_colourModeLabel, "Colour mode:");
        m_colourModeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        m_colourModeComboBox.Width = 120;
        m_colourModeComboBox.Margin = new Padding(0, 2, 12, 12);
        m_colourModeComboBox.AccessibleName = "Colour mode";
        m_colourModeComboBox.AccessibleDescription = "Chooses whether the light or the dark accent colours are edited.";
        // Light is selected before the handler is attached, so no preview update runs during
        // setup.
        m_colourModeComboBox.Items.AddRange(["Light", "Dark"]);
        m_colourModeComboBox.SelectedIndex = 0;
        m_colourModeComboBox.SelectedIndexChanged += (_, _) => UpdateColourPreviews();
        ConfigureSecondaryButton(m_resetAllColoursButton, "Reset all", "Reset all colours", "Restores the theme default colour of every category in the selected colour mode.");
        m_resetAllColoursButton.Margin = new Padding(0, 0, 0, 12);
        m_resetAllColoursButton.Click += ResetAllColoursButton_Click;
        // The label, combo and Reset all button share one flow row, which the single-control
        // overload places across the page's only column.
        FlowLayoutPanel modeRow = CreateButtonRow(m_colourModeLabel, m_colourModeComboBox, m_resetAllColoursButton);
        AddFormRow(layout, modeRow);

        // Five columns: name, preview, select, theme default, value (see AddColourRow).
        m_colourTablePanel = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 5,
            RowCount = 0,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        // All five columns auto-size, so the table is only as wide as its widest cells. It starts
        // with RowCount 0, and its rows are added later.
        for (int column = 0; column < 5; column++)
        {
            m_colourTablePanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        }
        AddFormRow(layout, m_colourTablePanel);

        m_colourTabPage.Controls.Add(layout);
    }

    /// <summary>
    /// On the left are the property list, its move buttons and an add button. On the right is a
    /// two-column editor group with Save and Cancel at the bottom. Every editor field except the
    /// Mandatory box and the mappings list view calls PropertyEditor_Changed when it changes.
    /// </summary>
    private void InitializePropertiesPage()
    {
        ConfigureHeaderLabel(m_propertiesHeaderLabel, "Properties");

        m_propertiesSplitContainer.Dock = DockStyle.Fill;
        // FixedPanel.Panel1 keeps the list width fixed when the dialog is resized; only the editor
        // side grows or shrinks.
        m_propertiesSplitContainer.FixedPanel = FixedPanel.Panel1;
        m_propertiesSplitContainer.Margin = Padding.Empty;
        m_propertiesSplitContainer.Panel1.Padding = new Padding(0, 0, 12, 0);
        ApplySplitterDefaultsWhenShown(m_propertiesSplitContainer);

        // Left: move buttons, property list and the add button.
        ConfigureArrowButton(m_movePropertyUpButton, "Move property up", MovePropertyUpButton_Click);
        ConfigureArrowButton(m_movePropertyDownButton, "Move property down", MovePropertyDownButton_Click);

        m_propertyListBox.Dock = DockStyle.Fill;
        // IntegralHeight false lets the docked list take any height instead of snapping to a whole
        // number of items.
        m_propertyListBox.IntegralHeight = false;
        m_propertyListBox.FormattingEnabled = true;
        m_propertyListBox.AccessibleName = "Properties";
        // The Format event is raised only when FormattingEnabled is true. Format sets the text
        // shown for each item.
        m_propertyListBox.Format += PropertyListBox_Format;
        m_propertyListBox.SelectedIndexChanged += PropertyListBox_SelectedIndexChanged;
        m_propertyListBox.MouseDown += PropertyListBox_MouseDown;
        m_duplicatePropertyMenuItem.Click += DuplicatePropertyMenuItem_Click;
        m_deletePropertyMenuItem.Click += DeletePropertyMenuItem_Click;
        m_propertyListContextMenu.Items.Add(m_duplicatePropertyMenuItem);
        m_propertyListContextMenu.Items.Add(m_deletePropertyMenuItem);
        m_propertyListContextMenu.Opening += PropertyListContextMenu_Opening;
        m_propertyListBox.ContextMenuStrip = m_propertyListContextMenu;

        m_addPropertyButton.Text = "+ (add property)";
        m_addPropertyButton.AutoSize = true;
        m_addPropertyButton.Margin = new Padding(0, 6, 0, 0);
        m_addPropertyButton.Click += AddPropertyButton_Click;

        // CreateListColumn puts the move buttons left of the list and the add button under it.
        m_propertiesSplitContainer.Panel1.Controls.Add(CreateListColumn(m_propertyListBox, m_addPropertyButton, m_movePropertyUpButton, m_movePropertyDownButton));

        // Right: the property editor.
        m_propertyEditorGroupBox.Dock = DockStyle.Fill;
        m_propertyEditorGroupBox.Text = "Property Definition";
        m_propertyEditorGroupBox.Padding = new Padding(8);

        TableLayoutPanel editor = CreateFormTable(2);
        editor.Dock = DockStyle.Fill;
        // AutoScroll lets the editor fields scroll inside the group when it is shorter than the
        // form.
        editor.AutoScroll = true;
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        ConfigurePropertyEditorLabel(m_propertyIdLabel, "ID:");
        // The ID is shown but cannot be edited, and Tab skips it.
        m_propertyIdTextBox.ReadOnly = true;
        m_propertyIdTextBox.TabStop = false;
        m_propertyIdTextBox.Width = 80;
        m_propertyIdTextBox.Anchor = AnchorStyles.Left;
        m_propertyIdTextBox.Margin = new Padding(0, 0, 12, 12);
        AddFormRow(editor, m_propertyIdLabel, m_propertyIdTextBox);

        ConfigurePropertyEditorLabel(m_propertyNameLabel, "Name:");
        ConfigureFieldTextBox(m_propertyNameTextBox, "Property name", "The iProperty name, checked against the standard iProperties unless it is a custom property.");
        // The fill row created below carries the 12-pixel bottom gap, so the text box keeps none.
        // Its 12-pixel right margin spaces it from the check box.
        m_propertyNameTextBox.Margin = new Padding(0, 0, 12, 0);
        m_propertyNameTextBox.TextChanged += PropertyEditor_Changed;
        m_propertyNameTextBox.Leave += PropertyNameTextBox_Leave;
        ConfigureCheckBox(m_isCustomPropertyCheckBox, "Custom property");
        m_isCustomPropertyCheckBox.Margin = new Padding(0, 2, 0, 0);
        m_isCustomPropertyCheckBox.CheckedChanged += PropertyEditor_Changed;
        // CreateFillRow gives the name box all the width left after the Custom property check box.
        AddFormRow(editor, m_propertyNameLabel, CreateFillRow(m_propertyNameTextBox, m_isCustomPropertyCheckBox));

        ConfigurePropertyEditorLabel(m_propertyDisplayNameLabel, "Display name:");
        ConfigureFieldTextBox(m_propertyDisplayNameTextBox, "Display name", "The name shown on the property panel.");
        m_propertyDisplayNameTextBox.TextChanged += PropertyEditor_Changed;
        AddFormRow(editor, m_propertyDisplayNameLabel, m_propertyDisplayNameTextBox);

        ConfigurePropertyEditorLabel(m_propertyTypeLabel, "Type:");
        ConfigureFieldComboBox(m_propertyTypeComboBox, "Property type", 160);
        // Text is selected before the change handler is attached.
        m_propertyTypeComboBox.Items.AddRange(["Text", "Number", "YesNo"]);
        m_propertyTypeComboBox.SelectedIndex = 0;
        m_propertyTypeComboBox.SelectedIndexChanged += PropertyEditor_Changed;
        AddFormRow(editor, m_propertyTypeLabel, m_propertyTypeComboBox);

        ConfigureCheckBox(m_isReadOnlyPropertyCheckBox, "Read-only");
        m_isReadOnlyPropertyCheckBox.Margin = new Padding(0, 0, 16, 0);
        m_isReadOnlyPropertyCheckBox.CheckedChanged += PropertyEditor_Changed;
        ConfigureCheckBox(m_isMandatoryCheckBox, "Mandatory");
        m_isMandatoryCheckBox.Margin = Padding.Empty;
        // PropertyEditor_Changed re-applies the type rules, which would clear this box while a
        // property is loaded and the previous property's type is still selected.
        m_isMandatoryCheckBox.CheckedChanged += (_, _) => UpdatePropertyEditorButtonState();
        // Read-only and Mandatory share one row. The row carries the 12-pixel bottom gap, since
        // neither check box keeps a bottom margin.
        FlowLayoutPanel flagsRow = CreateButtonRow(m_isReadOnlyPropertyCheckBox, m_isMandatoryCheckBox);
        flagsRow.Margin = new Padding(0, 0, 0, 12);
        AddFormRow(editor, null, flagsRow);

        ConfigurePropertyEditorLabel(m_propertyListLabel, "List:");
        ConfigureFieldComboBox(m_propertyListComboBox, "Property list", 260);
        // With OwnerDrawFixed, each item in the list combo is painted by
        // PropertyListComboBox_DrawItem.
        m_propertyListComboBox.DrawMode = DrawMode.OwnerDrawFixed;
        m_propertyListComboBox.DrawItem += PropertyListComboBox_DrawItem;
        m_propertyListComboBox.SelectedIndexChanged += PropertyEditor_Changed;
        AddFormRow(editor, m_propertyListLabel, m_propertyListComboBox);

        ConfigurePropertyEditorLabel(m_linkedListPropertyLabel, "Linked list based on iProperty:");
        ConfigureFieldTextBox(m_linkedListPropertyTextBox, "Linked list based on iProperty", "The iProperty whose value picks the list.");
        m_linkedListPropertyTextBox.TextChanged += PropertyEditor_Changed;
        AddFormRow(editor, m_linkedListPropertyLabel, m_linkedListPropertyTextBox);

        m_linkedListMappingsListView.View = View.Details;
        m_linkedListMappingsListView.FullRowSelect = true;
        m_linkedListMappingsListView.MultiSelect = false;
        // HideSelection false keeps the selected mapping highlighted while focus is on the buttons
        // beside it.
        m_linkedListMappingsListView.HideSelection = false;
        m_linkedListMappingsListView.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        m_linkedListMappingsListView.Columns.Add("Property value", 200);
        m_linkedListMappingsListView.Columns.Add("List", 200);
        m_linkedListMappingsListView.Dock = DockStyle.Fill;
        m_linkedListMappingsListView.Margin = new Padding(0, 0, 8, 0);
        m_linkedListMappingsListView.AccessibleName = "Linked list mappings";
        m_linkedListMappingsListView.SelectedIndexChanged += LinkedListMappingsListView_SelectedIndexChanged;
        ConfigureSecondaryButton(m_addLinkedListMappingButton, "Add...", "Add mapping", "Adds a property value to list mapping.");
        m_addLinkedListMappingButton.Click += AddLinkedListMappingButton_Click;
        ConfigureSecondaryButton(m_editLinkedListMappingButton, "Edit...", "Edit mapping", "Edits the selected mapping.");
        m_editLinkedListMappingButton.Click += EditLinkedListMappingButton_Click;
        ConfigureSecondaryButton(m_deleteLinkedListMappingButton, "Delete", "Delete mapping", "Deletes the selected mapping.");
        m_deleteLinkedListMappingButton.Click += DeleteLinkedListMappingButton_Click;
        FlowLayoutPanel mappingButtons = CreateButtonColumn(m_addLinkedListMappingButton, m_editLinkedListMappingButton, m_deleteLinkedListMappingButton);
        TableLayoutPanel mappingsRow = CreateFillRow(m_linkedListMappingsListView, mappingButtons);
        // The row gets a fixed height of 100 pixels instead of auto-sizing. Its one percent-sized
        // row makes the list view fill that height.
        mappingsRow.Height = 100;
        mappingsRow.AutoSize = false;
        mappingsRow.Margin = new Padding(0, 0, 0, 12);
        mappingsRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        Label mappingsLabel = CreateCaptionLabel("Mappings:");
        // The top anchor keeps the caption level with the top of the taller list view rather than
        // centred beside it.
        mappingsLabel.Anchor = AnchorStyles.Left | AnchorStyles.Top;
        AddFormRow(editor, mappingsLabel, mappingsRow);

        // Hide rule: a source (index 0 an iProperty, index 1 "Special"), then the iProperty name or
        // the special sub-type, the operator and the value. UpdateHideRuleControls shows the
        // controls that belong to the source.
        ConfigureFieldComboBox(m_hideIfSourceTypeComboBox, "Hide rule source", 120);
        m_hideIfSourceTypeComboBox.Items.AddRange(["iProperty", "Special"]);
        m_hideIfSourceTypeComboBox.SelectedIndex = 0;
        m_hideIfSourceTypeComboBox.Margin = new Padding(0, 0, 12, 0);
        // UpdateHideRuleControls runs before PropertyEditor_Changed, so the controls for the new
        // source are in place when the change is handled.
        m_hideIfSourceTypeComboBox.SelectedIndexChanged += (sender, e) =>
        {
            UpdateHideRuleControls();
            PropertyEditor_Changed(sender, e);
        };
        ConfigurePropertyEditorLabel(m_hideRuleNameLabel, "iProperty:");
        // The 4-pixel top margin moves the label's text down within the flow row that holds the
        // combo and the text box.
        m_hideRuleNameLabel.Margin = new Padding(0, 4, 8, 0);
        m_hideIfPropertyNameTextBox.Width = 220;
        m_hideIfPropertyNameTextBox.Margin = Padding.Empty;
        m_hideIfPropertyNameTextBox.AccessibleName = "Hide rule iProperty";
        m_hideIfPropertyNameTextBox.TextChanged += PropertyEditor_Changed;
        FlowLayoutPanel hideSourceRow = CreateButtonRow(m_hideIfSourceTypeComboBox, m_hideRuleNameLabel, m_hideIfPropertyNameTextBox);
        hideSourceRow.Margin = new Padding(0, 0, 0, 8);
        AddFormRow(editor, CreateCaptionLabel("Hide rule:"), hideSourceRow);

        ConfigurePropertyEditorLabel(m_hideIfValueLabel, "Condition:");
        ConfigureFieldComboBox(m_hideIfOperatorComboBox, "Hide rule operator", 80);
        m_hideIfOperatorComboBox.Items.AddRange(["Is", "Is not"]);
        m_hideIfOperatorComboBox.SelectedIndex = 0;
        m_hideIfOperatorComboBox.Margin = new Padding(0, 0, 12, 0);
        m_hideIfOperatorComboBox.SelectedIndexChanged += PropertyEditor_Changed;
        m_hideIfValueTextBox.Width = 220;
        m_hideIfValueTextBox.Margin = Padding.Empty;
        m_hideIfValueTextBox.AccessibleName = "Hide rule value";
        m_hideIfValueTextBox.TextChanged += PropertyEditor_Changed;
        ConfigureFieldComboBox(m_hideIfSubTypeValueComboBox, "Hide rule special sub-type", 220);
        m_hideIfSubTypeValueComboBox.Items.AddRange(["Sheet metal", "Weldment assembly", "Content Center part"]);
        m_hideIfSubTypeValueComboBox.SelectedIndex = 0;
        m_hideIfSubTypeValueComboBox.Margin = Padding.Empty;
        // The sub-type combo starts hidden to match the iProperty source selected above. It shares
        // a flow row with the value text box.
        m_hideIfSubTypeValueComboBox.Visible = false;
        m_hideIfSubTypeValueComboBox.SelectedIndexChanged += PropertyEditor_Changed;
        FlowLayoutPanel hideValueRow = CreateButtonRow(m_hideIfOperatorComboBox, m_hideIfValueTextBox, m_hideIfSubTypeValueComboBox);
        hideValueRow.Margin = new Padding(0, 0, 0, 8);
        AddFormRow(editor, m_hideIfValueLabel, hideValueRow);

        ConfigureSecondaryButton(m_clearHideRuleButton, "Clear hide rule", "Clear hide rule", "Removes the hide rule of this property.");
        m_clearHideRuleButton.Margin = new Padding(0, 0, 8, 0);
        m_clearHideRuleButton.Click += ClearHideRuleButton_Click;
        ConfigureSecondaryButton(m_testHideRuleButton, "Test hide rule", "Test hide rule", "Tests the hide rule on the active document.");
        m_testHideRuleButton.Margin = Padding.Empty;
        m_testHideRuleButton.Click += TestHideRuleButton_Click;
        FlowLayoutPanel hideButtonsRow = CreateButtonRow(m_clearHideRuleButton, m_testHideRuleButton);
        hideButtonsRow.Margin = new Padding(0, 0, 0, 12);
        AddFormRow(editor, null, hideButtonsRow);

        ConfigureFieldTextBox(m_propertyTooltipTextBox, "Tooltip", "The tooltip shown for this property on the property panel.");
        m_propertyTooltipTextBox.TextChanged += PropertyEditor_Changed;
        AddFormRow(editor, CreateCaptionLabel("Tooltip:"), m_propertyTooltipTextBox);

        ConfigureEditorButtons(m_savePropertyButton, SavePropertyButton_Click, m_cancelPropertyButton, CancelPropertyButton_Click);
        m_propertyEditorGroupBox.Controls.Add(editor);
        // The button strip is added after the Fill-docked editor, so it is docked first and takes
        // the bottom 36 pixels, and the editor fills the rest. Swapping the two adds would put the
        // strip under the editor.
        m_propertyEditorGroupBox.Controls.Add(CreateEditorButtonStrip(m_cancelPropertyButton, m_savePropertyButton));
        m_propertiesSplitContainer.Panel2.Controls.Add(m_propertyEditorGroupBox);

        // CreateHeaderedPage puts the bold Properties header above the split container.
        m_propertiesTabPage.Controls.Add(CreateHeaderedPage(m_propertiesHeaderLabel, m_propertiesSplitContainer));
    }

    /// <summary>
    /// Built like the Properties page, with the list column on the left and the List Definition
    /// editor on the right. Here the Values row is made percent-high, so the values list grows with
    /// the dialog.
    /// </summary>
    private void InitializeListsPage()
    {
        ConfigureHeaderLabel(m_listsHeaderLabel, "Lists");

        m_listsSplitContainer.Dock = DockStyle.Fill;
        m_listsSplitContainer.FixedPanel = FixedPanel.Panel1;
        m_listsSplitContainer.Margin = Padding.Empty;
        m_listsSplitContainer.Panel1.Padding = new Padding(0, 0, 12, 0);
        ApplySplitterDefaultsWhenShown(m_listsSplitContainer);

        // Left: move buttons, lists and the add button.
        ConfigureArrowButton(m_moveListUpButton, "Move list up", MoveListUpButton_Click);
        ConfigureArrowButton(m_moveListDownButton, "Move list down", MoveListDownButton_Click);

        m_listsListBox.Dock = DockStyle.Fill;
        m_listsListBox.IntegralHeight = false;
        m_listsListBox.AccessibleName = "Lists";
        m_listsListBox.SelectedIndexChanged += ListsListBox_SelectedIndexChanged;
        m_listsListBox.MouseDown += ListsListBox_MouseDown;
        // The lists menu has only Delete and no Opening handler.
        m_deleteListMenuItem.Click += DeleteListMenuItem_Click;
        m_listsListContextMenu.Items.Add(m_deleteListMenuItem);
        m_listsListBox.ContextMenuStrip = m_listsListContextMenu;

        m_addListButton.Text = "+ (add list)";
        m_addListButton.AutoSize = true;
        m_addListButton.Margin = new Padding(0, 6, 0, 0);
        m_addListButton.Click += AddListButton_Click;

        m_listsSplitContainer.Panel1.Controls.Add(CreateListColumn(m_listsListBox, m_addListButton, m_moveListUpButton, m_moveListDownButton));

        // Right: the list editor.
        m_listEditorGroupBox.Dock = DockStyle.Fill;
        m_listEditorGroupBox.Text = "List Definition";
        m_listEditorGroupBox.Padding = new Padding(8);

        TableLayoutPanel editor = CreateFormTable(2);
        // This editor table has no AutoScroll; the Values row absorbs changes in height instead.
        editor.Dock = DockStyle.Fill;
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        ConfigurePropertyEditorLabel(m_listNameLabel, "Name:");
        ConfigureFieldTextBox(m_listNameTextBox, "List name", "The name of the list.");
        m_listNameTextBox.TextChanged += ListEditor_Changed;
        AddFormRow(editor, m_listNameLabel, m_listNameTextBox);

        ConfigureCheckBox(m_listOnlyCheckBox, "List only (no other values allowed)");
        m_listOnlyCheckBox.Margin = new Padding(0, 0, 16, 0);
        m_listOnlyCheckBox.CheckedChanged += ListEditor_Changed;
        ConfigureCheckBox(m_allowBlankCheckBox, "Allow blank");
        m_allowBlankCheckBox.Margin = Padding.Empty;
        m_allowBlankCheckBox.CheckedChanged += ListEditor_Changed;
        FlowLayoutPanel flagsRow = CreateButtonRow(m_listOnlyCheckBox, m_allowBlankCheckBox);
        flagsRow.Margin = new Padding(0, 0, 0, 12);
        AddFormRow(editor, null, flagsRow);

        ConfigurePropertyEditorLabel(m_listValuesLabel, "Values:");
        m_listValuesLabel.Anchor = AnchorStyles.Left | AnchorStyles.Top;
        m_listValuesListBox.Dock = DockStyle.Fill;
        m_listValuesListBox.IntegralHeight = false;
        // MultiExtended lets Shift and Ctrl select several values at once.
        m_listValuesListBox.SelectionMode = SelectionMode.MultiExtended;
        m_listValuesListBox.FormattingEnabled = true;
        m_listValuesListBox.Margin = new Padding(0, 0, 8, 0);
        m_listValuesListBox.AccessibleName = "List values";
        m_listValuesListBox.Format += ListValuesListBox_Format;
        m_listValuesListBox.SelectedIndexChanged += ListValuesListBox_SelectedIndexChanged;
        m_listValuesListBox.KeyDown += ListValuesListBox_KeyDown;
        // The menu items reuse the buttons' click handlers, so a menu item and its button run the
        // same code.
        m_addListValueMenuItem.Click += AddListValueButton_Click;
        m_editListValueMenuItem.Click += EditListValueButton_Click;
        m_deleteListValueMenuItem.Click += DeleteListValueButton_Click;
        m_listValuesContextMenu.Items.Add(m_addListValueMenuItem);
        m_listValuesContextMenu.Items.Add(m_editListValueMenuItem);
        m_listValuesContextMenu.Items.Add(m_deleteListValueMenuItem);
        m_listValuesContextMenu.Opening += ListValuesContextMenu_Opening;
        m_listValuesListBox.ContextMenuStrip = m_listValuesContextMenu;

        ConfigureArrowButton(m_moveListValueUpButton, "Move value up", MoveListValueUpButton_Click);
        ConfigureArrowButton(m_moveListValueDownButton, "Move value down", MoveListValueDownButton_Click);
        ConfigureSecondaryButton(m_addListValueButton, "Add...", "Add values", "Adds values, one per line.");
        m_addListValueButton.Click += AddListValueButton_Click;
        ConfigureSecondaryButton(m_editListValueButton, "Edit...", "Edit values", "Edits the selected values.");
        m_editListValueButton.Click += EditListValueButton_Click;
        ConfigureSecondaryButton(m_deleteListValueButton, "Delete", "Delete values", "Deletes the selected values.");
        m_deleteListValueButton.Click += DeleteListValueButton_Click;
        // The move, add, edit and delete buttons stack top-down beside the values list.
        // CreateButtonColumn overwrites each one's margin with a 4-pixel bottom gap.
        FlowLayoutPanel valueButtons = CreateButtonColumn(m_moveListValueUpButton, m_moveListValueDownButton, m_addListValueButton, m_editListValueButton, m_deleteListValueButton);
        TableLayoutPanel valuesRow = CreateFillRow(m_listValuesListBox, valueButtons);
        valuesRow.Dock = DockStyle.Fill;
        valuesRow.AutoSize = false;
        valuesRow.Margin = new Padding(0, 0, 0, 12);
        valuesRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        int valuesRowIndex = AddFormRow(editor, m_listValuesLabel, valuesRow);
        // AddFormRow always adds an AutoSize row. Its returned index is used to make this one row
        // 100 percent, so it takes all the height left by the auto-sized rows.
        editor.RowStyles[valuesRowIndex].SizeType = SizeType.Percent;
        editor.RowStyles[valuesRowIndex].Height = 100f;

        ConfigureCheckBox(m_listValueCategoryCheckBox, "Category (the selected values are headings)");
        m_listValueCategoryCheckBox.Enabled = false;
        m_listValueCategoryCheckBox.CheckedChanged += ListValueCategoryCheckBox_CheckedChanged;
        AddFormRow(editor, null, m_listValueCategoryCheckBox);

        ConfigurePropertyEditorLabel(m_listValueSubItemToLabel, "Sub-item of:");
        ConfigureFieldComboBox(m_listValueSubItemToComboBox, "Sub-item of category", 260);
        m_listValueSubItemToComboBox.Enabled = false;
        m_listValueSubItemToComboBox.SelectedIndexChanged += ListValueSubItemToComboBox_SelectedIndexChanged;
        AddFormRow(editor, m_listValueSubItemToLabel, m_listValueSubItemToComboBox);

        ConfigureEditorButtons(m_saveListButton, SaveListButton_Click, m_cancelListButton, CancelListButton_Click);
        m_listEditorGroupBox.Controls.Add(editor);
        // Added after the editor, the strip is docked first and takes the bottom, as on the
        // Properties page.
        m_listEditorGroupBox.Controls.Add(CreateEditorButtonStrip(m_cancelListButton, m_saveListButton));
        m_listsSplitContainer.Panel2.Controls.Add(m_listEditorGroupBox);

        m_listsTabPage.Controls.Add(CreateHeaderedPage(m_listsHeaderLabel, m_listsSplitContainer));
    }

    /// <summary>
    /// The Categories and Groups tabs share this page and its one DocCategoryControl; ShowTab
    /// switches the control's display mode.
    /// </summary>
    private void InitializeDocCategoryPage()
    {
        m_docCategoryControl.Dock = DockStyle.Fill;
        m_docCategoryControl.Margin = Padding.Empty;
        // These eight move buttons belong to DocCategoryControl. Only EditorArrowButton_Paint is
        // attached here, the same Paint handler ConfigureArrowButton gives the dialog's own arrow
        // buttons.
        foreach (Button button in new[]
        {
            m_docCategoryControl.MoveCategoryUpButton,
            m_docCategoryControl.MoveCategoryDownButton,
            m_docCategoryControl.MoveGroupUpButton,
            m_docCategoryControl.MoveGroupDownButton,
            m_docCategoryControl.MoveGroupPropertyUpButton,
            m_docCategoryControl.MoveGroupPropertyDownButton,
            m_docCategoryControl.MoveCategoryGroupUpButton,
            m_docCategoryControl.MoveCategoryGroupDownButton,
        })
        {
            button.Paint += EditorArrowButton_Paint;
        }

        m_docCategoryTabPage.Controls.Add(m_docCategoryControl);
    }

    /// <summary>
    /// Everything on this page sits in m_otherLayout, which UpdateHoverThicknessLicenceGate
    /// disables without a licence that allows Hover and Thickness.
    /// </summary>
    private void InitializeOtherPage()
    {
        m_otherTabPage.AutoScroll = true;

        // Two columns, with captions auto-sized and values in the rest. Dock Top with AutoSize
        // keeps the table at content height for the page's AutoScroll.
        m_otherLayout.Dock = DockStyle.Top;
        m_otherLayout.AutoSize = true;
        m_otherLayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        m_otherLayout.ColumnCount = 2;
        m_otherLayout.Margin = Padding.Empty;
        m_otherLayout.Padding = Padding.Empty;
        m_otherLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        m_otherLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        // AddSectionRow looks at RowCount at the moment of the call, so the first heading gets no
        // top margin and each later heading gets 12.
        AddSectionRow(m_otherLayout, "Hover tooltip");
        ConfigureCheckBox(m_hoverShowThumbnailCheckBox, "Show thumbnail");
        AddFormRow(m_otherLayout, null, m_hoverShowThumbnailCheckBox);
        ConfigureNumberTextBox(m_hoverTooltipOpacityTextBox, "Hover tooltip opacity");
        // ConfigureNumberTextBox sets only width, anchor, margin and name. The 75-100 range
        // appears in the caption text alone.
        AddFormRow(m_otherLayout, CreateCaptionLabel("Opacity (75-100 %):"), m_hoverTooltipOpacityTextBox);
        ConfigureFieldComboBox(m_hoverPropertyGroupComboBox, "Hover tooltip property group", 260);
        AddFormRow(m_otherLayout, CreateCaptionLabel("Property group:"), m_hoverPropertyGroupComboBox);

        AddSectionRow(m_otherLayout, "Thickness tooltip");
        ConfigureCheckBox(m_thicknessShowRayCheckBox, "Show the orange attack ray");
        AddFormRow(m_otherLayout, null, m_thicknessShowRayCheckBox);
        ConfigureNumberTextBox(m_thicknessRayLengthTextBox, "Thickness ray length");
        AddFormRow(m_otherLayout, CreateCaptionLabel("Ray length (mm):"), m_thicknessRayLengthTextBox);
        ConfigureCheckBox(m_thicknessShowThumbnailCheckBox, "Show thumbnail");
        AddFormRow(m_otherLayout, null, m_thicknessShowThumbnailCheckBox);
        ConfigureNumberTextBox(m_thicknessTooltipOpacityTextBox, "Thickness tooltip opacity");
        AddFormRow(m_otherLayout, CreateCaptionLabel("Opacity (75-100 %):"), m_thicknessTooltipOpacityTextBox);
        ConfigureFieldComboBox(m_thicknessTooltipGroupComboBox, "Thickness tooltip property group", 260);
        AddFormRow(m_otherLayout, CreateCaptionLabel("Property group:"), m_thicknessTooltipGroupComboBox);

        AddSectionRow(m_otherLayout, "Mass");
        ConfigureFieldComboBox(m_massUnitComboBox, "Mass unit", 160);
        ConfigureFieldComboBox(m_massPrecisionComboBox, "Mass precision", 160);
        // The unit and precision combos are set up before PopulateMassDisplayOptions fills them,
        // and their rows are added after.
        PopulateMassDisplayOptions();
        AddFormRow(m_otherLayout, CreateCaptionLabel("Unit:"), m_massUnitComboBox);
        AddFormRow(m_otherLayout, CreateCaptionLabel("Precision:"), m_massPrecisionComboBox);

        m_otherTabPage.Controls.Add(m_otherLayout);
    }

    /// <summary>
    /// The bottom strip: the build information on the left, Help, OK, Cancel and Apply on the
    /// right. OK and Apply close or stay through SaveConfiguration, so only Cancel has a
    /// DialogResult.
    /// </summary>
    private TableLayoutPanel CreateButtonStrip()
    {
        TableLayoutPanel strip = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 5,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = new Padding(0, 12, 0, 12),
        };
        // Column 0 takes all spare width, pushing the four auto-sized button columns to the right
        // edge.
        strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        for (int column = 1; column < 5; column++)
        {
            strip.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        }
        strip.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        // A new label is stored in the field each time the strip is built. Its text is left empty
        // here.
        m_buildInfoLabel = new Label
        {
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = Padding.Empty,
        };

        ConfigureStripButton(m_helpButton, "Help", "Help", "Opens the help page.");
        // A 24-pixel right margin sets Help apart from OK, Cancel and Apply, which are 8 pixels
        // apart.
        m_helpButton.Margin = new Padding(0, 0, 24, 0);
        m_helpButton.Click += HelpButton_Click;
        ConfigureStripButton(m_okButton, "OK", "OK", "Saves the configuration and closes the dialog.");
        m_okButton.Click += OkButton_Click;
        ConfigureStripButton(m_cancelButton, "Cancel", "Cancel", "Closes the dialog without saving.");
        m_cancelButton.DialogResult = DialogResult.Cancel;
        ConfigureStripButton(m_applyButton, "Apply", "Apply", "Saves the configuration and keeps the dialog open.");
        // Apply is the rightmost button, so it has no right margin and sits flush with the edge.
        m_applyButton.Margin = Padding.Empty;
        m_applyButton.Click += ApplyButton_Click;

        strip.Controls.Add(m_buildInfoLabel, 0, 0);
        strip.Controls.Add(m_helpButton, 1, 0);
        strip.Controls.Add(m_okButton, 2, 0);
        strip.Controls.Add(m_cancelButton, 3, 0);
        strip.Controls.Add(m_applyButton, 4, 0);
        return strip;
    }

    /// <summary>
    /// The Properties and Lists pages are hidden when OnShown runs EnsurePropertiesSplitterDistance,
    /// so each splitter gets the same default distance and minimum sizes the first time its page is
    /// laid out wide enough.
    /// </summary>
    private static void ApplySplitterDefaultsWhenShown(SplitContainer container)
    {
        // The variable is declared before the lambda so the lambda can remove itself after its one
        // successful run.
        EventHandler? handler = null;
        handler = (_, _) =>
        {
            // This is the largest splitter distance that still leaves Panel2 its minimum width
            // after the splitter bar is subtracted.
            int maximumSplitDistance = container.ClientSize.Width - PropertiesPanel2MinSize - container.SplitterWidth;
            // While the container is hidden or too narrow for both minimums, the handler stays
            // attached and waits for the next size change.
            if (!container.Visible || maximumSplitDistance < PropertiesPanel1MinSize)
            {
                return;
            }

            // The handler is removed first, so the defaults are applied once and later user drags
            // or resizes are not reset.
            container.SizeChanged -= handler;
            // Clamp keeps the default distance between PropertiesPanel1MinSize and the maximum
            // above. A container narrower than the default therefore gets the largest distance
            // that fits, not an out-of-range value.
            container.SplitterDistance = Math.Clamp(PropertiesSplitterDefaultDistance, PropertiesPanel1MinSize, maximumSplitDistance);
            // The minimum sizes are set only once the container is wide enough for both and the
            // distance already lies between them.
            container.Panel1MinSize = PropertiesPanel1MinSize;
            container.Panel2MinSize = PropertiesPanel2MinSize;
        };
        container.SizeChanged += handler;
    }

    /// <summary>
    /// Adds an 88 by 28 minimum size and a right anchor to the secondary-button setup, so the strip
    /// buttons share a minimum size and sit at the right of their cells.
    /// </summary>
    private void ConfigureStripButton(Button button, string text, string accessibleName, string accessibleDescription)
    {
        ConfigureSecondaryButton(button, text, accessibleName, accessibleDescription);
        button.MinimumSize = new Size(88, 28);
        button.Anchor = AnchorStyles.Right;
        button.Margin = new Padding(0, 0, 8, 0);
    }

    /// <summary>
    /// Arrow buttons are square, flat and 28 pixels, with no text. EditorArrowButton_Paint paints
    /// them, the tooltip repeats the accessible name, and they start disabled.
    /// </summary>
    private void ConfigureArrowButton(Button button, string accessibleName, EventHandler click)
    {
        button.Size = new Size(28, 28);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.AccessibleName = accessibleName;
        button.Enabled = false;
        button.Click += click;
        button.Paint += EditorArrowButton_Paint;
        m_dialogToolTip.SetToolTip(button, accessibleName);
    }

    /// <summary>
    /// Save and Cancel start disabled. The 8-pixel right margin on Cancel separates it from Save.
    /// </summary>
    private static void ConfigureEditorButtons(Button saveButton, EventHandler saveClick, Button cancelButton, EventHandler cancelClick)
    {
        cancelButton.Text = "Cancel";
        cancelButton.AutoSize = true;
        cancelButton.Enabled = false;
        cancelButton.Margin = new Padding(0, 0, 8, 0);
        cancelButton.Click += cancelClick;

        saveButton.Text = "Save";
        saveButton.AutoSize = true;
        saveButton.Enabled = false;
        saveButton.Margin = Padding.Empty;
        saveButton.Click += saveClick;
    }

    /// <summary>
    /// Cancel and Save at the bottom right of an editor group, as DocCategoryControl has them.
    /// </summary>
    private static Panel CreateEditorButtonStrip(Button cancelButton, Button saveButton)
    {
        // Docked at the bottom, 36 pixels high; 4 pixels of padding above and below leave 28 for
        // the buttons.
        Panel buttonPanel = new Panel { Dock = DockStyle.Bottom, Height = 36 };
        TableLayoutPanel buttons = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Padding = new Padding(0, 4, 0, 4),
        };
        // Column 0 takes the spare width, so Cancel and then Save sit at the right edge.
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttons.Controls.Add(cancelButton, 1, 0);
        buttons.Controls.Add(saveButton, 2, 0);
        buttonPanel.Controls.Add(buttons);
        return buttonPanel;
    }

    /// <summary>
    /// A list with its move buttons on the left and its add button below, as the category list of
    /// DocCategoryControl.
    /// </summary>
    private static TableLayoutPanel CreateListColumn(ListBox listBox, Button addButton, Button moveUpButton, Button moveDownButton)
    {
        TableLayoutPanel column = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Padding = Padding.Empty,
            Margin = Padding.Empty,
        };
        column.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        column.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        column.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        column.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        FlowLayoutPanel moveButtons = CreateButtonColumn(moveUpButton, moveDownButton);
        // The top anchor keeps the buttons at the top of their two-row cell instead of centring
        // them.
        moveButtons.Anchor = AnchorStyles.Top;
        moveButtons.Margin = new Padding(0, 0, 12, 0);

        column.Controls.Add(moveButtons, 0, 0);
        column.Controls.Add(listBox, 1, 0);
        // The move buttons span both rows. The list fills row 0 and the add button sits under it
        // in row 1.
        column.SetRowSpan(moveButtons, 2);
        column.Controls.Add(addButton, 1, 1);
        return column;
    }

    /// <summary>
    /// A bold header above a control that fills the rest of the page.
    /// </summary>
    private static TableLayoutPanel CreateHeaderedPage(Label headerLabel, Control content)
    {
        TableLayoutPanel layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = Padding.Empty,
            Margin = Padding.Empty,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.Controls.Add(headerLabel, 0, 0);
        layout.Controls.Add(content, 0, 1);
        return layout;
    }

    private static void ConfigureHeaderLabel(Label label, string text)
    {
        label.AutoSize = true;
        label.Text = text;
        label.Margin = new Padding(0, 0, 0, 6);
        // Each call creates a new bold Font, taking family and size from the system default font.
        label.Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold);
    }

    private static TableLayoutPanel CreateFormTable(int columnCount)
    {
        // RowCount starts at 0 so that AddFormRow can read RowCount as the next free row index.
        return new TableLayoutPanel
        {
            ColumnCount = columnCount,
            RowCount = 0,
            Padding = Padding.Empty,
            Margin = Padding.Empty,
        };
    }

    /// <summary>
    /// Adds an auto-sized row: the label (if any) in the first column and the controls from the
    /// second column on; the last control spans the columns left over. Returns the row index.
    /// </summary>
    private static int AddFormRow(TableLayoutPanel layout, Control? label, params Control[] controls)
    {
        // Each call reads RowCount as the new row's index and then raises it by one. The index
        // stays correct only while rows are added through these methods.
        int row = layout.RowCount;
        layout.RowCount = row + 1;
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        if (label != null)
        {
            layout.Controls.Add(label, 0, row);
        }

        // Controls always start in column 1, even with no label, so they line up under the fields
        // of labelled rows.
        int column = 1;
        foreach (Control control in controls)
        {
            layout.Controls.Add(control, column, row);
            column++;
        }

        // Example in a three-column table: with a label and one control, the control goes in
        // column 1, column becomes 2, and the span is 3 − 2 + 1 = 2. With two controls, column
        // ends at 3, so no span is set.
        if (controls.Length > 0 && column < layout.ColumnCount)
        {
            layout.SetColumnSpan(controls[controls.Length - 1], layout.ColumnCount - column + 1);
        }

        return row;
    }

    /// <summary>
    /// One control spanning the whole row.
    /// </summary>
    private static int AddFormRow(TableLayoutPanel layout, Control control)
    {
        int row = layout.RowCount;
        layout.RowCount = row + 1;
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(control, 0, row);
        // Math.Max makes the span at least one column, even when ColumnCount is 0.
        layout.SetColumnSpan(control, Math.Max(1, layout.ColumnCount));
        return row;
    }

    private static void AddSectionRow(TableLayoutPanel layout, string text)
    {
        Label sectionLabel = new Label();
        ConfigureHeaderLabel(sectionLabel, text);
        // The first row of a table gets no top gap; later headings get 12 pixels above them to
        // separate the sections.
        sectionLabel.Margin = new Padding(0, layout.RowCount == 0 ? 0 : 12, 0, 8);
        AddFormRow(layout, sectionLabel);
    }

    private static Label CreateCaptionLabel(string text)
    {
        Label label = new Label();
        ConfigurePropertyEditorLabel(label, text);
        return label;
    }

    private static void ConfigureFieldTextBox(TextBox textBox, string accessibleName, string accessibleDescription)
    {
        // Dock Fill stretches the text box across its cell, including any columns it spans.
        textBox.Dock = DockStyle.Fill;
        textBox.Margin = new Padding(0, 0, 0, 12);
        textBox.AccessibleName = accessibleName;
        textBox.AccessibleDescription = accessibleDescription;
    }

    private static void ConfigureNumberTextBox(TextBox textBox, string accessibleName)
    {
        textBox.Width = 80;
        textBox.Anchor = AnchorStyles.Left;
        textBox.Margin = new Padding(0, 0, 0, 12);
        textBox.AccessibleName = accessibleName;
    }

    private static void ConfigureFieldComboBox(ComboBox comboBox, string accessibleName, int width)
    {
        // DropDownList allows only choices from the list, not typed text.
        comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        comboBox.Width = width;
        comboBox.Anchor = AnchorStyles.Left;
        comboBox.Margin = new Padding(0, 0, 0, 12);
        comboBox.AccessibleName = accessibleName;
    }

    private static void ConfigureCheckBox(CheckBox checkBox, string text)
    {
        checkBox.AutoSize = true;
        checkBox.Text = text;
        checkBox.Anchor = AnchorStyles.Left;
        checkBox.Margin = new Padding(0, 0, 0, 12);
    }

    private static FlowLayoutPanel CreateButtonRow(params Control[] controls)
    {
        // WrapContents false keeps the row on one line, and the panel auto-sizes to fit its
        // controls.
        FlowLayoutPanel row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Anchor = AnchorStyles.Left,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        row.Controls.AddRange(controls);
        return row;
    }

    private static FlowLayoutPanel CreateButtonColumn(params Control[] controls)
    {
        FlowLayoutPanel column = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        foreach (Control control in controls)
        {
            // Each control's margin is replaced with a 4-pixel bottom gap, overwriting any margin
            // set before.
            control.Margin = new Padding(0, 0, 0, 4);
            column.Controls.Add(control);
        }
        return column;
    }

    /// <summary>
    /// A control that takes the width left over by the controls after it.
    /// </summary>
    private static TableLayoutPanel CreateFillRow(Control fill, params Control[] rest)
    {
        TableLayoutPanel row = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1 + rest.Length,
            RowCount = 1,
            Margin = new Padding(0, 0, 0, 12),
            Padding = Padding.Empty,
        };
        // Only column 0 is percent-sized, so the fill control gets whatever width the auto-sized
        // controls leave. For example, one 120-pixel check box in a 500-pixel row leaves about
        // 380, less margins.
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        row.Controls.Add(fill, 0, 0);
        for (int i = 0; i < rest.Length; i++)
        {
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.Controls.Add(rest[i], i + 1, 0);
        }
        return row;
    }
}
