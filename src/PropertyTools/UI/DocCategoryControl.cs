/*
 * A WinForms control edits two linked lists: document categories, each with match rules and an
 * ordered list of property group ids, and property panel groups, each with an ordered list of
 * property ids. Each list box is bound to a BindingList, and selecting an entry clones it into an
 * editing copy. The editor controls write only into that copy and set a dirty flag that enables
 * Save and Cancel. Save copies the edited fields back onto the selected list object, and Cancel
 * re-clones it. Categories refer to groups by id, so any change to the group list rebuilds the
 * category's group selectors. Callers fill the control with LoadCategories and LoadGroups and read
 * it back with GetCategories and GetGroups, which commit pending edits and renumber SortOrder
 * first.
 */
using System.ComponentModel;
using System.Linq.Expressions;

namespace PropertyTools.UI;

/// <summary>
/// The whole layout is built in code by InitializeComponent, and the list bindings are attached
/// afterwards by SetupBindings. The category half and the group half each follow the same select,
/// clone, edit, commit cycle, with separate state fields.
/// </summary>
internal sealed class DocCategoryControl : UserControl
{
    /// <summary>
    /// Bound to m_categories in SetupBindings, so SelectedIndex is also an index into m_categories.
    /// </summary>
    private readonly ListBox m_categoryListBox = new ListBox();
    private readonly Button m_addCategoryButton = new Button();
    private readonly Button m_moveCategoryUpButton = new Button();
    private readonly Button m_moveCategoryDownButton = new Button();
    private readonly ContextMenuStrip m_categoryContextMenu = new ContextMenuStrip();

    private readonly TextBox m_categoryNameTextBox = new TextBox();
    /// <summary>
    /// Its contents are thrown away and rebuilt from the editing copy on every UpdateRightPanel
    /// call.
    /// </summary>
    private readonly Panel m_rulesPanel = new Panel();
    private readonly Button m_addRuleButton = new Button();
    private readonly Button m_testRuleButton = new Button();

    /// <summary>
    /// Each row is a display string at the same position as the matching entry in
    /// m_editingCategory.GroupIds. The remove and move handlers rely on that to turn a list index
    /// into a GroupIds index.
    /// </summary>
    private readonly ListBox m_categoryGroupListBox = new ListBox(); // Select assigned groups
    /// <summary>
    /// Holds group definition objects that the editing category does not yet reference, and shows
    /// them through DisplayMember "Name".
    /// </summary>
    private readonly ComboBox m_categoryGroupComboBox = new ComboBox(); // Add groups to a category
    private readonly Button m_addCategoryGroupButton = new Button();
    private readonly Button m_removeCategoryGroupButton = new Button();
    private readonly Button m_moveCategoryGroupUpButton = new Button();
    private readonly Button m_moveCategoryGroupDownButton = new Button();

    /// <summary>
    /// Holds the control's own copies, because LoadCategories clones every input. GetCategories
    /// hands back these same instances.
    /// </summary>
    private readonly BindingList<PropertyTools.Configuration.DocumentCategoryDefinition> m_categories = new BindingList<PropertyTools.Configuration.DocumentCategoryDefinition>();

    /// <summary>
    /// The object in m_categories that is currently selected. It only receives changes when
    /// CommitCategoryEdits runs.
    /// </summary>
    private PropertyTools.Configuration.DocumentCategoryDefinition? m_selectedCategory;
    private PropertyTools.Configuration.PropertyPanelGroupDefinition? m_selectedGroup;
    /// <summary>
    /// A clone of m_selectedCategory. The name box, the rule rows and the group selectors all write
    /// into it. It is null when nothing is selected.
    /// </summary>
    private PropertyTools.Configuration.DocumentCategoryDefinition? m_editingCategory;
    /// <summary>
    /// Set by any edit and cleared by commit, cancel or a new selection. Save, Cancel and
    /// CommitCategoryEdits all check it.
    /// </summary>
    private bool m_categoryEditorDirty;

    private readonly ListBox m_groupListBox = new ListBox();
    private readonly Button m_addGroupButton = new Button();
    private readonly Button m_moveGroupUpButton = new Button();
    private readonly Button m_moveGroupDownButton = new Button();
    private readonly ContextMenuStrip m_groupContextMenu = new ContextMenuStrip();

    private readonly TextBox m_groupNameTextBox = new TextBox();
    private readonly CheckBox m_groupCollapsedByDefaultCheckBox = new CheckBox();

    /// <summary>
    /// Rows are display strings in the same order as m_editingGroup.PropertyIds, so a list index is
    /// also an index into PropertyIds.
    /// </summary>
    private readonly ListBox m_groupPropertyListBox = new ListBox();
    /// <summary>
    /// Holds property definition objects. The shown text comes from GroupPropertyComboBox_Format
    /// rather than from a DisplayMember.
    /// </summary>
    private readonly ComboBox m_groupPropertyComboBox = new ComboBox();
    private readonly Button m_addGroupPropertyButton = new Button();
    private readonly Button m_removeGroupPropertyButton = new Button();
    private readonly Button m_moveGroupPropertyUpButton = new Button();
    private readonly Button m_moveGroupPropertyDownButton = new Button();

    /// <summary>
    /// Bound to m_groupListBox. Unlike the category list, GetGroups returns clones of these objects
    /// rather than the objects themselves.
    /// </summary>
    private readonly BindingList<PropertyTools.Configuration.PropertyPanelGroupDefinition> m_groups = new BindingList<PropertyTools.Configuration.PropertyPanelGroupDefinition>();
    /// <summary>
    /// The id handed to the next added group. LoadGroups sets it to one more than the highest
    /// loaded id, and deleting a group never lowers it. For example, after loading ids 3 and 7, new
    /// groups get 8, 9 and so on.
    /// </summary>
    private int m_nextGroupId = 1;
    /// <summary>
    /// Set by SetAvailableProperties. It is the lookup table for turning property ids into display
    /// text and for filling the add-property combo.
    /// </summary>
    private IReadOnlyList<PropertyTools.Configuration.PropertyPanelPropertyDefinition> m_availableProperties = [];

    private PropertyTools.Configuration.PropertyPanelGroupDefinition? m_editingGroup;
    private bool m_groupEditorDirty;
    private readonly Button m_saveCategoryButton = new Button();
    private readonly Button m_cancelCategoryButton = new Button();
    private readonly Button m_saveGroupButton = new Button();
    private readonly Button m_cancelGroupButton = new Button();

    /// <summary>
    /// Assigned in InitializeComponent. UpdateDisplayMode and ApplySplitterDistances still check
    /// them for null before use.
    /// </summary>
    private TableLayoutPanel m_mainLayout = null!;
    private Panel m_docCategoryPanel = null!;
    private Panel m_groupsPanel = null!;
    private SplitContainer m_categorySplitContainer = null!;
    private SplitContainer m_groupSplitContainer  = null!;

