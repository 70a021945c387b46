/*
 * Builds the settings page that lists the configured iLogic ribbon buttons and edits one of them
 * at a time. The page loads the rules from the configuration file at m_configPath into m_rows, an
 * in-memory list that the list box mirrors item for item. Selecting a list item copies that row
 * into the editor controls. "Save rule" writes the editor back into the row. The host's call to
 * Save writes every row to disk, and only when the result differs from what is already stored.
 * Browse folders are shared across instances through static fields and kept in the current user's
 * registry between sessions.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using PropertyTools.Configuration;
using PropertyTools.Modules;

namespace ILogicModule.UI
{
    /// <summary>
    /// Settings page for the iLogic module, hosted through IModuleSettingsPage. The list on the
    /// left drives what the editor on the right shows. Nothing reaches the configuration file until
    /// Save is called.
    /// </summary>
    internal sealed class ILogicSettingsPage : UserControl, IModuleSettingsPage
    {
        /// <summary>
        /// Minimum width of the rule list panel. ApplySplitterDistance also uses it as the smallest
        /// splitter position it will set.
        /// </summary>
        private const int ListPanelMinSize = 160;
        private const int EditorPanelMinSize = 380;
        private const int SplitterDefaultDistance = 190;
        /// <summary>
        /// Key under HKEY_CURRENT_USER that holds the two last-used browse folders named by the
        /// value-name constants below.
        /// </summary>
        private const string RegistryRootPath = @"Software\Autodesk\InventorConfig\PropertyExtensions\iLogicModule";
        private const string LastRuleFileDirectoryValueName = "LastRuleFileDirectory";
        private const string LastIconFileDirectoryValueName = "LastIconFileDirectory";

        /// <summary>
        /// Static, so every page instance in the process shares the last rule and icon folders. The
        /// registry is read only while both are still empty.
        /// </summary>
        private static string s_lastRuleFileDirectory = string.Empty;
        private static string s_lastIconFileDirectory = string.Empty;
        /// <summary>
        /// Path of the configuration file. Its folder is also the base for resolving relative rule
        /// and icon paths in the file dialogs.
        /// </summary>
        private readonly string m_configPath;
        /// <summary>
        /// Editable copies of the rules, in display order. Index i here always matches item i in
        /// m_ruleListBox, because every change to the list is followed by RefreshRuleList or
        /// RefreshRuleListItem.
        /// </summary>
        private readonly List<RuleRowData> m_rows = new List<RuleRowData>();
        private readonly ListBox m_ruleListBox          = new ListBox();
        private readonly Button m_addRuleButton          = new Button();
        private readonly Button m_moveRuleUpButton       = new Button();
        private readonly Button m_moveRuleDownButton     = new Button();
        private readonly ContextMenuStrip m_ruleContextMenu = new ContextMenuStrip();
        private readonly ToolStripMenuItem m_deleteRuleMenuItem = new ToolStripMenuItem("Delete rule");
        private readonly GroupBox m_ruleEditorGroupBox    = new GroupBox();
        private readonly TextBox m_ruleNameTextBox         = new TextBox();
        private readonly TextBox m_ruleTooltipTextBox      = new TextBox();
        private readonly TextBox m_ruleFileTextBox         = new TextBox();
        private readonly TextBox m_ruleIconTextBox         = new TextBox();
        private readonly CheckBox m_enableForPartCheckBox        = new CheckBox();
        private readonly CheckBox m_enableForSheetMetalCheckBox  = new CheckBox();
        private readonly CheckBox m_enableForAssemblyCheckBox    = new CheckBox();
        private readonly CheckBox m_enableForDrawingCheckBox     = new CheckBox();
        private readonly RadioButton m_largeIconRadio    = new RadioButton();
        private readonly RadioButton m_stdIconRadio      = new RadioButton();
        private readonly CheckBox m_themedIconCheckBox   = new CheckBox();
        private readonly Button m_saveRuleButton         = new Button();
        private readonly Button m_cancelRuleButton       = new Button();
        private readonly CheckBox m_placeInRibbonCheckBox = new CheckBox();
        private readonly ComboBox m_categoryFilterComboBox = new ComboBox();
        private readonly IReadOnlyList<DocumentCategoryDefinition> m_categories;
        /// <summary>
        /// Row the editor currently shows, or -1 when nothing is selected. Save, Cancel and the
        /// enabled state of the editor are all checked against this index and the row count.
        /// </summary>
        private int m_selectedRuleIndex = -1;
        /// <summary>
        /// Set while code fills the editor controls, so that the change events raised by those
        /// assignments are not taken as user edits that enable Save and Cancel.
        /// </summary>
        private bool m_ignoreRuleEvents;
        private SplitContainer m_splitContainer;

        internal ILogicSettingsPage(string configPath, IReadOnlyList<DocumentCategoryDefinition> categories = null)
        {
            m_configPath = configPath;
            // A null category list becomes an empty array, so the combo box later holds only the
            // blank "no filter" entry.
            m_categories = categories ?? Array.Empty<DocumentCategoryDefinition>();
            // Runs before any control exists, so the static browse folders are ready before the
            // first dialog opens.
            LoadPersistedBrowseDirectories();

            // ILogicSettingsPage fills the content area
            Dock = DockStyle.Fill;
            Padding = new Padding(0);

            // Horizontal split: rule list on the left, rule editor on the right
            m_splitContainer = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                Panel1MinSize = ListPanelMinSize,
                FixedPanel = FixedPanel.Panel1,
                Margin = new Padding(0, 0, 0, 12)
            };

            // Left side: column 0 holds the up/down buttons, column 1 holds the list and the add
            // button. The title row spans both columns and the list row takes all the remaining
            // height.
            TableLayoutPanel leftLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                Padding = new Padding(0, 8, 0, 0),
                Margin = Padding.Empty
            };
            leftLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            leftLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            leftLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            leftLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Label rulesTitleLabel = new Label
            {
                AutoSize = true,
                Text = "iLogic Rule Settings",
                Margin = new Padding(0, 0, 0, 6),
                Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold)
            };
            leftLayout.Controls.Add(rulesTitleLabel, 0, 0);
            leftLayout.SetColumnSpan(rulesTitleLabel, 2);

            // The move buttons stack vertically beside the list and span its row and the
            // add-button row, so they stay aligned with the top of the list.
            FlowLayoutPanel moveButtonPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                Anchor = AnchorStyles.Top,
                Margin = new Padding(0, 6, 12, 0)
            };
            // The buttons have no text because RuleSortButton_Paint draws an arrow bitmap centred
            // in the 28 by 28 client area.
            m_moveRuleUpButton.Size = new Size(28, 28);
            m_moveRuleUpButton.Text = string.Empty;
            m_moveRuleUpButton.AccessibleName = "Move rule up";
            m_moveRuleUpButton.Margin = Padding.Empty;
            m_moveRuleDownButton.Size = new Size(28, 28);
            m_moveRuleDownButton.Text = string.Empty;
            m_moveRuleDownButton.AccessibleName = "Move rule down";
            m_moveRuleDownButton.Margin = Padding.Empty;
            m_moveRuleUpButton.Click += MoveRuleUpButton_Click;
            m_moveRuleDownButton.Click += MoveRuleDownButton_Click;
            m_moveRuleUpButton.Paint += RuleSortButton_Paint;
            m_moveRuleDownButton.Paint += RuleSortButton_Paint;
            // Hovering changes the arrow colour, so entering and leaving the button forces a
            // repaint. The paint handler then reads the cursor position.
            m_moveRuleUpButton.MouseEnter += (s, _) => ((Button)s).Invalidate();
            m_moveRuleUpButton.MouseLeave += (s, _) => ((Button)s).Invalidate();
            m_moveRuleDownButton.MouseEnter += (s, _) => ((Button)s).Invalidate();
            m_moveRuleDownButton.MouseLeave += (s, _) => ((Button)s).Invalidate();
            moveButtonPanel.Controls.Add(m_moveRuleUpButton);
            moveButtonPanel.Controls.Add(m_moveRuleDownButton);

            m_ruleListBox.Dock     = DockStyle.Fill;
            m_ruleListBox.IntegralHeight = false;
            m_ruleListBox.Margin   = Padding.Empty;
            m_ruleListBox.AccessibleName        = "iLogic rules";
            m_ruleListBox.AccessibleDescription = "List of configured iLogic rules.";
            m_ruleListBox.SelectedIndexChanged += RuleListBox_SelectedIndexChanged;

            // A right-click first selects the item under the pointer, so the context menu's Delete
            // acts on the row that was clicked.
            m_ruleListBox.MouseDown += RuleListBox_MouseDown;

            m_deleteRuleMenuItem.Click += DeleteRuleMenuItem_Click;
            m_ruleContextMenu.Items.Add(m_deleteRuleMenuItem);
            m_ruleListBox.ContextMenuStrip = m_ruleContextMenu;

            m_addRuleButton.Text = "+ (add rule)";
            m_addRuleButton.AutoSize = true;
            m_addRuleButton.AccessibleName        = "Add rule";
            m_addRuleButton.AccessibleDescription = "Adds a new iLogic rule entry.";
            m_addRuleButton.Click += AddRuleButton_Click;

            // The move buttons sit in column 0 spanning rows 1 and 2; the list and add button
            // share column 1.
            leftLayout.Controls.Add(moveButtonPanel, 0, 1);
            leftLayout.SetRowSpan(moveButtonPanel, 2);
            leftLayout.Controls.Add(m_ruleListBox,    1, 1);
            leftLayout.Controls.Add(m_addRuleButton,  1, 2);
            m_splitContainer.Panel1.Padding = new Padding(0, 0, 12, 0);
            m_splitContainer.Panel1.Controls.Add(leftLayout);

            // Rule editor
            m_splitContainer.Panel2.AutoScroll = true;

            // Editor grid: column 0 holds labels, column 1 holds stretching fields, and column 2
            // holds the browse buttons. Every row is auto-sized and the Save/Cancel panel is
            // docked at the bottom of the group box.
            m_ruleEditorGroupBox.Dock        = DockStyle.Fill;
            m_ruleEditorGroupBox.Text        = "Rule Definition";
            m_ruleEditorGroupBox.Margin      = new Padding(0, 4, 0, 0);
            m_ruleEditorGroupBox.Padding     = new Padding(12);

            TableLayoutPanel editorLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 8,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            editorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            editorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            editorLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            editorLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // Each editor field hooks its change event to RuleEditor_Changed, which enables Save
            // and Cancel once the user edits the selected rule.
            editorLayout.Controls.Add(CreateEditorLabel("Name"), 0, 0);
            m_ruleNameTextBox.Dock = DockStyle.Fill;
            m_ruleNameTextBox.Margin = new Padding(0, 0, 0, 12);
            m_ruleNameTextBox.AccessibleName        = "Rule name";
            m_ruleNameTextBox.AccessibleDescription = "Display name shown on the ribbon button.";
            m_ruleNameTextBox.TextChanged += RuleEditor_Changed;
            editorLayout.Controls.Add(m_ruleNameTextBox, 1, 0);
            editorLayout.SetColumnSpan(m_ruleNameTextBox, 2);

            editorLayout.Controls.Add(CreateEditorLabel("Tooltip"), 0, 1);
            m_ruleTooltipTextBox.Dock = DockStyle.Fill;
            m_ruleTooltipTextBox.Margin = new Padding(0, 0, 0, 12);
            m_ruleTooltipTextBox.AccessibleName        = "Button tooltip";
            m_ruleTooltipTextBox.AccessibleDescription = "Tooltip shown when hovering over the iLogic ribbon button. Leave blank to use the default tooltip.";
            m_ruleTooltipTextBox.TextChanged += RuleEditor_Changed;
            editorLayout.Controls.Add(m_ruleTooltipTextBox, 1, 1);
            editorLayout.SetColumnSpan(m_ruleTooltipTextBox, 2);

            editorLayout.Controls.Add(CreateEditorLabel("Rule file"), 0, 2);
            m_ruleFileTextBox.Dock = DockStyle.Fill;
            m_ruleFileTextBox.Margin = new Padding(0, 0, 8, 12);
            // Right-aligned, and together with the scroll-to-end handlers below this keeps the
            // file-name end of a long path visible instead of the drive prefix.
            m_ruleFileTextBox.TextAlign = HorizontalAlignment.Right;
            m_ruleFileTextBox.AccessibleName        = "Rule file path";
            m_ruleFileTextBox.AccessibleDescription = "Path to the iLogic rule file.";
            m_ruleFileTextBox.TextChanged += RuleEditor_Changed;
            // The handle-created, resize and focus-leave events all scroll the caret to the end of
            // the text again, because each of them can change which part of the path is visible.
            m_ruleFileTextBox.HandleCreated += RuleFileTextBox_HandleCreated;
            m_ruleFileTextBox.SizeChanged += RuleFileTextBox_SizeChanged;
            m_ruleFileTextBox.Leave += RuleFileTextBox_Leave;
            editorLayout.Controls.Add(m_ruleFileTextBox, 1, 2);
            Button browseRuleButton = new Button
            {
                Text = "...",
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 12),
                AccessibleName        = "Browse rule file",
                AccessibleDescription = "Selects the iLogic rule file."
            };
            browseRuleButton.Click += BrowseRuleButton_Click;
            editorLayout.Controls.Add(browseRuleButton, 2, 2);

            // The icon row puts two buttons in column 2: browse, and "×", which only empties the
            // icon path text box.
            editorLayout.Controls.Add(CreateEditorLabel("Icon"), 0, 3);
            m_ruleIconTextBox.Dock = DockStyle.Fill;
            m_ruleIconTextBox.Margin = new Padding(0, 0, 8, 12);
            m_ruleIconTextBox.TextAlign = HorizontalAlignment.Right;
            m_ruleIconTextBox.AccessibleName        = "Icon file path";
            m_ruleIconTextBox.AccessibleDescription = "Optional path to a PNG button icon.";
            m_ruleIconTextBox.TextChanged += RuleEditor_Changed;
            m_ruleIconTextBox.HandleCreated += RuleIconTextBox_HandleCreated;
            m_ruleIconTextBox.SizeChanged += RuleIconTextBox_SizeChanged;
            m_ruleIconTextBox.Leave += RuleIconTextBox_Leave;
            editorLayout.Controls.Add(m_ruleIconTextBox, 1, 3);
            FlowLayoutPanel iconButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 12),
                Padding = Padding.Empty
            };
            Button browseIconButton = new Button
            {
                Text = "...",
                AutoSize = true,
                Margin = Padding.Empty,
                AccessibleName        = "Browse icon file",
                AccessibleDescription = "Selects the button icon PNG file."
            };
            browseIconButton.Click += BrowseIconButton_Click;
            Button clearIconButton = new Button
            {
                Text = "×",
                AutoSize = true,
                Margin = new Padding(4, 0, 0, 0),
                AccessibleName        = "Clear icon",
                AccessibleDescription = "Clears the icon path."
            };
            clearIconButton.Click += ClearIconButton_Click;
            iconButtons.Controls.Add(browseIconButton);
            iconButtons.Controls.Add(clearIconButton);
            editorLayout.Controls.Add(iconButtons, 2, 3);

            // Four independent checkboxes map one-to-one onto the EnableFor flags of the row. Any
            // combination, including none, can be saved.
            editorLayout.Controls.Add(CreateEditorLabel("Environments"), 0, 4);
            FlowLayoutPanel environmentPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 12),
                Padding = Padding.Empty
            };
            m_enableForPartCheckBox.Text = "ipt";
            m_enableForPartCheckBox.AutoSize = true;
            m_enableForPartCheckBox.Margin = new Padding(0, 3, 12, 3);
            m_enableForPartCheckBox.AccessibleName = "Enable for ipt";
            m_enableForPartCheckBox.CheckedChanged += RuleEditor_Changed;
            m_enableForSheetMetalCheckBox.Text = "Sheet metal";
            m_enableForSheetMetalCheckBox.AutoSize = true;
            m_enableForSheetMetalCheckBox.Margin = new Padding(0, 3, 12, 3);
            m_enableForSheetMetalCheckBox.AccessibleName = "Enable for Sheet metal";
            m_enableForSheetMetalCheckBox.CheckedChanged += RuleEditor_Changed;
            m_enableForAssemblyCheckBox.Text = "iam";
            m_enableForAssemblyCheckBox.AutoSize = true;
            m_enableForAssemblyCheckBox.Margin = new Padding(0, 3, 12, 3);
            m_enableForAssemblyCheckBox.AccessibleName = "Enable for iam";
            m_enableForAssemblyCheckBox.CheckedChanged += RuleEditor_Changed;
            m_enableForDrawingCheckBox.Text = "DWG/IDW";
            m_enableForDrawingCheckBox.AutoSize = true;
            m_enableForDrawingCheckBox.Margin = new Padding(0, 3, 0, 3);
            m_enableForDrawingCheckBox.AccessibleName = "Enable for DWG/IDW";
            m_enableForDrawingCheckBox.CheckedChanged += RuleEditor_Changed;
            environmentPanel.Controls.Add(m_enableForPartCheckBox);
            environmentPanel.Controls.Add(m_enableForSheetMetalCheckBox);
            environmentPanel.Controls.Add(m_enableForAssemblyCheckBox);
            environmentPanel.Controls.Add(m_enableForDrawingCheckBox);
            editorLayout.Controls.Add(environmentPanel, 1, 4);
            editorLayout.SetColumnSpan(environmentPanel, 2);

            // Spans all three columns because it has no separate label cell.
            m_placeInRibbonCheckBox.Text = "Place in ribbon (Assemble, 3D Model, Sheet Metal, Place Views)";
            m_placeInRibbonCheckBox.AutoSize = true;
            m_placeInRibbonCheckBox.Margin = new Padding(0, 3, 0, 12);
            m_placeInRibbonCheckBox.AccessibleName = "Place in ribbon";
            m_placeInRibbonCheckBox.AccessibleDescription = "Adds this button to the iLogic panel on Inventor environment tabs.";
            m_placeInRibbonCheckBox.CheckedChanged += RuleEditor_Changed;
            editorLayout.Controls.Add(m_placeInRibbonCheckBox, 0, 5);
            editorLayout.SetColumnSpan(m_placeInRibbonCheckBox, 3);

            editorLayout.Controls.Add(CreateEditorLabel("Category filter"), 0, 6);
            m_categoryFilterComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            m_categoryFilterComboBox.Dock = DockStyle.Fill;
            m_categoryFilterComboBox.Margin = new Padding(0, 0, 0, 12);
            m_categoryFilterComboBox.AccessibleName = "Category filter";
            m_categoryFilterComboBox.AccessibleDescription = "Limits this button to a specific document category. Leave blank to allow all categories.";
            // The first entry is a CategoryFilterItem with an empty name and id 0. Selecting it
            // means no category filter. SaveEditorToRow stores those values and
            // SelectCategoryFilterItem falls back to this index.
            m_categoryFilterComboBox.Items.Add(new CategoryFilterItem());
            if (m_categories != null)
            {
                foreach (DocumentCategoryDefinition category in m_categories)
                {
                    // Categories with no usable name are skipped, because the name is what the
                    // drop-down shows through CategoryFilterItem.ToString.
                    if (category == null || string.IsNullOrWhiteSpace(category.Name))
                        continue;

                    m_categoryFilterComboBox.Items.Add(new CategoryFilterItem
                    {
                        CategoryId = category.Id,
                        Name = category.Name
                    });
                }
            }
            m_categoryFilterComboBox.MaxDropDownItems = 20;
            m_categoryFilterComboBox.SelectedIndex = 0;
            m_categoryFilterComboBox.SelectedIndexChanged += RuleEditor_Changed;
            editorLayout.Controls.Add(m_categoryFilterComboBox, 1, 6);
            editorLayout.SetColumnSpan(m_categoryFilterComboBox, 2);

            // This label is anchored to the top, unlike the other labels, so it lines up with the
            // first line of the button-design row.
            Label buttonDesignLabel = CreateEditorLabel("Button design");
            buttonDesignLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            buttonDesignLabel.Margin = new Padding(0, 0, 12, 12);
            editorLayout.Controls.Add(buttonDesignLabel, 0, 7);
            FlowLayoutPanel iconPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 12),
                Padding = new Padding(0, 0, 0, 0)
            };
            // Large and Standard are radio buttons in the same panel, so checking one unchecks the
            // other. The Large button's CheckedChanged therefore fires in both directions, which
            // is how choosing Standard still enables Save.
            m_largeIconRadio.Text = "Large";
            m_largeIconRadio.AutoSize = true;
            m_largeIconRadio.Margin = new Padding(0, 3, 12, 3);
            m_largeIconRadio.AccessibleName = "Large button icon";
            m_largeIconRadio.CheckedChanged += RuleEditor_Changed;
            m_stdIconRadio.Text = "Standard";
            m_stdIconRadio.AutoSize = true;
            m_stdIconRadio.Margin = new Padding(0, 3, 12, 3);
            m_stdIconRadio.AccessibleName = "Standard button icon";
            m_themedIconCheckBox.Text = "Themed";
            m_themedIconCheckBox.AutoSize = true;
            m_themedIconCheckBox.Margin = new Padding(0, 3, 0, 3);
            m_themedIconCheckBox.AccessibleName = "Themed icon";
            m_themedIconCheckBox.AccessibleDescription = "Adapts the icon for the current light/dark mode theme.";
            m_themedIconCheckBox.CheckedChanged += RuleEditor_Changed;
            iconPanel.Controls.Add(m_largeIconRadio);
            iconPanel.Controls.Add(m_stdIconRadio);
            iconPanel.Controls.Add(m_themedIconCheckBox);
            editorLayout.Controls.Add(iconPanel, 1, 7);
            editorLayout.SetColumnSpan(iconPanel, 2);

            // Save and Cancel start disabled. They are enabled only by RuleEditor_Changed or
            // UpdateRuleEditorState while a row is selected.
            Panel ruleEditorButtonsPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 36
            };
            TableLayoutPanel ruleEditorButtonsTable = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Padding = new Padding(0, 4, 0, 4)
            };
            ruleEditorButtonsTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            ruleEditorButtonsTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            ruleEditorButtonsTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Column 0 takes all spare width, which pushes Cancel and Save to the right edge.
            m_cancelRuleButton.Text = "Cancel";
            m_cancelRuleButton.AutoSize = true;
            m_cancelRuleButton.Enabled = false;
            m_cancelRuleButton.Margin = new Padding(0, 0, 8, 0);
            m_cancelRuleButton.Click += CancelRuleButton_Click;
            m_saveRuleButton.Text = "Save rule";
            m_saveRuleButton.AutoSize = true;
            m_saveRuleButton.Enabled = false;
            m_saveRuleButton.Click += SaveRuleButton_Click;
            ruleEditorButtonsTable.Controls.Add(m_cancelRuleButton, 1, 0);
            ruleEditorButtonsTable.Controls.Add(m_saveRuleButton, 2, 0);
            ruleEditorButtonsPanel.Controls.Add(ruleEditorButtonsTable);

            m_ruleEditorGroupBox.Controls.Add(editorLayout);
            m_ruleEditorGroupBox.Controls.Add(ruleEditorButtonsPanel);
            m_splitContainer.Panel2.Controls.Add(m_ruleEditorGroupBox);

            // Only row 0 gets a control, so the split container fills the upper 90 percent of the
            // page and the bottom 10 percent stays empty.
            TableLayoutPanel rootLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 90F));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 10F));
            rootLayout.Controls.Add(m_splitContainer, 0, 0);

            Controls.Add(rootLayout);
            // LoadValues fills m_rows and selects the first row, which loads the editor through
            // the list's selection event. UpdateRuleEditorState then sets the enabled state of
            // every control, including when no rules exist and no selection event ran.
            LoadValues();
            UpdateRuleEditorState();
        }

        /// <summary>
        /// The splitter position is set each time the page becomes visible. BeginInvoke defers it
        /// until layout has given the split container its real width.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible && IsHandleCreated)
                BeginInvoke(new Action(ApplySplitterDistance));
        }

        /// <summary>
        /// Places the splitter at the default list width, pulled left when the editor would get
        /// less than EditorPanelMinSize. Example: width 700 and splitter 4 give maxDist 700 - 380 -
        /// 4 = 316, so the distance is 190. Width 560 gives 176, so the distance is 176. Width 500
        /// gives 116, which is below 160, so the current distance is left alone.
        /// </summary>
        private void ApplySplitterDistance()
        {
            int totalWidth = m_splitContainer.Width;
            int panel2Min  = EditorPanelMinSize;
            int maxDist    = totalWidth - panel2Min - m_splitContainer.SplitterWidth;
            if (maxDist < ListPanelMinSize) return;
            m_splitContainer.SplitterDistance = Math.Min(SplitterDefaultDistance, maxDist);
        }

        private void RuleListBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // IndexFromPoint gives a negative value when the click lands below the last item.
                // The selection then stays as it was and Delete acts on the current row.
                int index = m_ruleListBox.IndexFromPoint(e.Location);
                if (index >= 0)
                    m_ruleListBox.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Removes the selected row and selects the item now at the same position, or the new last
        /// one. Example: deleting index 2 of three rows selects index 1.
        /// </summary>
        private void DeleteRuleMenuItem_Click(object sender, EventArgs e)
        {
            int index = m_ruleListBox.SelectedIndex;
            if (index < 0 || index >= m_rows.Count)
                return;

            m_rows.RemoveAt(index);
            // Cleared before the list is rebuilt, so no handler treats the old index as valid
            // against the shortened m_rows.
            m_selectedRuleIndex = -1;
            RefreshRuleList();

            // Setting SelectedIndex raises the selection event, which reloads the editor. With no
            // rows left, no event comes, so the editor is cleared and disabled directly.
            if (m_rows.Count > 0)
                m_ruleListBox.SelectedIndex = Math.Min(index, m_rows.Count - 1);
            else
                UpdateRuleEditorState();
        }

        /// <summary>
        /// A new row takes the RuleRowData defaults and a fresh id. It stays in memory only;
        /// BuildConfigurationForSave leaves it out of the file until it has a rule path.
        /// </summary>
        private void AddRuleButton_Click(object sender, EventArgs e)
        {
            m_rows.Add(new RuleRowData { RuleId = CreateRuleId() });
            RefreshRuleList();
            // Selecting the new last item loads its blank values into the editor through
            // RuleListBox_SelectedIndexChanged.
            m_ruleListBox.SelectedIndex = m_rows.Count - 1;
        }

        /// <summary>
        /// Swaps the selected row with the one above it and keeps the same rule selected. Index 0
        /// cannot move up. Example: index 2 swaps with 1 and the selection moves to 1.
        /// </summary>
        private void MoveRuleUpButton_Click(object sender, EventArgs e)
        {
            int index = m_ruleListBox.SelectedIndex;
            if (index <= 0)
                return;

            (m_rows[index], m_rows[index - 1]) = (m_rows[index - 1], m_rows[index]);
            RefreshRuleList();
            // Reselecting reloads the editor from the moved row, so editor values not yet written
            // with Save rule are replaced by the stored ones.
            m_ruleListBox.SelectedIndex = index - 1;
            UpdateSortButtonState();
        }

        /// <summary>
        /// Mirror of the move-up handler. The last index cannot move down, and with no selection
        /// the index is -1, so nothing happens.
        /// </summary>
        private void MoveRuleDownButton_Click(object sender, EventArgs e)
        {
            int index = m_ruleListBox.SelectedIndex;
            if (index < 0 || index >= m_rows.Count - 1)
                return;

            (m_rows[index], m_rows[index + 1]) = (m_rows[index + 1], m_rows[index]);
            RefreshRuleList();
            m_ruleListBox.SelectedIndex = index + 1;
            UpdateSortButtonState();
        }

        /// <summary>
        /// Every selection change, whether by the user or by code setting SelectedIndex, copies the
        /// newly selected row into the editor. Values from the previous row that were not saved
        /// with Save rule are not kept.
        /// </summary>
        private void RuleListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            m_selectedRuleIndex = m_ruleListBox.SelectedIndex;
            LoadEditorFromSelection();
            UpdateSortButtonState();
        }

        /// <summary>
        /// Any user edit enables Save and Cancel, provided a row is selected. Assignments made
        /// while m_ignoreRuleEvents is set are ignored.
        /// </summary>
        private void RuleEditor_Changed(object sender, EventArgs e)
        {
            if (!m_ignoreRuleEvents)
                UpdateRuleEditorButtonState();
        }

        /// <summary>
        /// Picks a rule file and stores its full path in the editor. When the name field is empty
        /// it also fills in the file name without extension. Example: choosing
        /// C:\Rules\Export.iLogicVb sets the name to Export.
        /// </summary>
        private void BrowseRuleButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Select iLogic Rule",
                Filter = "iLogic Rules (*.iLogicVb)|*.iLogicVb|All files (*.*)|*.*",
                CheckFileExists = true
            })
            {
                // Opens at the file already entered, otherwise at the last rule folder, otherwise
                // at the configuration folder.
                InitializeFileDialog(dialog, m_ruleFileTextBox.Text, s_lastRuleFileDirectory);
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                // GetDirectoryName returns null for a root path, in which case the previous folder
                // is kept.
                s_lastRuleFileDirectory = Path.GetDirectoryName(dialog.FileName) ?? s_lastRuleFileDirectory;
                SavePersistedBrowseDirectory(LastRuleFileDirectoryValueName, s_lastRuleFileDirectory);

                // Setting the text raises TextChanged, which enables Save and Cancel. The row
                // itself is not changed until Save rule is pressed.
                m_ruleFileTextBox.Text = dialog.FileName;

                if (string.IsNullOrWhiteSpace(m_ruleNameTextBox.Text))
                    m_ruleNameTextBox.Text = Path.GetFileNameWithoutExtension(dialog.FileName);
            }
        }

        /// <summary>
        /// Same flow as the rule browser, but for PNG icons, with its own remembered folder and
        /// registry value.
        /// </summary>
        private void BrowseIconButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Select Button Icon",
                Filter = "PNG images (*.png)|*.png|All files (*.*)|*.*",
                CheckFileExists = true
            })
            {
                InitializeFileDialog(dialog, m_ruleIconTextBox.Text, s_lastIconFileDirectory);
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    s_lastIconFileDirectory = Path.GetDirectoryName(dialog.FileName) ?? s_lastIconFileDirectory;
                    SavePersistedBrowseDirectory(LastIconFileDirectoryValueName, s_lastIconFileDirectory);
                    m_ruleIconTextBox.Text = MakeRelativeToConfigDir(dialog.FileName);
                }
            }
        }

        /// <summary>
        /// Commits the editor into the selected row and refreshes only that list item's text. The
        /// configuration file is written later, by Save.
        /// </summary>
        private void SaveRuleButton_Click(object sender, EventArgs e)
        {
            if (m_selectedRuleIndex < 0 || m_selectedRuleIndex >= m_rows.Count)
                return;

            SaveEditorToRow(m_selectedRuleIndex);
            RefreshRuleListItem(m_selectedRuleIndex);
            // Disabled again because the editor now matches the row. Save then skips
            // SaveEditorToRow unless a new edit happens.
            m_saveRuleButton.Enabled = false;
            m_cancelRuleButton.Enabled = false;
        }

        /// <summary>
        /// Discards editor changes by reloading the stored row, which also disables Save and
        /// Cancel.
        /// </summary>
        private void CancelRuleButton_Click(object sender, EventArgs e)
        {
            LoadEditorFromSelection();
        }

        /// <summary>
        /// Scrolling needs a live window, so it is posted to run after handle creation has finished
        /// and the text is in place.
        /// </summary>
        private void RuleFileTextBox_HandleCreated(object sender, EventArgs e)
        {
            if (m_ruleFileTextBox.IsHandleCreated)
            {
                m_ruleFileTextBox.BeginInvoke(new Action(() => NativeScrollToEnd(m_ruleFileTextBox)));
            }
        }

        /// <summary>
        /// Resizing can change which part of the right-aligned path is visible, so the caret is
        /// moved back to the end.
        /// </summary>
        private void RuleFileTextBox_SizeChanged(object sender, EventArgs e)
        {
            NativeScrollToEnd(m_ruleFileTextBox);
        }

        /// <summary>
        /// Leaving the box scrolls back to the end, so the file name shows again after the user has
        /// edited earlier in the path.
        /// </summary>
        private void RuleFileTextBox_Leave(object sender, EventArgs e)
        {
            NativeScrollToEnd(m_ruleFileTextBox);
        }

        /// <summary>
        /// Same deferred scroll-to-end as for the rule file box, applied to the icon path.
        /// </summary>
        private void RuleIconTextBox_HandleCreated(object sender, EventArgs e)
        {
            if (m_ruleIconTextBox.IsHandleCreated)
            {
                m_ruleIconTextBox.BeginInvoke(new Action(() => NativeScrollToEnd(m_ruleIconTextBox)));
            }
        }

        private void RuleIconTextBox_SizeChanged(object sender, EventArgs e)
        {
            NativeScrollToEnd(m_ruleIconTextBox);
        }

        private void RuleIconTextBox_Leave(object sender, EventArgs e)
        {
            NativeScrollToEnd(m_ruleIconTextBox);
        }

        /// <summary>
        /// Clearing raises TextChanged, so Save becomes enabled and the empty icon path is stored
        /// on the next Save rule.
        /// </summary>
        private void ClearIconButton_Click(object sender, EventArgs e)
        {
            m_ruleIconTextBox.Clear();
        }

        /// <summary>
        /// Rebuilds every list item from m_rows. BeginUpdate and EndUpdate suppress repainting in
        /// between. Clearing the items drops the selection, so callers set SelectedIndex again
        /// afterwards.
        /// </summary>
        private void RefreshRuleList()
        {
            m_ruleListBox.BeginUpdate();
            m_ruleListBox.Items.Clear();

            foreach (RuleRowData row in m_rows)
                m_ruleListBox.Items.Add(GetRuleDisplayName(row));

            m_ruleListBox.EndUpdate();
        }

        /// <summary>
        /// Replaces the text of one item in place, so the selection and scroll position of the list
        /// stay as they are. Out-of-range indexes are ignored.
        /// </summary>
        private void RefreshRuleListItem(int index)
        {
            if (index < 0 || index >= m_ruleListBox.Items.Count)
                return;

            m_ruleListBox.Items[index] = GetRuleDisplayName(m_rows[index]);
        }

        /// <summary>
        /// Display text falls back from the button label to the rule file name without extension,
        /// and then to "(unnamed)". Example: an empty label with path C:\Rules\Export.iLogicVb
        /// shows Export.
        /// </summary>
        private static string GetRuleDisplayName(RuleRowData row)
        {
            if (!string.IsNullOrWhiteSpace(row.ButtonLabel))
                return row.ButtonLabel;

            if (!string.IsNullOrWhiteSpace(row.RulePath))
                return Path.GetFileNameWithoutExtension(row.RulePath);

            return "(unnamed)";
        }

        /// <summary>
        /// Copies the selected row into the editor controls. With no valid selection it clears and
        /// disables the editor instead.
        /// </summary>
        private void LoadEditorFromSelection()
        {
            int index = m_selectedRuleIndex;
            if (index < 0 || index >= m_rows.Count)
            {
                UpdateRuleEditorState();
                return;
            }

            // Each assignment below raises a change event, so the flag keeps those events from
            // enabling Save and Cancel.
            m_ignoreRuleEvents = true;

            RuleRowData row = m_rows[index];
            m_ruleNameTextBox.Text = row.ButtonLabel;
            m_ruleTooltipTextBox.Text = row.ButtonTooltip;
            m_ruleFileTextBox.Text = row.RulePath;
            m_ruleIconTextBox.Text = row.IconPath;
            m_enableForPartCheckBox.Checked = row.EnableForPart;
            m_enableForSheetMetalCheckBox.Checked = row.EnableForSheetMetal;
            m_enableForAssemblyCheckBox.Checked = row.EnableForAssembly;
            m_enableForDrawingCheckBox.Checked = row.EnableForDrawing;
            m_largeIconRadio.Checked = row.UseLargeIcon;
            m_stdIconRadio.Checked = !row.UseLargeIcon;
            m_themedIconCheckBox.Checked = row.ThemedIcon;
            m_placeInRibbonCheckBox.Checked = row.PlaceInRibbon;
            // Matches by category id first and falls back to the stored name for rows saved
            // without an id.
            SelectCategoryFilterItem(row.CategoryFilterId, row.CategoryFilter);

            m_ignoreRuleEvents = false;
            UpdateRuleEditorState();
            // UpdateRuleEditorState enables both buttons whenever a row is selected. They are
            // switched off here because the freshly loaded editor matches the row.
            m_saveRuleButton.Enabled = false;
            m_cancelRuleButton.Enabled = false;

            // Posted so that the scroll runs after the new text has been laid out in both path
            // boxes.
            if (IsHandleCreated)
                BeginInvoke(new Action(() =>
                {
                    NativeScrollToEnd(m_ruleFileTextBox);
                    NativeScrollToEnd(m_ruleIconTextBox);
                }));
        }

        /// <summary>
        /// Writes the trimmed editor values into the row at index. The caller must pass a valid
        /// index. A row with a blank id gets a new one.
        /// </summary>
        private void SaveEditorToRow(int index)
        {
            RuleRowData row = m_rows[index];
            row.RuleId = string.IsNullOrWhiteSpace(row.RuleId) ? CreateRuleId() : row.RuleId;
            row.ButtonLabel = m_ruleNameTextBox.Text.Trim();
            row.ButtonTooltip = m_ruleTooltipTextBox.Text.Trim();
            row.RulePath = m_ruleFileTextBox.Text.Trim();
            row.IconPath = m_ruleIconTextBox.Text.Trim();
            row.EnableForPart = m_enableForPartCheckBox.Checked;
            row.EnableForSheetMetal = m_enableForSheetMetalCheckBox.Checked;
            row.EnableForAssembly = m_enableForAssemblyCheckBox.Checked;
            row.EnableForDrawing = m_enableForDrawingCheckBox.Checked;
            row.UseLargeIcon = m_largeIconRadio.Checked;
            row.ThemedIcon = m_themedIconCheckBox.Checked;
            row.PlaceInRibbon = m_placeInRibbonCheckBox.Checked;
            // The combo box holds only CategoryFilterItem objects, so the cast fails only when
            // nothing is selected. That case stores id 0 and an empty name, the same as the blank
            // first entry.
            CategoryFilterItem selectedFilter = m_categoryFilterComboBox.SelectedItem as CategoryFilterItem;
            if (selectedFilter != null)
            {
                row.CategoryFilterId = selectedFilter.CategoryId;
                row.CategoryFilter = selectedFilter.Name ?? string.Empty;
            }
            else
            {
                row.CategoryFilterId = 0;
                row.CategoryFilter = string.Empty;
            }
        }

        /// <summary>
        /// Finds the combo entry for a stored filter: first by positive id, then by
        /// case-insensitive name, otherwise the blank entry at index 0. Example: id 0 with name
        /// "castings" selects an entry named "Castings".
        /// </summary>
        private void SelectCategoryFilterItem(int categoryId, string legacyCategoryName)
        {
            // Id 0 means no id is stored, so the id search is skipped and the name decides.
            if (categoryId > 0)
            {
                for (int i = 0; i < m_categoryFilterComboBox.Items.Count; i++)
                {
                    CategoryFilterItem item = m_categoryFilterComboBox.Items[i] as CategoryFilterItem;
                    if (item != null && item.CategoryId == categoryId)
                    {
                        m_categoryFilterComboBox.SelectedIndex = i;
                        return;
                    }
                }
            }

            // A blank name would match the empty first entry, so only non-blank names are
            // searched. A blank name ends at index 0 anyway.
            if (!string.IsNullOrWhiteSpace(legacyCategoryName))
            {
                for (int i = 0; i < m_categoryFilterComboBox.Items.Count; i++)
                {
                    CategoryFilterItem item = m_categoryFilterComboBox.Items[i] as CategoryFilterItem;
                    if (item != null && string.Equals(item.Name, legacyCategoryName, StringComparison.OrdinalIgnoreCase))
                    {
                        m_categoryFilterComboBox.SelectedIndex = i;
                        return;
                    }
                }
            }

            m_categoryFilterComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Enables every editor field only when m_selectedRuleIndex points at a row. Without one it
        /// resets the fields and then updates the Save/Cancel and move buttons.
        /// </summary>
        private void UpdateRuleEditorState()
        {
            bool hasSelection = m_selectedRuleIndex >= 0 && m_selectedRuleIndex < m_rows.Count;

            m_ruleNameTextBox.Enabled = hasSelection;
            m_ruleTooltipTextBox.Enabled = hasSelection;
            m_ruleFileTextBox.Enabled = hasSelection;
            m_ruleIconTextBox.Enabled = hasSelection;
            m_enableForPartCheckBox.Enabled = hasSelection;
            m_enableForSheetMetalCheckBox.Enabled = hasSelection;
            m_enableForAssemblyCheckBox.Enabled = hasSelection;
            m_enableForDrawingCheckBox.Enabled = hasSelection;
            m_largeIconRadio.Enabled = hasSelection;
            m_stdIconRadio.Enabled = hasSelection;
            m_themedIconCheckBox.Enabled = hasSelection;
            m_placeInRibbonCheckBox.Enabled = hasSelection;
            m_categoryFilterComboBox.Enabled = hasSelection;

            // These defaults are set under the ignore flag, so they never enable Save. They are
            // only shown while the editor is disabled.
            if (!hasSelection)
            {
                m_ignoreRuleEvents = true;
                m_ruleNameTextBox.Text = string.Empty;
                m_ruleTooltipTextBox.Text = string.Empty;
                m_ruleFileTextBox.Text = string.Empty;
                m_ruleIconTextBox.Text = string.Empty;
                m_enableForPartCheckBox.Checked = false;
                m_enableForSheetMetalCheckBox.Checked = false;
                m_enableForAssemblyCheckBox.Checked = false;
                m_enableForDrawingCheckBox.Checked = false;
                m_largeIconRadio.Checked = true;
                m_stdIconRadio.Checked = false;
                m_themedIconCheckBox.Checked = true;
                m_placeInRibbonCheckBox.Checked = false;
                if (m_categoryFilterComboBox.Items.Count > 0)
                    m_categoryFilterComboBox.SelectedIndex = 0;
                m_ignoreRuleEvents = false;
            }

            UpdateRuleEditorButtonState();
            UpdateSortButtonState();
        }

        /// <summary>
        /// Save and Cancel follow only whether a row is selected. Callers that have just loaded the
        /// editor disable them again afterwards.
        /// </summary>
        private void UpdateRuleEditorButtonState()
        {
            bool hasSelection = m_selectedRuleIndex >= 0 && m_selectedRuleIndex < m_rows.Count;
            m_saveRuleButton.Enabled = hasSelection;
            m_cancelRuleButton.Enabled = hasSelection;
        }

        /// <summary>
        /// Up is enabled for any selected index above 0, down for any index before the last.
        /// Example: with three rows, index 0 enables only down and index 2 enables only up.
        /// </summary>
        private void UpdateSortButtonState()
        {
            int index = m_ruleListBox.SelectedIndex;
            m_moveRuleUpButton.Enabled = (index > 0);
            m_moveRuleDownButton.Enabled = (index >= 0 && index < m_rows.Count - 1);
            // The arrows are drawn by hand from the Enabled state, so both buttons are repainted
            // after it changes.
            m_moveRuleUpButton.Invalidate();
            m_moveRuleDownButton.Invalidate();
        }

        /// <summary>
        /// Draws a triangle arrow on top of the standard button. Its colour depends on the page
        /// theme, the Enabled state and whether the pointer is over the button.
        /// </summary>
        private void RuleSortButton_Paint(object sender, PaintEventArgs e)
        {
            if (!(sender is Button btn))
                return;

            bool isUp = (btn == m_moveRuleUpButton);
            Color backColor = BackColor;
            // The page background decides the theme: a brightness below 0.5 counts as dark, and
            // the arrow colours are chosen to contrast with it.
            bool isDarkTheme = backColor.GetBrightness() < 0.5f;

            Rectangle bounds = btn.ClientRectangle;

            Color arrowColor = isDarkTheme ? Color.FromArgb(155, 162, 175) : Color.FromArgb(110, 110, 110);
            if (!btn.Enabled)
            {
                arrowColor = isDarkTheme ? Color.FromArgb(80, 80, 80) : Color.FromArgb(180, 180, 180);
            }
            else if (btn.ClientRectangle.Contains(btn.PointToClient(Cursor.Position)))
            {
                arrowColor = isDarkTheme ? Color.White : Color.Black;
            }

            // The bitmap is created for each paint and disposed right after drawing. Centring a 16
            // by 16 arrow in a 28 by 28 button puts it at 6, 6.
            using (Bitmap arrow = CreateArrowBitmap(isUp, arrowColor))
            {
                int x = (bounds.Width - arrow.Width) / 2;
                int y = (bounds.Height - arrow.Height) / 2;
                e.Graphics.DrawImage(arrow, x, y);
            }
        }

        /// <summary>
        /// Returns a new 16 by 16 transparent ARGB bitmap with a filled triangle, pointing up or
        /// down. The caller owns the bitmap and must dispose it.
        /// </summary>
        private static Bitmap CreateArrowBitmap(bool up, Color color)
        {
            Bitmap bmp = new Bitmap(16, 16, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;

                // The up triangle has its apex at the top centre, (8, 4), and the down triangle
                // has its apex at the bottom centre, (8, 12). Both have the same width from x 3 to
                // 13.
                Point[] pts = up
                    ? new Point[] { new Point(8, 4), new Point(3, 11), new Point(13, 11) }
                    : new Point[] { new Point(3, 5), new Point(13, 5), new Point(8, 12) };

                using (SolidBrush brush = new SolidBrush(color))
                {
                    g.FillPolygon(brush, pts);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Shared style for the labels in the editor's first column. Each label is sized to its
        /// text and anchored left, with 12 pixels of margin right and below.
        /// </summary>
        private static Label CreateEditorLabel(string text)
        {
            return new Label
            {
                AutoSize = true,
                Text = text,
                Margin = new Padding(0, 6, 12, 12),
                Anchor = AnchorStyles.Left
            };
        }

        /// <summary>
        /// Moves the caret to the end of the text without a selection and scrolls it into view, so
        /// the end of a long path stays visible.
        /// </summary>
        private static void NativeScrollToEnd(TextBox tb)
        {
            // SendMessage needs a real window handle, so calls made before the handle exists do
            // nothing. The HandleCreated handlers repeat the scroll later.
            if (!tb.IsHandleCreated) return;
            // The text length is passed as both the start and the end of the selection, which
            // leaves an empty selection at the end.
            int len = tb.TextLength;
            // EM_SETSEL: place caret at end (no selection)
            SendMessage(tb.Handle, 0x00B1, (IntPtr)len, (IntPtr)len);
            // EM_SCROLLCARET: scroll so caret is visible
            SendMessage(tb.Handle, 0x00B7, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Win32 SendMessage, used only by NativeScrollToEnd to send edit-control messages.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Builds an id of "Rule" followed by the 32 hex digits of a new GUID, formatted without
        /// hyphens.
        /// </summary>
        private static string CreateRuleId()
        {
            return "Rule" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Fills the shared browse folders from the registry once per process. Once either folder
        /// is non-empty, later pages keep the values already in memory.
        /// </summary>
        private static void LoadPersistedBrowseDirectories()
        {
            if (!string.IsNullOrWhiteSpace(s_lastRuleFileDirectory) || !string.IsNullOrWhiteSpace(s_lastIconFileDirectory))
                return;

            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryRootPath))
                {
                    // A missing key gives a null key, and a missing or non-string value gives
                    // null, so both folders end up empty rather than null.
                    s_lastRuleFileDirectory = key?.GetValue(LastRuleFileDirectoryValueName) as string ?? string.Empty;
                    s_lastIconFileDirectory = key?.GetValue(LastIconFileDirectoryValueName) as string ?? string.Empty;
                }
            }
            catch
            {
                // Registry failures are swallowed and leave the folders as they were. The dialogs
                // then fall back to the configuration folder.
                s_lastRuleFileDirectory ??= string.Empty;
                s_lastIconFileDirectory ??= string.Empty;
            }
        }

        /// <summary>
        /// Stores one folder under the module's registry key, creating the key when needed. Blank
        /// names or folders are not written, and any failure is ignored, so browsing still works
        /// without the registry.
        /// </summary>
        private static void SavePersistedBrowseDirectory(string valueName, string directory)
        {
            if (string.IsNullOrWhiteSpace(valueName) || string.IsNullOrWhiteSpace(directory))
                return;

            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryRootPath))
                {
                    key?.SetValue(valueName, directory, RegistryValueKind.String);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Chooses the dialog's starting point in order: the file already entered, if it exists;
        /// then the remembered folder, if it exists; then the configuration file's folder. If none
        /// applies, the dialog's own default is used.
        /// </summary>
        private void InitializeFileDialog(OpenFileDialog dialog, string currentPathText, string lastDirectory)
        {
            // Relative entries are resolved against the configuration folder before the existence
            // check.
            string resolvedPath = ResolveEditorPath(currentPathText);
            if (!string.IsNullOrWhiteSpace(resolvedPath) && File.Exists(resolvedPath))
            {
                dialog.InitialDirectory = Path.GetDirectoryName(resolvedPath);
                dialog.FileName = Path.GetFileName(resolvedPath);
                return;
            }

            if (!string.IsNullOrWhiteSpace(lastDirectory) && Directory.Exists(lastDirectory))
            {
                dialog.InitialDirectory = lastDirectory;
                return;
            }

            // Last fallback. If the configuration folder is also missing, InitialDirectory stays
            // unset.
            string configDirectory = Path.GetDirectoryName(m_configPath);
            if (!string.IsNullOrWhiteSpace(configDirectory) && Directory.Exists(configDirectory))
            {
                dialog.InitialDirectory = configDirectory;
            }
        }

        /// <summary>
        /// Turns an editor path into a full path. Blank input gives an empty string and rooted
        /// paths are returned as they are. Example: configuration C:\Cfg\ilogic.xml with
        /// icons\run.png gives C:\Cfg\icons\run.png.
        /// </summary>
        private string ResolveEditorPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            if (Path.IsPathRooted(path))
                return path;

            // Without a configuration folder there is no base to resolve against, so the relative
            // text is returned unchanged.
            string configDirectory = Path.GetDirectoryName(m_configPath);
            if (string.IsNullOrWhiteSpace(configDirectory))
                return path;

            // GetFullPath also collapses "..", so ..\shared\a.png next to C:\Cfg\x.xml becomes
            // C:\shared\a.png.
            return Path.GetFullPath(Path.Combine(configDirectory, path));
        }

        private string MakeRelativeToConfigDir(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            // Do not convert paths to relative: preserve them exactly as selected or typed.
            return path;
        }

        /// <summary>
        /// Copies every stored rule into m_rows and selects the first one. Only the constructor
        /// calls it, and before UpdateRuleEditorState runs.
        /// </summary>
        private void LoadValues()
        {
            ILogicModuleConfiguration current = ILogicConfigStore.Load(m_configPath);
            foreach (ILogicRuleEntry rule in current.Rules)
            {
                // A rule without an id gets "Rule" plus its one-based position. Example: the third
                // rule, added when m_rows holds two, becomes Rule3.
                m_rows.Add(new RuleRowData
                {
                    RuleId = string.IsNullOrWhiteSpace(rule.RuleId) ? ("Rule" + (m_rows.Count + 1)) : rule.RuleId,
                    RulePath = rule.RulePath,
                    ButtonLabel = rule.ButtonLabel,
                    ButtonTooltip = rule.ButtonTooltip,
                    IconPath = MakeRelativeToConfigDir(rule.IconPath),
                    EnableForPart = rule.EnableForPart,
                    EnableForSheetMetal = rule.EnableForSheetMetal,
                    EnableForAssembly = rule.EnableForAssembly,
                    EnableForDrawing = rule.EnableForDrawing,
                    UseLargeIcon = rule.UseLargeIcon,
                    ThemedIcon = rule.ThemedIcon,
                    PlaceInRibbon = rule.PlaceInRibbon,
                    CategoryFilterId = rule.CategoryFilterId,
                    CategoryFilter = rule.CategoryFilter ?? string.Empty
                });
            }

            // Selecting index 0 loads the first rule into the editor through the selection event.
            // An empty configuration leaves the selection at -1.
            RefreshRuleList();
            if (m_rows.Count > 0)
                m_ruleListBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Entry in the category combo box. ToString supplies the shown text, so the default entry,
        /// with an empty name and id 0, appears as a blank line.
        /// </summary>
        private sealed class CategoryFilterItem
        {
            internal string Name { get; init; } = string.Empty;

            internal int CategoryId { get; init; }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Mutable working copy of one rule. New rows are enabled for all four environments, use a
        /// large themed icon and are not placed in the ribbon.
        /// </summary>
        private sealed class RuleRowData
        {
            internal int CategoryFilterId { get; set; }

            internal string RuleId { get; set; } = string.Empty;

            internal string RulePath { get; set; } = string.Empty;

            internal string ButtonLabel { get; set; } = string.Empty;

            internal string ButtonTooltip { get; set; } = string.Empty;

            internal string IconPath { get; set; } = string.Empty;

            internal bool EnableForPart { get; set; } = true;

            internal bool EnableForSheetMetal { get; set; } = true;

            internal bool EnableForAssembly { get; set; } = true;

            internal bool EnableForDrawing { get; set; } = true;

            internal bool UseLargeIcon { get; set; } = true;

            internal bool ThemedIcon { get; set; } = true;

            internal bool PlaceInRibbon { get; set; } = false;

            internal string CategoryFilter { get; set; } = string.Empty;
        }

        /// <summary>
        /// Entry point the host uses to persist the page. It first folds pending editor changes
        /// into the selected row, then rebuilds the configuration and writes it only if it differs
        /// from the file.
        /// </summary>
        public void Save()
        {
            // The Save button being enabled is the signal that the editor holds changes not yet
            // written to the row.
            if (m_selectedRuleIndex >= 0 && m_selectedRuleIndex < m_rows.Count && m_saveRuleButton.Enabled)
                SaveEditorToRow(m_selectedRuleIndex);

            ILogicModuleConfiguration configuration = BuildConfigurationForSave();
            ILogicModuleConfiguration current = ILogicConfigStore.Load(m_configPath);
            // The stored file is read again and compared, so calling Save with no changes leaves
            // the file untouched.
            if (ConfigurationsEqual(current, configuration))
                return;

            ILogicConfigStore.Save(configuration, m_configPath);
        }

        /// <summary>
        /// Builds the configuration in list order from m_rows. Rows without a rule path are left
        /// out, so blank or half-filled entries never reach the file.
        /// </summary>
        private ILogicModuleConfiguration BuildConfigurationForSave()
        {
            ILogicModuleConfiguration configuration = new ILogicModuleConfiguration();

            foreach (RuleRowData row in m_rows)
            {
                // A row whose path is blank or whitespace is skipped entirely, including its
                // label, icon and filter.
                if (string.IsNullOrWhiteSpace(row.RulePath))
                    continue;

                configuration.Rules.Add(new ILogicRuleEntry
                {
                    RuleId = string.IsNullOrWhiteSpace(row.RuleId) ? CreateRuleId() : row.RuleId,
                    RulePath = row.RulePath.Trim(),
                    ButtonLabel = row.ButtonLabel.Trim(),
                    ButtonTooltip = row.ButtonTooltip.Trim(),
                    IconPath = row.IconPath.Trim(),
                    EnableForPart = row.EnableForPart,
                    EnableForSheetMetal = row.EnableForSheetMetal,
                    EnableForAssembly = row.EnableForAssembly,
                    EnableForDrawing = row.EnableForDrawing,
                    UseLargeIcon = row.UseLargeIcon,
                    ThemedIcon = row.ThemedIcon,
                    PlaceInRibbon = row.PlaceInRibbon,
                    CategoryFilterId = row.CategoryFilterId,
                    CategoryFilter = row.CategoryFilter?.Trim() ?? string.Empty
                });
            }

            return configuration;
        }

        /// <summary>
        /// Compares rules by position, treating null strings as empty and comparing text ordinally.
        /// The same rules in a different order are therefore unequal, and a reorder is always
        /// written.
        /// </summary>
        private static bool ConfigurationsEqual(ILogicModuleConfiguration left, ILogicModuleConfiguration right)
        {
            // The same instance, or two nulls, counts as equal.
            if (ReferenceEquals(left, right))
                return true;

            // One null side or a different rule count is enough to know the configurations differ.
            if (left == null || right == null || left.Rules.Count != right.Rules.Count)
                return false;

            for (int i = 0; i < left.Rules.Count; i++)
            {
                ILogicRuleEntry a = left.Rules[i];
                ILogicRuleEntry b = right.Rules[i];

                // Any null entry or any differing field, whether id, paths, text, flags or filter,
                // makes the configurations unequal.
                if (a == null || b == null ||
                    !string.Equals(a.RuleId ?? string.Empty, b.RuleId ?? string.Empty, StringComparison.Ordinal) ||
                    !string.Equals(a.RulePath ?? string.Empty, b.RulePath ?? string.Empty, StringComparison.Ordinal) ||
                    !string.Equals(a.ButtonLabel ?? string.Empty, b.ButtonLabel ?? string.Empty, StringComparison.Ordinal) ||
                    !string.Equals(a.ButtonTooltip ?? string.Empty, b.ButtonTooltip ?? string.Empty, StringComparison.Ordinal) ||
                    !string.Equals(a.IconPath ?? string.Empty, b.IconPath ?? string.Empty, StringComparison.Ordinal) ||
                    a.EnableForPart != b.EnableForPart ||
                    a.EnableForSheetMetal != b.EnableForSheetMetal ||
                    a.EnableForAssembly != b.EnableForAssembly ||
                    a.EnableForDrawing != b.EnableForDrawing ||
                    a.UseLargeIcon != b.UseLargeIcon ||
                    a.ThemedIcon != b.ThemedIcon ||
                    a.PlaceInRibbon != b.PlaceInRibbon ||
                    a.CategoryFilterId != b.CategoryFilterId ||
                    !string.Equals(a.CategoryFilter ?? string.Empty, b.CategoryFilter ?? string.Empty, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
