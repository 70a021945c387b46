// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's model browser: a tree of
// the active document's components (an assembly's occurrences, sub-assemblies opened out; a drawing's sheets and
// views). Selecting nodes fills the document's SelectSet and raises UserInputEvents OnUnSelect / OnSelect (and
// OnPreSelect on hover), as picking in the host does. Ctrl+click adds to or removes from the selection.
using System.Drawing;
using System.Windows.Forms;

namespace StandInHost;

public class HostBrowser : TreeView
{
    private readonly HostApplication m_application;
    private HostDocument? m_shown;
    private bool m_syncing;

    public HostBrowser(HostApplication application)
    {
        m_application = application;
        HideSelection = false;
        FullRowSelect = true;
        ShowNodeToolTips = true;
        application.Documents.Changed += (_, _) => ShowActiveDocument();
        ShowActiveDocument();
    }

    public Color SelectionColor { get; set; } = Color.FromArgb(204, 228, 247);

    /// <summary>Shows the active document's components (again, when it changed).</summary>
    public void ShowActiveDocument()
    {
        HostDocument? document = m_application.Documents.Active;
        if (m_shown != null)
        {
            m_shown.SelectionSet.Changed -= SelectSet_Changed;
        }

        m_shown = document;
        BeginUpdate();
        Nodes.Clear();
        if (document != null)
        {
            document.SelectionSet.Changed += SelectSet_Changed;
            TreeNode root = Nodes.Add(document.DisplayName);
            root.ToolTipText = document.FullFileName;
            switch (document)
            {
                case HostAssemblyDocument assembly:
                    foreach (HostOccurrence occurrence in assembly.Definition.AllOccurrences.Items)
                    {
                        root.Nodes.Add(OccurrenceNode(occurrence));
                    }

                    break;
                case HostDrawingDocument drawing:
                    foreach (HostSheet sheet in drawing.AllSheets.Items.Cast<HostSheet>())
                    {
                        TreeNode sheetNode = root.Nodes.Add(sheet.Name);
                        sheetNode.Tag = sheet;
                        foreach (HostDrawingView view in sheet.Views.Items.Cast<HostDrawingView>())
                        {
                            sheetNode.Nodes.Add(new TreeNode($"{view.Name}: {view.Model.DisplayName}") { Tag = view });
                        }
                    }

                    break;
            }

            root.ExpandAll();
        }

        EndUpdate();
        MarkSelected();
    }

    private static TreeNode OccurrenceNode(HostOccurrence occurrence)
    {
        string state = (occurrence.Suppressed ? " (suppressed)" : "") + (occurrence.Visible ? "" : " (hidden)");
        var node = new TreeNode(occurrence.Name + state) { Tag = occurrence, ToolTipText = occurrence.Definition.Document is HostDocument d ? d.DisplayName : "" };
        if (occurrence.Definition is HostAssemblyComponentDefinition)
        {
            foreach (HostOccurrence sub in occurrence.SubOccurrences)
            {
                node.Nodes.Add(OccurrenceNode(sub));
            }
        }

        return node;
    }

    protected override void OnAfterSelect(TreeViewEventArgs e)
    {
        base.OnAfterSelect(e);
        if (!m_syncing && m_shown != null)
        {
            Pick(e.Node?.Tag, add: (ModifierKeys & Keys.Control) != 0);
        }
    }

    protected override void OnNodeMouseClick(TreeNodeMouseClickEventArgs e)
    {
        base.OnNodeMouseClick(e);
        // A click on the node that is already current gives no AfterSelect: Ctrl+click on it toggles it here.
        if (ReferenceEquals(e.Node, SelectedNode) && (ModifierKeys & Keys.Control) != 0 && e.Node.Tag != null && m_shown != null)
        {
            Pick(e.Node.Tag, add: true);
        }
    }

    protected override void OnNodeMouseHover(TreeNodeMouseHoverEventArgs e)
    {
        base.OnNodeMouseHover(e);
        if (e.Node?.Tag != null)
        {
            m_application.Commands.InputEvents.RaisePreSelect(e.Node.Tag);
        }
    }

    /// <summary>
    /// A pick of an entity (null: the document's own node, which clears the selection): without add the selection
    /// becomes that entity; with add the entity is toggled. OnUnSelect reports what left, OnSelect what came.
    /// </summary>
    public void Pick(object? entity, bool add)
    {
        HostSelectSet selectSet = m_shown!.SelectionSet;
        List<object> before = selectSet.Cast<object>().ToList();
        var removed = new List<object>();
        var added = new List<object>();
        if (add && entity != null && before.Contains(entity))
        {
            removed.Add(entity);
        }
        else
        {
            if (!add)
            {
                removed.AddRange(before.Where(item => !Equals(item, entity)));
            }

            if (entity != null && !before.Contains(entity))
            {
                added.Add(entity);
            }
        }

        foreach (object item in removed)
        {
            selectSet.Remove(item);
        }

        if (removed.Count > 0)
        {
            m_application.Commands.InputEvents.RaiseUnSelect(new HostObjectsEnumerator(removed));
        }

        foreach (object item in added)
        {
            selectSet.Select(item);
        }

        if (added.Count > 0)
        {
            m_application.Commands.InputEvents.RaiseSelect(new HostObjectsEnumerator(added));
        }

        m_application.StatusBarText = selectSet.Count == 0 ? string.Empty : $"{selectSet.Count} selected";
        MarkSelected();
    }

    private void SelectSet_Changed(object? sender, EventArgs e)
    {
        if (IsHandleCreated)
        {
            BeginInvoke(new Action(MarkSelected));
        }
    }

    /// <summary>Colours the nodes whose entity is in the select set (the add-in may change it too).</summary>
    private void MarkSelected()
    {
        if (m_shown == null)
        {
            return;
        }

        m_syncing = true;
        try
        {
            foreach (TreeNode node in AllNodes(Nodes))
            {
                bool selected = node.Tag != null && m_shown.SelectionSet.Contains(node.Tag);
                node.BackColor = selected ? SelectionColor : Color.Empty;
            }
        }
        finally
        {
            m_syncing = false;
        }
    }

    private static IEnumerable<TreeNode> AllNodes(TreeNodeCollection nodes)
    {
        foreach (TreeNode node in nodes)
        {
            yield return node;
            foreach (TreeNode child in AllNodes(node.Nodes))
            {
                yield return child;
            }
        }
    }
}
