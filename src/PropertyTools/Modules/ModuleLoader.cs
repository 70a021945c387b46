/*
 * Finds module assemblies under a directory, loads only those whose signature check passes, and
 * creates each concrete module type found in them. Each module is then kept active, kept for
 * settings only, or disposed, according to the license list and the disabled list. Active modules
 * get a ModuleHost and have their ribbon button descriptors turned into Inventor
 * ButtonDefinitions. Those descriptor/definition pairs are then used by reload, enable-state
 * updates, command dispatch and icon refresh. Icons are rendered per path, color and size into a
 * cache that keeps bitmaps for at most two ribbon colors. DiscoverAndLoad must run first, because
 * it records the directory that ReloadButtons checks and fills the module list that the button and
 * dispose paths walk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using Inventor;
using PropertyTools.UI;
using PropertyTools.Utilities;
using Color = System.Drawing.Color;
using File = System.IO.File;
using Path = System.IO.Path;

namespace PropertyTools.Modules;

/// <summary>
/// Discovers, loads, and manages the lifecycle of PropertyTools modules.
/// Scans the modules directory for DLLs, instantiates type-exported implementations
/// of <see cref="IPropertyToolsModule"/>, and wires them into the Inventor ribbon/command system.
/// </summary>
internal sealed partial class ModuleLoader : IDisposable
{
    /// <summary>
    /// Each ModuleHost created here is given the value of this property at that moment, so it must
    /// be set before DiscoverAndLoad for the hosts to receive it.
    /// </summary>
    internal Func<IDisposable>? SuppressDocumentChangeEventsCallback { get; set; }

    public IReadOnlyList<IPropertyToolsModule> Modules => m_modules;
    public IReadOnlyList<IPropertyToolsModule> SettingsModules => m_settingsModules;
    /// <summary>
    /// Each entry pairs a descriptor with its Inventor definition. The definition is null when
    /// recreating it during a later re-registration failed.
    /// </summary>
    public IReadOnlyList<(ModuleButtonDescriptor Descriptor, ButtonDefinition? ButtonDef)> ModuleButtons => m_moduleButtons;
    /// <summary>
    /// Gets an entry for every concrete module type that was created, including those then skipped
    /// for license or configuration, so it can be longer than Modules.
    /// </summary>
    public IReadOnlyList<ModuleMetadata> AllDiscoveredModules => m_allDiscoveredModules;
    // Modules found on disk but not loaded because they are not included in the current license.
    public IReadOnlyCollection<string> NonLicensedModuleIds => m_nonLicensedModuleIds;

    /// <summary>
    /// Active modules only. Each of them is also in m_settingsModules, and Dispose relies on that
    /// overlap to avoid disposing a module twice.
    /// </summary>
    private readonly List<IPropertyToolsModule> m_modules = new();
    /// <summary>
    /// Hosts of active modules only, in the same order as m_modules. These are the hosts that
    /// receive DocumentSaving.
    /// </summary>
    private readonly List<ModuleHost> m_moduleHosts = new();
    private readonly List<(ModuleButtonDescriptor Descriptor, ButtonDefinition? ButtonDef)> m_moduleButtons = new();
    private readonly List<ModuleMetadata> m_allDiscoveredModules = new();
    /// <summary>
    /// Active modules plus settings-only modules (unlicensed or disabled ones loaded for the
    /// settings UI).
    /// </summary>
    private readonly List<IPropertyToolsModule> m_settingsModules = new();
    private readonly List<ModuleHost> m_settingsModuleHosts = new();
    private readonly HashSet<string> m_nonLicensedModuleIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Decoded source images keyed by full path and shared across colors and sizes. Eviction by
    /// color never touches them; only ClearIconCache releases them.
    /// </summary>
    private readonly Dictionary<string, Bitmap> m_iconSourceCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Rendered bitmaps keyed by path, color, themed flag and pixel size.
    /// </summary>
    private readonly Dictionary<IconBitmapCacheKey, Bitmap> m_iconBitmapCache = new();
    /// <summary>
    /// ARGB values of recently used icon colors, oldest first. PrepareIconCacheForColor keeps at
    /// most two.
    /// </summary>
    private readonly LinkedList<int> m_iconColorUsage = new();
    private readonly Inventor.Application m_inventorApp;
    private readonly string m_clientId;
    /// <summary>
    /// Stays null until DiscoverAndLoad runs, and ReloadButtons does nothing while it is null.
    /// </summary>
    private string? m_modulesDirectory;
    /// <summary>
    /// The color last prepared. It lets repeated calls with the same color skip the usage-list
    /// work.
    /// </summary>
    private Color? m_iconCacheColor;
    /// <summary>
    /// Hit and miss counters are only read for the timing log and are reset by ClearIconCache.
    /// </summary>
    private long m_iconCacheHitCount;
    private long m_iconCacheMissCount;

    internal ModuleLoader(Inventor.Application inventorApp, string clientId)
    {
        m_inventorApp = inventorApp;
        m_clientId = clientId;
    }

    /// <summary>
    /// Scans the modules directory for module DLLs, loads them,
    /// and calls Initialize on each discovered module.
    /// </summary>
    internal void DiscoverAndLoad(
        string modulesDirectory,
        IReadOnlyCollection<string>? disabledModuleIds = null,
        IReadOnlyList<string>? licensedModuleNames = null,
        bool loadSettingsForUnlicensedModules = false)
    {
        var totalStopwatch = Stopwatch.StartNew();
        // Stored before the existence check, so a later ReloadButtons still proceeds even when the
        // directory was missing. It then finds no modules and registers nothing.
        m_modulesDirectory = modulesDirectory;

        if (!Directory.Exists(modulesDirectory))
        {
            return;
        }

        // Matches files ending in ".Module.dll" in every subfolder. The order GetFiles returns
        // sets the load order, which in turn sets the order of the ribbon buttons.
        string[] dllFiles = Directory.GetFiles(modulesDirectory, "*.Module.dll", SearchOption.AllDirectories);

        foreach (string dllPath in dllFiles)
        {
            // Failures are caught inside LoadAssembly, so one bad DLL does not stop the rest of
            // the scan.
            LoadAssembly(dllPath, modulesDirectory, disabledModuleIds, licensedModuleNames, loadSettingsForUnlicensedModules);
        }

        // Register ribbon buttons from all loaded modules
        foreach (IPropertyToolsModule module in m_modules)
        {
            // Runs only after every assembly is loaded, and only for active modules, so
            // settings-only modules never get ribbon buttons.
            RegisterModuleButtons(module);
        }

        PropertyToolsLog.Write("ModuleLoader", $"Module startup timing: totalMs={totalStopwatch.ElapsedMilliseconds}; assemblyCount={m_allDiscoveredModules.Count}; loadedModuleCount={m_modules.Count}; buttonCount={m_moduleButtons.Count}");
    }

    private void LoadAssembly(
        string dllPath,
        string modulesDirectory,
        IReadOnlyCollection<string>? disabledModuleIds,
        IReadOnlyList<string>? licensedModuleNames,
        bool loadSettingsForUnlicensedModules)
    {
        // Started per assembly, so the totalMs logged for the second module in an assembly also
        // includes the first module's work.
        var assemblyStopwatch = Stopwatch.StartNew();
        try
        {
            // Only load assemblies that have a companion .sig file
            string sigPath = dllPath + ".sig";

            // A missing .sig file yields a failed result without calling the verifier. Either kind
            // of failure returns before Assembly.LoadFrom, so the DLL is not loaded.
            var verifyStopwatch = Stopwatch.StartNew();
            // Verify signature
            ModuleVerificationResult verifyResult = File.Exists(sigPath)
                ? ModuleVerifier.VerifyModule(dllPath)
                : ModuleVerificationResult.Fail("missing signature file");
            long verifyElapsedMs = verifyStopwatch.ElapsedMilliseconds;

            if (!verifyResult.IsValid)
            {
                PropertyToolsLog.WriteAlways(
                    "ModuleLoader",
                    $"Module '{Path.GetFileName(dllPath)}' rejected by signature verification: {verifyResult.FailureReason}");
                return;
            }

            var loadStopwatch = Stopwatch.StartNew();
            Assembly assembly = Assembly.LoadFrom(dllPath);
            long assemblyLoadElapsedMs = loadStopwatch.ElapsedMilliseconds;

            // One assembly may export several module types. An exception from any of them, such as
            // a throwing constructor or Initialize, jumps to the catch and abandons the remaining
            // types in that assembly.
            foreach (Type exportedType in assembly.GetExportedTypes())
            {
                // Skips types that cannot be created. Activator.CreateInstance also needs a public
                // parameterless constructor, otherwise it throws.
                if (!typeof(IPropertyToolsModule).IsAssignableFrom(exportedType) ||
                    exportedType.IsAbstract ||
                    exportedType.IsInterface)
                {
                    continue;
                }

                // Instantiate the module
                var module = (IPropertyToolsModule)Activator.CreateInstance(exportedType)!;

                // Recorded before the license and disabled checks, so the list shows every module
                // that was found.
                m_allDiscoveredModules.Add(new ModuleMetadata(module.ModuleId, module.DisplayName));

                // Check license restrictions if license data is present
                if (licensedModuleNames is not null &&
                    !ContainsIgnoreCase(licensedModuleNames, module.ModuleId))
                {
                    PropertyToolsLog.WriteAlways(
                        "ModuleLoader",
                        $"Module '{module.ModuleId}' is not included in the license, skipping.");
                    m_nonLicensedModuleIds.Add(module.ModuleId);

                    // The settings-only host is created with isActivated false. The module goes
                    // only into m_settingsModules, so it gets no buttons and no DocumentSaving
                    // events.
                    if (loadSettingsForUnlicensedModules)
                    {
                        var settingsOnlyHost = new ModuleHost(m_inventorApp, m_clientId, modulesDirectory, module.ModuleId, SuppressDocumentChangeEventsCallback, isActivated: false);
                        module.Initialize(settingsOnlyHost);
                        m_settingsModules.Add(module);
                        m_settingsModuleHosts.Add(settingsOnlyHost);
                        PropertyToolsLog.WriteAlways("ModuleLoader", $"Loaded module '{module.ModuleId}' for disabled settings UI only.");
                    }
                    else
                    {
                        // Nothing else holds a module that is skipped here, so it is disposed at
                        // once.
                        module.Dispose();
                    }

                    continue;
                }

                // Check disabled status
                if (IsModuleDisabled(module.ModuleId, disabledModuleIds))
                {
                    PropertyToolsLog.WriteAlways(
                        "ModuleLoader",
                        $"Module '{module.ModuleId}' is disabled in configuration, skipping.");

                    // The same flag that keeps unlicensed modules for settings also keeps disabled
                    // ones.
                    if (loadSettingsForUnlicensedModules)
                    {
                        var settingsOnlyHost = new ModuleHost(m_inventorApp, m_clientId, modulesDirectory, module.ModuleId, SuppressDocumentChangeEventsCallback, isActivated: false);
                        module.Initialize(settingsOnlyHost);
                        m_settingsModules.Add(module);
                        m_settingsModuleHosts.Add(settingsOnlyHost);
                        PropertyToolsLog.WriteAlways("ModuleLoader", $"Loaded module '{module.ModuleId}' for settings UI only (disabled).");
                    }
                    else
                    {
                        module.Dispose();
                    }

                    continue;
                }

                var initializeStopwatch = Stopwatch.StartNew();
                // Omitting isActivated uses the host's default, which differs from the explicit
                // false given to settings-only hosts.
                var host = new ModuleHost(m_inventorApp, m_clientId, modulesDirectory, module.ModuleId, SuppressDocumentChangeEventsCallback);
                module.Initialize(host);
                long initializeElapsedMs = initializeStopwatch.ElapsedMilliseconds;

                // The module and its host are added to all four lists so the module and host lists
                // stay parallel.
                m_modules.Add(module);
                m_settingsModules.Add(module);
                m_moduleHosts.Add(host);
                m_settingsModuleHosts.Add(host);

                PropertyToolsLog.WriteAlways(
                    "ModuleLoader",
                    $"Loaded module '{module.ModuleId}' ({module.DisplayName}) from {Path.GetFileName(dllPath)}.");
                PropertyToolsLog.Write("ModuleLoader", $"Module timing: moduleId={module.ModuleId}; verifyMs={verifyElapsedMs}; assemblyLoadMs={assemblyLoadElapsedMs}; initializeMs={initializeElapsedMs}; totalMs={assemblyStopwatch.ElapsedMilliseconds}");
            }
        }
        catch (Exception ex)
        {
            // Modules already added from this assembly before the exception stay loaded and
            // registered.
            PropertyToolsLog.WriteAlways(
                "ModuleLoader",
                $"Failed to load module assembly '{Path.GetFileName(dllPath)}'.",
                ex);
        }
    }

    private static bool IsModuleDisabled(string moduleId, IReadOnlyCollection<string>? disabledModuleIds)
    {
        // A null collection means nothing is disabled.
        if (disabledModuleIds is null)
        {
            return false;
        }

        foreach (string id in disabledModuleIds)
        {
            if (string.Equals(id, moduleId, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Linear scan, ignoring case, used for the license list.
    /// </summary>
    private static bool ContainsIgnoreCase(IReadOnlyList<string> list, string value)
    {
        foreach (string item in list)
        {
            if (string.Equals(item, value, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private void RegisterModuleButtons(IPropertyToolsModule module)
    {
        var totalStopwatch = Stopwatch.StartNew();
        // Exceptions from GetRibbonButtons or from registration are caught per module. Descriptors
        // registered before the failure stay in m_moduleButtons.
        try
        {
            var descriptors = module.GetRibbonButtons();
            // Null is logged and skipped. An empty list passes through, logs a count of 0 and
            // registers nothing.
            if (descriptors == null)
            {
                PropertyToolsLog.WriteAlways(
                    "ModuleLoader",
                    $"Module '{module.ModuleId}' returned null from GetRibbonButtons.");
                return;
            }

            PropertyToolsLog.WriteAlways(
                "ModuleLoader",
                $"Module '{module.ModuleId}' returned {descriptors.Count} button descriptor(s).");

            foreach (ModuleButtonDescriptor rootDescriptor in descriptors)
            {
                RegisterButtonDescriptor(rootDescriptor);
            }

            PropertyToolsLog.Write("ModuleLoader", $"Module button timing: moduleId={module.ModuleId}; descriptorCount={descriptors.Count}; elapsedMs={totalStopwatch.ElapsedMilliseconds}");
        }
        catch (Exception ex)
        {
            PropertyToolsLog.WriteAlways(
                "ModuleLoader",
                $"Failed to register ribbon buttons for module '{module.ModuleId}'.",
                ex);
        }

        // Recursive local function that walks the descriptor tree depth-first, handling each
        // parent before its SplitSubButtons. Null entries are skipped.
        void RegisterButtonDescriptor(ModuleButtonDescriptor descriptor)
        {
            if (descriptor == null)
            {
                return;
            }

            // Names are compared case-sensitively here, while ExecuteCurrentDescriptor matches
            // them ignoring case. A repeated name merges into the existing entry instead of adding
            // a second definition.
            int existingIndex = m_moduleButtons.FindIndex(x => x.Descriptor.InternalName == descriptor.InternalName);
            if (existingIndex >= 0)
            {
                var (existingDescriptor, existingButtonDef) = m_moduleButtons[existingIndex];
                var mergedDescriptor = descriptor;

                // A change in label, tooltip or description needs a new definition. A change only
                // in icon path or themed flag updates the existing definition's icons in place.
                if (ShouldRecreateButtonDefinition(existingDescriptor, descriptor))
                {
                    var recreatedButtonDef = RecreateButtonDefinition(existingButtonDef, descriptor);
                    if (recreatedButtonDef is not null)
                    {
                        existingButtonDef = recreatedButtonDef;
                    }
                    else
                    {
                        // Recreation deleted the old definition but could not create a new one.
                        // The entry keeps the old descriptor with no definition, so enable updates
                        // and icon refresh skip it.
                        mergedDescriptor = existingDescriptor;
                        existingButtonDef = null;
                    }
                }
                else if (ShouldRefreshButtonIcon(existingDescriptor, descriptor))
                {
                    ApplyButtonIcon(existingButtonDef, descriptor.IconFilePath, GetCurrentIconColor(), descriptor.ThemedIcon);
                }

                // Otherwise the new descriptor replaces the old one, so its Execute and
                // ShouldEnable callbacks are used from now on.
                m_moduleButtons[existingIndex] = (mergedDescriptor, existingButtonDef);
            }
            else
            {
                // If creation returns null the descriptor is not tracked, so a later descriptor
                // with the same name is handled as new.
                var buttonDef = TryCreateButtonDefinition(descriptor);
                if (buttonDef is not null)
                {
                    m_moduleButtons.Add((descriptor, buttonDef));
                }
            }

            // Children are registered whether or not the parent's definition was created.
            if (descriptor.SplitSubButtons is not null)
            {
                foreach (ModuleButtonDescriptor childDescriptor in descriptor.SplitSubButtons)
                {
                    RegisterButtonDescriptor(childDescriptor);
                }
            }
        }
    }

    /// <summary>
    /// Reloads ribbon buttons for the loaded modules.
    /// </summary>
    internal void ReloadButtons()
    {
        if (m_modulesDirectory is null)
        {
            return;
        }

        // Clean up existing button definitions
        ClearIconCache();

        foreach (var (descriptor, buttonDef) in m_moduleButtons)
        {
            try
            {
                // Delete failures are logged, and the entry is dropped regardless.
                buttonDef?.Delete();
                PropertyToolsLog.WriteAlways("ModuleLoader", $"Deleted module ButtonDefinition '{descriptor.InternalName}' before reload.");
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("ModuleLoader", $"Delete module ButtonDefinition failed for '{descriptor.InternalName}'.", ex);
            }
        }
        // Emptying the list makes RegisterButtonDescriptor find no existing names, so every button
        // gets a new definition instead of a merge.
        m_moduleButtons.Clear();

        // Re-register buttons
        foreach (IPropertyToolsModule module in m_modules)
        {
            RegisterModuleButtons(module);
        }
    }

    /// <summary>
    /// The hint, which may be null, is passed to each ShouldEnable predicate and then to the ribbon
    /// visibility update.
    /// </summary>
    internal void UpdateButtonStates(_Document? activeDocumentHint = null)
    {
        PropertyToolsLog.Write(
            "ModuleLoader",
            $"UpdateButtonStates starting. buttonCount={m_moduleButtons.Count}");

        foreach (var (descriptor, buttonDef) in m_moduleButtons)
        {
            // Entries with no definition or no predicate keep their current enabled state.
            if (buttonDef is null || descriptor.ShouldEnable is null)
            {
                continue;
            }

            try
            {
                // A throwing predicate leaves that button unchanged, and the loop continues with
                // the others.
                buttonDef.Enabled = descriptor.ShouldEnable(activeDocumentHint);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(
                    "ModuleLoader",
                    $"ShouldEnable evaluation failed for '{descriptor.InternalName}'.",
                    ex);
            }
        }

        RibbonSetup.UpdateModuleRibbonVisibility(m_inventorApp, activeDocumentHint);

        PropertyToolsLog.Write("ModuleLoader", "UpdateButtonStates completed.");
    }

    /// <summary>
    /// Looks the descriptor up by name when the command runs instead of holding a reference. That
    /// way, after a merge, the newest Execute is called. Only the first match runs, and a match
    /// with a null Execute does nothing.
    /// </summary>
    private void ExecuteCurrentDescriptor(string internalName)
    {
        if (string.IsNullOrWhiteSpace(internalName))
        {
            return;
        }

        foreach (var (descriptor, _) in m_moduleButtons)
        {
            if (!string.Equals(descriptor.InternalName, internalName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            descriptor.Execute?.Invoke();
            return;
        }

        // Reached only when no tracked descriptor has this name, for example after a reload
        // dropped it.
        PropertyToolsLog.WriteAlways(
            "ModuleLoader",
            $"Ignored stale module button execute for '{internalName}'.");
    }

    /// <summary>Forces re-application of icons for all module buttons.</summary>
    internal void RefreshButtonAppearance()
    {
        var totalStopwatch = Stopwatch.StartNew();
        Color iconColor = GetCurrentIconColor();
        // Prepared once up front. The calls inside ApplyButtonIcon then return early because the
        // color already matches.
        PrepareIconCacheForColor(iconColor);
        // Counter values are snapshotted so the log reports hits and misses for this pass only.
        long cacheHitsBefore = m_iconCacheHitCount;
        long cacheMissesBefore = m_iconCacheMissCount;

        foreach (var (descriptor, buttonDef) in m_moduleButtons)
        {
            // Descriptors that manage their own icon, and entries without a definition, are left
            // untouched.
            if (buttonDef is null || descriptor.SelfManagedIcon)
            {
                continue;
            }

            try
            {
                ApplyButtonIcon(buttonDef, descriptor.IconFilePath, iconColor, descriptor.ThemedIcon);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(
                    "ModuleLoader",
                    $"RefreshButtonAppearance failed for '{descriptor.InternalName}'.",
                    ex);
            }
        }

        PropertyToolsLog.Write(
            "ModuleLoader",
            $"Button appearance timing: elapsedMs={totalStopwatch.ElapsedMilliseconds}; cacheHits={m_iconCacheHitCount - cacheHitsBefore}; cacheMisses={m_iconCacheMissCount - cacheMissesBefore}; colorArgb={iconColor.ToArgb()}");
    }

    private Color GetCurrentIconColor()
    {
        try
        {
            // Falls back to white if the theme lookup throws for any reason.
            return ThemeHelper.GetRibbonIconColor(m_inventorApp);
        }
        catch
        {
            return Color.White;
        }
    }

    /// <summary>
    /// Compares the effective text: tooltip falls back to label, and description falls back to
    /// tooltip. Example: old Tooltip null with Label "Export", new Tooltip "Export", is treated as
    /// unchanged and causes no recreate.
    /// </summary>
    private static bool ShouldRecreateButtonDefinition(
        ModuleButtonDescriptor existingDescriptor,
        ModuleButtonDescriptor updatedDescriptor)
    {
        if (existingDescriptor == null || updatedDescriptor == null)
        {
            return false;
        }

        string existingTooltip = existingDescriptor.Tooltip ?? existingDescriptor.Label;
        string updatedTooltip = updatedDescriptor.Tooltip ?? updatedDescriptor.Label;
        string existingDescription = existingDescriptor.Description ?? existingTooltip;
        string updatedDescription = updatedDescriptor.Description ?? updatedTooltip;

        return !string.Equals(existingDescriptor.Label, updatedDescriptor.Label, StringComparison.Ordinal)
            || !string.Equals(existingTooltip, updatedTooltip, StringComparison.Ordinal)
            || !string.Equals(existingDescription, updatedDescription, StringComparison.Ordinal);
    }

    /// <summary>
    /// Icon paths are compared ignoring case. A flip of the ThemedIcon flag alone also triggers a
    /// refresh.
    /// </summary>
    private static bool ShouldRefreshButtonIcon(
        ModuleButtonDescriptor existingDescriptor,
        ModuleButtonDescriptor updatedDescriptor)
    {
        if (existingDescriptor == null || updatedDescriptor == null)
        {
            return false;
        }

        return !string.Equals(
                existingDescriptor.IconFilePath,
                updatedDescriptor.IconFilePath,
                StringComparison.OrdinalIgnoreCase)
            || existingDescriptor.ThemedIcon != updatedDescriptor.ThemedIcon;
    }

    /// <summary>
    /// A failed delete is only logged, and creation is still attempted. The result is null when
    /// creation fails.
    /// </summary>
    private ButtonDefinition? RecreateButtonDefinition(ButtonDefinition? existingButtonDef, ModuleButtonDescriptor descriptor)
    {
        try
        {
            existingButtonDef?.Delete();
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write(
                "ModuleLoader",
                $"Delete existing button definition failed for '{descriptor.InternalName}'.",
                ex);
        }

        return TryCreateButtonDefinition(descriptor);
    }

    /// <summary>
    /// Renders a 16-pixel standard icon and a 32-pixel large icon from the same source.
    /// </summary>
    private void ApplyButtonIcon(ButtonDefinition buttonDef, string iconFilePath, Color iconColor, bool themedIcon = true)
    {
        PrepareIconCacheForColor(iconColor);
        var small = GetCachedIconBitmap(iconFilePath, iconColor, themedIcon, 16);
        var large = GetCachedIconBitmap(iconFilePath, iconColor, themedIcon, 32);
        buttonDef.StandardIcon = PictureDispConverter.ToIPictureDisp(small);
        buttonDef.LargeIcon = PictureDispConverter.ToIPictureDisp(large);
    }

    private Bitmap GetCachedIconBitmap(string iconFilePath, Color iconColor, bool themedIcon, int size)
    {
        // The normalized path goes into the key, so relative and full spellings of one file share
        // an entry. A blank path becomes an empty key that all missing icons of the same color and
        // size share.
        string normalizedPath = NormalizeIconSourcePath(iconFilePath);
        var cacheKey = new IconBitmapCacheKey(normalizedPath, iconColor.ToArgb(), themedIcon, size);
        if (m_iconBitmapCache.TryGetValue(cacheKey, out Bitmap? cached))
        {
            m_iconCacheHitCount++;
            return cached;
        }

        m_iconCacheMissCount++;
        Bitmap rendered;
        // The file's existence is checked on every cache miss. The decoded source image is then
        // reused from the source cache.
        if (!string.IsNullOrWhiteSpace(normalizedPath) && File.Exists(normalizedPath))
        {
            var source = GetCachedSourceBitmap(normalizedPath);
            // Themed icons are recolored to iconColor. Unthemed icons are only scaled, although
            // the color is still part of their key.
            rendered = themedIcon
                ? ThemeImageHelper.CreateThemedBitmap(source, size, iconColor, false)
                : ResizeBitmap(source, size);
        }
        else
        {
            rendered = ThemeImageHelper.CreateDefaultModuleButtonIcon(size, iconColor);
        }

        m_iconBitmapCache[cacheKey] = rendered;
        return rendered;
    }

    /// <summary>
    /// A Bitmap built from a file path keeps that file open in GDI+ until it is disposed, which
    /// here happens only in ClearIconCache.
    /// </summary>
    private Bitmap GetCachedSourceBitmap(string sourcePath)
    {
        if (m_iconSourceCache.TryGetValue(sourcePath, out var cached))
        {
            return cached;
        }

        var bitmap = new Bitmap(sourcePath);
        m_iconSourceCache[sourcePath] = bitmap;
        return bitmap;
    }

    /// <summary>
    /// GetFullPath resolves relative paths against the process working directory. If it throws, the
    /// trimmed input is used as the key instead.
    /// </summary>
    private static string NormalizeIconSourcePath(string iconFilePath)
    {
        if (string.IsNullOrWhiteSpace(iconFilePath))
        {
            return string.Empty;
        }

        try
        {
            return Path.GetFullPath(iconFilePath.Trim());
        }
        catch
        {
            return iconFilePath.Trim();
        }
    }

    /// <summary>
    /// Keeps rendered bitmaps for the two most recent colors. Example: with A and B cached,
    /// switching to C makes the list A,B,C, and A's bitmaps are disposed. Switching back to B then
    /// moves B to the end.
    /// </summary>
    private void PrepareIconCacheForColor(Color iconColor)
    {
        if (m_iconCacheColor.HasValue && m_iconCacheColor.Value == iconColor)
        {
            return;
        }

        int newColorArgb = iconColor.ToArgb();
        var existingNode = m_iconColorUsage.Find(newColorArgb);
        if (existingNode is not null)
        {
            m_iconColorUsage.Remove(existingNode);
        }

        m_iconColorUsage.AddLast(newColorArgb);
        m_iconCacheColor = iconColor;

        // Eviction disposes only rendered bitmaps. Source images stay cached.
        while (m_iconColorUsage.Count > 2)
        {
            int evictedColorArgb = m_iconColorUsage.First!.Value;
            m_iconColorUsage.RemoveFirst();
            RemoveCachedBitmapsForColor(evictedColorArgb);
        }
    }

    /// <summary>
    /// Bitmaps handed out earlier are disposed here, so callers must not keep using them
    /// afterwards.
    /// </summary>
    private void ClearIconCache()
    {
        foreach (Bitmap bitmap in m_iconBitmapCache.Values)
        {
            bitmap.Dispose();
        }

        foreach (Bitmap bitmap in m_iconSourceCache.Values)
        {
            bitmap.Dispose();
        }

        m_iconBitmapCache.Clear();
        m_iconSourceCache.Clear();
        m_iconColorUsage.Clear();
        m_iconCacheColor = null;
        m_iconCacheHitCount = 0;
        m_iconCacheMissCount = 0;
    }

    private void RemoveCachedBitmapsForColor(int colorArgb)
    {
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        var keysToRemove = new List<IconBitmapCacheKey>();
        foreach (var key in m_iconBitmapCache.Keys)
        {
            if (key.ColorArgb == colorArgb)
            {
                keysToRemove.Add(key);
            }
        }

        foreach (var key in keysToRemove)
        {
            if (m_iconBitmapCache.Remove(key, out Bitmap? bitmap))
            {
                bitmap.Dispose();
            }
        }
    }

    /// <summary>
    /// Always draws into a square of the given size, so non-square sources are stretched.
    /// </summary>
    private static Bitmap ResizeBitmap(Bitmap source, int size)
    {
        var resized = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(resized))
        {
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(source, 0, 0, size, size);
        }

        return resized;
    }

    /// <summary>
    /// Active modules are disposed first, then settings-only ones. The Contains check skips active
    /// modules, which appear in both lists. Each module's exception is logged and does not stop the
    /// others.
    /// </summary>
    public void Dispose()
    {
        foreach (IPropertyToolsModule module in m_modules)
        {
            try
            {
                module.Dispose();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("ModuleLoader", $"Module '{module.ModuleId}' threw during Dispose.", ex);
            }
        }

        foreach (IPropertyToolsModule module in m_settingsModules)
        {
            if (m_modules.Contains(module))
            {
                continue;
            }

            try
            {
                module.Dispose();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("ModuleLoader", $"Settings module '{module.ModuleId}' threw during Dispose.", ex);
            }
        }

        m_modules.Clear();
        m_settingsModules.Clear();
        m_moduleHosts.Clear();
        m_settingsModuleHosts.Clear();
        m_moduleButtons.Clear();
        ClearIconCache();
    }

    internal void RaiseDocumentSaving(Document? document)
    {
        // Only hosts of active modules are notified, and a throwing host does not prevent the rest
        // from being called.
        foreach (ModuleHost host in m_moduleHosts)
        {
            try { host.RaiseDocumentSaving(document); }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("ModuleLoader", $"A module threw during DocumentSaving.", ex);
            }
        }
    }

    /// <summary>
    /// A record struct gives value equality and hashing over all four fields, which the bitmap
    /// dictionary uses as its key.
    /// </summary>
    private readonly record struct IconBitmapCacheKey(string SourcePath, int ColorArgb, bool Themed, int Size);
}
