/*
 * Supplies helper logic for a Windows Forms options dialog. It sizes the split panes, sets up
 * buttons, labels and a mode combo box, and lets the user pick a logo image or a configuration
 * folder, offering to copy files into a new empty folder. It works out help file names from the
 * active tab and opens help or the log folder. Per-category accent colour rows are built from
 * category definitions into light and dark colour dictionaries keyed by trimmed name; colour
 * buttons edit them and BuildCategoriesWithColours writes them back into cloned categories.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Forms;
using PropertyTools.Configuration;
using PropertyTools.Modules;
using PropertyTools.Utilities;

namespace PropertyTools.UI;

/// <summary>
/// An options dialog to configure Property-tools.
/// </summary>
internal sealed partial class ConfigurationDialog : Form
{
    private const string ColourTabKey = "Colour";
    private const string GeneralTabKey = "General";
    private const string DocCategoryTabKey = "Categories";
    private const string GroupsTabKey = "Groups";
    private const string ListsTabKey = "Lists";
    private const string OtherTabKey = "Other";
    /// <summary>
    /// Minimum width of the left pane. It is also the lower bound when clamping the default
    /// splitter distance.
    /// </summary>
    private const int PropertiesPanel1MinSize = 160;
    /// <summary>
    /// Minimum width of the right pane. The same value is reused for the lists split container.
    /// </summary>
    private const int PropertiesPanel2MinSize = 420;
    private const int PropertiesSplitterDefaultDistance = 190;
    private const int MinimumDialogHeight = 700;
    private const string PropertiesTabKey = "Properties";
    private readonly PropertyPanelManager m_propertyPanelManager;
    private TableLayoutPanel? m_colourTablePanel;
    /// <summary>
    /// Colours used only when migrating old configurations. InferLegacyColorForCategory returns one
    /// of these four, chosen from a category's file-extension rule.
    /// </summary>
    private Color? m_legacyAssemblyColor;
    private Color? m_legacyPartColor;
    private Color? m_legacyDrawingColor;
    private Color? m_legacyOtherColor;
    private Label m_hideRuleNameLabel = new();
    private Label m_hideIfValueLabel = new();
    private int? m_selectedListId = -1;
    private Bitmap? m_arrowUpSourceImage;
    private Bitmap? m_arrowDownSourceImage;
    private const int ButtonStripHeight = 56;
    private TableLayoutPanel? m_mainContentLayout;
    private readonly IReadOnlyCollection<string> m_nonLicensedModuleIds;
    private readonly bool m_disableNonLicensedModuleSettings;
    private GroupBox? m_modulesGroupBox;
    private readonly IReadOnlyList<IPropertyToolsModule> m_modules;
    private Label m_buildInfoLabel = null!;
    private Icon? m_dialogIcon;
    private Bitmap? m_dialogIconSourceImage;
    private int? m_selectedPropertyId = -1;
    private bool m_ignorePropertyEvents;
    private bool m_ignoreListEvents;
    private PropertyToolsConfigurationData? m_loadedConfiguration;
    private bool m_applyMessageShown;

    /// <summary>
    /// Win32 DestroyIcon frees an icon handle. SetLastError lets Marshal.GetLastWin32Error report
    /// why a call returned false.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint hIcon);

    /// <summary>
    /// Configures a dialog button using the supplied text and accessibility information.
    /// </summary>
    /// <param name="button">The button to configure.</param>
    /// <param name="text">The button text.</param>
    /// <param name="accessibleName">The accessibility name.</param>
    /// <param name="accessibleDescription">The accessibility description.</param>
    private void ConfigureSecondaryButton(Button button, string text, string accessibleName, string accessibleDescription)
    {
        // A null button fails here rather than on the first property assignment. The string
        // arguments are not checked.
        ArgumentNullException.ThrowIfNull(button);
        button.AutoSize = true;
        button.Text = text;
        button.AccessibleName = accessibleName;
        button.AccessibleDescription = accessibleDescription;
    }

    /// <summary>
    /// Ensures the main properties splitter keeps its default distance and minimum panel sizes.
    /// </summary>
    private void EnsurePropertiesSplitterDistance()
    {
        int minimumPanel1Distance = PropertiesPanel1MinSize;
        // The widest left pane that still leaves the right pane its minimum width plus the
        // splitter bar. For example, 800 client width with a 4 px splitter gives 800 - 420 - 4 =
        // 376.
        int maximumSplitDistance = m_propertiesSplitContainer.ClientSize.Width - PropertiesPanel2MinSize - m_propertiesSplitContainer.SplitterWidth;

        // When the container is too narrow to honour both minimums, no distance fits and the
        // splitter is left untouched. For example, 560 - 420 - 4 = 136 is below 160.
        if (maximumSplitDistance < minimumPanel1Distance)
        {
            return;
        }

        // The default 190 is clamped into the allowed range, so with a maximum of 376 it stays
        // 190. The minimums are set after the distance, so the new distance is in place before the
        // limits are applied.
        m_propertiesSplitContainer.SplitterDistance = Math.Clamp(
            PropertiesSplitterDefaultDistance,
            minimumPanel1Distance,
            maximumSplitDistance);
        m_propertiesSplitContainer.Panel1MinSize = PropertiesPanel1MinSize;
        m_propertiesSplitContainer.Panel2MinSize = PropertiesPanel2MinSize;

        // The lists split container is sized by the same rule. It is checked on its own width, so
        // it can be skipped while the properties splitter is still adjusted.
        int listMaximumSplitDistance = m_listsSplitContainer.ClientSize.Width - PropertiesPanel2MinSize - m_listsSplitContainer.SplitterWidth;
        if (listMaximumSplitDistance >= minimumPanel1Distance)
        {
            m_listsSplitContainer.SplitterDistance = Math.Clamp(
                PropertiesSplitterDefaultDistance,
                minimumPanel1Distance,
                listMaximumSplitDistance);
            m_listsSplitContainer.Panel1MinSize = PropertiesPanel1MinSize;
            m_listsSplitContainer.Panel2MinSize = PropertiesPanel2MinSize;
        }
    }

    /// <summary>
    /// Configures a label used to describe a properties-editor field.
    /// </summary>
    /// <param name="label">The label to configure.</param>
    /// <param name="text">The label text.</param>
    private static void ConfigurePropertyEditorLabel(Label label, string text)
    {
        ArgumentNullException.ThrowIfNull(label);
        label.AutoSize = true;
        label.Text = text;
        // A top margin of 6 lines the label text up with the 6-pixel top margin given to editor
        // combo boxes.
        label.Margin = new Padding(0, 6, 12, 12);
        label.Anchor = AnchorStyles.Left;
    }

    /// <summary>
    /// Configures a combo box with the standard Relax-mode choices for mandatory properties.
    /// </summary>
    /// <param name="comboBox">The combo box to configure.</param>
    /// <param name="accessibleName">The accessibility name.</param>
    /// <param name="accessibleDescription">The accessibility description.</param>
    private static void ConfigureRelaxComboBox(ComboBox comboBox, string accessibleName, string accessibleDescription)
    {
        ArgumentNullException.ThrowIfNull(comboBox);

        // DropDownList stops free text, so only the three listed modes can be chosen.
        comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        comboBox.Margin = new Padding(0, 6, 0, 6);
        comboBox.AccessibleName = accessibleName;
        comboBox.AccessibleDescription = accessibleDescription;
        comboBox.Items.AddRange(
        [
            MandatoryRelaxModes.ToDisplayString(MandatoryRelaxMode.Strict),
            MandatoryRelaxModes.ToDisplayString(MandatoryRelaxMode.RelaxWithDialog),
            MandatoryRelaxModes.ToDisplayString(MandatoryRelaxMode.AlwaysRelaxed)
        ]);
        // Index 0 is Strict, the first item added, so a new combo box defaults to Strict until a
        // value is loaded.
        comboBox.SelectedIndex = 0;
    }

    private void AboutDialogLogoAutoButton_Click(object? sender, EventArgs e)
    {
        // Resets the logo path to a fixed relative path under the application's resources.
        m_aboutDialogLogoTextBox.Text = "Resources\\Flow.png";
    }

    private void AboutDialogLogoBrowseButton_Click(object? sender, EventArgs e)
    {
        // The starting folder is the configuration folder if it exists, otherwise the application
        // directory.
        string initialDirectory = Directory.Exists(m_configurationFolderTextBox.Text)
            ? m_configurationFolderTextBox.Text
            : AppContext.BaseDirectory;

        // If a logo path is already set and its folder exists, browsing starts there instead,
        // overriding the folder chosen above.
        if (!string.IsNullOrWhiteSpace(m_aboutDialogLogoTextBox.Text))
        {
            string? existingDirectory = Path.GetDirectoryName(m_aboutDialogLogoTextBox.Text);
            if (!string.IsNullOrWhiteSpace(existingDirectory) && Directory.Exists(existingDirectory))
            {
                initialDirectory = existingDirectory;
            }
        }

        using OpenFileDialog dialog = new OpenFileDialog
        {
            CheckFileExists = true,
            DereferenceLinks = true,
            Filter = "Image files|*.png;*.jpg;*.jpeg;*.bmp;*.gif|PNG files|*.png|JPEG files|*.jpg;*.jpeg|Bitmap files|*.bmp|GIF files|*.gif|All files|*.*",
            InitialDirectory = initialDirectory,
            Multiselect = false,
            Title = "Select the About dialog logo image"
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            m_aboutDialogLogoTextBox.Text = dialog.FileName;
        }
    }

    private void BrowseButton_Click(object? sender, EventArgs e)
    {
        string currentFolder = m_configurationFolderTextBox.Text;

        using FolderBrowserDialog dialog = new FolderBrowserDialog
        {
            Description = "Select the folder that stores Property-tools configuration files.",
            SelectedPath = Directory.Exists(currentFolder) ? currentFolder : AppContext.BaseDirectory,
            ShowNewFolderButton = true
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            string selectedPath = dialog.SelectedPath;

            // The copy offer needs four things: a different folder (compared case-insensitively),
            // a new folder that exists and is empty, and a current folder that exists. Choosing
            // the same folder again never prompts.
            if (!string.Equals(currentFolder, selectedPath, StringComparison.OrdinalIgnoreCase) &&
                Directory.Exists(selectedPath) &&
                !Directory.EnumerateFileSystemEntries(selectedPath).Any() &&
                Directory.Exists(currentFolder))
            {
                DialogResult copyResult = MessageBox.Show(
                    this,
                    "The selected folder is empty. Do you want to copy the configuration files from the current folder to the new one?",
                    "Copy Configuration",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (copyResult == DialogResult.Yes)
                {
                    // A failed copy is reported but does not cancel the change. The new folder is
                    // still stored below, possibly holding only part of the files.
                    try
                    {
                        CopyDirectory(currentFolder, selectedPath);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, "Error copying configuration: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }

            m_configurationFolderTextBox.Text = selectedPath;
        }
    }

    /// <summary>
    /// Recursively copies every file and subfolder. Files already in the destination are
    /// overwritten, and subfolders are created as needed.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir)
    {
        foreach (string file in Directory.GetFiles(sourceDir))
        {
            string destFile = Path.Combine(destDir, Path.GetFileName(file));
            File.Copy(file, destFile, true);
        }
        foreach (string dir in Directory.GetDirectories(sourceDir))
        {
            string destSubDir = Path.Combine(destDir, Path.GetFileName(dir));
            Directory.CreateDirectory(destSubDir);
            CopyDirectory(dir, destSubDir);
        }
    }

    private void HelpButton_Click(object? sender, EventArgs e)
    {
        // The help address comes from FlowBrandingStore. The null argument is passed straight
        // through.
        string url = FlowBrandingStore.GetActiveHelpUrl(null);

        // With UseShellExecute the address opens in the system's default handler. Any exception is
        // swallowed, so a missing handler makes the button do nothing.
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch
        {
            // Silently ignore if help cannot be opened
        }
    }

    /// <summary>
    /// Module tabs are checked first, and the first whose key matches the active tab ordinally
    /// decides the name. Otherwise built-in tab keys map to themselves, the Other tab maps to
    /// "Drawing", and spaces are removed. So Other gives "Drawing.md" and an unknown key "Custom
    /// Tab" gives "CustomTab.md".
    /// </summary>
    private string GetActiveHelpFileName()
    {
        foreach ((string tabKey, _, _, Control settingsControl) in m_moduleTabs)
        {
            if (!string.Equals(tabKey, m_activeTabKey, StringComparison.Ordinal))
            {
                continue;
            }

            return GetModuleHelpFileName(settingsControl, tabKey);
        }

        string sectionKey = m_activeTabKey switch
        {
            GeneralTabKey => GeneralTabKey,
            ColourTabKey => ColourTabKey,
            PropertiesTabKey => PropertiesTabKey,
            ListsTabKey => ListsTabKey,
            DocCategoryTabKey => DocCategoryTabKey,
            GroupsTabKey => GroupsTabKey,
            OtherTabKey => "Drawing",
            _ => m_activeTabKey
        };

        return sectionKey.Replace(" ", string.Empty, StringComparison.Ordinal) + ".md";
    }

    private static string GetModuleHelpFileName(Control settingsControl, string tabKey)
    {
        // The first namespace segment of the settings control's type serves as a module id. The
        // tab key is used when the namespace is null.
        string moduleId = settingsControl.GetType().Namespace?.Split('.').FirstOrDefault();
        moduleId ??= tabKey;

        // One module is matched by its id or by its tab key, case-insensitively, and gets a fixed
        // help file name.
        if (string.Equals(moduleId, "ILogicModule", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(tabKey, "iLogic", StringComparison.OrdinalIgnoreCase))
        {
            return "iLogicRules.md";
        }

        // Anything from the first "::" onward is dropped before spaces are removed. For example,
        // "My Tab::Extra" becomes "MyTab.md".
        int separatorIndex = tabKey.IndexOf("::", StringComparison.Ordinal);
        string normalizedTabKey = (separatorIndex >= 0 ? tabKey[..separatorIndex] : tabKey)
            .Replace(" ", string.Empty, StringComparison.Ordinal);
        return normalizedTabKey + ".md";
    }

    private void UpdateLogFolderLinkLabel()
    {
        bool logEnabled = m_enableLoggingCheckBox.Checked;
        // The link is hidden while logging is off. Its text is refreshed only when logging is on,
        // so a hidden label keeps its last text.
        m_logFolderLinkLabel.Visible = logEnabled;

        if (logEnabled)
        {
            string folder = Path.GetDirectoryName(PropertyToolsLog.LogFilePath) ?? string.Empty;
            m_logFolderLinkLabel.Text = "Log folder: " + folder;
        }
    }

    private void LogFolderLinkLabel_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
    {
        try
        {
            string? folder = Path.GetDirectoryName(PropertyToolsLog.LogFilePath);
            // Explorer is launched only for a folder that exists. Any failure to start it is
            // ignored.
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {
                Process.Start("explorer.exe", folder);
            }
        }
        catch
        {
            // Silently ignore if the folder cannot be opened.
        }
    }

    private void RebuildColourRows(IReadOnlyList<DocumentCategoryDefinition>? categories)
    {
        // Every colour dictionary and table row is cleared before rebuilding, so no row or colour
        // from an earlier category list survives. A null or empty list leaves an empty table.
        m_colourPreviewBorderPanels.Clear();
        m_colourPreviewPanels.Clear();
        m_colourDefaultButtons.Clear();
        m_colourValueLabels.Clear();
        m_selectedColours.Clear();
        m_selectedDarkColours.Clear();
        m_colourKeyIndex.Clear();
        m_colourTablePanel!.Controls.Clear();
        m_colourTablePanel.RowStyles.Clear();
        m_colourTablePanel.RowCount = 0;

        if (categories == null || categories.Count == 0)
        {
            return;
        }

        for (int i = 0; i < categories.Count; i++)
        {
            DocumentCategoryDefinition category = categories[i];
            // Keys are trimmed names, so " Parts " and "Parts" share one entry. With duplicate
            // names the later category overwrites the colours, the index and the control entries,
            // although both rows are still added.
            string nameKey = (category.Name ?? string.Empty).Trim();
            // A category-specific light or dark colour wins over the shared AccentColor. If both
            // are null, the entry is null, which means the theme default.
            m_selectedColours[nameKey] = category.LightAccentColor ?? category.AccentColor;
            m_selectedDarkColours[nameKey] = category.DarkAccentColor ?? category.AccentColor;
            m_colourKeyIndex[nameKey] = i;
            // The untrimmed name is shown, but AddColourRow rejects a blank display name, so a
            // category with a null or whitespace name throws here.
            AddColourRow(m_colourTablePanel, rowIndex: i, category.Name, nameKey, "Selects the accent colour for '" + category.Name + "' documents.");
        }

        // Migrate old single-AccentColor configs: infer legacy property colours from rule source type
        if (categories.All(c => c.AccentColor == null && c.LightAccentColor == null && c.DarkAccentColor == null))
        {
            foreach (DocumentCategoryDefinition category in categories)
            {
                string nameKey = (category.Name ?? string.Empty).Trim();
                Color? inferred = InferLegacyColorForCategory(category);
                if (inferred != null)
                {
                    m_selectedColours[nameKey] = inferred;
                    m_selectedDarkColours[nameKey] = inferred;
                }
            }
        }

        // The theme is applied to the new rows only once the window handle exists.
        if (IsHandleCreated)
        {
            ApplyThemeToControl(m_colourTablePanel);
        }

        UpdateColourPreviews();
    }

    private IReadOnlyList<DocumentCategoryDefinition> BuildCategoriesWithColours()
    {
        IReadOnlyList<DocumentCategoryDefinition> baseCategories = m_docCategoryControl.GetCategories();

        List<DocumentCategoryDefinition> result = new(baseCategories.Count);
        foreach (DocumentCategoryDefinition category in baseCategories)
        {
            DocumentCategoryDefinition clone = category.Clone();
            string nameKey = (category.Name ?? string.Empty).Trim();
            _ = m_selectedColours.TryGetValue(nameKey, out Color? accentColor);
            _ = m_selectedDarkColours.TryGetValue(nameKey, out Color? darkAccentColor);
            clone.LightAccentColor = accentColor;
            clone.DarkAccentColor = darkAccentColor;
            // AccentColor is kept only when light and dark match. For example, red and blue give
            // null, and two nulls give null too.
            clone.AccentColor = accentColor == darkAccentColor ? accentColor : null;
            result.Add(clone);
        }

        return result;
    }

    /// <summary>
    /// Returns the legacy Assembly/Part/Drawing/Other colour that best matches the category's first rule.
    /// </summary>
    private Color? InferLegacyColorForCategory(DocumentCategoryDefinition cat)
    {
        // A category without rules falls back to the Other legacy colour.
        if (cat.Rules == null || cat.Rules.Count == 0)
        {
            return m_legacyOtherColor;
        }

        // Only the first rule whose source type is "File extension" (case-insensitive) decides.
        // Its value is lowercased, and a null or unmatched value maps to Other. With no such rule,
        // Other is returned.
        foreach (DocumentCategoryRule rule in cat.Rules)
        {
            if (string.Equals(rule.SourceType, "File extension", StringComparison.OrdinalIgnoreCase))
            {
                return rule.Value?.ToLowerInvariant() switch
                {
                    "iam" => m_legacyAssemblyColor,
                    "ipt" => m_legacyPartColor,
                    "idw/dwg" => m_legacyDrawingColor,
                    _ => m_legacyOtherColor
                };
            }
        }

        return m_legacyOtherColor;
    }

    /// <summary>
    /// Builds one row with five cells: name label, bordered preview, select button, default button
    /// and value label. Both buttons carry the colour key in Tag, which their click handlers read
    /// back.
    /// </summary>
    private void AddColourRow(TableLayoutPanel layout, int rowIndex, string displayName, string colourKey, string selectDescription)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        ArgumentException.ThrowIfNullOrWhiteSpace(colourKey);

        Label label = new Label
        {
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Text = displayName,
            Margin = new Padding(0, 3, 10, 3)
        };

        // The 1-pixel padding lets the outer panel's BackColor show as a border around the inner
        // preview, which fills the rest.
        Panel previewBorderPanel = new Panel
        {
            Size = new Size(62, 28),
            Margin = new Padding(0, 0, 12, 0),
            Padding = new Padding(1)
        };

        Panel previewPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty
        };
        previewBorderPanel.Controls.Add(previewPanel);

        Button selectButton = new Button
        {
            AutoSize = true,
            Text = "Select colour...",
            Margin = new Padding(0, 0, 8, 0),
            Tag = colourKey,
            AccessibleName = "Select " + displayName + " colour",
            AccessibleDescription = selectDescription
        };

        selectButton.Click += SelectColourButton_Click;

        Button defaultButton = new Button
        {
            AutoSize = true,
            Text = "Use theme default",
            Margin = new Padding(0, 0, 12, 0),
            Tag = colourKey,
            AccessibleName = "Use theme default for " + displayName,
            AccessibleDescription = "Restores the default theme colour for " + displayName + "."
        };
        defaultButton.Click += DefaultColourButton_Click;

        Label valueLabel = new Label
        {
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 3, 0, 3)
        };

        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(label, 0, rowIndex);
        layout.Controls.Add(previewBorderPanel, 1, rowIndex);
        layout.Controls.Add(selectButton, 2, rowIndex);
        layout.Controls.Add(defaultButton, 3, rowIndex);
        layout.Controls.Add(valueLabel, 4, rowIndex);

        m_colourPreviewBorderPanels[colourKey] = previewBorderPanel;
        m_colourPreviewPanels[colourKey] = previewPanel;
        m_colourDefaultButtons[colourKey] = defaultButton;
        m_colourValueLabels[colourKey] = valueLabel;

        // Seeds a null, meaning theme default, only in the light dictionary and only when no entry
        // exists, so a colour set earlier is kept.
        if (!m_selectedColours.ContainsKey(colourKey))
        {
            m_selectedColours[colourKey] = null;
        }
    }

    private void DefaultColourButton_Click(object? sender, EventArgs e)
    {
        if (sender is not Button button || button.Tag is not string colourKey)
        {
            return;
        }

        // Storing null makes the preview fall back to the theme default for that key.
        GetActiveSelectedColours()[colourKey] = null;

        UpdateColourPreview(colourKey);
    }

    private void ResetAllColoursButton_Click(object? sender, EventArgs e)
    {
        // Clears every key that has a preview row, then refreshes all previews once.
        foreach (string colourKey in m_colourPreviewPanels.Keys)
        {
            GetActiveSelectedColours()[colourKey] = null;
        }

        UpdateColourPreviews();
    }

    private Color GetDefaultColour(string colourKey)
    {
        // An unknown key leaves index 0, so it gets the first category's default colour.
        _ = m_colourKeyIndex.TryGetValue(colourKey, out int index);
        bool dark = IsDarkColourModeSelected();
        return ThemeHelper.GetCategoryDefaultColor(index, dark);
    }

    private Color GetSelectedOrDefaultColour(string colourKey)
    {
        if (!GetActiveSelectedColours().TryGetValue(colourKey, out Color? selectedColour) || selectedColour == null)
        {
            return GetDefaultColour(colourKey);
        }

        return selectedColour.Value;
    }

    private bool IsDarkColourModeSelected()
    {
        // Index 1 means dark mode. Any other index, including -1 for no selection, counts as
        // light.
        return m_colourModeComboBox.SelectedIndex == 1;
    }

    private Color GetTabOutlineColor()
    {
        float backgroundBrightness = m_currentColors.Background.GetBrightness();
        // On light backgrounds (brightness 0.5 or more) the border colour is used as is. On dark
        // ones it is moved 45% toward the surface colour.
        if (backgroundBrightness >= 0.5f)
        {
            return m_currentColors.Border;
        }

        return Blend(m_currentColors.Border, m_currentColors.SurfaceBackground, 0.45f);
    }

    private void SelectColourButton_Click(object? sender, EventArgs e)
    {
        if (sender is not Button button || button.Tag is not string colourKey)
        {
            return;
        }

        using ColorDialog dialog = new ColorDialog
        {
            AllowFullOpen = true,
            FullOpen = true,
            Color = GetSelectedOrDefaultColour(colourKey)
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        GetActiveSelectedColours()[colourKey] = dialog.Color;

        UpdateColourPreview(colourKey);
    }

    private void UpdateColourPreview(string colourKey)
    {
        Color effectiveColour = GetSelectedOrDefaultColour(colourKey);
        Dictionary<string, Color?> activeColors = GetActiveSelectedColours();
        string colourMode = IsDarkColourModeSelected() ? "Dark" : "Light";
        m_colourPreviewBorderPanels[colourKey].BackColor = m_currentColors.Border;
        m_colourPreviewPanels[colourKey].BackColor = effectiveColour;
        // The default button is enabled only while an explicit colour is stored for this key. The
        // key must have a row, or the dictionary lookups throw.
        m_colourDefaultButtons[colourKey].Enabled = activeColors.TryGetValue(colourKey, out Color? selectedColour)
            && selectedColour.HasValue;
        // Prints RGB as hex without alpha. For example, (255, 128, 0) in dark mode reads "Dark
        // selected: #FF8000".
        m_colourValueLabels[colourKey].Text = selectedColour.HasValue
            ? $"{colourMode} selected: #{effectiveColour.R:X2}{effectiveColour.G:X2}{effectiveColour.B:X2}"
            : $"{colourMode} default: #{effectiveColour.R:X2}{effectiveColour.G:X2}{effectiveColour.B:X2}";
        m_colourValueLabels[colourKey].ForeColor = m_currentColors.LabelText;
        m_colourValueLabels[colourKey].BackColor = m_currentColors.SurfaceBackground;
    }

    private void UpdateColourPreviews()
    {
        foreach (string colourKey in m_colourPreviewPanels.Keys)
        {
            UpdateColourPreview(colourKey);
        }
    }

    /// <summary>
    /// Linear interpolation per channel, with amount clamped to 0..1; alpha is always 255. For
    /// example, 200 and 40 at 0.45 gives round(200 × 0.55 + 40 × 0.45) = 128.
    /// </summary>
    private static Color Blend(Color first, Color second, double amount)
    {
        double clampedAmount = Math.Clamp(amount, 0d, 1d);
        return Color.FromArgb(
            (int)Math.Round(first.R * (1d - clampedAmount) + second.R * clampedAmount),
            (int)Math.Round(first.G * (1d - clampedAmount) + second.G * clampedAmount),
            (int)Math.Round(first.B * (1d - clampedAmount) + second.B * clampedAmount));
    }

    internal bool OpenDonationDialogRequested { get; private set; }
}
