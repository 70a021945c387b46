using System.Globalization;
using System.Xml.Linq;
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using File = System.IO.File;
using Path = System.IO.Path;

namespace PropertyTools.UI;

/// <summary>
/// The panel's own options (menu toggles, label column width, preview size, visibility) persist in
/// PropertyPanelLayout.xml in the configuration folder; ShowDocumentCategory lives in the
/// configuration file, which already stores it.
/// </summary>
internal sealed partial class PropertyPanelManager : IDisposable
{
    private const string LayoutFileName = "PropertyPanelLayout.xml";

    private bool m_allowScrollWheelInLists;
    private bool m_useScopePill = true;
    private bool m_useCategoryColorsForScopePill;

    /// <summary>
    /// Set while persisted options are pushed into the control, whose setters may raise the
    /// change events; those must not write the half-applied state back.
    /// </summary>
    private bool m_isApplyingPanelOptions;

    /// <summary>
    /// Loads the panel's persisted options into the control. Does nothing until the control exists.
    /// </summary>
    private void ApplyPersistedPanelOptions()
    {
        if (m_panelControl == null)
        {
            return;
        }

        PropertyPanelLayoutState state = LoadLayoutState(out bool hasLayoutFile);
        // Set before any setter runs, so the change handlers reach SaveLayoutState, which returns
        // early; otherwise the file would be rewritten with a mix of loaded and default values.
        m_isApplyingPanelOptions = true;
        try
        {
            // Always applied, even without a layout file. OnShowDocumentCategoryChanged does not
            // check m_isApplyingPanelOptions, so it may write this value back to the
            // configuration.
            m_panelControl.ShowDocumentCategory = PropertyToolsConfigurationStore.Load().ShowDocumentCategory;
            // Without a layout file the control keeps its own defaults, and
            // m_hasPersistedLayoutState stays false.
            if (hasLayoutFile)
            {
                ApplyLayoutStateToControl(state);
            }
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write(nameof(PropertyPanelManager), "Persisted panel options could not be applied.", ex);
        }
        finally
        {
            // Cleared in finally so that later user changes are saved even after a failed apply.
            m_isApplyingPanelOptions = false;
        }
    }

    private void ApplyLayoutStateToControl(PropertyPanelLayoutState state)
    {
        m_panelControl.HideScrollbar = state.HideScrollbar;
        m_panelControl.ApplyPropertiesAutomatically = state.ApplyPropertiesAutomatically;
        // These three come from fields that LoadLayoutState filled, not from state.
        m_panelControl.AllowScrollWheelInLists = m_allowScrollWheelInLists;
        m_panelControl.UseScopePill = m_useScopePill;
        m_panelControl.UseCategoryColorsForScopePill = m_useCategoryColorsForScopePill;
        m_panelControl.PreviewSize = state.PreviewSize;

        // A width of 0 means the file had no usable value, so the control's current width is kept.
        if (state.LabelColumnWidth > 0)
        {
            m_panelControl.RestoreLabelColumnWidth(state.LabelColumnWidth);
        }

        m_preferredVisible = state.Visible;
        m_preferredUserClosed = state.UserClosed;
        // From here on SaveLayoutState records the real visibility instead of forcing it to true.
        m_hasPersistedLayoutState = true;
    }

    private void OnLabelColumnWidthChanged(object sender, EventArgs e) => SaveLayoutState();

    private void OnShowPreviewChanged(object sender, EventArgs e) => SaveLayoutState();

    private void OnHideScrollbarChanged(object sender, EventArgs e) => SaveLayoutState();

    private void OnApplyPropertiesAutomaticallyChanged(object sender, EventArgs e) => SaveLayoutState();

    private void OnAllowScrollWheelInListsChanged(object sender, EventArgs e) => SaveLayoutState();

    private void OnUseScopePillChanged(object sender, EventArgs e) => SaveLayoutState();

    private void OnUseCategoryColorsForScopePillChanged(object sender, EventArgs e)
    {
        // Saved first, so the file is updated even if re-theming fails.
        SaveLayoutState();
        // The pill takes the category colour of the shown document, so the theme is applied again.
        m_lastAppliedPanelColors = null;
        ApplyCurrentTheme();
    }

    private void OnShowDocumentCategoryChanged(object sender, EventArgs e)
    {
        if (m_panelControl != null)
        {
            PropertyToolsConfigurationStore.SaveShowDocumentCategory(m_panelControl.ShowDocumentCategory);
        }
    }

