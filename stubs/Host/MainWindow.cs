// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's main window: the menu
// (File new / open / save / save as / close, Window with the open documents, View with the light and dark themes,
// the environments, ribbon reset and the dockable windows), the ribbon of the active environment, the model browser
// on the left, the graphics window in the centre, the dockable windows docked on the right, a bar of document tabs
// and the status bar. Everything it does goes through the stand-in's object model, which raises the host's events.
using System.Drawing;
using System.Windows.Forms;
using Inventor;

namespace StandInHost;

public class HostMainWindow : Form
{
    private readonly HostApplication m_application;
    private readonly MenuStrip m_menu = new();
    private readonly ToolStripMenuItem m_windowMenu = new("&Window");
    private readonly ToolStripMenuItem m_viewMenu = new("&View");
    private readonly ToolStrip m_documentTabs = new() { Dock = DockStyle.Bottom, GripStyle = ToolStripGripStyle.Hidden };
    private readonly StatusStrip m_statusBar = new();
    private readonly ToolStripStatusLabel m_statusText = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolStripStatusLabel m_statusEnvironment = new();
    private readonly ToolStripStatusLabel m_statusTheme = new();
    private readonly Panel m_dockArea = new() { Dock = DockStyle.Right, Width = 360, Visible = false };
    private readonly Splitter m_dockSplitter = new() { Dock = DockStyle.Right, Visible = false };
    private readonly Control m_centre;

    public HostMainWindow(HostApplication application)
    {
        m_application = application;
        Text = "Stand-in host";
        Size = new Size(1280, 860);
        StartPosition = FormStartPosition.CenterScreen;

        Ribbon = new HostRibbonBar(application);
        Browser = new HostBrowser(application) { Dock = DockStyle.Left, Width = 240 };

        // The graphics window (the 3-D view of the active document) fills the centre.
        m_centre = application.GraphicsWindow;
        m_centre.Dock = DockStyle.Fill;

        BuildMenu();
        m_statusBar.Items.AddRange(new ToolStripItem[] { m_statusText, m_statusEnvironment, m_statusTheme });

        // Docking order: last added docks first.
        Controls.Add(m_centre);
        Controls.Add(m_dockSplitter);
        Controls.Add(m_dockArea);
        Controls.Add(new Splitter { Dock = DockStyle.Left });
        Controls.Add(Browser);
        Controls.Add(m_documentTabs);
        Controls.Add(Ribbon);
        Controls.Add(m_menu);
        Controls.Add(m_statusBar);
        MainMenuStrip = m_menu;

        application.UserInterface.Windows.DockSite = DockWindow;
        application.StatusBarTextChanged += (_, _) => m_statusText.Text = application.StatusBarText;
        application.Documents.Changed += (_, _) => ShowDocuments();
        application.UserInterface.ActiveEnvironmentChanged += (_, _) => ShowDocuments();
        ApplyTheme();
        ShowDocuments();
    }

    public HostRibbonBar Ribbon { get; }

    public HostBrowser Browser { get; }

    /// <summary>Makes a docked container for a dockable window: a caption with a close box above the child, on the right.</summary>
    private Control DockWindow(HostDockableWindow window)
    {
        var container = new Panel { Dock = DockStyle.Fill, Visible = false };
        var caption = new Label { Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(4, 0, 0, 0) };
        var close = new Button { Text = "\u00D7", Dock = DockStyle.Right, Width = 22, FlatStyle = FlatStyle.Flat };
        close.FlatAppearance.BorderSize = 0;
        close.Click += (_, _) => window.CloseByUser();
        caption.Controls.Add(close);
        container.Controls.Add(caption);
        container.TextChanged += (_, _) => caption.Text = container.Text;
        m_dockArea.Controls.Add(container);
        window.StateChanged += (_, _) => LayOutDockArea();
        return container;
    }

    private void LayOutDockArea()
    {
        List<Control> shown = m_dockArea.Controls.Cast<Control>().Where(c => m_application.UserInterface.Windows.Items.Any(w => ReferenceEquals(w.Container, c) && w.Visible)).ToList();
        m_dockArea.Visible = m_dockSplitter.Visible = shown.Count > 0;
        if (shown.Count > 0)
        {
            m_dockArea.Width = Math.Max(m_dockArea.Width, shown.Max(c => c.MinimumSize.Width));
        }
    }