    /// <summary>
    /// The up button is enabled for any selection but the first, and down for any but the last.
    /// With three categories and index 2 selected, up is on and down is off. The explicit
    /// Invalidate calls repaint the flat buttons after their Enabled state changes.
    /// </summary>
    private void UpdateCategoryListButtonState()
    {
        int index = m_categoryListBox.SelectedIndex;
        bool selected = index >= 0;
        m_moveCategoryUpButton.Enabled = selected && index > 0;
        m_moveCategoryDownButton.Enabled = selected && index < m_categories.Count - 1;
        m_moveCategoryUpButton.Invalidate();
        m_moveCategoryDownButton.Invalidate();
    }
    /// <summary>
    /// Rebuilds the rows in GroupIds order, looking each id up in m_groups. An id with no matching
    /// group still gets a placeholder row, so positions stay aligned with GroupIds. Does nothing
    /// when no category is being edited.
    /// </summary>
    private void RefeshCategoryGroupBox()
    {
        if (m_editingCategory is null)
            return;

        m_categoryGroupListBox.BeginUpdate();
        m_categoryGroupListBox.Items.Clear();

        foreach (int groupId in m_editingCategory.GroupIds)
        {
            PropertyTools.Configuration.PropertyPanelGroupDefinition? group = m_groups.FirstOrDefault(g => g.Id == groupId);
            if (group != null)
                m_categoryGroupListBox.Items.Add(group.Name);
            else
                m_categoryGroupListBox.Items.Add($"(Unknown group: {groupId})");
        }
        m_categoryGroupListBox.EndUpdate();
        UpdateCategoryGroupButtonState();
    }
    /// <summary>
    /// Lists only the groups the editing category does not reference, in m_groups order. The
    /// HashSet gives constant-time lookups of the assigned ids.
    /// </summary>
    private void RefreshCategoryGroupCombo()
    {
        if (m_editingCategory is null)
            return;

        HashSet<int> assigned = new HashSet<int>(m_editingCategory.GroupIds);

        m_categoryGroupComboBox.BeginUpdate();
        m_categoryGroupComboBox.Items.Clear();

        foreach (PropertyTools.Configuration.PropertyPanelGroupDefinition g in m_groups)
        {
            if (!assigned.Contains(g.Id))
                m_categoryGroupComboBox.Items.Add(g);
        }

        // Preselecting the first entry lets Add work without the user opening the combo. When
        // every group is already assigned, the combo stays empty and Add returns early because
        // SelectedItem is null.
        if (m_categoryGroupComboBox.Items.Count > 0)
            m_categoryGroupComboBox.SelectedIndex = 0;

        m_categoryGroupComboBox.EndUpdate();
    }
    /// <summary>
    /// The remove button needs only a selection. Up and down also depend on the position, checked
    /// against the row count, which equals GroupIds.Count.
    /// </summary>
    private void UpdateCategoryGroupButtonState()
    {
        int index = m_categoryGroupListBox.SelectedIndex;
        bool selected = index >= 0;

        m_moveCategoryGroupUpButton.Enabled = selected && index > 0;
        m_moveCategoryGroupDownButton.Enabled = selected && index < m_categoryGroupListBox.Items.Count - 1;
        m_removeCategoryGroupButton.Enabled = selected;
    }
    /// <summary>
    /// The new id is appended, so after both rebuilds it is the last row, and selecting Count - 1
    /// highlights it. It also drops out of the combo, so the same group cannot be added twice from
    /// here.
    /// </summary>
    private void AddCategoryGroupButton_Click(object? sender, EventArgs e)
    {
        if (m_editingCategory is null)
            return;
        if (m_categoryGroupComboBox.SelectedItem is not PropertyTools.Configuration.PropertyPanelGroupDefinition groupDefinition)
            return;

        m_editingCategory.GroupIds.Add(groupDefinition.Id);

        RefeshCategoryGroupBox();
        RefreshCategoryGroupCombo();

        m_categoryGroupListBox.SelectedIndex = m_categoryGroupListBox.Items.Count - 1;
        UpdateCategoryGroupButtonState();
        SetCategoryDirty();
    }
    /// <summary>
    /// Removes by list position, which relies on the rows matching GroupIds one to one. Selection
    /// then stays at the same position, or moves to the new last row: removing index 2 of 3 leaves
    /// 2 rows and selects min(2, 1) = 1.
    /// </summary>
    private void RemoveCategoryGroupButton_Click(object? sender, EventArgs e)
    {
        int index = m_categoryGroupListBox.SelectedIndex;
        if (m_editingCategory is null || index < 0)
            return;

        m_editingCategory.GroupIds.RemoveAt(index);

        RefeshCategoryGroupBox();
        RefreshCategoryGroupCombo();
        if (m_categoryGroupListBox.Items.Count > 0)
            m_categoryGroupListBox.SelectedIndex = Math.Min(index, m_categoryGroupListBox.Items.Count - 1);

        UpdateCategoryGroupButtonState();
        SetCategoryDirty();
    }
    /// <summary>
    /// Swaps two adjacent ids in place. Only the list needs rebuilding, because the set of assigned
    /// ids, and so the combo contents, does not change.
    /// </summary>
    private void MoveCategoryGroupUpButton_Click(object? sender, EventArgs e)
    {
        int index = m_categoryGroupListBox.SelectedIndex;
        if (m_editingCategory is null || index <= 0)
            return;

        int temp = m_editingCategory.GroupIds[index];
        m_editingCategory.GroupIds[index] = m_editingCategory.GroupIds[index - 1];
        m_editingCategory.GroupIds[index - 1] = temp;

        RefeshCategoryGroupBox();
        m_categoryGroupListBox.SelectedIndex = index - 1;
        UpdateCategoryGroupButtonState();
        SetCategoryDirty();
    }
    /// <summary>
    /// The guard against Count - 1 keeps index + 1 inside GroupIds when the last row is selected.
    /// </summary>
    private void MoveCategoryGroupDownButton_Click(object? sender, EventArgs e)
    {
        int index = m_categoryGroupListBox.SelectedIndex;
        if (m_editingCategory is null || index < 0 || index >= m_editingCategory.GroupIds.Count - 1)
            return;

        int temp = m_editingCategory.GroupIds[index];
        m_editingCategory.GroupIds[index] = m_editingCategory.GroupIds[index + 1];
        m_editingCategory.GroupIds[index + 1] = temp;

        RefeshCategoryGroupBox();
        m_categoryGroupListBox.SelectedIndex = index + 1;
        UpdateCategoryGroupButtonState();
        SetCategoryDirty();
    }
    private void SaveCategoryButton_Click(object? sender, EventArgs e) =>
        CommitCategoryEdits();
    /// <summary>
    /// Replaces the editing copy with a fresh clone of the stored category and redraws the editor.
    /// This drops every change made since the last commit, including rule edits.
    /// </summary>
    private void CancelCategoryButton_Click(object? sender, EventArgs e)
    {
        m_editingCategory = m_selectedCategory?.Clone();
        m_categoryEditorDirty = false;
        UpdateCategoryEditorButtonState();
        UpdateRightPanel();
    }
    private void SetCategoryDirty()
    {
        m_categoryEditorDirty = true;
        UpdateCategoryEditorButtonState();
    }
    /// <summary>
    /// Both buttons follow the same condition, so Cancel is only offered when there is something
    /// unsaved to throw away.
    /// </summary>
    private void UpdateCategoryEditorButtonState()
    {
        bool hasEditor = m_editingCategory is not null;
        m_saveCategoryButton.Enabled = hasEditor && m_categoryEditorDirty;
        m_cancelCategoryButton.Enabled = hasEditor && m_categoryEditorDirty;
    }
    /// <summary>
    /// Returns early unless there is a dirty editing copy and a target, so calling it repeatedly is
    /// harmless. Rules are cloned one by one and GroupIds is copied into a new list, so later edits
    /// to the editing copy do not reach the stored object. Id and SortOrder are not copied.
    /// ResetItem raises a change notification so the bound list box redraws a renamed entry.
    /// </summary>
    private void CommitCategoryEdits()
    {
        if (!m_categoryEditorDirty || m_editingCategory is null || m_selectedCategory is null)
            return;

        m_selectedCategory.Name = m_editingCategory.Name;
        m_selectedCategory.Rules = m_editingCategory.Rules.ConvertAll(r => r.Clone());
        m_selectedCategory.GroupIds = new List<int>(m_editingCategory.GroupIds);

        int index = m_categoryListBox.SelectedIndex;
        if (index >= 0)
            m_categories.ResetItem(index);

        m_categoryEditorDirty = false;
        UpdateCategoryEditorButtonState();
    }
    /// <summary>
    /// Called whenever the group list changes (load, add, delete, reorder, commit), so group names
    /// and the available-groups combo reflect m_groups. The previous row index is clamped to the
    /// new range: an index of -1 with rows present becomes 0, and an index of 4 with 3 rows becomes
    /// 2.
    /// </summary>
    private void RefreshCategoryGroupSelectors()
    {
        if (m_editingCategory is null)
            return;

        int index = m_categoryGroupListBox.SelectedIndex;
        RefeshCategoryGroupBox();
        RefreshCategoryGroupCombo();
        if (m_categoryGroupListBox.Items.Count > 0)
            m_categoryGroupListBox.SelectedIndex = Math.Clamp(index, 0, m_categoryGroupListBox.Items.Count - 1);
    }
    /// <summary>
    /// A right click first selects the item under the pointer, so the context menu's Delete acts on
    /// that item. A right click on empty space closes the menu.
    /// </summary>
    private void CategoryListBox_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            int index = m_categoryListBox.IndexFromPoint(e.Location);
            if (index != -1)
            {
                m_categoryListBox.SelectedIndex = index;
            }
            else
            {
                m_categoryContextMenu.Close();
            }
        }
    }
    /// <summary>
    /// If the deleted object is the one being edited, the editing copy and dirty flag are dropped
    /// with it. Afterwards a neighbour is selected: deleting index 3 of 4 selects min(3, 2) = 2.
    /// When the list becomes empty, nothing is selected.
    /// </summary>
    private void DeleteMenuItem_Click(object? sender, EventArgs e)
    {
        if (m_categoryListBox.SelectedItem is PropertyTools.Configuration.DocumentCategoryDefinition definition)
        {
            int oldIndex = m_categoryListBox.SelectedIndex;
            m_categories.Remove(definition);
            if (ReferenceEquals(m_selectedCategory, definition))
            {
                m_selectedCategory = null;
                m_editingCategory = null;
                m_categoryEditorDirty = false;
                UpdateCategoryEditorButtonState();
            }
            if (m_categories.Count > 0)
            {
                m_categoryListBox.SelectedIndex =  Math.Min(oldIndex, m_categories.Count - 1);
            }
        }
    }
    /// <summary>
    /// The new id is one more than the highest existing id, or 1 for an empty list: existing ids 1
    /// and 4 give 5. SortOrder is the position at the end of the list. Selecting the new object
    /// raises SelectedIndexChanged, which opens it in the editor.
    /// </summary>
    private void AddCategoryButton_Click(object? sender, EventArgs e)
    {
        int id = m_categories.Count > 0 ? m_categories.Max(c => c.Id) + 1 : 1;
        PropertyTools.Configuration.DocumentCategoryDefinition newCategory = new PropertyTools.Configuration.DocumentCategoryDefinition
        {
            Id = id,
            Name = "New Category",
            SortOrder = m_categories.Count
        };
        m_categories.Add(newCategory);
        m_categoryListBox.SelectedItem = newCategory;
    }
    /// <summary>
    /// Reordering removes the object and reinserts it one position earlier in the bound list.
    /// SortOrder is not touched here; GetCategories rewrites it from list positions.
    /// </summary>
    private void MoveCategoryUpButton_Click(object? sender, EventArgs e)
    {
        if (m_categoryListBox.SelectedIndex > 0)
        {
            int index = m_categoryListBox.SelectedIndex;
            PropertyTools.Configuration.DocumentCategoryDefinition item = m_categories[index];
            m_categories.RemoveAt(index);
            m_categories.Insert(index - 1, item);
            m_categoryListBox.SelectedIndex = index - 1;
            UpdateCategoryListButtonState();
        }
    }
    private void MoveCategoryDownButton_Click(object? sender, EventArgs e)
    {
        if (m_categoryListBox.SelectedIndex >= 0 && m_categoryListBox.SelectedIndex < m_categories.Count - 1)
        {
            int index = m_categoryListBox.SelectedIndex;
            PropertyTools.Configuration.DocumentCategoryDefinition item = m_categories[index];
            m_categories.RemoveAt(index);
            m_categories.Insert(index + 1, item);
            m_categoryListBox.SelectedIndex = index + 1;
            UpdateCategoryListButtonState();
        }
    }
    /// <summary>
    /// Runs on every selection change. A fresh clone replaces the editing copy and the dirty flag
    /// is cleared, so uncommitted changes to the previously selected category are not carried over.
    /// </summary>
    private void CategoryListBox_SelectedIndexChanged(object? sender, EventArgs e)
    {
        m_selectedCategory = m_categoryListBox.SelectedItem as PropertyTools.Configuration.DocumentCategoryDefinition;
        m_editingCategory = m_selectedCategory?.Clone();
        m_categoryEditorDirty = false;
        UpdateCategoryEditorButtonState();
        UpdateCategoryListButtonState();
        UpdateRightPanel();
    }
    private void CategoryNameTextBox_TextChanged(object? sender, EventArgs e)
    {
        if (m_editingCategory is null)
            return;

        m_editingCategory.Name = m_categoryNameTextBox.Text;
        SetCategoryDirty();
    }
    /// <summary>
    /// The new rule id is one more than the highest rule id in the editing copy, or 1 if it has no
    /// rules. The rule starts as "File extension Is ipt", and the panel is rebuilt so it appears as
    /// a new row.
    /// </summary>
    private void AddRuleButton_Click(object? sender, EventArgs e)
    {
        if (m_editingCategory is null)
            return;

        int id = m_editingCategory.Rules.Count > 0 ? m_editingCategory.Rules.Max(r => r.Id) + 1 : 1;
        var newRule = new PropertyTools.Configuration.DocumentCategoryRule
        {
            Id = id,
            SourceType = "File extension",
            Operator = "Is",
            Value = "ipt"
        };
        m_editingCategory.Rules.Add(newRule);
        SetCategoryDirty();
        UpdateRightPanel();
    }
    /// <summary>
    /// Walks every property set and every property in order, and returns the first property whose
    /// name matches without regard to case. A bool value becomes "True" or "False", and a null
    /// value becomes an empty string. Any exception while reading is swallowed, so a document whose
    /// properties cannot be read looks as if the property does not exist.
    /// </summary>
    private string? GetPropertyValue(Inventor.Document doc, string propName)
    {
        if (string.IsNullOrWhiteSpace(propName))
            return null;

        try
        {
            foreach (Inventor.PropertySet propSet in doc.PropertySets)
            {
                foreach (Inventor.Property prop in propSet)
                {
                    if (string.Equals(prop.Name, propName, StringComparison.OrdinalIgnoreCase))
                    {
                        return prop.Value is bool b ? b.ToString() : prop.Value?.ToString() ?? "";
                    }
                }
            }
        }
        catch { }

        // Return null if not found (so we can differentiate from actual empty string values)
        return null;
    }
    /// <summary>
    /// Tries to select the item equal to value. If value is empty or not among the items, the index
    /// stays negative and the fallback index is used, provided the combo has that many items. For
    /// example, "step" on the extension combo falls back to index 0, "ipt". The rule object itself
    /// is not changed here.
    /// </summary>
    private static void SelectComboValue(ComboBox comboBox, string? value, int defaultIndex = 0)
    {
        ArgumentNullException.ThrowIfNull(comboBox);
        if (!string.IsNullOrEmpty(value))
            comboBox.SelectedItem = value;
        if (comboBox.SelectedIndex < 0 && comboBox.Items.Count > defaultIndex)
            comboBox.SelectedIndex = defaultIndex;
    }
    /// <summary>
    /// Evaluates the stored categories in m_categories, not the editing copy, in list order against
    /// the active Inventor document. The first category whose rules all pass is reported. Unsaved
    /// editor changes are therefore not part of the test.
    /// </summary>
    private void TestRuleButton_Click(object? sender, EventArgs e)
    {
        if (InventorApp is null || InventorApp.ActiveDocument is null)
        {
            MessageBox.Show("No active document open to test against.", "Test Rule", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var doc = InventorApp.ActiveDocument;

        PropertyTools.Configuration.DocumentCategoryDefinition? matched = null;

        foreach (PropertyTools.Configuration.DocumentCategoryDefinition category in m_categories)
        {
            // A category with no rules is skipped, so it can never be the match.
            if (category.Rules is null || category.Rules.Count == 0)
                continue;

            // Any category containing a "Virtual" rule with operator "Is", under either source
            // name, is skipped before its rules are evaluated.
            if (category.Rules.Exists(r => (r.SourceType == "Special" || r.SourceType == "Document sub-type")
                                            && string.Equals(r.Value, "Virtual", StringComparison.OrdinalIgnoreCase)
                                            && string.Equals(r.Operator, "Is", StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            bool allPass = true;
            foreach (var rule in category.Rules)
            {
                bool ruleMatch = false;

                if (rule.SourceType == "File extension")
                {
                    // Takes the extension from the file name, strips the dot and lowercases it:
                    // "Bracket.IAM" gives "iam". A document that has never been saved has no
                    // extension, so the switch below derives one from the document type instead.
                    string docExt = System.IO.Path.GetExtension(doc.FullFileName)?.TrimStart('.').ToLowerInvariant() ?? "";
                    if (string.IsNullOrWhiteSpace(docExt))
                    {
                        // Fallback to DocumentType for new files
                        docExt = doc.DocumentType switch
                        {
                            Inventor.DocumentTypeEnum.kPartDocumentObject => "ipt",
                            Inventor.DocumentTypeEnum.kAssemblyDocumentObject => "iam",
                            Inventor.DocumentTypeEnum.kDrawingDocumentObject => "idw",
                            Inventor.DocumentTypeEnum.kPresentationDocumentObject => "ipn",
                            _ => ""
                        };
                    }

                    bool isMatch = false;
                    // The combined value "idw/dwg" matches either drawing extension. Any other
                    // value is compared directly, ignoring case.
                    if (rule.Value == "idw/dwg")
                        isMatch = docExt == "idw" || docExt == "dwg";
                    else
                        isMatch = string.Equals(docExt, rule.Value, StringComparison.OrdinalIgnoreCase);

                    // Only "Is" keeps the result as it is. "Is not", or any other operator text,
                    // inverts it.
                    ruleMatch = string.Equals(rule.Operator, "Is", StringComparison.OrdinalIgnoreCase) ? isMatch : !isMatch;
                }
                else if (rule.SourceType == "Property" || rule.SourceType == "iProperty")
                {
                    string? docVal = GetPropertyValue(doc, rule.PropertyName);
                    bool propExists = docVal is not null;

                    // "Exists" and "Do not exist" test presence only. The comparisons treat a
                    // missing property as an empty string and pass both sides through
                    // NormalizeBoolish. For example, a bool property read as "True" and a rule
                    // value "yes" both become "true", so "Is" passes. Any operator not listed here
                    // is handled as "Is".
                    switch (rule.Operator)
                    {
                        case "Exists":
                            ruleMatch = propExists;
                            break;
                        case "Do not exist":
                            ruleMatch = !propExists;
                            break;
                        case "Is not":
                            ruleMatch = !string.Equals(NormalizeBoolish(docVal ?? string.Empty), NormalizeBoolish(rule.Value), StringComparison.OrdinalIgnoreCase);
                            break;
                        default: // "Is"
                            ruleMatch = string.Equals(NormalizeBoolish(docVal ?? string.Empty), NormalizeBoolish(rule.Value), StringComparison.OrdinalIgnoreCase);
                            break;
                    }
                }
                else if (rule.SourceType == "Document sub-type" || rule.SourceType == "Special")
                {
                    bool isSubType = false;
                    try
                    {
                        // "Virtual" never matches here. The other sub-types are found by
                        // inspecting the part or assembly component definition. Any exception
                        // while reading the definition counts as no match.
                        isSubType = rule.Value switch
                        {
                            "Virtual" => false,
                            "Sheet metal" => doc is Inventor.PartDocument pd && pd.ComponentDefinition is Inventor.SheetMetalComponentDefinition,
                            "Weldment assembly" => doc is Inventor.AssemblyDocument ad && ad.ComponentDefinition is Inventor.WeldmentComponentDefinition,
                            "Content Center part" => doc is Inventor.PartDocument cpd && cpd.ComponentDefinition is not null && cpd.ComponentDefinition.IsContentMember,
                            _ => false
                        };
                    }
                    catch
                    {
                        isSubType = false;
                    }
                    // Inverted for any operator other than "Is", just as for file extensions.
                    ruleMatch = string.Equals(rule.Operator, "Is", StringComparison.OrdinalIgnoreCase) ? isSubType : !isSubType;
                }

                // Rules are combined with AND, so the first failing rule ends the category and the
                // loop moves on to the next one.
                if (!ruleMatch)
                {
                    allPass = false;
                    break;
                }
            }

            if (allPass)
            {
                matched = category;
                break;
            }
        }

        if (matched is not null)
        {
            MessageBox.Show("The active document matches category: '" + matched.Name + "'.", "Test Category", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            MessageBox.Show("The active document does not match any configured categories.", "Test Category", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Rebuilds the whole editor from the editing copy. With no category selected, every editor
    /// control is cleared and disabled. Otherwise each rule becomes one table row with a source
    /// combo, a property name box, an operator combo, a value control and a remove button. The row
    /// handlers capture the rule object from the editing copy, so edits change it directly and only
    /// reach the stored category on commit.
    /// </summary>
    private void UpdateRightPanel()
    {
        m_rulesPanel.Controls.Clear();
        if (m_editingCategory is null)
        {
            m_categoryNameTextBox.Text = string.Empty;
            m_categoryNameTextBox.Enabled = false;
            m_addRuleButton.Enabled = false;
            // Testing uses all stored categories rather than the selection, so the button depends
            // only on whether a document is open.
            m_testRuleButton.Enabled = InventorApp?.ActiveDocument is not null;
            m_saveCategoryButton.Enabled = false;
            m_cancelCategoryButton.Enabled = false;
            m_categoryGroupComboBox.Enabled = false;
            m_categoryGroupListBox.Enabled = false;
            m_addCategoryGroupButton.Enabled = false;
            m_moveCategoryGroupUpButton.Enabled = false;
            m_moveCategoryGroupDownButton.Enabled = false;
            m_removeCategoryGroupButton.Enabled = false;
            return;
        }

        m_categoryNameTextBox.Enabled = true;
        // Assigning the text can raise TextChanged, which routes through
        // CategoryNameTextBox_TextChanged.
        m_categoryNameTextBox.Text = m_editingCategory.Name;

        m_addRuleButton.Enabled = true;
        m_testRuleButton.Enabled = InventorApp?.ActiveDocument is not null;

        m_categoryGroupComboBox.Enabled = true;
        m_categoryGroupListBox.Enabled = true;
        m_addCategoryGroupButton.Enabled = true;

        TableLayoutPanel ruleTable = new TableLayoutPanel();
        ruleTable.Dock = DockStyle.Top;
        ruleTable.AutoSize = true;
        ruleTable.ColumnCount = 5;
        ruleTable.RowCount = m_editingCategory.Rules.Count;
        ruleTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        ruleTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        ruleTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        ruleTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        ruleTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        for (int i = 0; i < m_editingCategory.Rules.Count; i++)
        {
            var rule = m_editingCategory.Rules[i];
            int rowIndex = i;

            // Source type
            ComboBox sourceTypeCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                AutoSize = true,
                Margin = new Padding(0, 0, 8, 8),
            };
            sourceTypeCombo.Items.Add("File extension");
            sourceTypeCombo.Items.Add("iProperty");
            sourceTypeCombo.Items.Add("Special");
            // Maps the stored source name to a combo index. "Property" and "iProperty" both map to
            // 1, and "Document sub-type" and "Special" both map to 2. Anything else shows as "File
            // extension". The SelectedIndexChanged handler is attached later, so this initial
            // selection does not reset the rule.
            sourceTypeCombo.SelectedIndex = (rule.SourceType == "Property" || rule.SourceType == "iProperty") ? 1 : (rule.SourceType == "Document sub-type" || rule.SourceType == "Special" ? 2 : 0);

            // Created for every rule so the source-change handler can read its text, but it is
            // only placed in the table for property rules.
            TextBox propertyNameTextBox = new TextBox
            {
                Text = rule.PropertyName ?? "",
                Width = 100,
                Visible = (rule.SourceType == "Property" || rule.SourceType == "iProperty"),
                Margin = new Padding(0, 0, 8, 8)
            };
            propertyNameTextBox.TextChanged += (s, ev) => { rule.PropertyName = propertyNameTextBox.Text; SetCategoryDirty(); };

            // Operator
            ComboBox operatorCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                AutoSize = true,
                Margin = new Padding(0, 0, 8, 8)
            };
            // The existence operators are offered only for property rules, because only property
            // evaluation in TestRuleButton_Click handles them.
            operatorCombo.Items.AddRange(new object[] { "Is", "Is not" });
            bool isPropertyRule = rule.SourceType == "Property" || rule.SourceType == "iProperty";
            if (isPropertyRule)
            {
                operatorCombo.Items.Add("Exists");
                operatorCombo.Items.Add("Do not exist");
            }

            // A non-property rule still holding an existence operator is switched to "Is" on the
            // editing copy during the rebuild, without setting the dirty flag.
            if (!isPropertyRule && PropertyTools.Configuration.DocumentCategoryRuleOperators.IsExistenceOperator(rule.Operator))
                rule.Operator = "Is";

            // The operator handler is attached further down, so selecting the stored operator here
            // does not write back to the rule.
            SelectComboValue(operatorCombo, rule.Operator, 0);

            // Value
            Control valueControl;
            // The value editor depends on the source: fixed extension choices, fixed sub-type
            // choices, or free text for property rules.
            if (rule.SourceType == "File extension")
            {
                ComboBox valueCombo = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Width = 100,
                    Margin = new Padding(0, 0, 8, 8),
                };
                valueCombo.Items.AddRange(new object[] { "ipt", "iam", "idw/dwg", "ipn" });
                SelectComboValue(valueCombo, rule.Value, 0);
                valueCombo.SelectedIndexChanged += (s, ev) => { rule.Value = valueCombo.SelectedItem?.ToString() ?? ""; SetCategoryDirty(); };
                valueControl = valueCombo;
            }
            else if (rule.SourceType == "Document sub-type" || rule.SourceType == "Special")
            {
                ComboBox subTypeCombo = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Width = 160,
                    Margin = new Padding(0, 0, 8, 8)
                };
                subTypeCombo.Items.AddRange(new object[]
                {
                    "Virtual",
                    "Sheet metal",
                    "Weldment assembly",
                    "Content Center part"
                });
                SelectComboValue(subTypeCombo, rule.Value, 0);
                subTypeCombo.SelectedIndexChanged += (s, ev) => { rule.Value = subTypeCombo.SelectedItem?.ToString() ?? ""; SetCategoryDirty(); };
                valueControl = subTypeCombo;
            }
            else
            {
                TextBox valueTextBox = new TextBox
                {
                    Text = rule.Value,
                    Width = 150,
                    Margin = new Padding(0, 0, 8, 8),
                };
                valueTextBox.TextChanged += (s, ev) => { rule.Value = valueTextBox.Text; SetCategoryDirty(); };
                valueControl = valueTextBox;
            }

            // When the source changes, the value is reset to a default valid for the new source.
            // "File extension" becomes "ipt". "Special" becomes "Virtual" and loses its property
            // name. "iProperty" keeps its value and takes the property name from the text box. The
            // rebuild that follows recreates this row with controls that fit the new source.
            sourceTypeCombo.SelectedIndexChanged += (s, ev) =>
            {
                rule.SourceType = sourceTypeCombo.SelectedItem?.ToString() ?? "File extension";
                // Reset value to compatible defaults when source type changes
                if (rule.SourceType == "File extension")
                    rule.Value = "ipt";
                else if (rule.SourceType == "Special")
                {
                    rule.Value = "Virtual";
                    rule.PropertyName = null;
                }
                else
                    rule.PropertyName = propertyNameTextBox.Text;
                SetCategoryDirty();
                UpdateRightPanel();
            };

            // An existence operator needs no value, so the value control is disabled from the
            // start for such rules.
            valueControl.Enabled = !PropertyTools.Configuration.DocumentCategoryRuleOperators.IsExistenceOperator(rule.Operator);
            // Switching to an existence operator clears the stored value. Only a text box has its
            // shown text cleared, which is the value control used by property rules, the only
            // rules offered these operators.
            operatorCombo.SelectedIndexChanged += (s, ev) =>
            {
                rule.Operator = operatorCombo.SelectedItem?.ToString() ?? "Is";
                bool existenceOp = PropertyTools.Configuration.DocumentCategoryRuleOperators.IsExistenceOperator(rule.Operator);
                valueControl.Enabled = !existenceOp;
                if (existenceOp)
                {
                    rule.Value = string.Empty;
                    if (valueControl is TextBox valueTextBox)
                        valueTextBox.Text = string.Empty;
                }
                SetCategoryDirty();
            };

            // Removes the captured rule object from the editing copy and rebuilds the panel, so
            // the remaining rows are recreated with their new positions.
            Button removeButton = new Button
            {
                Text = "✕",
                Size = new Size(28, 28),
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(4, 0, 0, 8),
            };
            removeButton.FlatAppearance.BorderSize = 1;
            removeButton.Click += (s, ev) =>
            {
                m_editingCategory.Rules.Remove(rule);
                SetCategoryDirty();
                UpdateRightPanel();
            };

            // For non-property rules column 1 stays empty, so the operator and value stay aligned
            // in columns 2 and 3 across all rows.
            ruleTable.Controls.Add(sourceTypeCombo, 0, rowIndex);
            if (rule.SourceType == "Property" || rule.SourceType == "iProperty")
                ruleTable.Controls.Add(propertyNameTextBox, 1, rowIndex);
            ruleTable.Controls.Add(operatorCombo, 2, rowIndex);
            ruleTable.Controls.Add(valueControl, 3, rowIndex);
            ruleTable.Controls.Add(removeButton, 4, rowIndex);
        }

        m_rulesPanel.Controls.Add(ruleTable);

        //
        // Handle groups in the bottom half of the panel
        //

        RefeshCategoryGroupBox();
        // The category's group list and the available-groups combo are refreshed together with the
        // rules, so the whole editor shows the same editing copy.
        RefreshCategoryGroupCombo();

        UpdateCategoryEditorButtonState();

        // Raised only after a full rebuild, not on the early return taken when no category is
        // being edited.
        RulesRebuilt?.Invoke(this, EventArgs.Empty);
    }
    public event EventHandler? RulesRebuilt;

    /// <summary>
    /// When null, or when no document is active, the Test Category button is disabled on the next
    /// editor refresh, and clicking it shows an information message.
    /// </summary>
    internal Inventor.Application? InventorApp { get; set; }
    /// <summary>
    /// Stores the mode and reapplies the row styles through UpdateDisplayMode before the splitter
    /// distances are set again.
    /// </summary>
    internal void SetDisplayMode(DisplayMode displayMode)
    {
        m_displayMode = displayMode;
        UpdateDisplayMode();
        // The section just shown may not have been laid out yet while the control stayed visible
        // (Categories and Groups share it), so its splitter distance is applied again.
        ApplySplitterDistances();
    }

    /// <summary>
    /// Selects which halves of the control are shown: both, only categories, or only groups.
    /// </summary>
    internal enum DisplayMode
    {
        All,
        CategoriesOnly,
        GroupsOnly
    }
    private DisplayMode m_displayMode = DisplayMode.All;

    /// <summary>
    /// The layout has to exist before SetupBindings attaches the data sources and selection
    /// handlers to the list boxes.
    /// </summary>
    public DocCategoryControl()
    {
        InitializeComponent();
        SetupBindings();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible)
        {
            // BeginInvoke defers to the message queue, giving WinForms time to finish
            // the first real layout pass before we attempt to set SplitterDistance.
            BeginInvoke(() => ApplySplitterDistances());
        }
    }
    /// <summary>
    /// Sets the top pane to 230 only if the rest of the container still leaves more than 230 after
    /// a 200 reserve and the splitter. For example, a height of 440 with a 4-pixel splitter gives
    /// 440 - 200 - 4 = 236, so 230 is applied; a smaller control keeps its current distance.
    /// </summary>
    private void ApplySplitterDistances()
    {
        if (m_categorySplitContainer is not null &&
            m_categorySplitContainer.Height - 200 - m_categorySplitContainer.SplitterWidth > 230)
            m_categorySplitContainer.SplitterDistance = 230;

        if (m_groupSplitContainer is not null &&
            m_groupSplitContainer.Height - 200 - m_groupSplitContainer.SplitterWidth > 230)
            m_groupSplitContainer.SplitterDistance = 230;
    }
    /// <summary>
    /// Row 0 holds the category panel and row 1 the group panel. Row 2 is a 10 percent band with no
    /// control placed in it. A hidden half is collapsed to an absolute height of 0 and the shown
    /// half takes 90 percent. With both shown, the split is 47, 43 and 10 percent.
    /// </summary>
    private void UpdateDisplayMode()
    {
        // The guard keeps the method from touching row styles before InitializeComponent has
        // created the layout panels.
        if (m_mainLayout is null || m_docCategoryPanel is null || m_groupsPanel is null)
            return;

        switch (m_displayMode)
        {
            case DisplayMode.CategoriesOnly:
                m_docCategoryPanel.Visible = true;
                m_groupsPanel.Visible = false;
                m_mainLayout.RowStyles[0].SizeType = SizeType.Percent;
                m_mainLayout.RowStyles[0].Height = 90f;
                m_mainLayout.RowStyles[1].SizeType = SizeType.Absolute;
                m_mainLayout.RowStyles[1].Height = 0f;
                m_mainLayout.RowStyles[2].SizeType = SizeType.Percent;
                m_mainLayout.RowStyles[2].Height = 10f;
                break;

            case DisplayMode.GroupsOnly:
                m_docCategoryPanel.Visible = false;
                m_groupsPanel.Visible = true;
                m_mainLayout.RowStyles[0].SizeType = SizeType.Absolute;
                m_mainLayout.RowStyles[0].Height = 0f;
                m_mainLayout.RowStyles[1].SizeType = SizeType.Percent;
                m_mainLayout.RowStyles[1].Height = 90f;
                m_mainLayout.RowStyles[2].SizeType = SizeType.Percent;
                m_mainLayout.RowStyles[2].Height = 10f;
                break;

            default:
                m_docCategoryPanel.Visible = true;
                m_groupsPanel.Visible = true;
                m_mainLayout.RowStyles[0].SizeType = SizeType.Percent;
                m_mainLayout.RowStyles[0].Height = 47f;
                m_mainLayout.RowStyles[1].SizeType = SizeType.Percent;
                m_mainLayout.RowStyles[1].Height = 43f;
                m_mainLayout.RowStyles[2].SizeType = SizeType.Percent;
                m_mainLayout.RowStyles[2].Height = 10f;
                break;
        }
    }

    /// <summary>
    /// Commits both editors first, so unsaved editor changes are included. SortOrder is then
    /// rewritten from the list position on the live objects: the third category in the list gets 2.
    /// The returned list holds the same instances as m_categories, not copies.
    /// </summary>
    public IReadOnlyList<PropertyTools.Configuration.DocumentCategoryDefinition> GetCategories()
    {
        CommitPendingEdits();
        return m_categories.Select((c, i) =>
        {
            c.SortOrder = i;
            return c;
        }).ToList();
    }

    /// <summary>
    /// Sorts by SortOrder, then by Id, and stores clones, so later edits never touch the caller's
    /// objects. Selecting index 0 opens the first category through SelectedIndexChanged. With an
    /// empty input, the editor is cleared directly instead.
    /// </summary>
    public void LoadCategories(IReadOnlyList<PropertyTools.Configuration.DocumentCategoryDefinition> categories)
    {
        m_categories.Clear();
        foreach (PropertyTools.Configuration.DocumentCategoryDefinition category in categories.OrderBy(c => c.SortOrder).ThenBy(c => c.Id))
        {
            m_categories.Add(category.Clone());
        }

        if (m_categories.Count > 0)
            m_categoryListBox.SelectedIndex = 0;
        else
            UpdateRightPanel();

        UpdateCategoryListButtonState();
    }

    /// <summary>
    /// These give callers access to the arrow buttons, which InitializeComponent creates without
    /// text.
    /// </summary>
    public Button MoveCategoryUpButton => m_moveCategoryUpButton;
    public Button MoveCategoryDownButton => m_moveCategoryDownButton;

    public Button MoveGroupUpButton => m_moveGroupUpButton;
    public Button MoveGroupDownButton => m_moveGroupDownButton;

    public Button MoveGroupPropertyUpButton => m_moveGroupPropertyUpButton;
    public Button MoveGroupPropertyDownButton => m_moveGroupPropertyDownButton;

    public Button MoveCategoryGroupUpButton => m_moveCategoryGroupUpButton;
    public Button MoveCategoryGroupDownButton => m_moveCategoryGroupDownButton;

    /// <summary>
    /// Commits both editors and renumbers SortOrder from list position just like GetCategories.
    /// Here each returned object is a clone, so the caller cannot change the control's groups
    /// through it.
    /// </summary>
    public IReadOnlyList<PropertyTools.Configuration.PropertyPanelGroupDefinition> GetGroups()
    {
        CommitPendingEdits();
        return m_groups.Select((g, i) =>
        {
            g.SortOrder = i;
            return g.Clone();
        }).ToList();
    }

    /// <summary>
    /// Both commits return at once when their editor is clean, so this is cheap to call before any
    /// read.
    /// </summary>
    internal void CommitPendingEdits()
    {
        CommitGroupEdits();
        CommitCategoryEdits();
    }

    /// <summary>
    /// The incoming list is converted by SpecialPropertyCatalog before being stored. The combo and
    /// the list are then rebuilt so ids resolve against the new set.
    /// </summary>
    public void SetAvailableProperties(IReadOnlyList<PropertyTools.Configuration.PropertyPanelPropertyDefinition> properties)
    {
        m_availableProperties = Configuration.SpecialPropertyCatalog.CreateGroupSelectablePropertyDefinitions(properties);
        RefreshGroupPropertyCombo();
        RefreshGroupPropertyList();
    }
    /// <summary>
    /// Changes only the stored group objects. The editing copy of the selected group, if any, is
    /// not touched.
    /// </summary>
    internal void RemovePropertyFromAllGroups(int propertyId)
    {
        foreach (var group in m_groups)
            group.PropertyIds.RemoveAll(id => id == propertyId);
    }
    /// <summary>
    /// Reads the stored groups, not the editing copy, and returns the names in list order. The
    /// result is empty when no group uses the id.
    /// </summary>
    internal IReadOnlyList<string> GetGroupsContainingProperty(int propertyId)
    {
        var names = new List<string>();
        foreach (var group in m_groups)
        {
            if (group.PropertyIds.Contains(propertyId))
                names.Add(group.Name);
        }
        return names;
    }

    /// <summary>
    /// A null list is treated as empty. Groups are sorted by SortOrder, then Id, and cloned.
    /// m_nextGroupId ends one past the highest id, or at 1 when there are none: ids 3 and 7 give 8.
    /// Afterwards the category selectors are refreshed so the referenced ids resolve to the new
    /// names.
    /// </summary>
    public void LoadGroups(IReadOnlyList<PropertyTools.Configuration.PropertyPanelGroupDefinition>? groups)
    {
        m_groups.Clear();
        m_nextGroupId = 1;
        foreach (PropertyTools.Configuration.PropertyPanelGroupDefinition? group in (groups ?? []).OrderBy(g => g.SortOrder).ThenBy(g => g.Id))
        {
            m_groups.Add(group.Clone());
            m_nextGroupId = Math.Max(m_nextGroupId, group.Id + 1);
        }
        if (m_groups.Count > 0)
            m_groupListBox.SelectedIndex = 0;
        else
            UpdateGroupRightPanel();

        RefreshCategoryGroupSelectors();
    }

    /// <summary>
    /// Builds the control tree in code: a three-row main table with the category panel in row 0 and
    /// the group panel in row 1. Each panel has a bold title above a horizontal split container.
    /// The list, move buttons and add button sit in the fixed top pane, and the definition group
    /// box with Save and Cancel sits in the bottom pane. Most event handlers are wired here; the
    /// list selection handlers are wired in SetupBindings. The display mode is applied at the end.
    /// </summary>
    private void InitializeComponent()
    {
        SuspendLayout();
        // Main table layout: top panel = categories, bottom panel = groups
        m_mainLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = Padding.Empty,
            Margin = new Padding(0, 0, 0, 12),
        };
        m_mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 47f));
        m_mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 43f));
        m_mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 10f));

        // ----- Category Panel (top) -----
        m_docCategoryPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 4),
        };

        TableLayoutPanel categoryLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = Padding.Empty,
            Margin = Padding.Empty,
        };
        categoryLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        categoryLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        Label categoryGroupLabel = new Label
        {
            AutoSize = true,
            Text = "Document Categories",
            Margin = new Padding(0, 0, 0, 6),
            Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
            Dock = DockStyle.Top,
        };

        m_categorySplitContainer = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            Panel1MinSize = 180,
            FixedPanel = FixedPanel.Panel1,
            Margin = Padding.Empty,
        };

        TableLayoutPanel leftColumn = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 3,
            Padding = new Padding(0, 8, 0, 0),
            Margin = Padding.Empty
        };
        leftColumn.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        leftColumn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        leftColumn.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        leftColumn.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        leftColumn.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        FlowLayoutPanel categoryMoveButtons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            Anchor = AnchorStyles.Top,
            Margin = new Padding(0, 6, 12, 0),
            WrapContents = false,
        };
        m_moveCategoryUpButton.Size = new Size(28, 28);
        m_moveCategoryUpButton.FlatStyle = FlatStyle.Flat;
        m_moveCategoryUpButton.FlatAppearance.BorderSize = 1;
        m_moveCategoryUpButton.AccessibleName = "Move category up";
        m_moveCategoryUpButton.Click += MoveCategoryUpButton_Click;

        m_moveCategoryDownButton.Size = new Size(28, 28);
        m_moveCategoryDownButton.FlatStyle = FlatStyle.Flat;
        m_moveCategoryDownButton.FlatAppearance.BorderSize = 1;
        m_moveCategoryDownButton.AccessibleName = "Move category down";
        m_moveCategoryDownButton.Click += MoveCategoryDownButton_Click;

        categoryMoveButtons.Controls.Add(m_moveCategoryUpButton);
        categoryMoveButtons.Controls.Add(m_moveCategoryDownButton);

        m_categoryListBox.Dock = DockStyle.Fill;
        m_categoryListBox.DisplayMember = "Name";
        m_categoryListBox.IntegralHeight = false;

        ToolStripMenuItem deleteMenuItem = new ToolStripMenuItem("Delete");
        deleteMenuItem.Click += DeleteMenuItem_Click;
        m_categoryContextMenu.Items.Add(deleteMenuItem);
        m_categoryListBox.ContextMenuStrip = m_categoryContextMenu;
        m_categoryListBox.MouseDown += CategoryListBox_MouseDown;

        m_addCategoryButton.Text = "+ (add category)";
        m_addCategoryButton.AutoSize = true;
        m_addCategoryButton.Click += AddCategoryButton_Click;

        leftColumn.Controls.Add(categoryMoveButtons, 0, 0);
        leftColumn.Controls.Add(m_categoryListBox, 1, 0);
        leftColumn.SetRowSpan(categoryMoveButtons, 2);
        leftColumn.Controls.Add(m_addCategoryButton, 1, 1);

        m_testRuleButton.Text = "Test Category";
        m_testRuleButton.AutoSize = true;
        m_testRuleButton.Dock = DockStyle.Bottom;
        m_testRuleButton.Margin = new Padding(0, 4, 0, 0);
        m_testRuleButton.Click += TestRuleButton_Click;

        m_categorySplitContainer.Panel1.Padding = new Padding(0, 0, 12, 0);
        m_categorySplitContainer.Panel1.Controls.Add(leftColumn);
        m_categorySplitContainer.Panel1.Controls.Add(m_testRuleButton);

        GroupBox categoryEditorGroup = new GroupBox
        {
            Dock = DockStyle.Fill,
            Text = "Document Category Definition",
            Margin = Padding.Empty,
            Padding = new Padding(8),
        };

        TableLayoutPanel rightLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 5,
            Padding = Padding.Empty,
        };
        rightLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        rightLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        rightLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        rightLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 40f));
        rightLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 60f));  // groups portion can be expand/contract.

        Label nameLabel = new Label
        {
            Text = "Name:",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 6, 12, 12),
        };

        m_categoryNameTextBox.Dock = DockStyle.Fill;
        m_categoryNameTextBox.Margin = new Padding(0, 0, 12, 12);
        m_categoryNameTextBox.TextChanged += CategoryNameTextBox_TextChanged;

        rightLayout.Controls.Add(nameLabel, 0, 0);
        rightLayout.Controls.Add(m_categoryNameTextBox, 1, 0);

        Label rulesLabel = new Label
        {
            Text = "Rules:",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 6, 12, 6),
        };

        m_addRuleButton.Text = "+ (add rule)";
        m_addRuleButton.AutoSize = true;
        m_addRuleButton.Margin = new Padding(0, 4, 0, 6);
        m_addRuleButton.Click += AddRuleButton_Click;

        rightLayout.Controls.Add(rulesLabel, 0, 1);
        rightLayout.Controls.Add(m_addRuleButton, 1, 1);

        m_rulesPanel.Dock = DockStyle.Fill;
        m_rulesPanel.AutoScroll = true;
        m_rulesPanel.Margin = Padding.Empty;
        rightLayout.Controls.Add(m_rulesPanel, 1, 2);

        Label documentCategoryGroupsLabel = new Label
        {
            Text = "Property Groups:",
            AutoSize = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Top,
            Margin = new Padding(0, 6, 12, 8),
        };

        TableLayoutPanel documentCategoryLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 2,
            Margin = Padding.Empty,
        };

        documentCategoryLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200f));
        documentCategoryLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        documentCategoryLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        documentCategoryLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        documentCategoryLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        TableLayoutPanel documentCategoryRow0 = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 8),
        };

        documentCategoryRow0.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        documentCategoryRow0.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        m_categoryGroupComboBox.Dock = DockStyle.Fill;
        m_categoryGroupComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        m_categoryGroupComboBox.Margin = new Padding(0, 0, 8, 0);
        m_categoryGroupComboBox.DisplayMember = "Name";

        m_addCategoryGroupButton.Text = "Add";
        m_addCategoryGroupButton.AutoSize = true;
        m_addCategoryGroupButton.Margin = Padding.Empty;
        m_addCategoryGroupButton.Click += AddCategoryGroupButton_Click;

        documentCategoryRow0.Controls.Add(m_categoryGroupComboBox, 0, 0);
        documentCategoryRow0.Controls.Add(m_addCategoryGroupButton, 1, 0);

        documentCategoryLayout.Controls.Add(documentCategoryRow0, 0, 0);

        m_categoryGroupListBox.Dock = DockStyle.Fill;
        m_categoryGroupListBox.IntegralHeight = false;
        m_categoryGroupListBox.Margin = new Padding(0, 0, 4, 0);
        m_categoryGroupListBox.SelectedIndexChanged += CategoryGroupListBox_SelectedIndexChanged;
        documentCategoryLayout.Controls.Add(m_categoryGroupListBox, 0, 1);

        FlowLayoutPanel categoryGroupButtons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            Margin = Padding.Empty,
            WrapContents = false,
        };

        m_moveCategoryGroupUpButton.Size = new Size(28, 28);
        m_moveCategoryGroupUpButton.FlatStyle = FlatStyle.Flat;
        m_moveCategoryGroupUpButton.FlatAppearance.BorderSize = 1;
        m_moveCategoryGroupUpButton.Margin = Padding.Empty;
        m_moveCategoryGroupUpButton.AccessibleName = "Move category group up";
        m_moveCategoryGroupUpButton.Click += MoveCategoryGroupUpButton_Click;

        m_moveCategoryGroupDownButton.Size = new Size(28, 28);
        m_moveCategoryGroupDownButton.FlatStyle = FlatStyle.Flat;
        m_moveCategoryGroupDownButton.FlatAppearance.BorderSize = 1;
        m_moveCategoryGroupDownButton.Margin = Padding.Empty;
        m_moveCategoryGroupDownButton.AccessibleName = "Move category group down";
        m_moveCategoryGroupDownButton.Click += MoveCategoryGroupDownButton_Click;

        m_removeCategoryGroupButton.Size = new Size(28, 28);
        m_removeCategoryGroupButton.Text = "✕";
        m_removeCategoryGroupButton.FlatStyle = FlatStyle.Flat;
        m_removeCategoryGroupButton.FlatAppearance.BorderSize = 1;
        m_removeCategoryGroupButton.Margin = Padding.Empty;
        m_removeCategoryGroupButton.Click += RemoveCategoryGroupButton_Click;

        categoryGroupButtons.Controls.Add(m_moveCategoryGroupUpButton);
        categoryGroupButtons.Controls.Add(m_moveCategoryGroupDownButton);
        categoryGroupButtons.Controls.Add(m_removeCategoryGroupButton);

        documentCategoryLayout.Controls.Add(categoryGroupButtons, 1, 1);

        rightLayout.Controls.Add(documentCategoryGroupsLabel, 0, 3);
        rightLayout.Controls.Add(documentCategoryLayout, 1, 3);
        rightLayout.SetRowSpan(documentCategoryGroupsLabel, 2);
        rightLayout.SetRowSpan(documentCategoryLayout, 2);

        Panel categoryEditorButtons = new Panel { Dock = DockStyle.Bottom, Height = 36 };
        TableLayoutPanel categoryRightButtons = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Padding = new Padding(0, 4, 0, 4),
        };
        categoryRightButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        categoryRightButtons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        categoryRightButtons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        m_cancelCategoryButton.Text = "Cancel";
        m_cancelCategoryButton.AutoSize = true;
        m_cancelCategoryButton.Enabled = false;
        m_cancelCategoryButton.Margin = new Padding(0, 0, 8, 0);
        m_cancelCategoryButton.Click += CancelCategoryButton_Click;

        m_saveCategoryButton.Text = "Save";
        m_saveCategoryButton.AutoSize = true;
        m_saveCategoryButton.Enabled = false;
        m_saveCategoryButton.Click += SaveCategoryButton_Click;

        categoryRightButtons.Controls.Add(m_cancelCategoryButton, 1, 0);
        categoryRightButtons.Controls.Add(m_saveCategoryButton, 2, 0);

        categoryEditorButtons.Controls.Add(categoryRightButtons);

        categoryEditorGroup.Controls.Add(rightLayout);
        categoryEditorGroup.Controls.Add(categoryEditorButtons);

        m_categorySplitContainer.Panel2.Controls.Add(categoryEditorGroup);

        categoryLayout.Controls.Add(categoryGroupLabel, 0, 0);
        categoryLayout.Controls.Add(m_categorySplitContainer, 0, 1);

        m_docCategoryPanel.Controls.Add(categoryLayout);

        m_mainLayout.Controls.Add(m_docCategoryPanel, 0, 0);

        // ----- Groups Panel (bottom) -----
        m_groupsPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
        };

        TableLayoutPanel groupsLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = Padding.Empty,
            Margin = Padding.Empty,
        };
        groupsLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        groupsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        Label groupsLabel = new Label
        {
            AutoSize = true,
            Text = "Property Groups",
            Margin = new Padding(0, 0, 0, 6),
            Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
            Dock = DockStyle.Top,
        };

        m_groupSplitContainer = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            Panel1MinSize = 180,
            FixedPanel = FixedPanel.Panel1,
            Margin = Padding.Empty,
        };

        TableLayoutPanel leftGroupColumn = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 3,
            Padding = new Padding(0, 8, 0, 0),
            Margin = Padding.Empty,
        };
        leftGroupColumn.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        leftGroupColumn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

        leftGroupColumn.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        leftGroupColumn.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        leftGroupColumn.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        FlowLayoutPanel moveButtons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            Anchor = AnchorStyles.Top,
            Margin = new Padding(0, 6, 12, 0),
            WrapContents = false,
        };

        m_moveGroupUpButton.Size = new Size(28, 28);
        m_moveGroupUpButton.FlatStyle = FlatStyle.Flat;
        m_moveGroupUpButton.FlatAppearance.BorderSize = 1;
        m_moveGroupUpButton.Margin = Padding.Empty;
        m_moveGroupUpButton.AccessibleName = "Move group up";

        m_moveGroupDownButton.Size = new Size(28, 28);
        m_moveGroupDownButton.FlatStyle = FlatStyle.Flat;
        m_moveGroupDownButton.FlatAppearance.BorderSize = 1;
        m_moveGroupDownButton.Margin = Padding.Empty;
        m_moveGroupDownButton.AccessibleName = "Move group down";

        m_moveGroupUpButton.Click += MoveGroupUpButton_Click;
        m_moveGroupDownButton.Click += MoveGroupDownButton_Click;

        moveButtons.Controls.Add(m_moveGroupUpButton);
        moveButtons.Controls.Add(m_moveGroupDownButton);

        m_groupListBox.Dock = DockStyle.Fill;
        m_groupListBox.DisplayMember = "Name";
        m_groupListBox.IntegralHeight = false;

        ToolStripMenuItem deleteGroupMenuItem = new ToolStripMenuItem("Delete");
        deleteGroupMenuItem.Click += DeleteGroupMenuItem_Click;
        m_groupContextMenu.Items.Add(deleteGroupMenuItem);
        m_groupListBox.ContextMenuStrip = m_groupContextMenu;
        m_groupListBox.MouseDown += GroupListBox_MouseDown;

        m_addGroupButton.Text = "+ (add group)";
        m_addGroupButton.AutoSize = true;
        m_addGroupButton.Click += AddGroupButton_Click;

        leftGroupColumn.Controls.Add(moveButtons, 0, 1);
        leftGroupColumn.Controls.Add(m_groupListBox, 1, 1);
        leftGroupColumn.SetRowSpan(moveButtons, 2);
        leftGroupColumn.Controls.Add(m_addGroupButton, 1, 2);

        m_groupSplitContainer.Panel1.Padding = new Padding(0, 0, 12, 0);
        m_groupSplitContainer.Panel1.Controls.Add(leftGroupColumn);

        GroupBox groupEditorGroup = new GroupBox
        {
            Dock = DockStyle.Fill,
            Text = "Group Definition",
            Padding = new Padding(8),
        };

        TableLayoutPanel groupRightLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 3,
            Padding = Padding.Empty,
            Margin = Padding.Empty,
        };
        groupRightLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        groupRightLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        groupRightLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        groupRightLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        groupRightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        Label nameLabelGroup = new Label
        {
            Text = "Name:",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 6, 12, 12),
        };

        m_groupNameTextBox.Dock = DockStyle.Fill;
        m_groupNameTextBox.Margin = new Padding(0, 0, 8, 8);
        m_groupNameTextBox.TextChanged += GroupNameTextBox_TextChanged;

        m_groupCollapsedByDefaultCheckBox.Text = "Initially collapsed";
        m_groupCollapsedByDefaultCheckBox.AutoSize = true;
        m_groupCollapsedByDefaultCheckBox.Checked = false;
        m_groupCollapsedByDefaultCheckBox.Margin = new Padding(0, 3, 0, 8);
        m_groupCollapsedByDefaultCheckBox.CheckedChanged += GroupCollapsedByDefaultCheckBox_CheckedChanged;

        TableLayoutPanel groupNameRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            AutoSize = true,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        groupNameRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        groupNameRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        groupNameRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        groupNameRow.Controls.Add(m_groupNameTextBox, 0, 0);
        groupNameRow.Controls.Add(m_groupCollapsedByDefaultCheckBox, 1, 0);

        groupRightLayout.Controls.Add(nameLabelGroup, 0, 0);
        groupRightLayout.Controls.Add(groupNameRow, 1, 0);

        Label groupPropertyLabel = new Label
        {
            Text = "Add:",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 6, 12, 8),
        };

        TableLayoutPanel groupPropertyRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            AutoSize = true,
            Margin = Padding.Empty,
        };
        groupPropertyRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        groupPropertyRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        m_groupPropertyComboBox.Dock = DockStyle.Fill;
        m_groupPropertyComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        m_groupPropertyComboBox.Margin = new Padding(0, 0, 8, 0);
        m_groupPropertyComboBox.FormattingEnabled = true;
        m_groupPropertyComboBox.Format += GroupPropertyComboBox_Format;

        m_addGroupPropertyButton.Text = "Add";
        m_addGroupPropertyButton.AutoSize = true;
        m_addGroupPropertyButton.Margin = Padding.Empty;
        m_addGroupPropertyButton.AccessibleName = "Add property to group";
        m_addGroupPropertyButton.Click += AddGroupPropertyButton_Click;

        groupPropertyRow.Controls.Add(m_groupPropertyComboBox, 0, 0);
        groupPropertyRow.Controls.Add(m_addGroupPropertyButton, 1, 0);

        groupRightLayout.Controls.Add(groupPropertyLabel, 0, 1);
        groupRightLayout.Controls.Add(groupPropertyRow, 1, 1);

        Label propertiesLabel = new Label
        {
            Text = "Properties:",
            AutoSize = true,
            Anchor = AnchorStyles.Left | AnchorStyles.Top,
            Margin = new Padding(0, 4, 12, 0),
        };

        TableLayoutPanel groupPropertyListRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Margin = Padding.Empty,
        };
        groupPropertyListRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200f));
        groupPropertyListRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        groupPropertyListRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        groupPropertyListRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        m_groupPropertyListBox.Dock = DockStyle.Fill;
        m_groupPropertyListBox.IntegralHeight = false;
        m_groupPropertyListBox.Margin = new Padding(0, 0, 4, 0);
        m_groupPropertyListBox.SelectedIndexChanged += GroupPropertyListBox_SelectedIndexChanged;

        FlowLayoutPanel groupPropertyButtons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            Margin = Padding.Empty,
            WrapContents = false,
        };

        m_moveGroupPropertyUpButton.Size = new Size(28, 28);
        m_moveGroupPropertyUpButton.FlatStyle = FlatStyle.Flat;
        m_moveGroupPropertyUpButton.FlatAppearance.BorderSize = 1;
        m_moveGroupPropertyUpButton.Margin = Padding.Empty;

        m_moveGroupPropertyDownButton.Size = new Size(28, 28);
        m_moveGroupPropertyDownButton.FlatStyle = FlatStyle.Flat;
        m_moveGroupPropertyDownButton.FlatAppearance.BorderSize = 1;
        m_moveGroupPropertyDownButton.Margin = Padding.Empty;

        m_removeGroupPropertyButton.Text = "✕";
        m_removeGroupPropertyButton.Size = new Size(28, 28);
        m_removeGroupPropertyButton.FlatStyle = FlatStyle.Flat;
        m_removeGroupPropertyButton.FlatAppearance.BorderSize = 1;
        m_removeGroupPropertyButton.Margin = Padding.Empty;
        m_removeGroupPropertyButton.AccessibleName = "Remove property from group";

        m_moveGroupPropertyUpButton.Click += MoveGroupPropertyUpButton_Click;
        m_moveGroupPropertyDownButton.Click += MoveGroupPropertyDownButton_Click;
        m_removeGroupPropertyButton.Click += RemoveGroupPropertyButton_Click;

        groupPropertyButtons.Controls.Add(m_moveGroupPropertyUpButton);
        groupPropertyButtons.Controls.Add(m_moveGroupPropertyDownButton);
        groupPropertyButtons.Controls.Add(m_removeGroupPropertyButton);

        groupPropertyListRow.Controls.Add(m_groupPropertyListBox, 0, 0);
        groupPropertyListRow.Controls.Add(groupPropertyButtons, 1, 0);

        groupRightLayout.Controls.Add(propertiesLabel, 0, 2);
        groupRightLayout.Controls.Add(groupPropertyListRow, 1, 2);

        Panel groupEditorButtons = new Panel { Dock = DockStyle.Bottom, Height = 36 };
        TableLayoutPanel groupRightButtons = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Padding = new Padding(0, 4, 0, 4),
        };
        groupRightButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        groupRightButtons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        groupRightButtons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        m_cancelGroupButton.Text = "Cancel";
        m_cancelGroupButton.AutoSize = true;
        m_cancelGroupButton.Enabled = false;
        m_cancelGroupButton.Margin = new Padding(0, 0, 8, 0);
        m_cancelGroupButton.Click += CancelGroupButton_Click;

        m_saveGroupButton.Text = "Save";
        m_saveGroupButton.AutoSize = true;
        m_saveGroupButton.Enabled = false;
        m_saveGroupButton.Click += SaveGroupButton_Click;

        groupRightButtons.Controls.Add(m_cancelGroupButton, 1, 0);
        groupRightButtons.Controls.Add(m_saveGroupButton, 2, 0);

        groupEditorButtons.Controls.Add(groupRightButtons);

        groupEditorGroup.Controls.Add(groupRightLayout);
        groupEditorGroup.Controls.Add(groupEditorButtons);

        m_groupSplitContainer.Panel2.Controls.Add(groupEditorGroup);

        groupsLayout.Controls.Add(groupsLabel, 0, 0);
        groupsLayout.Controls.Add(m_groupSplitContainer, 0, 1);

        m_groupsPanel.Controls.Add(groupsLayout);

        m_mainLayout.Controls.Add(m_groupsPanel, 0, 1);

        Controls.Add(m_mainLayout);
        UpdateDisplayMode();
        ResumeLayout(false);
    }

    /// <summary>
    /// Each selection handler is attached after its DataSource is set, so binding the list does not
    /// run the handler.
    /// </summary>
    private void SetupBindings()
    {
        m_categoryListBox.DataSource = m_categories;
        m_categoryListBox.SelectedIndexChanged += CategoryListBox_SelectedIndexChanged;

        m_groupListBox.DataSource = m_groups;
        m_groupListBox.SelectedIndexChanged += GroupListBox_SelectedIndexChanged;
    }
    private void GroupPropertyListBox_SelectedIndexChanged(object? sender, EventArgs e)
    {
        UpdateGroupPropertyButtonState();
    }
    private void CategoryGroupListBox_SelectedIndexChanged(object? sender, EventArgs e)
    {
        UpdateCategoryGroupButtonState();
    }
    /// <summary>
    /// Trims and lowercases the value, then folds "true", "yes" and "1" to "true" and "false", "no"
    /// and "0" to "false". Anything else comes back trimmed and lowercased: " YES " becomes "true"
    /// and "Steel" becomes "steel".
    /// </summary>
    private static string NormalizeBoolish(string value)
    {
        string normalized = value?.Trim().ToLowerInvariant();
        return normalized switch
        {
            "true" or "yes" or "1" => "true",
            "false" or "no" or "0" => "false",
            _ => normalized ?? string.Empty
        };
    }
    /// <summary>
    /// Selects the item under the pointer on a right click, so Delete in the context menu acts on
    /// it. Clicking empty space leaves the selection unchanged.
    /// </summary>
    private void GroupListBox_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            int index = m_groupListBox.IndexFromPoint(e.Location);
            if (index >= 0)
                m_groupListBox.SelectedIndex = index;
        }
    }
    /// <summary>
    /// Removes the selected group and clears its editor. Categories keep the removed id in their
    /// GroupIds, so after the selector refresh the category list shows it as an unknown-group row.
    /// </summary>
    private void DeleteGroupMenuItem_Click(object? sender, EventArgs e)
    {
        if (m_selectedGroup is null)
            return;

        m_groups.Remove(m_selectedGroup);
        m_selectedGroup = null;
        m_editingGroup = null;
        m_groupEditorDirty = false;
        UpdateGroupEditorButtonState();
        UpdateGroupRightPanel();
        RefreshCategoryGroupSelectors();
    }
    /// <summary>
    /// The id comes from m_nextGroupId and the counter moves on. The category selectors are
    /// refreshed before the new group is selected, so it is already offered in the category's
    /// available-groups combo.
    /// </summary>
    private void AddGroupButton_Click(object? sender, EventArgs e)
    {
        PropertyTools.Configuration.PropertyPanelGroupDefinition newGroup = new PropertyTools.Configuration.PropertyPanelGroupDefinition
        {
            Id = m_nextGroupId++,
            Name = "New Group",
            SortOrder = m_groups.Count
        };
        m_groups.Add(newGroup);
        RefreshCategoryGroupSelectors();
        m_groupListBox.SelectedItem = newGroup;
    }
    /// <summary>
    /// The category selectors are refreshed because the available-groups combo lists groups in
    /// m_groups order.
    /// </summary>
    private void MoveGroupUpButton_Click(object? sender, EventArgs e)
    {
        int index = m_groupListBox.SelectedIndex;
        if (index <= 0)
            return;

        PropertyTools.Configuration.PropertyPanelGroupDefinition item = m_groups[index];
        m_groups.RemoveAt(index);
        m_groups.Insert(index - 1, item);
        RefreshCategoryGroupSelectors();
        m_groupListBox.SelectedIndex = index - 1;
        UpdateGroupListButtonState();
    }
    /// <summary>
    /// The guard against Count - 1 keeps index + 1 inside m_groups when the last group is selected.
    /// </summary>
    private void MoveGroupDownButton_Click(object? sender, EventArgs e)
    {
        int index = m_groupListBox.SelectedIndex;
        if (index < 0 || index >= m_groups.Count - 1)
            return;

        PropertyTools.Configuration.PropertyPanelGroupDefinition item = m_groups[index];
        m_groups.RemoveAt(index);
        m_groups.Insert(index + 1, item);
        RefreshCategoryGroupSelectors();
        m_groupListBox.SelectedIndex = index + 1;
        UpdateGroupListButtonState();
    }
    /// <summary>
    /// Same cycle as the category list: take the bound object, clone it for editing, clear the
    /// dirty flag, then refresh buttons and the editor.
    /// </summary>
    private void GroupListBox_SelectedIndexChanged(object? sender, EventArgs e)
    {
        m_selectedGroup = m_groupListBox.SelectedItem as PropertyTools.Configuration.PropertyPanelGroupDefinition;
        m_editingGroup = m_selectedGroup?.Clone();
        m_groupEditorDirty = false;
        UpdateGroupEditorButtonState();
        UpdateGroupRightPanel();
        UpdateGroupListButtonState();
    }
    private void GroupNameTextBox_TextChanged(object? sender, EventArgs e)
    {
        if (m_editingGroup is null)
            return;

        m_editingGroup.Name = m_groupNameTextBox.Text;
        SetGroupDirty();
    }
    private void GroupCollapsedByDefaultCheckBox_CheckedChanged(object? sender, EventArgs e)
    {
        if (m_editingGroup is null)
            return;
        m_editingGroup.CollapsedByDefault = m_groupCollapsedByDefaultCheckBox.Checked;
        SetGroupDirty();
    }
    /// <summary>
    /// Unlike the category buttons, this uses the stored selection rather than the index to decide
    /// whether anything is selected.
    /// </summary>
    private void UpdateGroupListButtonState()
    {
        int index = m_groupListBox.SelectedIndex;
        bool selected = m_selectedGroup is not null;
        m_moveGroupUpButton.Enabled = selected && index > 0;
        m_moveGroupDownButton.Enabled = selected && index < m_groups.Count - 1;
        m_moveGroupUpButton.Invalidate();
        m_moveGroupDownButton.Invalidate();
    }
    /// <summary>
    /// With no group selected, the editor is cleared and disabled. Otherwise the name, the
    /// collapsed flag, the property list and the combo are filled from the editing copy.
    /// </summary>
    private void UpdateGroupRightPanel()
    {
        bool hasEditor = m_editingGroup is not null;
        m_groupNameTextBox.Enabled = hasEditor;
        m_groupCollapsedByDefaultCheckBox.Enabled = hasEditor;
        m_groupPropertyComboBox.Enabled = hasEditor;
        m_addGroupPropertyButton.Enabled = hasEditor;

        if (!hasEditor)
        {
            m_groupNameTextBox.Text = string.Empty;
            m_groupCollapsedByDefaultCheckBox.Checked = false;
            m_groupPropertyListBox.Items.Clear();
            UpdateGroupPropertyButtonState();
            return;
        }

        m_groupNameTextBox.Text = m_editingGroup.Name;
        m_groupCollapsedByDefaultCheckBox.Checked = m_editingGroup.CollapsedByDefault;
        RefreshGroupPropertyList();
        RefreshGroupPropertyCombo();
        UpdateGroupPropertyButtonState();
    }
    /// <summary>
    /// Ids that have no available definition still get a row, shown as "(id=N)", so rows keep
    /// matching PropertyIds position for position.
    /// </summary>
    private void RefreshGroupPropertyList()
    {
        m_groupPropertyListBox.BeginUpdate();
        m_groupPropertyListBox.Items.Clear();

        if (m_editingGroup is not null)
        {
            foreach (int propId in m_editingGroup.PropertyIds)
            {
                PropertyTools.Configuration.PropertyPanelPropertyDefinition? def = m_availableProperties.FirstOrDefault(p => p.Id == propId);
                string displayText = def != null ? GetPropertyDisplayText(def) : $"(id={propId})";
                m_groupPropertyListBox.Items.Add(displayText);
            }
        }
        m_groupPropertyListBox.EndUpdate();
    }
    /// <summary>
    /// Uses the trimmed DisplayName, falling back to the trimmed Name. The id is appended only when
    /// another available property has the same DisplayName: two properties shown as "Material"
    /// appear as "Material (ID: 12)" and "Material (ID: 40)". A blank DisplayName never gets the
    /// suffix, because HasDuplicatePropertyDisplayName returns false for it.
    /// </summary>
    private string GetPropertyDisplayText(PropertyTools.Configuration.PropertyPanelPropertyDefinition definition)
    {
        if (definition is null)
            return string.Empty;

        string displayName = definition.DisplayName?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(displayName))
            displayName = definition.Name?.Trim() ?? string.Empty;

        if (!HasDuplicatePropertyDisplayName(definition))
            return displayName;

        return $"{displayName} (ID: {definition.Id})";
    }
    /// <summary>
    /// The count includes the definition itself, so a second case-insensitive match means a real
    /// duplicate. The loop stops as soon as that second match is found.
    /// </summary>
    private bool HasDuplicatePropertyDisplayName(PropertyTools.Configuration.PropertyPanelPropertyDefinition definition)
    {
        if (definition is null)
            return false;

        string displayName = definition.DisplayName?.Trim();
        if (string.IsNullOrEmpty(displayName))
            return false;

        int duplicateCount = 0;
        foreach (PropertyTools.Configuration.PropertyPanelPropertyDefinition propertyDefinition in m_availableProperties)
        {
            if (string.Equals(propertyDefinition.DisplayName?.Trim(), displayName, StringComparison.OrdinalIgnoreCase))
            {
                duplicateCount++;
                if (duplicateCount > 1)
                    return true;
            }
        }
        return false;
    }
    private void GroupPropertyComboBox_Format(object? sender, ListControlConvertEventArgs e)
    {
        if (e.ListItem is PropertyTools.Configuration.PropertyPanelPropertyDefinition definition)
            e.Value = GetPropertyDisplayText(definition);
    }
    /// <summary>
    /// Lists only properties the editing group does not contain, sorted by display name, then name,
    /// then id. With no editing group the assigned set is empty, so every available property is
    /// listed.
    /// </summary>
    private void RefreshGroupPropertyCombo()
    {
        HashSet<int> assigned = m_editingGroup != null ? new HashSet<int>(m_editingGroup.PropertyIds) : [];

        m_groupPropertyComboBox.BeginUpdate();
        m_groupPropertyComboBox.Items.Clear();
        foreach (PropertyTools.Configuration.PropertyPanelPropertyDefinition property in m_availableProperties
            .OrderBy(def => def.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(def => def.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(def => def.Id))
        {
            if (!assigned.Contains(property.Id))
                m_groupPropertyComboBox.Items.Add(property);
        }

        if (m_groupPropertyComboBox.Items.Count > 0)
            m_groupPropertyComboBox.SelectedIndex = 0;

        m_groupPropertyComboBox.EndUpdate();
    }
    private void UpdateGroupPropertyButtonState()
    {
        int index = m_groupPropertyListBox.SelectedIndex;
        bool selected = index >= 0;
        m_moveGroupPropertyUpButton.Enabled = selected && index > 0;
        m_moveGroupPropertyDownButton.Enabled = selected && index < m_groupPropertyListBox.Items.Count - 1;
        m_removeGroupPropertyButton.Enabled = selected;
        m_moveGroupPropertyUpButton.Invalidate();
        m_moveGroupPropertyDownButton.Invalidate();
    }
    /// <summary>
    /// The appended id becomes the last row after the rebuild, and it drops out of the combo, so
    /// the same property cannot be added twice from here.
    /// </summary>
    private void AddGroupPropertyButton_Click(object? sender, EventArgs e)
    {
        if (m_editingGroup is null)
            return;
        if (m_groupPropertyComboBox.SelectedItem is not PropertyTools.Configuration.PropertyPanelPropertyDefinition propertyDefinition)
            return;

        m_editingGroup.PropertyIds.Add(propertyDefinition.Id);
        RefreshGroupPropertyList();
        RefreshGroupPropertyCombo();
        m_groupPropertyListBox.SelectedIndex = m_groupPropertyListBox.Items.Count - 1;
        UpdateGroupPropertyButtonState();
        SetGroupDirty();
    }
    /// <summary>
    /// Removes by list position, which matches PropertyIds. Selection then stays at the same
    /// position, or moves to the new last row.
    /// </summary>
    private void RemoveGroupPropertyButton_Click(object? sender, EventArgs e)
    {
        int index = m_groupPropertyListBox.SelectedIndex;
        if (m_editingGroup is null || index < 0)
            return;

        m_editingGroup.PropertyIds.RemoveAt(index);
        RefreshGroupPropertyList();
        RefreshGroupPropertyCombo();
        if (m_groupPropertyListBox.Items.Count > 0)
            m_groupPropertyListBox.SelectedIndex = Math.Min(index, m_groupPropertyListBox.Items.Count - 1);
        UpdateGroupPropertyButtonState();
        SetGroupDirty();
    }
    /// <summary>
    /// Swaps adjacent ids in place. The combo is not rebuilt, because the set of assigned ids does
    /// not change.
    /// </summary>
    private void MoveGroupPropertyUpButton_Click(object? sender, EventArgs e)
    {
        int index = m_groupPropertyListBox.SelectedIndex;
        if (m_editingGroup is null || index <= 0)
            return;

        int temp = m_editingGroup.PropertyIds[index];
        m_editingGroup.PropertyIds[index] = m_editingGroup.PropertyIds[index - 1];
        m_editingGroup.PropertyIds[index - 1] = temp;
        RefreshGroupPropertyList();
        m_groupPropertyListBox.SelectedIndex = index - 1;
        UpdateGroupPropertyButtonState();
        SetGroupDirty();
    }
    private void MoveGroupPropertyDownButton_Click(object? sender, EventArgs e)
    {
        int index = m_groupPropertyListBox.SelectedIndex;
        if (m_editingGroup is null || index < 0 || index >= m_editingGroup.PropertyIds.Count - 1)
            return;

        int temp = m_editingGroup.PropertyIds[index];
        m_editingGroup.PropertyIds[index] = m_editingGroup.PropertyIds[index + 1];
        m_editingGroup.PropertyIds[index + 1] = temp;
        RefreshGroupPropertyList();
        m_groupPropertyListBox.SelectedIndex = index + 1;
        UpdateGroupPropertyButtonState();
        SetGroupDirty();
    }
    private void SaveGroupButton_Click(object? sender, EventArgs e)
    {
        CommitGroupEdits();
    }
    /// <summary>
    /// Returns early unless there is a dirty edit and a target. It copies the name, the collapsed
    /// flag and a new PropertyIds list onto the stored group, leaving Id and SortOrder alone.
    /// ResetItem redraws the list entry, and the category selectors are refreshed so a renamed
    /// group shows its new name there too.
    /// </summary>
    private void CommitGroupEdits()
    {
        if (!m_groupEditorDirty || m_editingGroup is null || m_selectedGroup is null)
            return;

        m_selectedGroup.Name = m_editingGroup.Name;
        m_selectedGroup.CollapsedByDefault = m_editingGroup.CollapsedByDefault;
        m_selectedGroup.PropertyIds = new List<int>(m_editingGroup.PropertyIds);

        int index = m_groupListBox.SelectedIndex;
        if (index >= 0)
            m_groups.ResetItem(index);

        RefreshCategoryGroupSelectors();

        m_groupEditorDirty = false;
        UpdateGroupEditorButtonState();
    }
    /// <summary>
    /// Discards the editing copy by re-cloning the stored group, then redraws the editor from it.
    /// </summary>
    private void CancelGroupButton_Click(object? sender, EventArgs e)
    {
        m_editingGroup = m_selectedGroup?.Clone();
        m_groupEditorDirty = false;
        UpdateGroupEditorButtonState();
        UpdateGroupRightPanel();
    }
    private void SetGroupDirty()
    {
        m_groupEditorDirty = true;
        UpdateGroupEditorButtonState();
    }
    /// <summary>
    /// Save and Cancel are enabled together, and only while there is an editing copy with unsaved
    /// changes.
    /// </summary>
    private void UpdateGroupEditorButtonState()
    {
        bool hasEditor = m_editingGroup is not null;
        m_saveGroupButton.Enabled = hasEditor && m_groupEditorDirty;
        m_cancelGroupButton.Enabled = hasEditor && m_groupEditorDirty;
    }
}