    private static string GetLayoutFilePath()
    {
        string folder = PropertyToolsConfigurationStore.Load().ConfigurationFolderPath;
        // Null when no configuration folder is set; loading then gives the defaults, and saving
        // does nothing.
        return string.IsNullOrWhiteSpace(folder) ? null : Path.Combine(folder, LayoutFileName);
    }

    /// <summary>
    /// Reads the layout file; a missing or unreadable file gives the defaults and hasFile false.
    /// </summary>
    private PropertyPanelLayoutState LoadLayoutState(out bool hasFile)
    {
        var state = new PropertyPanelLayoutState();
        hasFile = false;
        try
        {
            string path = GetLayoutFilePath();
            if (path == null || !File.Exists(path))
            {
                return state;
            }

            XElement root = XDocument.Load(path).Root;
            if (root == null)
            {
                return state;
            }

            // Each missing or unparsable element falls back to its own default: Visible,
            // HideScrollbar and UseScopePill default to true. PreviewSize has no default and stays
            // null.
            state.LabelColumnWidth = ReadInt(root, "LabelColumnWidth") ?? 0;
            state.ApplyPropertiesAutomatically = ReadBool(root, "ApplyPropertiesAutomatically") ?? false;
            state.PreviewSize = ReadInt(root, "PreviewSize");
            state.UserClosed = ReadBool(root, "UserClosed") ?? false;
            state.Visible = ReadBool(root, "Visible") ?? true;
            state.HideScrollbar = ReadBool(root, "HideScrollbar") ?? true;
            m_allowScrollWheelInLists = ReadBool(root, "AllowScrollWheelInLists") ?? false;
            m_useScopePill = ReadBool(root, "UseScopePill") ?? true;
            m_useCategoryColorsForScopePill = ReadBool(root, "UseCategoryColorsForScopePill") ?? false;
            hasFile = true;
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write(nameof(PropertyPanelManager), "Panel layout read failed.", ex);
        }

        return state;
    }

    private void SaveLayoutState()
    {
        if (m_panelControl == null || m_isApplyingPanelOptions)
        {
            return;
        }

        // The fields are refreshed from the control so the values written below match what it
        // shows.
        m_allowScrollWheelInLists = m_panelControl.AllowScrollWheelInLists;
        m_useScopePill = m_panelControl.UseScopePill;
        m_useCategoryColorsForScopePill = m_panelControl.UseCategoryColorsForScopePill;
        if (m_dockableWindow != null && TryGetDockableWindowVisible(out bool visible))
        {
            m_preferredVisible = visible;
            // UserClosed is true only when the window is hidden and the host reports that the user
            // closed it.
            m_preferredUserClosed = !visible && TryGetDockableWindowUserClosed(out bool userClosed) && userClosed;
        }

        var state = new PropertyPanelLayoutState
        {
            LabelColumnWidth = m_panelControl.PersistedLabelColumnWidth,
            ApplyPropertiesAutomatically = m_panelControl.ApplyPropertiesAutomatically,
            PreviewSize = m_panelControl.PreviewSize,
            UserClosed = m_preferredUserClosed,
            Visible = m_preferredVisible || !m_hasPersistedLayoutState,
            HideScrollbar = m_panelControl.HideScrollbar
        };

        try
        {
            string path = GetLayoutFilePath();
            if (path == null)
            {
                return;
            }

            // Bools are written as "true"/"false" and numbers invariantly, which ReadBool and
            // ReadInt parse back. A null PreviewSize becomes an empty element, which reads back as
            // null.
            new XDocument(
                new XElement("PropertyPanelLayout",
                    new XElement("LabelColumnWidth", state.LabelColumnWidth),
                    new XElement("ApplyPropertiesAutomatically", state.ApplyPropertiesAutomatically),
                    new XElement("PreviewSize", state.PreviewSize),
                    new XElement("UserClosed", state.UserClosed),
                    new XElement("Visible", state.Visible),
                    new XElement("HideScrollbar", state.HideScrollbar),
                    new XElement("AllowScrollWheelInLists", m_allowScrollWheelInLists),
                    new XElement("UseScopePill", m_useScopePill),
                    new XElement("UseCategoryColorsForScopePill", m_useCategoryColorsForScopePill)))
                .Save(path);
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write(nameof(PropertyPanelManager), "Panel layout save failed.", ex);
        }
    }

    private static bool? ReadBool(XElement root, string name)
    {
        // A missing element gives a null string, which TryParse rejects, so the result is null.
        return bool.TryParse(root.Element(name)?.Value, out bool value) ? value : null;
    }

    private static int? ReadInt(XElement root, string name)
    {
        return int.TryParse(root.Element(name)?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;
    }
}