    private void BuildMenu()
    {
        var file = new ToolStripMenuItem("&File");
        file.DropDownItems.Add(Item("New &Part", () => m_application.Documents.Add(DocumentTypeEnum.kPartDocumentObject)));
        file.DropDownItems.Add(Item("New &Sheet Metal Part", () => m_application.Documents.Add(DocumentTypeEnum.kPartDocumentObject, subType: "SheetMetal")));
        file.DropDownItems.Add(Item("New &Assembly", () => m_application.Documents.Add(DocumentTypeEnum.kAssemblyDocumentObject)));
        file.DropDownItems.Add(Item("New &Drawing", () => m_application.Documents.Add(DocumentTypeEnum.kDrawingDocumentObject)));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(Item("&Open...", OpenDocument, Keys.Control | Keys.O));
        file.DropDownItems.Add(Item("&Save", () => Save(saveAs: false), Keys.Control | Keys.S));
        file.DropDownItems.Add(Item("Save &As...", () => Save(saveAs: true)));
        file.DropDownItems.Add(Item("&Close", CloseDocument, Keys.Control | Keys.W));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(Item("E&xit", Close));

        m_windowMenu.DropDownOpening += (_, _) => FillWindowMenu();
        m_viewMenu.DropDownOpening += (_, _) => FillViewMenu();
        FillWindowMenu();
        FillViewMenu();
        m_menu.Items.AddRange(new ToolStripItem[] { file, m_viewMenu, m_windowMenu });
    }

    private void FillWindowMenu()
    {
        m_windowMenu.DropDownItems.Clear();
        foreach (HostDocument document in m_application.Documents.VisibleDocuments)
        {
            ToolStripMenuItem item = Item(document.DisplayName, () => document.Activate());
            item.Checked = ReferenceEquals(document, m_application.Documents.Active);
            m_windowMenu.DropDownItems.Add(item);
        }
    }

    private void FillViewMenu()
    {
        m_viewMenu.DropDownItems.Clear();
        foreach (HostTheme theme in m_application.Themes.Themes)
        {
            ToolStripMenuItem item = Item(theme.IsDark ? "&Dark theme" : "&Light theme", () =>
            {
                m_application.Themes.SetActiveTheme(theme.Name);
                ApplyTheme();
            });
            item.Checked = ReferenceEquals(theme, m_application.ThemeManager.ActiveTheme);
            m_viewMenu.DropDownItems.Add(item);
        }

        m_viewMenu.DropDownItems.Add(new ToolStripSeparator());
        var environments = new ToolStripMenuItem("&Environment");
        foreach (HostEnvironment environment in m_application.UserInterface.Environments)
        {
            ToolStripMenuItem item = Item(environment.DisplayName, () => m_application.UserInterface.ActivateEnvironment(environment.DisplayName));
            item.Checked = ReferenceEquals(environment, m_application.UserInterface.ActiveEnvironment);
            environments.DropDownItems.Add(item);
        }

        m_viewMenu.DropDownItems.Add(environments);
        m_viewMenu.DropDownItems.Add(Item("&Reset ribbon", m_application.UserInterface.ResetRibbonInterface));
        m_viewMenu.DropDownItems.Add(new ToolStripSeparator());
        foreach (HostDockableWindow window in m_application.UserInterface.Windows.Items)
        {
            ToolStripMenuItem item = Item(window.Text, () => window.Visible = !window.Visible);
            item.Checked = window.Visible;
            m_viewMenu.DropDownItems.Add(item);
        }
    }

    private ToolStripMenuItem Item(string text, Action action, Keys shortcut = Keys.None)
    {
        var item = new ToolStripMenuItem(text) { ShortcutKeys = shortcut };
        item.Click += (_, _) => Try(action);
        return item;
    }

