/*
 * Reads and writes the add-in's XML settings, which live in two files. A small global file beside
 * the assembly records which configuration folder to use and whether logging is on. A larger
 * configuration file in that folder holds the panel, appearance, tooltip, mass, list, group,
 * property and module settings. Load finds the folder through the global file, moves files with
 * older names into place, and parses the configuration file, or builds a default document in
 * memory. It caches the parsed document with the file's last-write time and turns it into a fresh
 * PropertyToolsConfigurationData on every call, using Read helpers that fall back to defaults.
 * Save applies the passed settings to a copy through matching Set helpers, writes only when
 * something changed, updates the global file, and clears the cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace PropertyTools.Configuration;

/// <summary>
/// The only state is the cache field; every other member is a static helper that takes paths or an
/// XDocument. Read helpers pull one value out of the document and fall back to a default on a
/// missing element or bad text. Set helpers create the parent element when needed and then either
/// add the child or overwrite its value.
/// </summary>
internal static class PropertyToolsConfigurationStore
{
    /// <summary>
    /// One cached load: the parsed configuration document, the three paths and the logging flag
    /// resolved with it, and the configuration file's last-write time when it was cached. Freshness
    /// is judged only by that time, so a change to the global file is not noticed until
    /// InvalidateCache runs or the configuration file itself changes.
    /// </summary>
    private sealed record CachedConfiguration(
        XDocument Document,
        string ConfigurationFilePath,
        string ConfigurationFolderPath,
        string GlobalConfigurationFilePath,
        bool LoggingEnabled,
        DateTime ConfigurationFileLastWriteUtc);

    /// <summary>
    /// ResolveConfigurationFilePath uses this name only when a file with it already exists in the
    /// folder. Otherwise it uses the name on the next line, so an empty or new folder always gets
    /// that one.
    /// </summary>
    private const string ConfigurationFileName = "Property-tools_config.xml";
    private const string NewConfigurationFileName = "Flow_config.xml";
    private const string DefaultConfigurationFolderName = "Config";
    internal const string DefaultAboutDialogLogoPath = @"Resources\Flow.png";
    internal const bool DefaultLoggingEnabled = false;
    private const string DefaultPropertyPanelTitle = "Property Flow";
    private const string DefaultRibbonTabName = "Flow";
    private const bool DefaultShowDebugPropertyPanelGroups = false;
    private const bool DefaultAllowEditingReadOnlyFiles = true;
    private const MandatoryRelaxMode DefaultRelaxMandatoryOnMultiSelect = MandatoryRelaxMode.RelaxWithDialog;
    private const MandatoryRelaxMode DefaultRelaxMandatoryOnSingleComponent = MandatoryRelaxMode.Strict;
    /// <summary>
    /// The global file sits in the add-in directory itself, not in the configuration folder,
    /// because it is what tells Load where that folder is.
    /// </summary>
    private const string GlobalConfigurationFileName = "Flow_Global.xml";
    /// <summary>
    /// The two legacy names are looked for only in the add-in directory. The Migrate methods move
    /// these files rather than copy them, so each migration happens at most once.
    /// </summary>
    private const string LegacyGlobalConfigurationFileName = "Property-tools_Global.xml";
    private const string LegacyConfigurationFileName = "Property-tools.xml";
    internal const bool DefaultHoverShowThumbnail = true;
    internal const bool DefaultThicknessShowRay = true;
    internal const bool DefaultThicknessShowThumbnail = false;
    /// <summary>
    /// Used when the stored ray length is missing, unparsable, zero or negative.
    /// </summary>
    internal const int DefaultThicknessRayLengthMm = 30;
    /// <summary>
    /// Every opacity read and write is clamped into this band, so a stored 50 reads back as 75 and
    /// a stored 120 as 100.
    /// </summary>
    internal const int MinimumTooltipOpacityPercent = 75;
    internal const int MaximumTooltipOpacityPercent = 100;
    internal const int DefaultHoverTooltipOpacityPercent = 85;
    internal const int DefaultThicknessTooltipOpacityPercent = 85;
    internal const MassDisplayUnitOption DefaultMassUnit = MassDisplayUnitOption.DocumentSettings;
    internal const MassDisplayPrecisionOption DefaultMassPrecision = MassDisplayPrecisionOption.DocumentSettings;

    /// <summary>
    /// Replaced as a whole and never changed in place. It is null before the first successful load
    /// and after InvalidateCache.
    /// </summary>
    private static CachedConfiguration? s_cachedConfiguration;

    /// <summary>
    /// Load already catches its own failures and returns empty data, so this catch covers anything
    /// thrown while building the data, for example from the branding store. On success the value
    /// comes from ReadRibbonTabName, not from the Ribbon element of the document.
    /// </summary>
    internal static string GetRibbonTabName()
    {
        try
        {
            return Load().RibbonTabName;
        }
        catch
        {
            return DefaultRibbonTabName;
        }
    }

    /// <summary>
    /// Clears the cached configuration, forcing a reload from disk on the next <see cref="Load"/> call.
    /// </summary>
    internal static void InvalidateCache()
    {
        s_cachedConfiguration = null;
    }

    /// <summary>
    /// A missing file and a file whose time cannot be read both give DateTime.MinValue. So a cache
    /// built while no configuration file existed compares equal and stays fresh until the file
    /// appears.
    /// </summary>
    private static DateTime GetConfigurationFileLastWriteTimeUtc(string configurationFilePath)
    {
        try
        {
            return File.Exists(configurationFilePath)
                ? File.GetLastWriteTimeUtc(configurationFilePath)
                : DateTime.MinValue;
        }
        catch
        {
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// The check is exact equality, so any change counts as stale, including a file replaced by a
    /// copy with an older write time.
    /// </summary>
    private static bool IsCacheFresh(CachedConfiguration cached)
    {
        return GetConfigurationFileLastWriteTimeUtc(cached.ConfigurationFilePath) == cached.ConfigurationFileLastWriteUtc;
    }
    /// <summary>
    /// Gives the current configuration. It is rebuilt from the cached document when the file's
    /// write time is unchanged, and otherwise resolved and parsed from disk again. It never throws:
    /// any failure in the disk path is logged and an empty data object is returned, which is not
    /// cached, so the next call tries again.
    /// </summary>
    internal static PropertyToolsConfigurationData Load()
    {
        // The field is copied into a local once, so the freshness check and the rebuild use the
        // same object even if InvalidateCache runs in between.
        CachedConfiguration? cached = s_cachedConfiguration;
        if (cached != null && IsCacheFresh(cached))
        {
            // Even a cache hit builds new data. BuildConfigurationData deep-copies the document,
            // so callers that edit the returned ConfigurationDocument do not change the cached
            // one.
            return BuildConfigurationData(cached.Document, cached.ConfigurationFilePath, cached.ConfigurationFolderPath, cached.GlobalConfigurationFilePath, cached.LoggingEnabled);
        }

        try
        {
            string addInDirectory = GetAddInDirectory();
            string globalConfigurationFilePath = Path.Combine(addInDirectory, GlobalConfigurationFileName);
            // Migration of the global file runs before its folder setting is read, so on the first
            // run the folder recorded in a legacy global file is still honoured.
            MigrateLegacyGlobalConfiguration(addInDirectory, globalConfigurationFilePath);
            // Gives "Config" when the global file is missing or its folder element is blank. An
            // XML parse error here escapes to the catch below.
            string storedConfigurationFolderPath = LoadStoredConfigurationFolderPath(globalConfigurationFilePath);
            // A relative stored path is resolved against the add-in directory, so "Config" becomes
            // the Config folder beside the assembly.
            string configurationFolderPath = ResolveConfigurationFolderPath(addInDirectory, storedConfigurationFolderPath);
            // The file path is chosen before migration runs. A legacy file is then moved to
            // exactly this path, and only when nothing exists there yet.
            string configurationFilePath = ResolveConfigurationFilePath(configurationFolderPath);
            MigrateLegacyConfiguration(addInDirectory, configurationFilePath);
            // Nothing is written here. A missing, unparsable or rootless file yields a default
            // document in memory, and the disk stays untouched until Save runs.
            XDocument configurationDocument = LoadConfigurationDocumentReadOnly(configurationFilePath);
            // The global file's LoggingEnabled wins when it parses as a boolean. Otherwise the
            // older Diagnostics/LoggingEnabled element inside the configuration document decides,
            // and that defaults to false.
            bool loggingEnabled = ReadLoggingEnabled(globalConfigurationFilePath, configurationDocument);
            // The first load writes the global file so later loads find a stored folder path. The
            // path is stored relative to the add-in directory when it lies inside it. A failed write,
            // such as in a read-only add-in directory, leaves the configuration read above in use.
            if (!File.Exists(globalConfigurationFilePath))
            {
                try
                {
                    SaveGlobalConfiguration(globalConfigurationFilePath, ConvertToStoredConfigurationFolderPath(addInDirectory, configurationFolderPath), loggingEnabled);
                }
                catch (Exception ex)
                {
                    PropertyTools.Utilities.PropertyToolsLog.Write("PropertyToolsConfigurationStore", $"Failed to write the global configuration. {ex.Message}", ex);
                }
            }

            // The write time is read after the document was loaded. A later change to the file
            // gives a different time, so the next Load re-reads it.
            s_cachedConfiguration = new CachedConfiguration(
                configurationDocument,
                configurationFilePath,
                configurationFolderPath,
                globalConfigurationFilePath,
                loggingEnabled,
                GetConfigurationFileLastWriteTimeUtc(configurationFilePath));

            return BuildConfigurationData(configurationDocument, configurationFilePath, configurationFolderPath, globalConfigurationFilePath, loggingEnabled);
        }
        catch (Exception ex)
        {
            // Covers errors such as a malformed global file or a failed migration move. The caller
            // gets default-valued data and the cache is left as it was.
            PropertyTools.Utilities.PropertyToolsLog.Write("PropertyToolsConfigurationStore", $"Failed to load configuration. {ex.Message}", ex);
            return new PropertyToolsConfigurationData();
        }
    }

    /// <summary>
    /// Turns a document into the public data object. Each setting is read on its own with its own
    /// fallback, so one bad value does not affect the others. The document is copied into the
    /// result, so the caller owns that copy.
    /// </summary>
    private static PropertyToolsConfigurationData BuildConfigurationData(
        XDocument configurationDocument,
        string configurationFilePath,
        string configurationFolderPath,
        string globalConfigurationFilePath,
        bool loggingEnabled)
    {
        return new PropertyToolsConfigurationData
        {
            AboutDialogLogoPath = ReadAboutDialogLogoPath(configurationDocument),
            ConfigurationDocument = new XDocument(configurationDocument),
            ConfigurationFilePath = configurationFilePath,
            ConfigurationFolderPath = configurationFolderPath,
            GlobalConfigurationFilePath = globalConfigurationFilePath,
            LoggingEnabled = loggingEnabled,
            AssemblyColor = ReadAppearanceColor(configurationDocument, "Assembly"),
            DrawingColor = ReadAppearanceColor(configurationDocument, "Drawing"),
            OtherColor = ReadOtherColor(configurationDocument),
            PropertyPanelTitle = ReadPropertyPanelTitle(configurationDocument),
            PartColor = ReadAppearanceColor(configurationDocument, "Part"),
            RibbonTabName = ReadRibbonTabName(configurationDocument),
            ShowDebugPropertyPanelGroups = ReadShowDebugPropertyPanelGroups(configurationDocument),
            AllowEditingReadOnlyFiles = ReadAllowEditingReadOnlyFiles(configurationDocument),
            RelaxMandatoryOnMultiSelect = ReadRelaxMandatoryOnMultiSelect(configurationDocument),
            RelaxMandatoryOnSingleComponent = ReadRelaxMandatoryOnSingleComponent(configurationDocument),
            ShowDocumentCategory = ReadShowDocumentCategory(configurationDocument),
            PropertyDefinitions = ReadPropertyDefinitions(configurationDocument),
            ListDefinitions = ReadListDefinitions(configurationDocument),
            DocumentCategories = DocumentCategoriesSerializer.ReadDocumentCategories(configurationDocument),
            DisabledModuleIds = ReadDisabledModuleIds(configurationDocument),
            PropertyPanelGroups = ReadPropertyPanelGroups(configurationDocument),
            HoverShowThumbnail = ReadHoverShowThumbnail(configurationDocument),
            MassUnit = ReadMassUnit(configurationDocument),
            MassPrecision = ReadMassPrecision(configurationDocument),
            // Prefer the new dedicated HoverTooltip/ThicknessTooltip opacity, but fall back to
            // the legacy shared Tooltips/OpacityPercent value so an existing config keeps its
            // configured hover/ray opacity until the user saves once with the new layout.
            HoverTooltipOpacityPercent = ReadHoverTooltipOpacityPercent(configurationDocument),
            HoverPropertyGroup = ReadHoverPropertyGroup(configurationDocument),
            HoverPropertyGroupId = ReadHoverPropertyGroupId(configurationDocument),
            ThicknessShowThumbnail = ReadThicknessShowThumbnail(configurationDocument),
            ThicknessTooltipOpacityPercent = ReadThicknessTooltipOpacityPercent(configurationDocument),
            ThicknessShowRay = ReadThicknessShowRay(configurationDocument),
            ThicknessRayLengthMm = ReadThicknessRayLengthMm(configurationDocument),
            ThicknessPropertyGroup = ReadThicknessPropertyGroup(configurationDocument),
            ThicknessPropertyGroupId = ReadThicknessPropertyGroupId(configurationDocument)
        };
    }

    /// <summary>
    /// Applies the given settings onto the currently loaded document, which keeps any elements this
    /// method does not touch, such as ShowDocumentCategory. It writes the configuration file into
    /// the chosen folder when needed and updates the global file. It returns data read back from
    /// the updated document. Blank required arguments throw ArgumentException. A read-only or
    /// locked target throws InvalidOperationException, but only after the global settings were
    /// saved.
    /// </summary>
    internal static PropertyToolsConfigurationData Save(
        string configurationFolderPath,
        string propertyPanelTitle,
        string ribbonTabName,
        string? aboutDialogLogoPath,
        bool loggingEnabled,
        System.Drawing.Color? otherColor,
        System.Drawing.Color? assemblyColor,
        System.Drawing.Color? partColor,
        System.Drawing.Color? drawingColor,
        bool showDebugPropertyPanelGroups,
        bool allowEditingReadOnlyFiles,
        MandatoryRelaxMode relaxMandatoryOnMultiSelect,
        MandatoryRelaxMode relaxMandatoryOnSingleComponent,
        MassDisplayUnitOption massUnit,
        MassDisplayPrecisionOption massPrecision,
        IReadOnlyList<PropertyPanelPropertyDefinition> propertyDefinitions,
        IReadOnlyList<PropertyPanelListDefinition> listDefinitions,
        IReadOnlyList<DocumentCategoryDefinition> documentCategories,
        IReadOnlyList<PropertyPanelGroupDefinition> propertyPanelGroups,
        bool thicknessShowRay,
        int thicknessRayLengthMm,
        bool hoverShowThumbnail,
        int hoverTooltipOpacityPercent,
        string hoverPropertyGroup = "Default properties",
        int? hoverPropertyGroupId = null,
        bool thicknessShowThumbnail = DefaultThicknessShowThumbnail,
        int thicknessTooltipOpacityPercent = DefaultThicknessTooltipOpacityPercent,
        string thicknessPropertyGroup = "Default properties",
        int? thicknessPropertyGroupId = null,
        IReadOnlyCollection<string>? disabledModuleIds = null)
    {
        // All argument checks run before any file, folder or branding value is touched.
        if (string.IsNullOrWhiteSpace(configurationFolderPath))
        {
            throw new ArgumentException("Configuration folder path is required.", nameof(configurationFolderPath));
        }

        if (string.IsNullOrWhiteSpace(propertyPanelTitle))
        {
            throw new ArgumentException("Property panel title is required.", nameof(propertyPanelTitle));
        }

        if (string.IsNullOrWhiteSpace(ribbonTabName))
        {
            throw new ArgumentException("Tab name is required.", nameof(ribbonTabName));
        }

        string addInDirectory = GetAddInDirectory();
        // The folder is trimmed and then resolved: a relative path is resolved against the add-in
        // directory, and a blank path cannot reach this point.
        string normalizedFolder = configurationFolderPath.Trim();
        string configurationFolder = ResolveConfigurationFolderPath(addInDirectory, normalizedFolder);

        // Creating the folder first means a path that cannot be created throws before the branding
        // store or either settings file is changed.
        Directory.CreateDirectory(configurationFolder);

        // The baseline comes from the folder that is currently configured, not from the new one.
        // Switching folders therefore carries the current settings over instead of loading
        // whatever is in the target folder.
        PropertyToolsConfigurationData current = Load();
        // When no document is present, the edits start from the default document.
        XDocument configurationDocument = current.ConfigurationDocument is null
            ? CreateDefaultConfigurationDocument()
            : new XDocument(current.ConfigurationDocument);

        // The edits go into a second copy, so the untouched copy can be compared with the result
        // below to decide whether a write is needed.
        XDocument updatedDocument = new XDocument(configurationDocument);
        SetPropertyPanelTitle(updatedDocument, propertyPanelTitle.Trim());
        // The tab name goes to the branding store right away. It is stored even if writing the
        // configuration file later fails, and it plays no part in the change check.
        FlowBrandingStore.SaveRibbonTabName(ribbonTabName.Trim());
        // A rooted logo path inside the new configuration folder is stored relative to it. Any
        // other path is kept, and blank falls back to the default logo.
        SetAboutDialogLogoPath(updatedDocument, NormalizeLogoPath(aboutDialogLogoPath?.Trim(), configurationFolder));
        SetAppearanceColor(updatedDocument, "Other", otherColor);
        SetAppearanceColor(updatedDocument, "Assembly", assemblyColor);
        SetAppearanceColor(updatedDocument, "Part", partColor);
        SetAppearanceColor(updatedDocument, "Drawing", drawingColor);
        SetShowDebugPropertyPanelGroups(updatedDocument, showDebugPropertyPanelGroups);
        SetAllowEditingReadOnlyFiles(updatedDocument, allowEditingReadOnlyFiles);
        SetRelaxMandatoryOnMultiSelect(updatedDocument, relaxMandatoryOnMultiSelect);
        SetRelaxMandatoryOnSingleComponent(updatedDocument, relaxMandatoryOnSingleComponent);
        SetMassUnit(updatedDocument, massUnit);
        SetMassPrecision(updatedDocument, massPrecision);
        // Removes an element that nothing here reads anymore. Its removal alone makes the
        // documents differ, so an older file is rewritten once without it.
        RemoveApplyPropertiesAutomatically(updatedDocument);
        SetPropertyDefinitions(updatedDocument, propertyDefinitions);
        SetListDefinitions(updatedDocument, listDefinitions);
        DocumentCategoriesSerializer.SetDocumentCategories(updatedDocument, documentCategories);
        SetPropertyPanelGroups(updatedDocument, propertyPanelGroups);
        SetHoverShowThumbnail(updatedDocument, hoverShowThumbnail);
        SetHoverTooltipOpacityPercent(updatedDocument, hoverTooltipOpacityPercent);
        SetThicknessShowRay(updatedDocument, thicknessShowRay);
        SetThicknessRayLengthMm(updatedDocument, thicknessRayLengthMm);
        // A null group name falls back to the default group name. A null or non-positive id
        // removes the stored PropertyGroupId.
        SetHoverPropertyGroup(updatedDocument, hoverPropertyGroup ?? "Default properties", hoverPropertyGroupId);
        SetThicknessShowThumbnail(updatedDocument, thicknessShowThumbnail);
        SetThicknessTooltipOpacityPercent(updatedDocument, thicknessTooltipOpacityPercent);
        SetThicknessPropertyGroup(updatedDocument, thicknessPropertyGroup ?? "Default properties", thicknessPropertyGroupId);
        // Null or empty removes the Disabled list, and the Modules element too when that leaves it
        // empty.
        SetDisabledModuleIds(updatedDocument, disabledModuleIds);

        string configurationFilePath = ResolveConfigurationFilePath(configurationFolder);
        // Compared without regard to case. Choosing another folder, or the folder's file name
        // switching between the two names, makes this true, so the full document is written to the
        // new location even when no setting changed.
        bool pathChanged = !string.Equals(current.ConfigurationFilePath, configurationFilePath, StringComparison.OrdinalIgnoreCase);
        // A write happens when any setting changed the XML, when the target path moved, or when no
        // file exists yet. For example, a first Save after running on in-memory defaults writes
        // the file even if nothing was edited.
        bool shouldSave = !XNode.DeepEquals(configurationDocument.Root, updatedDocument.Root) || pathChanged || !File.Exists(configurationFilePath);
        string globalConfigurationFilePath = Path.Combine(addInDirectory, GlobalConfigurationFileName);
        // Relative to the add-in directory when the folder lies inside it, otherwise absolute.
        // This keeps a folder under the add-in working if the add-in directory is moved.
        string storedConfigurationFolderPath = ConvertToStoredConfigurationFolderPath(addInDirectory, configurationFolder);

        if (shouldSave)
        {
            // The old logging element is stripped only from what gets written, after the change
            // check. So its mere presence never forces a write, and the global file now carries
            // the flag.
            RemoveLoggingEnabled(updatedDocument);
            try
            {
                // Created again right before writing, because the path may differ from the one
                // created above when the file name resolution changed.
                Directory.CreateDirectory(configurationFolder);
                updatedDocument.Save(configurationFilePath);
            }
            catch (UnauthorizedAccessException)
            {
                // Persist changed global settings before reporting the read-only configuration folder.
                SaveGlobalConfigurationIfChanged(addInDirectory, globalConfigurationFilePath, storedConfigurationFolderPath, loggingEnabled);
                // The original exception is not attached. Callers see only this message with the
                // target path.
                throw new InvalidOperationException(
                    "The configuration folder is read-only — settings could not be saved to:\n" +
                    configurationFilePath +
                    "\n\nFlow loaded the existing configuration from that folder successfully.\n" +
                    "To save changes, either make the folder writable or choose a different configuration folder.");
            }
            catch (IOException)
            {
                // An IOException, such as a file locked by another process, is handled like the
                // read-only case: the global settings are saved first so the folder and logging
                // choices persist.
                SaveGlobalConfigurationIfChanged(addInDirectory, globalConfigurationFilePath, storedConfigurationFolderPath, loggingEnabled);
                throw new InvalidOperationException(
                    "The configuration file could not be written to:\n" +
                    configurationFilePath +
                    "\n\nCheck that the file or folder is not locked by another process.");
            }
        }

        // Runs whether or not the configuration file was written, so a change that only toggles
        // logging or points at an unchanged folder still reaches the global file.
        SaveGlobalConfigurationIfChanged(addInDirectory, globalConfigurationFilePath, storedConfigurationFolderPath, loggingEnabled);
        // Clears the cache so the next Load resolves the folder again from the global file, which
        // may now name a different folder.
        InvalidateCache();
        // The result wraps updatedDocument itself, without a copy, and every value is read back
        // from it. So the returned values show the defaults and clamping applied on the way, for
        // example an opacity of 120 returned as 100. RibbonTabName comes from the branding store
        // after the new name was handed to it.
        return new PropertyToolsConfigurationData
        {
            AboutDialogLogoPath = ReadAboutDialogLogoPath(updatedDocument),
            ConfigurationDocument = updatedDocument,
            ConfigurationFilePath = configurationFilePath,
            ConfigurationFolderPath = configurationFolder,
            GlobalConfigurationFilePath = globalConfigurationFilePath,
            LoggingEnabled = loggingEnabled,
            AssemblyColor = ReadAppearanceColor(updatedDocument, "Assembly"),
            DrawingColor = ReadAppearanceColor(updatedDocument, "Drawing"),
            OtherColor = ReadOtherColor(updatedDocument),
            PropertyPanelTitle = ReadPropertyPanelTitle(updatedDocument),
            PartColor = ReadAppearanceColor(updatedDocument, "Part"),
            RibbonTabName = ReadRibbonTabName(updatedDocument),
            ShowDebugPropertyPanelGroups = ReadShowDebugPropertyPanelGroups(updatedDocument),
            AllowEditingReadOnlyFiles = ReadAllowEditingReadOnlyFiles(updatedDocument),
            RelaxMandatoryOnMultiSelect = ReadRelaxMandatoryOnMultiSelect(updatedDocument),
            RelaxMandatoryOnSingleComponent = ReadRelaxMandatoryOnSingleComponent(updatedDocument),
            MassUnit = ReadMassUnit(updatedDocument),
            MassPrecision = ReadMassPrecision(updatedDocument),
            ShowDocumentCategory = ReadShowDocumentCategory(updatedDocument),
            PropertyDefinitions = ReadPropertyDefinitions(updatedDocument),
            ListDefinitions = ReadListDefinitions(updatedDocument),
            DocumentCategories = DocumentCategoriesSerializer.ReadDocumentCategories(updatedDocument),
            DisabledModuleIds = ReadDisabledModuleIds(updatedDocument),
            PropertyPanelGroups = ReadPropertyPanelGroups(updatedDocument),
            HoverShowThumbnail = ReadHoverShowThumbnail(updatedDocument),
            HoverTooltipOpacityPercent = ReadHoverTooltipOpacityPercent(updatedDocument),
            HoverPropertyGroup = ReadHoverPropertyGroup(updatedDocument),
            HoverPropertyGroupId = ReadHoverPropertyGroupId(updatedDocument),
            ThicknessShowThumbnail = ReadThicknessShowThumbnail(updatedDocument),
            ThicknessTooltipOpacityPercent = ReadThicknessTooltipOpacityPercent(updatedDocument),
            ThicknessShowRay = ReadThicknessShowRay(updatedDocument),
            ThicknessRayLengthMm = ReadThicknessRayLengthMm(updatedDocument),
            ThicknessPropertyGroup = ReadThicknessPropertyGroup(updatedDocument),
            ThicknessPropertyGroupId = ReadThicknessPropertyGroupId(updatedDocument)
        };
    }

    /// <summary>
    /// Changes only the global file: the folder choice and logging flag. It does not copy or write
    /// the configuration file. The reload that follows reads from the new folder, migrating a
    /// legacy file or using in-memory defaults if that folder has none. Blank input throws.
    /// </summary>
    internal static PropertyToolsConfigurationData SaveGlobalSettings(string configurationFolderPath, bool loggingEnabled)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configurationFolderPath);

        string addInDirectory = GetAddInDirectory();
        string normalizedFolder = configurationFolderPath.Trim();
        string configurationFolder = ResolveConfigurationFolderPath(addInDirectory, normalizedFolder);
        string globalConfigurationFilePath = Path.Combine(addInDirectory, GlobalConfigurationFileName);
        string storedConfigurationFolderPath = ConvertToStoredConfigurationFolderPath(addInDirectory, configurationFolder);

        SaveGlobalConfigurationIfChanged(addInDirectory, globalConfigurationFilePath, storedConfigurationFolderPath, loggingEnabled);
        InvalidateCache();
        return Load();
    }

    /// <summary>
    /// Gives the form stored in the global file. For an add-in directory of C:\A: C:\A\Config
    /// becomes "Config", C:\A itself becomes ".", and C:\AB\X stays absolute. The trailing
    /// separator on the directory stops C:\AB from matching the prefix C:\A.
    /// </summary>
    private static string ConvertToStoredConfigurationFolderPath(string addInDirectory, string configurationFolderPath)
    {
        string normalizedAddInDirectory = EnsureTrailingDirectorySeparator(Path.GetFullPath(addInDirectory));
        string normalizedFolderPath = Path.GetFullPath(configurationFolderPath);

        // The second test catches the folder being the add-in directory itself, which the
        // separator-terminated prefix does not match.
        if (!normalizedFolderPath.StartsWith(normalizedAddInDirectory, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(normalizedFolderPath, Path.GetFullPath(addInDirectory), StringComparison.OrdinalIgnoreCase))
        {
            return normalizedFolderPath;
        }

        // ResolveConfigurationFolderPath turns this relative form back into the same full path, so
        // "." resolves to the add-in directory again.
        return Path.GetRelativePath(addInDirectory, normalizedFolderPath);
    }

    /// <summary>
    /// Builds the in-memory document used when there is no usable file. It holds the logo, tab
    /// name, panel title and the panel flags written in their stored string forms. Appearance is
    /// empty, so every color reads as null. Lists, groups, modules, mass and tooltip sections are
    /// absent, so their Read helpers give their defaults.
    /// </summary>
    private static XDocument CreateDefaultConfigurationDocument()
    {
        XDocument document = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement("PropertyTools",
                new XElement("AboutDialog",
                    new XElement("LogoPath", DefaultAboutDialogLogoPath)),
                new XElement("Ribbon",
                    new XElement("TabName", DefaultRibbonTabName)),
                new XElement("Appearance"),
                new XElement("PropertyPanel",
                    new XElement("Title", DefaultPropertyPanelTitle),
                    new XElement("ShowDebugGroups", DefaultShowDebugPropertyPanelGroups),
                    new XElement("AllowEditingReadOnlyFiles", DefaultAllowEditingReadOnlyFiles),
                    new XElement("RelaxMandatoryOnMultiSelect", MandatoryRelaxModes.ToPersistString(DefaultRelaxMandatoryOnMultiSelect)),
                    new XElement("RelaxMandatoryOnSingleComponent", MandatoryRelaxModes.ToPersistString(DefaultRelaxMandatoryOnSingleComponent)))));

        // The standard property set is written through the same SetPropertyDefinitions as a real
        // save, so a default document has the same Properties layout as a saved one.
        SetPropertyDefinitions(document, InventorStandardPropertyCatalog.CreateDefaultPropertyDefinitions());
        return document;
    }

    /// <summary>
    /// Gives the path for the first file name only when that file exists. Otherwise it gives the
    /// path for the second name, whether or not that file exists.
    /// </summary>
    private static string ResolveConfigurationFilePath(string configurationFolderPath)
    {
        string configurationFilePath = Path.Combine(configurationFolderPath, ConfigurationFileName);
        if (File.Exists(configurationFilePath))
        {
            return configurationFilePath;
        }

        return Path.Combine(configurationFolderPath, NewConfigurationFileName);
    }

    /// <summary>
    /// Adds the platform separator unless the path already ends with it, so prefix checks compare
    /// whole folder names.
    /// </summary>
    private static string EnsureTrailingDirectorySeparator(string path)
    {
        return path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
            ? path
            : path + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// The folder of the executing assembly. When that yields no directory name, the application
    /// base directory is used instead.
    /// </summary>
    private static string GetAddInDirectory()
    {
        string assemblyLocation = Assembly.GetExecutingAssembly().Location;
        return Path.GetDirectoryName(assemblyLocation) ?? AppContext.BaseDirectory;
    }

    /// <summary>
    /// Loads without writing anything. A missing file, a parse failure (logged) and an empty root
    /// all fall back to the default document. A loaded document without usable property definitions
    /// gets the standard ones added in memory only.
    /// </summary>
    private static XDocument LoadConfigurationDocumentReadOnly(string configurationFilePath)
    {
        if (!File.Exists(configurationFilePath))
        {
            return CreateDefaultConfigurationDocument();
        }

        XDocument document;
        try
        {
            document = XDocument.Load(configurationFilePath);
        }
        catch (Exception ex)
        {
            PropertyTools.Utilities.PropertyToolsLog.Write("PropertyToolsConfigurationStore", $"Failed to load config file '{configurationFilePath}', using defaults.", ex);
            return CreateDefaultConfigurationDocument();
        }

        if (document.Root is null)
        {
            return CreateDefaultConfigurationDocument();
        }

        EnsurePropertyDefinitions(document);
        return document;
    }

    private static XDocument LoadOrCreateConfigurationDocument(string configurationFilePath)
    {
        if (!File.Exists(configurationFilePath))
        {
            XDocument document = CreateDefaultConfigurationDocument();
            document.Save(configurationFilePath);
            return document;
        }

        XDocument loadedDocument = XDocument.Load(configurationFilePath);

        if (loadedDocument.Root is null)
        {
            loadedDocument = CreateDefaultConfigurationDocument();
            loadedDocument.Save(configurationFilePath);
        }

        if (EnsurePropertyDefinitions(loadedDocument))
        {
            loadedDocument.Save(configurationFilePath);
        }

        return loadedDocument;
    }

    /// <summary>
    /// Reads the folder recorded in the global file, trimmed. A missing file or a blank element
    /// gives "Config". A malformed file throws from XDocument.Load to the caller.
    /// </summary>
    private static string LoadStoredConfigurationFolderPath(string globalConfigurationFilePath)
    {
        if (!File.Exists(globalConfigurationFilePath))
        {
            return DefaultConfigurationFolderName;
        }

        XDocument globalDocument = XDocument.Load(globalConfigurationFilePath);
        string? stored = globalDocument.Root?.Element("ConfigurationFolderPath")?.Value;
        if (!string.IsNullOrWhiteSpace(stored))
        {
            return stored.Trim();
        }

        return DefaultConfigurationFolderName;
    }

    /// <summary>
    /// Moves a legacy configuration file from the add-in directory to the resolved configuration
    /// path. This happens only when that path has no file yet and the legacy file exists, so an
    /// existing configuration is never overwritten.
    /// </summary>
    private static void MigrateLegacyConfiguration(string addInDirectory, string configurationFilePath)
    {
        if (File.Exists(configurationFilePath))
        {
            return;
        }

        string legacyConfigurationFilePath = Path.Combine(addInDirectory, LegacyConfigurationFileName);
        if (!File.Exists(legacyConfigurationFilePath))
        {
            return;
        }

        // The configuration folder may not exist yet (the default one is created on first save).
        Directory.CreateDirectory(Path.GetDirectoryName(configurationFilePath)!);
        // A move rather than a copy, so the legacy file is gone afterwards and later loads do not
        // find it again.
        File.Move(legacyConfigurationFilePath, configurationFilePath);
    }

    /// <summary>
    /// Same move-once rule for the global file. Both names live in the add-in directory, so no
    /// folder has to be created.
    /// </summary>
    private static void MigrateLegacyGlobalConfiguration(string addInDirectory, string globalConfigurationFilePath)
    {
        if (File.Exists(globalConfigurationFilePath))
        {
            return;
        }

        string legacyGlobalConfigurationFilePath = Path.Combine(addInDirectory, LegacyGlobalConfigurationFileName);
        if (!File.Exists(legacyGlobalConfigurationFilePath))
        {
            return;
        }

        File.Move(legacyGlobalConfigurationFilePath, globalConfigurationFilePath);
    }

    /// <summary>
    /// Turns a stored or typed folder into a full path. Blank gives the Config folder beside the
    /// assembly. A relative path is combined with the add-in directory and normalized, so
    /// "..\Shared" becomes a sibling of the add-in directory. A rooted path is only normalized.
    /// </summary>
    private static string ResolveConfigurationFolderPath(string addInDirectory, string configuredPath)
    {
        if (string.IsNullOrWhiteSpace(configuredPath))
        {
            return Path.Combine(addInDirectory, DefaultConfigurationFolderName);
        }

        if (!Path.IsPathRooted(configuredPath))
        {
            return Path.GetFullPath(Path.Combine(addInDirectory, configuredPath));
        }

        return Path.GetFullPath(configuredPath);
    }

    /// <summary>
    /// Reads Appearance/AccentColors/&lt;colorName&gt;. The text goes through
    /// ColorTranslator.FromHtml, which accepts forms such as "#RRGGBB" and named colors. Missing,
    /// blank or rejected text gives null, meaning no color is set.
    /// </summary>
    private static System.Drawing.Color? ReadAppearanceColor(XDocument configurationDocument, string colorName)
    {
        string? value = configurationDocument.Root?
            .Element("Appearance")?
            .Element("AccentColors")?
            .Element(colorName)?
            .Value;

        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        try
        {
            return ColorTranslator.FromHtml(value.Trim());
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The current element wins. When it is absent or invalid, the older Appearance/ColoredBar
    /// value is used, so a configuration from before accent colors keeps its color.
    /// </summary>
    private static System.Drawing.Color? ReadOtherColor(XDocument configurationDocument)
    {
        System.Drawing.Color? otherColor = ReadAppearanceColor(configurationDocument, "Other");
        if (otherColor.HasValue)
        {
            return otherColor;
        }

        return ReadLegacyColoredBarColor(configurationDocument);
    }

    private static System.Drawing.Color? ReadLegacyColoredBarColor(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("Appearance")?.Element("ColoredBar")?.Value;
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        try
        {
            return ColorTranslator.FromHtml(value.Trim());
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// A missing or blank title gives the default title. A stored title is trimmed.
    /// </summary>
    private static string ReadPropertyPanelTitle(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("PropertyPanel")?.Element("Title")?.Value;
        return string.IsNullOrWhiteSpace(value) ? DefaultPropertyPanelTitle : value.Trim();
    }

    /// <summary>
    /// A missing or blank logo path gives the default logo path. A stored path is returned trimmed
    /// and unresolved, so it may be relative to the configuration folder.
    /// </summary>
    private static string ReadAboutDialogLogoPath(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("AboutDialog")?.Element("LogoPath")?.Value;
        return string.IsNullOrWhiteSpace(value) ? DefaultAboutDialogLogoPath : value.Trim();
    }

    /// <summary>
    /// The global file's value is used only when it parses as a boolean. A missing file or
    /// unparsable text falls through to the legacy element in the configuration document. A
    /// malformed global file throws.
    /// </summary>
    private static bool ReadLoggingEnabled(string globalConfigurationFilePath, XDocument configurationDocument)
    {
        if (File.Exists(globalConfigurationFilePath))
        {
            XDocument globalDocument = XDocument.Load(globalConfigurationFilePath);
            string? globalValue = globalDocument.Root?.Element("LoggingEnabled")?.Value;
            if (bool.TryParse(globalValue, out bool globalLoggingEnabled))
            {
                return globalLoggingEnabled;
            }
        }

        return ReadLegacyLoggingEnabled(configurationDocument);
    }

    /// <summary>
    /// Only a parsable "true" enables logging, so a missing or odd value means off.
    /// </summary>
    private static bool ReadLegacyLoggingEnabled(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("Diagnostics")?.Element("LoggingEnabled")?.Value;
        return bool.TryParse(value, out bool loggingEnabled) && loggingEnabled;
    }

    /// <summary>
    /// Takes the tab name from FlowBrandingStore rather than from the Ribbon element of this
    /// document. A blank stored name gives the fixed fallback below.
    /// </summary>
    private static string ReadRibbonTabName(XDocument configurationDocument)
    {
        string? value = FlowBrandingStore.Load().RibbonTabName;
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        return "Inventor Flow";
    }

    /// <summary>
    /// Off unless the text parses as true.
    /// </summary>
    private static bool ReadShowDebugPropertyPanelGroups(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("PropertyPanel")?.Element("ShowDebugGroups")?.Value;
        return bool.TryParse(value, out bool showDebugGroups) && showDebugGroups;
    }

    /// <summary>
    /// Adds the element or overwrites it. XElement writes a bool as "true" or "false", which
    /// bool.TryParse reads back.
    /// </summary>
    private static void SetShowDebugPropertyPanelGroups(XDocument configurationDocument, bool showDebugPropertyPanelGroups)
    {
        XElement propertyPanelElement = GetOrCreateChildElement(configurationDocument, "PropertyPanel");
        XElement? debugGroupsElement = propertyPanelElement.Element("ShowDebugGroups");
        if (debugGroupsElement is null)
        {
            propertyPanelElement.Add(new XElement("ShowDebugGroups", showDebugPropertyPanelGroups));
            return;
        }

        debugGroupsElement.SetValue(showDebugPropertyPanelGroups);
    }

    /// <summary>
    /// The inverse default: anything other than a parsable "false" means allowed. For example, a
    /// missing element or "yes" both give true.
    /// </summary>
    private static bool ReadAllowEditingReadOnlyFiles(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("PropertyPanel")?.Element("AllowEditingReadOnlyFiles")?.Value;
        return !bool.TryParse(value, out bool allowEditingReadOnlyFiles) || allowEditingReadOnlyFiles;
    }

    /// <summary>
    /// Shown only when the element parses as true, so a file without the element hides the
    /// category.
    /// </summary>
    private static bool ReadShowDocumentCategory(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("PropertyPanel")?.Element("ShowDocumentCategory")?.Value;
        return bool.TryParse(value, out bool visible) && visible;
    }

    private static void SetAllowEditingReadOnlyFiles(XDocument configurationDocument, bool allowEditingReadOnlyFiles)
    {
        XElement propertyPanelElement = GetOrCreateChildElement(configurationDocument, "PropertyPanel");
        XElement? element = propertyPanelElement.Element("AllowEditingReadOnlyFiles");
        if (element is null)
        {
            propertyPanelElement.Add(new XElement("AllowEditingReadOnlyFiles", allowEditingReadOnlyFiles));
            return;
        }

        element.SetValue(allowEditingReadOnlyFiles);
    }

    /// <summary>
    /// A missing or blank value gives RelaxWithDialog, the same as the default constant. Any other
    /// text is handed to MandatoryRelaxModes.Parse.
    /// </summary>
    private static MandatoryRelaxMode ReadRelaxMandatoryOnMultiSelect(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("PropertyPanel")?.Element("RelaxMandatoryOnMultiSelect")?.Value;
        return string.IsNullOrWhiteSpace(value)
            ? MandatoryRelaxMode.RelaxWithDialog
            : MandatoryRelaxModes.Parse(value);
    }

    /// <summary>
    /// Writes the string form from MandatoryRelaxModes.ToPersistString, the same form the default
    /// document uses.
    /// </summary>
    private static void SetRelaxMandatoryOnMultiSelect(XDocument configurationDocument, MandatoryRelaxMode mode)
    {
        XElement propertyPanelElement = GetOrCreateChildElement(configurationDocument, "PropertyPanel");
        XElement? element = propertyPanelElement.Element("RelaxMandatoryOnMultiSelect");
        if (element is null)
        {
            propertyPanelElement.Add(new XElement("RelaxMandatoryOnMultiSelect", MandatoryRelaxModes.ToPersistString(mode)));
            return;
        }

        element.Value = MandatoryRelaxModes.ToPersistString(mode);
    }

    /// <summary>
    /// A missing or blank value gives Strict, matching its default constant. Unlike the
    /// multi-select setting, blank is not treated as relaxed.
    /// </summary>
    private static MandatoryRelaxMode ReadRelaxMandatoryOnSingleComponent(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("PropertyPanel")?.Element("RelaxMandatoryOnSingleComponent")?.Value;
        return string.IsNullOrWhiteSpace(value)
            ? MandatoryRelaxMode.Strict
            : MandatoryRelaxModes.Parse(value);
    }

    /// <summary>
    /// Same create-or-overwrite pattern as the multi-select setting, with the same string form.
    /// </summary>
    private static void SetRelaxMandatoryOnSingleComponent(XDocument configurationDocument, MandatoryRelaxMode mode)
    {
        XElement propertyPanelElement = GetOrCreateChildElement(configurationDocument, "PropertyPanel");
        XElement? element = propertyPanelElement.Element("RelaxMandatoryOnSingleComponent");
        if (element is null)
        {
            propertyPanelElement.Add(new XElement("RelaxMandatoryOnSingleComponent", MandatoryRelaxModes.ToPersistString(mode)));
            return;
        }

        element.Value = MandatoryRelaxModes.ToPersistString(mode);
    }

    /// <summary>
    /// Nothing in this store reads this element. Save drops it so it does not linger in rewritten
    /// files.
    /// </summary>
    private static void RemoveApplyPropertiesAutomatically(XDocument configurationDocument)
    {
        configurationDocument.Root?.Element("PropertyPanel")?.Element("ApplyPropertiesAutomatically")?.Remove();
    }

    /// <summary>
    /// Only SaveShowDocumentCategory calls this. Save does not pass this flag, but because Save
    /// starts from the loaded document, the stored value survives a normal Save.
    /// </summary>
    private static void SetShowDocumentCategory(XDocument configurationDocument, bool showDocumentCategory)
    {
        XElement propertyPanelElement = GetOrCreateChildElement(configurationDocument, "PropertyPanel");
        XElement? element = propertyPanelElement.Element("ShowDocumentCategory");
        if (element is null)
        {
            propertyPanelElement.Add(new XElement("ShowDocumentCategory", showDocumentCategory));
            return;
        }

        element.SetValue(showDocumentCategory);
    }

    /// <summary>
    /// Stores the document-category flag by itself, outside Save. It quietly returns when there is
    /// no loaded document or file path, and when the stored value already matches. Failures are
    /// logged, not thrown, so callers cannot tell whether the write happened.
    /// </summary>
    public static void SaveShowDocumentCategory(bool showDocumentCategory)
    {
        try
        {
            PropertyToolsConfigurationData current = Load();
            if (current.ConfigurationDocument is null || string.IsNullOrEmpty(current.ConfigurationFilePath))
            {
                return;
            }

            // Skipping an unchanged value avoids a write that would change the file time and make
            // the cache stale for nothing.
            if (ReadShowDocumentCategory(current.ConfigurationDocument) == showDocumentCategory)
            {
                return;
            }

            SetShowDocumentCategory(current.ConfigurationDocument, showDocumentCategory);
            // Writes the copy that Load returned, so every other setting is written exactly as
            // loaded, including any legacy elements that Save would strip.
            current.ConfigurationDocument.Save(current.ConfigurationFilePath);
            // The new write time would already make the cache stale. Clearing it makes the next
            // Load re-read the file either way.
            InvalidateCache();
        }
        catch (Exception ex)
        {
            PropertyTools.Utilities.PropertyToolsLog.Write("PropertyToolsConfigurationStore", $"Failed to save ShowDocumentCategory. {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Writes the whole global file from scratch, with just the folder and logging elements under
    /// the root. Any other element in an existing file is lost.
    /// </summary>
    private static void SaveGlobalConfiguration(string globalConfigurationFilePath, string storedConfigurationFolderPath, bool loggingEnabled)
    {
        XDocument document = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement("FlowGlobal",
                new XElement("ConfigurationFolderPath", storedConfigurationFolderPath),
                new XElement("LoggingEnabled", loggingEnabled)));

        document.Save(globalConfigurationFilePath);
    }

    /// <summary>
    /// Rewrites the global file only when the resolved folder or the logging flag differs, or when
    /// the logging element is missing. This keeps the file untouched on routine saves.
    /// </summary>
    private static void SaveGlobalConfigurationIfChanged(
        string addInDirectory,
        string globalConfigurationFilePath,
        string storedConfigurationFolderPath,
        bool loggingEnabled)
    {
        if (File.Exists(globalConfigurationFilePath))
        {
            string currentStoredFolder = LoadStoredConfigurationFolderPath(globalConfigurationFilePath);
            // Both sides are resolved before comparing, so a stored "Config" and the equivalent
            // absolute path count as the same folder and cause no rewrite.
            string currentResolvedFolder = ResolveConfigurationFolderPath(addInDirectory, currentStoredFolder);
            string desiredResolvedFolder = ResolveConfigurationFolderPath(addInDirectory, storedConfigurationFolderPath);

            XDocument globalDocument = XDocument.Load(globalConfigurationFilePath);
            // A missing logging element forces a rewrite even when the parsed values match. This
            // way an older global file gains an explicit LoggingEnabled element.
            bool hasLoggingSetting = globalDocument.Root?.Element("LoggingEnabled") is not null;
            // Unparsable text counts as false here, matching how missing text is read.
            bool currentLoggingEnabled = bool.TryParse(globalDocument.Root?.Element("LoggingEnabled")?.Value, out bool parsedLogging) && parsedLogging;

            if (string.Equals(currentResolvedFolder, desiredResolvedFolder, StringComparison.OrdinalIgnoreCase) &&
                currentLoggingEnabled == loggingEnabled &&
                hasLoggingSetting)
            {
                return;
            }
        }

        SaveGlobalConfiguration(globalConfigurationFilePath, storedConfigurationFolderPath, loggingEnabled);
    }

    /// <summary>
    /// A null color removes that color. A non-null color is stored as "#RRGGBB" under
    /// Appearance/AccentColors, and the elements are created as needed.
    /// </summary>
    private static void SetAppearanceColor(XDocument configurationDocument, string colorName, System.Drawing.Color? color)
    {
        XElement appearanceElement = GetOrCreateChildElement(configurationDocument, "Appearance");
        XElement? accentColorsElement = appearanceElement.Element("AccentColors");
        // The container is created even when a color is being removed. The empty check below takes
        // it out again, so clearing a color on a document without colors leaves the XML identical
        // and does not trigger a write.
        if (accentColorsElement is null)
        {
            accentColorsElement = new XElement("AccentColors");
            appearanceElement.Add(accentColorsElement);
        }

        XElement? colorElement = accentColorsElement.Element(colorName);

        if (color is null)
        {
            colorElement?.Remove();
            if (!accentColorsElement.HasElements)
            {
                accentColorsElement.Remove();
            }

            // Clearing "Other" also removes the legacy ColoredBar element. Otherwise
            // ReadOtherColor would fall back to it and the cleared color would reappear.
            if (string.Equals(colorName, "Other", StringComparison.Ordinal))
            {
                XElement? legacyColoredBarElement = appearanceElement.Element("ColoredBar");
                legacyColoredBarElement?.Remove();
            }

            return;
        }

        // Only red, green and blue are kept, in two hex digits each. For example, an ARGB of (128,
        // 255, 0, 16) is written as "#FF0010", and alpha is dropped.
        string colorValue = $"#{color.Value.R:X2}{color.Value.G:X2}{color.Value.B:X2}";
        if (colorElement is null)
        {
            accentColorsElement.Add(new XElement(colorName, colorValue));
            return;
        }

        colorElement.Value = colorValue;
    }

    /// <summary>
    /// Save passes a title that is already trimmed and checked to be non-blank, so no fallback is
    /// needed here.
    /// </summary>
    private static void SetPropertyPanelTitle(XDocument configurationDocument, string propertyPanelTitle)
    {
        XElement propertyPanelElement = GetOrCreateChildElement(configurationDocument, "PropertyPanel");
        XElement? titleElement = propertyPanelElement.Element("Title");

        if (titleElement is null)
        {
            propertyPanelElement.Add(new XElement("Title", propertyPanelTitle));
            return;
        }

        titleElement.Value = propertyPanelTitle;
    }

    /// <summary>
    /// A blank path stores the default logo path rather than an empty element. Reading would map
    /// empty to the default anyway.
    /// </summary>
    private static void SetAboutDialogLogoPath(XDocument configurationDocument, string? aboutDialogLogoPath)
    {
        XElement aboutDialogElement = GetOrCreateChildElement(configurationDocument, "AboutDialog");
        XElement? logoPathElement = aboutDialogElement.Element("LogoPath");
        string logoPath = string.IsNullOrWhiteSpace(aboutDialogLogoPath) ? DefaultAboutDialogLogoPath : aboutDialogLogoPath!;

        if (logoPathElement is null)
        {
            aboutDialogElement.Add(new XElement("LogoPath", logoPath));
            return;
        }

        logoPathElement.Value = logoPath;
    }

    /// <summary>
    /// Removes only the legacy logging flag. Diagnostics is removed too when that leaves it with no
    /// child elements, so no empty element remains.
    /// </summary>
    private static void RemoveLoggingEnabled(XDocument configurationDocument)
    {
        XElement? diagnosticsElement = configurationDocument.Root?.Element("Diagnostics");
        if (diagnosticsElement is null)
        {
            return;
        }

        XElement? loggingEnabledElement = diagnosticsElement.Element("LoggingEnabled");
        loggingEnabledElement?.Remove();

        if (!diagnosticsElement.HasElements)
        {
            diagnosticsElement.Remove();
        }
    }

    private static void SetRibbonTabName(XDocument configurationDocument, string ribbonTabName)
    {
        XElement ribbonElement = GetOrCreateChildElement(configurationDocument, "Ribbon");
        XElement? tabNameElement = ribbonElement.Element("TabName");
        if (tabNameElement is null)
        {
            ribbonElement.Add(new XElement("TabName", ribbonTabName));
            return;
        }

        tabNameElement.Value = ribbonTabName;
    }

    /// <summary>
    /// Creates a PropertyTools root when the document has none, then returns the first direct child
    /// with the given name, adding it at the end when absent. Every Set helper relies on this
    /// instead of assuming the section exists.
    /// </summary>
    private static XElement GetOrCreateChildElement(XDocument configurationDocument, string elementName)
    {
        XElement? rootElement = configurationDocument.Root;
        if (rootElement is null)
        {
            rootElement = new XElement("PropertyTools");
            configurationDocument.Add(rootElement);
        }

        XElement? element = rootElement.Element(elementName);
        if (element is not null)
        {
            return element;
        }

        element = new XElement(elementName);
        rootElement.Add(element);
        return element;
    }

    /// <summary>
    /// A rooted logo path inside the configuration folder is made relative to that folder. For
    /// example, C:\Cfg\img\logo.png under C:\Cfg becomes "img\logo.png". Blank or already relative
    /// paths, and paths outside the folder, are returned as given.
    /// </summary>
    private static string? NormalizeLogoPath(string? logoPath, string configurationFolderPath)
    {
        if (string.IsNullOrWhiteSpace(logoPath) || !Path.IsPathRooted(logoPath) || string.IsNullOrWhiteSpace(configurationFolderPath))
        {
            return logoPath;
        }

        string normalizedFolder = EnsureTrailingDirectorySeparator(Path.GetFullPath(configurationFolderPath));
        string normalizedLogoPath = Path.GetFullPath(logoPath);
        if (normalizedLogoPath.StartsWith(normalizedFolder, StringComparison.OrdinalIgnoreCase))
        {
            return Path.GetRelativePath(configurationFolderPath, normalizedLogoPath);
        }

        return logoPath;
    }

    /// <summary>
    /// On unless the value parses as false, so older files without the element show thumbnails.
    /// </summary>
    private static bool ReadHoverShowThumbnail(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("HoverTooltip")?.Element("ShowThumbnail")?.Value;
        return !bool.TryParse(value, out bool showThumbnail) || showThumbnail;
    }

    private static void SetHoverShowThumbnail(XDocument configurationDocument, bool showThumbnail)
    {
        XElement hoverElement = GetOrCreateChildElement(configurationDocument, "HoverTooltip");
        XElement? element = hoverElement.Element("ShowThumbnail");
        if (element is null)
        {
            hoverElement.Add(new XElement("ShowThumbnail", showThumbnail));
            return;
        }

        element.SetValue(showThumbnail);
    }

    /// <summary>
    /// Returns the legacy shared <c>Tooltips/OpacityPercent</c> value, clamped to the allowed
    /// band, or <see cref="DefaultHoverTooltipOpacityPercent"/> when missing/unparsable. Read-only
    /// fallback used by both Hover and Thickness so an existing pre-split config keeps working.
    /// </summary>
    private static int ReadLegacyTooltipOpacityPercent(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("Tooltips")?.Element("OpacityPercent")?.Value;
        return int.TryParse(value, out int opacityPercent)
            ? Math.Clamp(opacityPercent, MinimumTooltipOpacityPercent, MaximumTooltipOpacityPercent)
            : DefaultHoverTooltipOpacityPercent;
    }

    /// <summary>
    /// Hover-only opacity (<c>HoverTooltip/OpacityPercent</c>). Falls back to the legacy
    /// <c>Tooltips/OpacityPercent</c> then <see cref="DefaultHoverTooltipOpacityPercent"/>.
    /// </summary>
    private static int ReadHoverTooltipOpacityPercent(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("HoverTooltip")?.Element("OpacityPercent")?.Value;
        if (!int.TryParse(value, out int opacityPercent))
        {
            return ReadLegacyTooltipOpacityPercent(configurationDocument);
        }

        return Math.Clamp(opacityPercent, MinimumTooltipOpacityPercent, MaximumTooltipOpacityPercent);
    }

    /// <summary>
    /// The value is clamped before it is written, so out-of-range input is stored in range: 60 is
    /// stored as 75.
    /// </summary>
    private static void SetHoverTooltipOpacityPercent(XDocument configurationDocument, int opacityPercent)
    {
        XElement hoverElement = GetOrCreateChildElement(configurationDocument, "HoverTooltip");
        XElement? element = hoverElement.Element("OpacityPercent");
        int clamped = Math.Clamp(opacityPercent, MinimumTooltipOpacityPercent, MaximumTooltipOpacityPercent);
        if (element is null)
        {
            hoverElement.Add(new XElement("OpacityPercent", clamped));
            return;
        }

        element.Value = clamped.ToString();
    }

    /// <summary>
    /// Same fallback chain as the hover opacity. With no ThicknessTooltip value, both tooltips take
    /// the one shared legacy value, and then 85.
    /// </summary>
    private static int ReadThicknessTooltipOpacityPercent(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("ThicknessTooltip")?.Element("OpacityPercent")?.Value;
        if (!int.TryParse(value, out int opacityPercent))
        {
            return ReadLegacyTooltipOpacityPercent(configurationDocument);
        }

        return Math.Clamp(opacityPercent, MinimumTooltipOpacityPercent, MaximumTooltipOpacityPercent);
    }

    /// <summary>
    /// Writes only under ThicknessTooltip and never to the legacy Tooltips element, so the shared
    /// value stays readable as a fallback.
    /// </summary>
    private static void SetThicknessTooltipOpacityPercent(XDocument configurationDocument, int opacityPercent)
    {
        XElement thicknessElement = GetOrCreateChildElement(configurationDocument, "ThicknessTooltip");
        XElement? element = thicknessElement.Element("OpacityPercent");
        int clamped = Math.Clamp(opacityPercent, MinimumTooltipOpacityPercent, MaximumTooltipOpacityPercent);
        if (element is null)
        {
            thicknessElement.Add(new XElement("OpacityPercent", clamped));
            return;
        }

        element.Value = clamped.ToString();
    }

    /// <summary>
    /// A missing or blank name gives the default group name. The name is trimmed.
    /// </summary>
    private static string ReadHoverPropertyGroup(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("HoverTooltip")?.Element("PropertyGroup")?.Value;
        return string.IsNullOrWhiteSpace(value) ? "Default properties" : value.Trim();
    }

    /// <summary>
    /// Only positive ids count. "0", "-3" or text give null, and callers then go by the group name.
    /// </summary>
    private static int? ReadHoverPropertyGroupId(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("HoverTooltip")?.Element("PropertyGroupId")?.Value;
        return int.TryParse(value, out int groupId) && groupId > 0 ? groupId : null;
    }

    /// <summary>
    /// The name is always written. The id element is written when the id is positive and removed
    /// otherwise, so a null or 0 id leaves only the name, and the id reads back as null.
    /// </summary>
    private static void SetHoverPropertyGroup(XDocument configurationDocument, string groupName, int? groupId)
    {
        XElement hoverElement = GetOrCreateChildElement(configurationDocument, "HoverTooltip");
        XElement? groupElement = hoverElement.Element("PropertyGroup");
        if (groupElement is null)
        {
            groupElement = new XElement("PropertyGroup", groupName);
            hoverElement.Add(groupElement);
        }
        else
        {
            groupElement.Value = groupName;
        }

        XElement? idElement = hoverElement.Element("PropertyGroupId");
        if (groupId is > 0)
        {
            if (idElement is null)
            {
                hoverElement.Add(new XElement("PropertyGroupId", groupId.Value));
            }
            else
            {
                idElement.Value = groupId.Value.ToString();
            }
        }
        else
        {
            idElement?.Remove();
        }
    }

    /// <summary>
    /// Off unless the value parses as true. This default is the opposite of the hover thumbnail.
    /// </summary>
    private static bool ReadThicknessShowThumbnail(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("ThicknessTooltip")?.Element("ShowThumbnail")?.Value;
        return bool.TryParse(value, out bool showThumbnail) && showThumbnail;
    }

    /// <summary>
    /// Same create-or-overwrite pattern, under ThicknessTooltip.
    /// </summary>
    private static void SetThicknessShowThumbnail(XDocument configurationDocument, bool showThumbnail)
    {
        XElement thicknessElement = GetOrCreateChildElement(configurationDocument, "ThicknessTooltip");
        XElement? element = thicknessElement.Element("ShowThumbnail");
        if (element is null)
        {
            thicknessElement.Add(new XElement("ShowThumbnail", showThumbnail));
            return;
        }

        element.SetValue(showThumbnail);
    }

    /// <summary>
    /// Same default and trimming as the hover group, read from ThicknessTooltip.
    /// </summary>
    private static string ReadThicknessPropertyGroup(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("ThicknessTooltip")?.Element("PropertyGroup")?.Value;
        return string.IsNullOrWhiteSpace(value) ? "Default properties" : value.Trim();
    }

    /// <summary>
    /// Only positive ids are returned. Anything else gives null.
    /// </summary>
    private static int? ReadThicknessPropertyGroupId(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("ThicknessTooltip")?.Element("PropertyGroupId")?.Value;
        return int.TryParse(value, out int groupId) && groupId > 0 ? groupId : null;
    }

    /// <summary>
    /// Same rules as SetHoverPropertyGroup: the name is always written, and the id is written when
    /// positive and removed otherwise.
    /// </summary>
    private static void SetThicknessPropertyGroup(XDocument configurationDocument, string groupName, int? groupId)
    {
        XElement thicknessElement = GetOrCreateChildElement(configurationDocument, "ThicknessTooltip");
        XElement? groupElement = thicknessElement.Element("PropertyGroup");
        if (groupElement is null)
        {
            groupElement = new XElement("PropertyGroup", groupName);
            thicknessElement.Add(groupElement);
        }
        else
        {
            groupElement.Value = groupName;
        }

        XElement? idElement = thicknessElement.Element("PropertyGroupId");
        if (groupId is > 0)
        {
            if (idElement is null)
            {
                thicknessElement.Add(new XElement("PropertyGroupId", groupId.Value));
            }
            else
            {
                idElement.Value = groupId.Value.ToString();
            }
        }
        else
        {
            idElement?.Remove();
        }
    }

    /// <summary>
    /// Stored under ThicknessAnalysis rather than ThicknessTooltip. On unless the value parses as
    /// false.
    /// </summary>
    private static bool ReadThicknessShowRay(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("ThicknessAnalysis")?.Element("ShowRay")?.Value;
        return !bool.TryParse(value, out bool showRay) || showRay;
    }

    /// <summary>
    /// Writes the ray flag under ThicknessAnalysis, creating that section if needed.
    /// </summary>
    private static void SetThicknessShowRay(XDocument configurationDocument, bool showRay)
    {
        XElement thicknessElement = GetOrCreateChildElement(configurationDocument, "ThicknessAnalysis");
        XElement? element = thicknessElement.Element("ShowRay");
        if (element is null)
        {
            thicknessElement.Add(new XElement("ShowRay", showRay));
            return;
        }

        element.SetValue(showRay);
    }

    /// <summary>
    /// Missing, unparsable, zero and negative values all give 30. For example, a stored "0" reads
    /// back as 30.
    /// </summary>
    private static int ReadThicknessRayLengthMm(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("ThicknessAnalysis")?.Element("RayLengthMm")?.Value;
        return !int.TryParse(value, out int lengthMm) || lengthMm <= 0 ? DefaultThicknessRayLengthMm : lengthMm;
    }

    /// <summary>
    /// Enum.TryParse ignores case, so "kilogram" and "Kilogram" match the same way. It also accepts
    /// numeric text. Anything it rejects gives DocumentSettings.
    /// </summary>
    private static MassDisplayUnitOption ReadMassUnit(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("Mass")?.Element("Unit")?.Value;
        return Enum.TryParse(value, ignoreCase: true, out MassDisplayUnitOption unit)
            ? unit
            : MassDisplayUnitOption.DocumentSettings;
    }

    /// <summary>
    /// Stores the enum member name, which the reader above parses back.
    /// </summary>
    private static void SetMassUnit(XDocument configurationDocument, MassDisplayUnitOption massUnit)
    {
        XElement massElement = GetOrCreateChildElement(configurationDocument, "Mass");
        XElement? unitElement = massElement.Element("Unit");
        if (unitElement is null)
        {
            massElement.Add(new XElement("Unit", massUnit));
            return;
        }

        unitElement.Value = massUnit.ToString();
    }

    /// <summary>
    /// Same parsing rules as the unit: case-insensitive, numeric text accepted, and
    /// DocumentSettings otherwise.
    /// </summary>
    private static MassDisplayPrecisionOption ReadMassPrecision(XDocument configurationDocument)
    {
        string? value = configurationDocument.Root?.Element("Mass")?.Element("Precision")?.Value;
        return Enum.TryParse(value, ignoreCase: true, out MassDisplayPrecisionOption precision)
            ? precision
            : MassDisplayPrecisionOption.DocumentSettings;
    }

    private static void SetMassPrecision(XDocument configurationDocument, MassDisplayPrecisionOption massPrecision)
    {
        XElement massElement = GetOrCreateChildElement(configurationDocument, "Mass");
        XElement? precisionElement = massElement.Element("Precision");
        if (precisionElement is null)
        {
            massElement.Add(new XElement("Precision", massPrecision));
            return;
        }

        precisionElement.Value = massPrecision.ToString();
    }

    /// <summary>
    /// Writes the length unchecked. A 0 or a negative value is stored as it is but reads back as
    /// 30.
    /// </summary>
    private static void SetThicknessRayLengthMm(XDocument configurationDocument, int lengthMm)
    {
        XElement thicknessElement = GetOrCreateChildElement(configurationDocument, "ThicknessAnalysis");
        XElement? element = thicknessElement.Element("RayLengthMm");
        if (element is null)
        {
            thicknessElement.Add(new XElement("RayLengthMm", lengthMm));
            return;
        }

        element.Value = lengthMm.ToString();
    }

    /// <summary>
    /// Rebuilds the value lists from PropertyPanel/Lists. It skips nameless lists, gives each list
    /// a unique positive id, gives each item an id unique within its list, and accepts the older
    /// form made of plain Value elements. The result is sorted and its SortOrder renumbered from 0.
    /// </summary>
    private static IReadOnlyList<PropertyPanelListDefinition> ReadListDefinitions(XDocument configurationDocument)
    {
        XElement? listsElement = configurationDocument.Root?.Element("PropertyPanel")?.Element("Lists");
        if (listsElement is null)
        {
            return Array.Empty<PropertyPanelListDefinition>();
        }

        List<PropertyPanelListDefinition> definitions = new List<PropertyPanelListDefinition>();
        HashSet<int> usedIds = new HashSet<int>();
        int nextGeneratedId = 1;
        int fallbackSortOrder = 0;

        foreach (XElement listElement in listsElement.Elements("List"))
        {
            // A list without a name is skipped before it takes an id or a fallback position.
            string? name = listElement.Attribute("Name")?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            int id = nextGeneratedId;
            // An id is kept when it is positive and not yet used. Otherwise the next free number
            // is taken. For example, ids "3", none, "3", "1" become 3, 4, 5, 1: the missing one
            // takes 4 because the counter has moved past 3, and the duplicate 3 takes 5.
            if (int.TryParse(listElement.Attribute("Id")?.Value, out int parsedId) && parsedId > 0 && usedIds.Add(parsedId))
            {
                id = parsedId;
            }
            else
            {
                while (usedIds.Contains(nextGeneratedId))
                {
                    nextGeneratedId++;
                }

                id = nextGeneratedId;
                usedIds.Add(id);
            }

            // The counter moves past the largest id accepted so far, so generated ids do not fill
            // gaps below it.
            nextGeneratedId = Math.Max(nextGeneratedId, id + 1);

            // Without a parsable SortOrder, a list takes its position among the lists kept so far.
            int sortOrder = fallbackSortOrder;
            if (int.TryParse(listElement.Attribute("SortOrder")?.Value, out int parsedSortOrder))
            {
                sortOrder = parsedSortOrder;
            }

            List<PropertyPanelListItemDefinition> items = new List<PropertyPanelListItemDefinition>();
            HashSet<int> usedItemIds = new HashSet<int>();
            int nextItemId = 1;
            foreach (XElement itemElement in listElement.Elements("Item"))
            {
                // The Value attribute wins over the element's text, so both the attribute form and
                // the text form can be read.
                string value = itemElement.Attribute("Value")?.Value ?? itemElement.Value ?? string.Empty;
                bool isCategory = bool.TryParse(itemElement.Attribute("CategoryItem")?.Value, out bool parsedCategory) && parsedCategory;
                int itemId = nextItemId;
                // Same id scheme as for lists, but with the set and counter reset for each list,
                // so item ids are unique only within their list.
                if (int.TryParse(itemElement.Attribute("Id")?.Value, out int parsedItemId) && parsedItemId > 0 && usedItemIds.Add(parsedItemId))
                {
                    itemId = parsedItemId;
                }
                else
                {
                    while (usedItemIds.Contains(nextItemId))
                    {
                        nextItemId++;
                    }

                    itemId = nextItemId;
                    usedItemIds.Add(itemId);
                }

                nextItemId = Math.Max(nextItemId, itemId + 1);

                int? parentCategoryId = null;
                // Only a positive number is kept as a parent. It is not checked against the ids of
                // the items in the list.
                if (int.TryParse(itemElement.Attribute("SubItemTo")?.Value, out int parsedParent) && parsedParent > 0)
                {
                    parentCategoryId = parsedParent;
                }

                items.Add(new PropertyPanelListItemDefinition
                {
                    Id = itemId,
                    Value = value,
                    IsCategory = isCategory,
                    ParentCategoryId = parentCategoryId
                });
            }

            // The older Value elements are always collected into Values, even when Item elements
            // exist.
            List<string> legacyValues = new List<string>();
            foreach (XElement valueElement in listElement.Elements("Value"))
            {
                string? value = valueElement.Value;
                if (value is not null)
                {
                    legacyValues.Add(value);
                }
            }

            // They become items only when the list has no Item elements. The ids then run 1, 2, 3
            // because the item counter was never advanced.
            if (items.Count == 0)
            {
                foreach (string legacyValue in legacyValues)
                {
                    items.Add(new PropertyPanelListItemDefinition
                    {
                        Id = nextItemId++,
                        Value = legacyValue
                    });
                }
            }

            definitions.Add(new PropertyPanelListDefinition
            {
                Id = id,
                Name = name,
                ListOnly = bool.TryParse(listElement.Attribute("ListOnly")?.Value, out bool listOnly) && listOnly,
                AllowBlank = bool.TryParse(listElement.Attribute("AllowBlank")?.Value, out bool allowBlank) && allowBlank,
                SortOrder = sortOrder,
                Values = legacyValues,
                Items = items
            });
            fallbackSortOrder++;
        }

        // Sorted by SortOrder, with ties broken by id. For example, (SortOrder 2, Id 5), (0, 7),
        // (2, 3) become Id 7, Id 3, Id 5.
        definitions.Sort((left, right) =>
        {
            int sortOrderComparison = left.SortOrder.CompareTo(right.SortOrder);
            return sortOrderComparison == 0 ? left.Id.CompareTo(right.Id) : sortOrderComparison;
        });

        // Renumbered 0..n-1, so gaps and duplicates in the stored orders disappear.
        for (int index = 0; index < definitions.Count; index++)
        {
            definitions[index].SortOrder = index;
        }

        return definitions;
    }

    /// <summary>
    /// Replaces the whole Lists element. SortOrder is written as the position in the given list. A
    /// null or empty input leaves no Lists element, which reads back as no lists.
    /// </summary>
    private static void SetListDefinitions(XDocument configurationDocument, IReadOnlyList<PropertyPanelListDefinition> listDefinitions)
    {
        XElement propertyPanelElement = GetOrCreateChildElement(configurationDocument, "PropertyPanel");
        propertyPanelElement.Element("Lists")?.Remove();

        if (listDefinitions is null || listDefinitions.Count == 0)
        {
            return;
        }

        XElement listsElement = new XElement("Lists");
        for (int listIndex = 0; listIndex < listDefinitions.Count; listIndex++)
        {
            PropertyPanelListDefinition definition = listDefinitions[listIndex];
            XElement listElement = new XElement("List",
                new XAttribute("Id", definition.Id),
                new XAttribute("Name", definition.Name?.Trim() ?? string.Empty),
                new XAttribute("ListOnly", definition.ListOnly),
                new XAttribute("AllowBlank", definition.AllowBlank),
                new XAttribute("SortOrder", listIndex));

            // Items win. A list given only older Values is written as items with ids 1..n, so the
            // Value-element form is never written back.
            IReadOnlyList<PropertyPanelListItemDefinition> items = definition.Items.Count > 0
                ? definition.Items
                : definition.Values.Select((value, index) => new PropertyPanelListItemDefinition { Id = index + 1, Value = value }).ToList();
            foreach (PropertyPanelListItemDefinition item in items)
            {
                XElement itemElement = new XElement("Item",
                    new XAttribute("Id", item.Id),
                    new XAttribute("Value", item.Value ?? string.Empty));
                // The CategoryItem and SubItemTo attributes are written only when set, which keeps
                // plain items short. The reader treats their absence as false and as no parent.
                if (item.IsCategory)
                {
                    itemElement.Add(new XAttribute("CategoryItem", true));
                }

                if (item.ParentCategoryId.HasValue)
                {
                    itemElement.Add(new XAttribute("SubItemTo", item.ParentCategoryId.Value));
                }

                listElement.Add(itemElement);
            }

            listsElement.Add(listElement);
        }

        propertyPanelElement.Add(listsElement);
    }

    /// <summary>
    /// Module ids are trimmed, blanks are skipped, and duplicates collapse into one entry under
    /// ordinal, case-sensitive comparison.
    /// </summary>
    private static IReadOnlyCollection<string> ReadDisabledModuleIds(XDocument configurationDocument)
    {
        XElement? disabledElement = configurationDocument.Root?.Element("Modules")?.Element("Disabled");
        if (disabledElement is null)
        {
            return System.Array.Empty<string>();
        }

        var result = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        foreach (XElement moduleElement in disabledElement.Elements("ModuleId"))
        {
            string? id = moduleElement.Value?.Trim();
            if (!string.IsNullOrWhiteSpace(id))
            {
                result.Add(id);
            }
        }

        return result;
    }

    /// <summary>
    /// Replaces the Disabled list. Null or empty removes it, and also removes Modules when that
    /// leaves it empty, so a file without disabled modules has no empty elements. Ids are written
    /// as given.
    /// </summary>
    private static void SetDisabledModuleIds(XDocument configurationDocument, IReadOnlyCollection<string>? disabledModuleIds)
    {
        XElement? rootElement = configurationDocument.Root;
        if (rootElement is null)
        {
            return;
        }

        XElement? modulesElement = rootElement.Element("Modules");
        modulesElement?.Element("Disabled")?.Remove();

        if (disabledModuleIds is null || disabledModuleIds.Count == 0)
        {
            if (modulesElement is not null && !modulesElement.HasElements)
            {
                modulesElement.Remove();
            }

            return;
        }

        if (modulesElement is null)
        {
            modulesElement = new XElement("Modules");
        }

        // A Modules element that already existed is still attached. Only a newly created one has
        // no parent and must be added to the root.
        if (modulesElement.Parent is null)
        {
            rootElement.Add(modulesElement);
        }

        XElement disabledElement = new XElement("Disabled");
        foreach (string id in disabledModuleIds)
        {
            disabledElement.Add(new XElement("ModuleId", id));
        }

        modulesElement.Add(disabledElement);
    }

    /// <summary>
    /// Rebuilds the panel groups. Nameless groups are skipped, ids follow the same keep-or-generate
    /// scheme as lists, and PropertyRef ids are kept in order when positive, duplicates included.
    /// The groups are then sorted and renumbered from 0.
    /// </summary>
    private static IReadOnlyList<PropertyPanelGroupDefinition> ReadPropertyPanelGroups(XDocument configurationDocument)
    {
        XElement? groupsElement = configurationDocument.Root?.Element("PropertyPanel")?.Element("Groups");
        if (groupsElement is null)
        {
            return Array.Empty<PropertyPanelGroupDefinition>();
        }

        List<PropertyPanelGroupDefinition> groups = new List<PropertyPanelGroupDefinition>();
        HashSet<int> usedIds = new HashSet<int>();
        int nextId = 1;
        foreach (XElement groupElement in groupsElement.Elements("Group"))
        {
            string? name = groupElement.Attribute("Name")?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            int id = nextId;
            if (int.TryParse(groupElement.Attribute("Id")?.Value, out int parsedId) && parsedId > 0 && usedIds.Add(parsedId))
            {
                id = parsedId;
            }
            else
            {
                while (usedIds.Contains(nextId))
                {
                    nextId++;
                }

                id = nextId;
                usedIds.Add(id);
            }

            nextId = Math.Max(nextId, id + 1);
            // A failed parse leaves 0, so groups without a SortOrder all tie at 0 and are ordered
            // by id. Lists, by contrast, fall back to their position.
            int.TryParse(groupElement.Attribute("SortOrder")?.Value, out int sortOrder);

            List<int> propertyIds = new List<int>();
            foreach (XElement propertyRefElement in groupElement.Elements("PropertyRef"))
            {
                if (int.TryParse(propertyRefElement.Attribute("Id")?.Value, out int propertyId) && propertyId > 0)
                {
                    propertyIds.Add(propertyId);
                }
            }

            // Only the text "true", in any case, counts. "1" or "yes" leave the group expanded.
            bool collapsedByDefault = string.Equals(groupElement.Attribute("CollapsedByDefault")?.Value, "true", StringComparison.OrdinalIgnoreCase);

            groups.Add(new PropertyPanelGroupDefinition
            {
                Id = id,
                Name = name,
                SortOrder = sortOrder,
                PropertyIds = propertyIds,
                CollapsedByDefault = collapsedByDefault
            });
        }

        groups.Sort((left, right) =>
        {
            if (left.SortOrder == right.SortOrder)
            {
                return left.Id.CompareTo(right.Id);
            }

            return left.SortOrder.CompareTo(right.SortOrder);
        });

        for (int index = 0; index < groups.Count; index++)
        {
            groups[index].SortOrder = index;
        }

        return groups;
    }

    /// <summary>
    /// Replaces the whole Groups element. SortOrder becomes the position in the given list, and
    /// CollapsedByDefault is written only when set. Null or empty leaves no Groups element.
    /// </summary>
    private static void SetPropertyPanelGroups(XDocument configurationDocument, IReadOnlyList<PropertyPanelGroupDefinition> groups)
    {
        XElement propertyPanelElement = GetOrCreateChildElement(configurationDocument, "PropertyPanel");
        propertyPanelElement.Element("Groups")?.Remove();

        if (groups is null || groups.Count == 0)
        {
            return;
        }

        XElement groupsElement = new XElement("Groups");
        for (int index = 0; index < groups.Count; index++)
        {
            PropertyPanelGroupDefinition definition = groups[index];
            XElement groupElement = new XElement("Group",
                new XAttribute("Id", definition.Id),
                new XAttribute("Name", definition.Name?.Trim() ?? string.Empty),
                new XAttribute("SortOrder", index));

            if (definition.CollapsedByDefault)
            {
                groupElement.Add(new XAttribute("CollapsedByDefault", "true"));
            }

            foreach (int propertyId in definition.PropertyIds)
            {
                groupElement.Add(new XElement("PropertyRef", new XAttribute("Id", propertyId)));
            }

            groupsElement.Add(groupElement);
        }

        propertyPanelElement.Add(groupsElement);
    }

    /// <summary>
    /// Returns true when it had to write the standard property set because the document had no
    /// usable properties. When at least one property element is valid, the document is left alone.
    /// </summary>
    private static bool EnsurePropertyDefinitions(XDocument configurationDocument)
    {
        if (ReadPropertyDefinitions(configurationDocument, useDefaultsWhenMissing: false).Count > 0)
        {
            return false;
        }

        SetPropertyDefinitions(configurationDocument, InventorStandardPropertyCatalog.CreateDefaultPropertyDefinitions());
        return true;
    }

    /// <summary>
    /// Rebuilds property definitions from PropertyPanel/Properties. When the element is missing or
    /// no entry is valid, useDefaultsWhenMissing chooses between the standard set and an empty
    /// list. EnsurePropertyDefinitions passes false, so it can tell an empty section from a filled
    /// one.
    /// </summary>
    private static IReadOnlyList<PropertyPanelPropertyDefinition> ReadPropertyDefinitions(
        XDocument configurationDocument,
        bool useDefaultsWhenMissing = true)
    {
        XElement? propertyDefinitionsElement = configurationDocument.Root?.Element("PropertyPanel")?.Element("Properties");
        if (propertyDefinitionsElement is null)
        {
            return useDefaultsWhenMissing
                ? SpecialPropertyCatalog.CreatePropertyListDefinitions(InventorStandardPropertyCatalog.CreateDefaultPropertyDefinitions())
                : Array.Empty<PropertyPanelPropertyDefinition>();
        }

        List<PropertyPanelPropertyDefinition> definitions = new List<PropertyPanelPropertyDefinition>();
        HashSet<int> usedIds = new HashSet<int>();
        int nextGeneratedId = 1;
        int fallbackSortOrder = 0;

        foreach (XElement propertyElement in propertyDefinitionsElement.Elements("Property"))
        {
            string? name = propertyElement.Attribute("Name")?.Value?.Trim();
            string? displayName = propertyElement.Attribute("DisplayName")?.Value?.Trim();
            // An entry needs both a name and a display name. Otherwise it is skipped without
            // taking an id or a sort position.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(displayName))
            {
                continue;
            }

            PropertyPanelPropertyType type = PropertyPanelPropertyType.Text;
            string? typeText = propertyElement.Attribute("Type")?.Value;
            // A missing or unrecognised Type gives Text. Matching ignores case.
            if (!string.IsNullOrWhiteSpace(typeText) && Enum.TryParse(typeText, ignoreCase: true, out PropertyPanelPropertyType parsedType))
            {
                type = parsedType;
            }

            int id = nextGeneratedId;
            // Id order of preference: a stored positive unused id; then the fixed id from
            // SpecialPropertyCatalog for a known name, if not yet used; then the next free number
            // that is not reserved for special properties.
            if (int.TryParse(propertyElement.Attribute("Id")?.Value, out int parsedId) && parsedId > 0 && usedIds.Add(parsedId))
            {
                id = parsedId;
            }
            else if (SpecialPropertyCatalog.TryGet(name, out SpecialPropertyDefinition special) && usedIds.Add(special.Id))
            {
                id = special.Id;
            }
            else
            {
                // Reserved ids are skipped here, so a generated id cannot take one that a special
                // property may claim later in the file.
                while (usedIds.Contains(nextGeneratedId) || SpecialPropertyCatalog.IsReservedId(nextGeneratedId))
                {
                    nextGeneratedId++;
                }

                id = nextGeneratedId;
                usedIds.Add(id);
            }

            nextGeneratedId = Math.Max(nextGeneratedId, id + 1);

            int sortOrder = fallbackSortOrder;
            if (int.TryParse(propertyElement.Attribute("SortOrder")?.Value, out int parsedSortOrder))
            {
                sortOrder = parsedSortOrder;
            }

            int? listId = null;
            if (int.TryParse(propertyElement.Attribute("ListId")?.Value, out int parsedListId) && parsedListId > 0)
            {
                listId = parsedListId;
            }

            // The linked-list attributes are read whether or not UseLinkedLists is set. The
            // writer, however, emits them only when it is set.
            bool useLinkedLists = bool.TryParse(propertyElement.Attribute("UseLinkedLists")?.Value, out bool parsedUseLinkedLists) && parsedUseLinkedLists;
            int? linkedListPropertyId = null;
            if (int.TryParse(propertyElement.Attribute("LinkedListPropertyId")?.Value, out int parsedLinkedListPropertyId) && parsedLinkedListPropertyId > 0)
            {
                linkedListPropertyId = parsedLinkedListPropertyId;
            }

            string linkedListPropertyName = propertyElement.Attribute("LinkedListPropertyName")?.Value?.Trim() ?? string.Empty;
            List<PropertyPanelLinkedListMapping> linkedListMappings = ReadLinkedListMappings(propertyElement);
            // Like the other references, only a positive id is kept. The name-based fields below
            // default to empty, the operator to "Is" and the source type to "Property".
            int? hideIfPropertyId = null;
            if (int.TryParse(propertyElement.Attribute("HideIfPropertyId")?.Value, out int parsedHideIfPropertyId) && parsedHideIfPropertyId > 0)
            {
                hideIfPropertyId = parsedHideIfPropertyId;
            }

            definitions.Add(new PropertyPanelPropertyDefinition
            {
                Id = id,
                Name = name,
                DisplayName = displayName,
                IsCustom = bool.TryParse(propertyElement.Attribute("IsCustom")?.Value, out bool parsedCustom) && parsedCustom,
                IsReadOnly = bool.TryParse(propertyElement.Attribute("IsReadOnly")?.Value, out bool parsedReadOnly) && parsedReadOnly,
                IsMandatory = bool.TryParse(propertyElement.Attribute("Mandatory")?.Value, out bool parsedMandatory) && parsedMandatory,
                Type = type,
                ListId = listId,
                UseLinkedLists = useLinkedLists,
                LinkedListPropertyId = linkedListPropertyId,
                LinkedListPropertyName = linkedListPropertyName,
                LinkedListMappings = linkedListMappings,
                SortOrder = sortOrder,
                HideIfPropertyId = hideIfPropertyId,
                HideIfPropertyName = propertyElement.Attribute("HideIfPropertyName")?.Value?.Trim() ?? string.Empty,
                HideIfOperator = propertyElement.Attribute("HideIfOperator")?.Value?.Trim() ?? "Is",
                HideIfValue = propertyElement.Attribute("HideIfValue")?.Value?.Trim() ?? string.Empty,
                HideIfSourceType = propertyElement.Attribute("HideIfSourceType")?.Value?.Trim() ?? "Property",
                Tooltip = propertyElement.Attribute("Tooltip")?.Value ?? string.Empty
            });
            fallbackSortOrder++;
        }

        // Reached when a Properties element exists but every entry was skipped, so an empty
        // section behaves like a missing one.
        if (definitions.Count == 0)
        {
            return useDefaultsWhenMissing
                ? SpecialPropertyCatalog.CreatePropertyListDefinitions(InventorStandardPropertyCatalog.CreateDefaultPropertyDefinitions())
                : Array.Empty<PropertyPanelPropertyDefinition>();
        }

        // The list is passed through CreatePropertyListDefinitions, the same helper used for
        // defaults and when writing, and is then sorted and renumbered like lists and groups.
        definitions = SpecialPropertyCatalog.CreatePropertyListDefinitions(definitions).ToList();
        definitions.Sort((left, right) =>
        {
            int sortOrderComparison = left.SortOrder.CompareTo(right.SortOrder);
            return sortOrderComparison == 0 ? left.Id.CompareTo(right.Id) : sortOrderComparison;
        });

        for (int index = 0; index < definitions.Count; index++)
        {
            definitions[index].SortOrder = index;
        }

        return definitions;
    }

    /// <summary>
    /// Reads the Value-to-list pairs under LinkedLists. A missing value becomes empty, and a ListId
    /// that is not positive becomes null.
    /// </summary>
    private static List<PropertyPanelLinkedListMapping> ReadLinkedListMappings(XElement propertyElement)
    {
        List<PropertyPanelLinkedListMapping> mappings = new List<PropertyPanelLinkedListMapping>();
        XElement? linkedListsElement = propertyElement.Element("LinkedLists");
        if (linkedListsElement is null)
        {
            return mappings;
        }

        foreach (XElement mappingElement in linkedListsElement.Elements("Mapping"))
        {
            int? listId = null;
            if (int.TryParse(mappingElement.Attribute("ListId")?.Value, out int parsedListId) && parsedListId > 0)
            {
                listId = parsedListId;
            }

            mappings.Add(new PropertyPanelLinkedListMapping
            {
                Value = mappingElement.Attribute("Value")?.Value ?? string.Empty,
                ListId = listId
            });
        }

        // Sorted by value without regard to case. The writer uses the same order, so a
        // read-then-write round trip does not reorder mappings and does not make the change check
        // see a difference.
        mappings.Sort((left, right) => string.Compare(left.Value, right.Value, StringComparison.OrdinalIgnoreCase));
        return mappings;
    }

    /// <summary>
    /// Replaces the whole Properties element. The attributes are written in a fixed order, and
    /// optional ones are written only when set, so that the same definitions always produce
    /// identical XML.
    /// </summary>
    private static void SetPropertyDefinitions(XDocument configurationDocument, IReadOnlyList<PropertyPanelPropertyDefinition> propertyDefinitions)
    {
        XElement propertyPanelElement = GetOrCreateChildElement(configurationDocument, "PropertyPanel");
        propertyPanelElement.Element("Properties")?.Remove();

        // A null or empty input writes the standard set, so after this call the document always
        // has a Properties element with entries.
        IReadOnlyList<PropertyPanelPropertyDefinition> definitionsToSave =
            SpecialPropertyCatalog.CreatePropertyListDefinitions(propertyDefinitions is not null && propertyDefinitions.Count > 0
                ? propertyDefinitions
                : InventorStandardPropertyCatalog.CreateDefaultPropertyDefinitions());

        XElement propertiesElement = new XElement("Properties");
        for (int propertyIndex = 0; propertyIndex < definitionsToSave.Count; propertyIndex++)
        {
            PropertyPanelPropertyDefinition definition = definitionsToSave[propertyIndex];
            // SortOrder is the position after CreatePropertyListDefinitions, so the stored order
            // is exactly the order of definitionsToSave.
            XElement propertyElement = new XElement("Property",
                new XAttribute("Id", definition.Id),
                new XAttribute("Name", definition.Name?.Trim() ?? string.Empty),
                new XAttribute("DisplayName", definition.DisplayName?.Trim() ?? string.Empty),
                new XAttribute("IsCustom", definition.IsCustom),
                new XAttribute("IsReadOnly", definition.IsReadOnly),
                new XAttribute("Mandatory", definition.IsMandatory),
                new XAttribute("Type", definition.Type),
                new XAttribute("SortOrder", propertyIndex));

            if (definition.ListId.HasValue)
            {
                propertyElement.Add(new XAttribute("ListId", definition.ListId.Value));
            }

            if (definition.UseLinkedLists)
            {
                propertyElement.Add(new XAttribute("UseLinkedLists", true));
            }

            // A linked property id is written only together with UseLinkedLists. Without the flag
            // it is dropped, and it reads back as null.
            if (definition.UseLinkedLists && definition.LinkedListPropertyId.HasValue)
            {
                propertyElement.Add(new XAttribute("LinkedListPropertyId", definition.LinkedListPropertyId.Value));
            }

            if (definition.UseLinkedLists)
            {
                propertyElement.Add(new XAttribute("LinkedListPropertyName", definition.LinkedListPropertyName?.Trim() ?? string.Empty));
                XElement linkedListsElement = new XElement("LinkedLists");
                foreach (PropertyPanelLinkedListMapping mapping in definition.LinkedListMappings.OrderBy(mapping => mapping.Value, StringComparer.OrdinalIgnoreCase))
                {
                    XElement mappingElement = new XElement("Mapping", new XAttribute("Value", mapping.Value ?? string.Empty));
                    if (mapping.ListId.HasValue)
                    {
                        mappingElement.Add(new XAttribute("ListId", mapping.ListId.Value));
                    }

                    linkedListsElement.Add(mappingElement);
                }

                propertyElement.Add(linkedListsElement);
            }

            // The hide rule is written when a property name or id is set, or when the source type
            // is "Document sub-type" or "Special" (the name the dialog writes) with a value; that
            // source type is written as it is. Otherwise every HideIf attribute is left out, and
            // reading gives "Is" and "Property".
            bool hideIfSubType = definition.HideIfSourceType == "Document sub-type" || definition.HideIfSourceType == "Special";
            // For example, source type "Special" with value "X" and no property name or id is
            // written as HideIfSourceType "Special", an empty HideIfPropertyName, HideIfOperator
            // "Is" and HideIfValue "X".
            bool hideIfSet = !string.IsNullOrWhiteSpace(definition.HideIfPropertyName)
                || (definition.HideIfPropertyId.HasValue)
                || hideIfSubType && !string.IsNullOrWhiteSpace(definition.HideIfValue);
            if (hideIfSet)
            {
                if (hideIfSubType)
                {
                    propertyElement.Add(new XAttribute("HideIfSourceType", definition.HideIfSourceType));
                }

                if (definition.HideIfPropertyId.HasValue)
                {
                    propertyElement.Add(new XAttribute("HideIfPropertyId", definition.HideIfPropertyId.Value));
                }

                // The name, operator and value are written even when empty. An empty operator
                // becomes "Is", the same as the reader's default.
                propertyElement.Add(new XAttribute("HideIfPropertyName", definition.HideIfPropertyName ?? string.Empty));
                propertyElement.Add(new XAttribute("HideIfOperator", string.IsNullOrEmpty(definition.HideIfOperator) ? "Is" : definition.HideIfOperator));
                propertyElement.Add(new XAttribute("HideIfValue", definition.HideIfValue ?? string.Empty));
            }

            // Written only when not blank, and kept untrimmed. The reader also does not trim it,
            // so leading spaces survive a round trip.
            if (!string.IsNullOrWhiteSpace(definition.Tooltip))
            {
                propertyElement.Add(new XAttribute("Tooltip", definition.Tooltip));
            }

            propertiesElement.Add(propertyElement);
        }

        propertyPanelElement.Add(propertiesElement);
    }

    private static IReadOnlyList<PropertyPanelPropertyDefinition> ClonePropertyDefinitions(IReadOnlyList<PropertyPanelPropertyDefinition> propertyDefinitions)
    {
        if (propertyDefinitions is null || propertyDefinitions.Count == 0)
        {
            return Array.Empty<PropertyPanelPropertyDefinition>();
        }

        List<PropertyPanelPropertyDefinition> clone = new List<PropertyPanelPropertyDefinition>(propertyDefinitions.Count);
        foreach (PropertyPanelPropertyDefinition definition in propertyDefinitions)
        {
            clone.Add(definition.Clone());
        }

        return clone;
    }
}
