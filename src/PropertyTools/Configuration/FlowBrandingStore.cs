/*
 * Reads, creates and updates an XML branding file that sits next to the add-in assembly, and turns
 * its contents into a set of logo, about-page, ribbon-tab, download and help values. EnsureCreated
 * and SaveRibbonTabName write the file through SaveDefaults. Load reads each element and falls
 * back to the built-in default for any element that is missing or blank. GetActiveHelpUrl builds
 * on Load to choose between a global help override and a per-button URL. Every entry point logs
 * and swallows I/O or XML failures, so callers never see an exception from this class.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using PropertyTools.Utilities;

namespace PropertyTools.Configuration;

internal static class FlowBrandingStore
{
    /// <summary>
    /// The file name is joined to the add-in directory, so each installation folder has its own
    /// branding file.
    /// </summary>
    private const string BrandingFileName = "Flow_Brand.xml";
    private const string DefaultLogoPath = @"Resources\Flow.png";
    private const string DefaultAboutPath = @"Resources\About.md";

    /// <summary>
    /// These defaults feed both the fallbacks in Load and the contents SaveDefaults writes, so a
    /// freshly created file loads to the same values Defaults returns.
    /// </summary>
    internal const string DefaultRibbonTabName = "Inventor Flow";
    internal const string DefaultDownloadUrl = "1";
    internal const string DefaultHelpUrl = "default";
    internal const string DefaultManualSiteUrl = "https://manual.example";
    internal const string DefaultManualUrl = "https://manual.example/manual/";

    // ── resolved help URL ─────────────────────────────────────────────────────

    /// <summary>
    /// Returns the effective help URL:
    /// if HelpUrl in Flow_Brand.xml is set to a real URL, that URL is returned for all help buttons.
    /// Otherwise the button-specific defaultUrl is returned, falling back to DefaultManualUrl.
    /// </summary>
    internal static string GetActiveHelpUrl(string? buttonDefaultUrl = null)
    {
        try
        {
            // Blank, missing or unreadable HelpUrl becomes an empty string and then fails the
            // first test below.
            string raw = Load()?.HelpUrl?.Trim() ?? string.Empty;
            // The override is only taken when it is not the "default" keyword (any letter case),
            // parses as an absolute URI and uses https; a plain http address is rejected, for
            // example, and the button default is used instead.
            if (!string.IsNullOrWhiteSpace(raw)
                && !string.Equals(raw, DefaultHelpUrl, StringComparison.OrdinalIgnoreCase)
                && Uri.TryCreate(raw, UriKind.Absolute, out var uri)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return raw;
            }
        }
        catch
        {
            // fall through to button default
        }

        // An empty or whitespace button URL counts as not given, so DefaultManualUrl is returned.
        return !string.IsNullOrWhiteSpace(buttonDefaultUrl)
            ? buttonDefaultUrl!
            : DefaultManualUrl;
    }

    /// <summary>
    /// The path fields hold the strings exactly as read and may be relative; ResolveToAbsolutePath
    /// turns one into a full path.
    /// </summary>
    internal sealed record FlowBrandingData(
        string LogoLightPath,
        string LogoDarkPath,
        string AboutPath,
        string RibbonTabName,
        string DownloadUrl,
        string HelpUrl);

    /// <summary>
    /// Never overwrites an existing file, so user edits survive repeated calls; any failure is only
    /// logged.
    /// </summary>
    internal static void EnsureCreated()
    {
        try
        {
            string filePath = GetBrandingFilePath();
            if (File.Exists(filePath))
                return;
            SaveDefaults(filePath);
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write("FlowBrandingStore", "Failed to create Flow_Brand.xml.", ex);
        }
    }

    internal static FlowBrandingData Load()
    {
        try
        {
            string filePath = GetBrandingFilePath();
            // A missing file is not created here; Load only reads.
            if (!File.Exists(filePath))
                return Defaults();

            XDocument xml = XDocument.Load(filePath);
            string aboutPath      = xml.Root?.Element("About")?.Value?.Trim()           ?? DefaultAboutPath;
            string ribbonTabName  = xml.Root?.Element("RibbonTabName")?.Value?.Trim()   ?? string.Empty;
            string downloadUrl    = xml.Root?.Element("DownloadUrl")?.Value?.Trim()      ?? DefaultDownloadUrl;
            string helpUrl        = xml.Root?.Element("HelpUrl")?.Value?.Trim()          ?? DefaultHelpUrl;
            string logoLightPath  = xml.Root?.Element("LogoLight")?.Value?.Trim()
                                    ?? xml.Root?.Element("Logo")?.Value?.Trim()
                                    ?? DefaultLogoPath;
            string logoDarkPath   = xml.Root?.Element("LogoDark")?.Value?.Trim()
                                    ?? xml.Root?.Element("Logo")?.Value?.Trim()
                                    ?? DefaultLogoPath;

            // Elements that exist but hold only whitespace trim to empty; these checks swap them
            // for the defaults.
            if (string.IsNullOrWhiteSpace(logoLightPath)) logoLightPath = DefaultLogoPath;
            if (string.IsNullOrWhiteSpace(logoDarkPath))  logoDarkPath  = DefaultLogoPath;
            if (string.IsNullOrWhiteSpace(aboutPath))     aboutPath     = DefaultAboutPath;
            if (string.IsNullOrWhiteSpace(ribbonTabName)) ribbonTabName = DefaultRibbonTabName;
            if (string.IsNullOrWhiteSpace(downloadUrl))   downloadUrl   = DefaultDownloadUrl;
            if (string.IsNullOrWhiteSpace(helpUrl))       helpUrl       = DefaultHelpUrl;

            return new FlowBrandingData(logoLightPath, logoDarkPath, aboutPath, ribbonTabName, downloadUrl, helpUrl);
        }
        catch (Exception ex)
        {
            // Malformed XML or a read error lands here, and the caller gets the full default set.
            PropertyToolsLog.Write("FlowBrandingStore", "Failed to load Flow_Brand.xml, using defaults.", ex);
            return Defaults();
        }
    }

    /// <summary>Resolves a brand-relative path to an absolute path, or returns empty string if not found.</summary>
    internal static string ResolveToAbsolutePath(string brandingPath)
    {
        if (string.IsNullOrWhiteSpace(brandingPath))
            return string.Empty;

        // A relative value such as the default logo path is joined to the add-in directory; a
        // rooted value is used as is.
        string resolved = Path.IsPathRooted(brandingPath)
            ? brandingPath
            : Path.Combine(GetAddInDirectory(), brandingPath);

        // Returns an empty string rather than a path to a file that does not exist, so callers
        // test for emptiness.
        return File.Exists(resolved) ? resolved : string.Empty;
    }

    private static FlowBrandingData Defaults()
    {
        return new FlowBrandingData(DefaultLogoPath, DefaultLogoPath, DefaultAboutPath, DefaultRibbonTabName, DefaultDownloadUrl, DefaultHelpUrl);
    }

    private static string GetBrandingFilePath()
    {
        return Path.Combine(GetAddInDirectory(), BrandingFileName);
    }

    private static string GetAddInDirectory()
    {
        string? assemblyLocation = Assembly.GetExecutingAssembly().Location;
        // Falls back to the application base directory when no directory can be taken from the
        // assembly location.
        return Path.GetDirectoryName(assemblyLocation) ?? AppContext.BaseDirectory;
    }

    private static void SaveDefaults(string filePath)
    {
        // The XML comments are written into the file to guide whoever edits it by hand; the
        // element values match Defaults.
        XDocument xml = new(
            new XDeclaration("1.0", "utf-8", null),
            new XElement("FlowBranding",
                new XComment(" Logos shown in About dialog, Donation dialog, and Splash screen. "),
                new XComment(" Path is relative to the add-in folder, or absolute. "),
                new XElement("LogoLight", DefaultLogoPath),
                new XElement("LogoDark", DefaultLogoPath),
                new XComment(" Markdown file shown in the About dialog. "),
                new XElement("About", DefaultAboutPath),
                new XComment(" Inventor ribbon tab name. "),
                new XElement("RibbonTabName", DefaultRibbonTabName),
                new XComment(" Download link selection: 1-5 selects downloadSiteUrl[n] from the update manifest. "),
                new XElement("DownloadUrl", DefaultDownloadUrl),
                new XComment(" Help URL override: 'default' uses the built-in per-tab help. Set to a full URL to override all help buttons. "),
                new XElement("HelpUrl", DefaultHelpUrl)));

        // Save replaces any existing file at this path.
        xml.Save(filePath);
    }

    /// <summary>Saves the Inventor ribbon tab name to Flow_Brand.xml (read-write store).</summary>
    internal static void SaveRibbonTabName(string ribbonTabName)
    {
        // A blank name is ignored, so this method cannot clear the tab name; Load would restore
        // the default anyway.
        if (string.IsNullOrWhiteSpace(ribbonTabName))
            return;
        try
        {
            string filePath = GetBrandingFilePath();
            // The file is created with defaults first, so the update below always has a document
            // to edit.
            if (!File.Exists(filePath))
                SaveDefaults(filePath);

            XDocument xml = XDocument.Load(filePath);
            XElement? root = xml.Root;
            // A document without a root element is left untouched and nothing is written.
            if (root is null) return;
            XElement? el = root.Element("RibbonTabName");
            // Only the RibbonTabName element is added or replaced, so the other elements and the
            // guide comments in the file are kept.
            if (el is null)
                root.Add(new XElement("RibbonTabName", ribbonTabName.Trim()));
            else
                el.Value = ribbonTabName.Trim();
            xml.Save(filePath);
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write("FlowBrandingStore", "Failed to save RibbonTabName to Flow_Brand.xml.", ex);
        }
    }
}