    /// <summary>Runs a user's action; a failure is shown, as the host shows a failed command.</summary>
    private void Try(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenDocument()
    {
        m_application.CreateFileDialog(out Inventor.FileDialog dialog);
        var fileDialog = (HostFileDialog)dialog;
        fileDialog.DialogTitle = "Open";
        fileDialog.Filter = "Documents (*.ipt;*.iam;*.idw)|*.ipt;*.iam;*.idw|All files (*.*)|*.*";
        fileDialog.InitialDirectory = Path.GetDirectoryName(m_application.Documents.Active?.FullFileName) ?? Program.SamplesFolder;
        fileDialog.ShowOpen();
        if (fileDialog.FileName.Length > 0)
        {
            m_application.Documents.Open(fileDialog.FileName);
        }
    }

    private void Save(bool saveAs)
    {
        HostDocument document = m_application.Documents.Active ?? throw HostErrors.Failed("No document is open.");
        if (!saveAs && document.FullFileName.Length > 0)
        {
            document.Save();
            m_application.StatusBarText = "Saved " + document.DisplayName;
            return;
        }

        m_application.CreateFileDialog(out Inventor.FileDialog dialog);
        var fileDialog = (HostFileDialog)dialog;
        fileDialog.DialogTitle = "Save As";
        fileDialog.Filter = "Documents (*.ipt;*.iam;*.idw)|*.ipt;*.iam;*.idw";
        fileDialog.FileName = document.DisplayName + (document.DocumentType switch { DocumentTypeEnum.kPartDocumentObject => ".ipt", DocumentTypeEnum.kAssemblyDocumentObject => ".iam", _ => ".idw" });
        fileDialog.ShowSave();
        if (fileDialog.FileName.Length > 0)
        {
            document.SaveAs(fileDialog.FileName, SaveCopyAs: false);
            ShowDocuments();
        }
    }

    private void CloseDocument()
    {
        HostDocument? document = m_application.Documents.Active;
        if (document == null)
        {
            return;
        }

        bool skipSave = true;
        if (document.Dirty)
        {
            DialogResult answer = MessageBox.Show(this, $"Save changes to {document.DisplayName}?", Text, MessageBoxButtons.YesNoCancel);
            if (answer == DialogResult.Cancel)
            {
                return;
            }

            if (answer == DialogResult.Yes && document.FullFileName.Length == 0)
            {
                Save(saveAs: true);
            }

            skipSave = answer == DialogResult.No;
        }

        document.Close(skipSave);
    }

    /// <summary>The document tabs, the caption and the status bar follow the documents and the environment.</summary>
    private void ShowDocuments()
    {
        HostDocument? active = m_application.Documents.Active;
        Text = active == null ? "Stand-in host" : $"Stand-in host - {active.DisplayName}";
        m_documentTabs.Items.Clear();
        foreach (HostDocument document in m_application.Documents.VisibleDocuments)
        {
            var tab = new ToolStripButton(document.DisplayName) { Checked = ReferenceEquals(document, active), CheckOnClick = false };
            tab.Click += (_, _) => Try(document.Activate);
            m_documentTabs.Items.Add(tab);
        }

        m_statusEnvironment.Text = "Environment: " + m_application.UserInterface.ActiveEnvironment.DisplayName;
    }

    /// <summary>Colours the window from the active theme (the add-in follows through OnApplicationOptionChange).</summary>
    private void ApplyTheme()
    {
        var theme = (HostTheme)m_application.ThemeManager.ActiveTheme;
        System.Drawing.Color Of(string name) => System.Drawing.Color.FromArgb(theme.Colors[name].R, theme.Colors[name].G, theme.Colors[name].B);
        System.Drawing.Color text = Of("Text");
        BackColor = Of("Panel");
        ForeColor = text;
        m_menu.BackColor = m_documentTabs.BackColor = m_statusBar.BackColor = Of("Panel");
        m_menu.ForeColor = m_documentTabs.ForeColor = m_statusBar.ForeColor = text;
        Browser.BackColor = Of("Browser");
        Browser.ForeColor = text;
        Browser.SelectionColor = theme.IsDark ? System.Drawing.Color.FromArgb(38, 79, 120) : System.Drawing.Color.FromArgb(204, 228, 247);
        m_dockArea.BackColor = Of("Panel");
        Ribbon.ApplyTheme(Of("Ribbon"), text, Of("Accent"));
        Browser.ShowActiveDocument();
        m_statusTheme.Text = "Theme: " + (theme.IsDark ? "dark" : "light");
    }
}
