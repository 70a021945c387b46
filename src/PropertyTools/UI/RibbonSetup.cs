/*
 * Builds and keeps up to date this add-in's Inventor ribbon UI: a custom tab with General and
 * Property panels on each of five ribbons, a panel in the Assembly ribbon's Assemble tab,
 * per-environment panels for module buttons, and module buttons placed inside native Inventor
 * panels. CreateRibbonUI stores the button definitions and module list in static fields and runs
 * one full pass; the RefreshRibbonUI overloads rerun that pass, the second one first replacing the
 * module list and client id. UpdateModuleRibbonVisibility reruns only the environment-tab and
 * native-panel placement and does nothing until a client id has been stored. Each pass reuses
 * existing tabs, panels and controls by internal name, adds only what is missing, and deletes
 * module-prefixed controls whose names are no longer in the module list. Failures on one ribbon or
 * tab are caught so the others are still processed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Inventor;
using PropertyTools.Commands;
using PropertyTools.Configuration;
using PropertyTools.Modules;
using PropertyTools.Utilities;
using Application = Inventor.Application;

namespace PropertyTools.UI
{
    /// <summary>
    /// All state is static, so one ribbon layout is shared by every caller in the process, and each
    /// pass reads whatever the last CreateRibbonUI or RefreshRibbonUI stored.
    /// </summary>
    internal static class RibbonSetup
    {
        /// <summary>
        /// Our tab is found by this internal name on each ribbon; its caption comes from
        /// configuration, not from this constant.
        /// </summary>
        private const string TabInternalName     = "PropertyTools:PropertyTools:Tab";
        /// <summary>
        /// Caption used when reading the configuration throws one of the four exception types
        /// caught in LoadTabDisplayName.
        /// </summary>
        private const string DefaultTabDisplayName = "Inventor Flow";

        private const string GeneralPanelName    = "PropertyTools:PropertyTools:GeneralPanel";
        private const string GeneralPanelDisplay = "General";

        private const string PropertyPanelInternalName = "PropertyTools:PropertyTools:PropertyPanel";
        private const string PropertyPanelDisplay      = "Property";

        // Panel injected into Inventor's native Assemble tab so our Hover / Thickness buttons
        // appear alongside the other native assembly tools.
        private const string AssembleTabInternalName   = "id_TabAssemble";
        private const string AssemblePanelInternalName = "PropertyTools:Assemble:PropertyToolsPanel";
        private const string AssemblePanelDisplay      = "Flow";

        /// <summary>
        /// Definitions captured by CreateRibbonUI. A null field makes each pass delete the matching
        /// control by internal name instead of adding it.
        /// </summary>
        private static ButtonDefinition? s_aboutButtonDefinition;
        private static ButtonDefinition? s_donationButtonDefinition;
        private static ButtonDefinition? s_configurationButtonDefinition;
        private static ButtonDefinition? s_toggleButtonDefinition;
        private static ButtonDefinition? s_hoverButtonDefinition;
        private static ButtonDefinition? s_thicknessButtonDefinition;
        private static ButtonDefinition? s_propertyCopyButtonDefinition;
        private static ButtonDefinition? s_propertyPasteButtonDefinition;
        /// <summary>
        /// Set by CreateRibbonUI and the module-updating RefreshRibbonUI overload;
        /// UpdateModuleRibbonVisibility returns early while this is null or whitespace.
        /// </summary>
        private static string? s_clientId;

        /// <summary>
        /// Ribbons that get the custom tab. A name that does not resolve throws inside the
        /// per-ribbon try and only that ribbon is skipped.
        /// </summary>
        private static readonly string[] RibbonNames =
        {
            "ZeroDoc", "Part", "Assembly", "Drawing", "Presentation"
        };

        /// <summary>
        /// Current module buttons. Starts empty so every loop over it is a no-op; entries with a
        /// null definition are never placed, yet their descriptor names still count as valid when
        /// stale controls are pruned.
        /// </summary>
        private static IReadOnlyList<(ModuleButtonDescriptor Descriptor, ButtonDefinition? Definition)> s_moduleButtons
            = Array.Empty<(ModuleButtonDescriptor, ButtonDefinition?)>();

        /// <summary>
        /// Any button argument may be null; the null-conditional reads then store null, which makes
        /// the core pass remove that button rather than add it. Unlike the refresh overloads,
        /// clientId is not checked here.
        /// </summary>
        public static void CreateRibbonUI(
            Application inventorApp,
            ConfigurationButton configurationButton,
            AboutButton aboutButton,
            DonationButton donationButton,
            PropertyPanelManager propertyPanelManager,
            HoverButton hoverButton,
            ThicknessButton thicknessButton,
            PropertyCopyButton propertyCopyButton,
            PropertyPasteButton propertyPasteButton,
            string clientId,
            IReadOnlyList<(ModuleButtonDescriptor Descriptor, ButtonDefinition? Definition)>? moduleButtons = null)
        {
            s_configurationButtonDefinition = configurationButton?.ButtonDefinition;
            s_aboutButtonDefinition          = aboutButton?.ButtonDefinition;
            s_donationButtonDefinition       = donationButton?.ButtonDefinition;
            s_toggleButtonDefinition         = propertyPanelManager?.ToggleButtonDefinition;
            s_hoverButtonDefinition          = hoverButton?.ButtonDefinition;
            s_thicknessButtonDefinition      = thicknessButton?.ButtonDefinition;
            s_propertyCopyButtonDefinition   = propertyCopyButton?.ButtonDefinition;
            s_propertyPasteButtonDefinition  = propertyPasteButton?.ButtonDefinition;
            s_clientId                       = clientId;
            // A null list becomes empty, so every module-prefixed control in the managed panels is
            // treated as stale and deleted on this pass.
            s_moduleButtons                  = moduleButtons ?? Array.Empty<(ModuleButtonDescriptor, ButtonDefinition?)>();

            CreateRibbonUiCore(inventorApp, clientId);
        }

        /// <summary>
        /// Reapplies the stored definitions and module list. The clientId passed here is used for
        /// any tab or panel created in this pass but is not stored, so UpdateModuleRibbonVisibility
        /// keeps the earlier one.
        /// </summary>
        internal static void RefreshRibbonUI(Application inventorApp, string clientId)
        {
            if (inventorApp == null || string.IsNullOrWhiteSpace(clientId)) return;
            CreateRibbonUiCore(inventorApp, clientId);
        }

        /// <summary>
        /// Replaces the stored module list (null becomes empty) and client id before rebuilding, so
        /// modules dropped from the list are pruned from every managed panel.
        /// </summary>
        internal static void RefreshRibbonUI(
            Application inventorApp,
            string clientId,
            IReadOnlyList<(ModuleButtonDescriptor Descriptor, ButtonDefinition? Definition)> updatedModuleButtons)
        {
            if (inventorApp == null || string.IsNullOrWhiteSpace(clientId)) return;
            s_clientId       = clientId;
            s_moduleButtons  = updatedModuleButtons ?? Array.Empty<(ModuleButtonDescriptor, ButtonDefinition?)>();
            CreateRibbonUiCore(inventorApp, clientId);
        }

        /// <summary>
        /// One full pass: the custom tab on each ribbon, then the Assemble tab panel, then
        /// environment tabs, then native panels, logging timings for each stage.
        /// </summary>
        private static void CreateRibbonUiCore(Application inventorApp, string clientId)
        {
            Stopwatch totalStopwatch = Stopwatch.StartNew();
            Ribbons ribbons = inventorApp.UserInterfaceManager.Ribbons;
            // Read once per pass; if the configured caption differs from an existing tab's
            // caption, GetOrCreateTab recreates that tab. This call is outside any try, so an
            // exception type LoadTabDisplayName does not catch ends the whole pass.
            string tabDisplayName = LoadTabDisplayName();

            // Both sets are built once here and shared across all five ribbons, since the module
            // list cannot change during the pass.
            HashSet<string> validModuleButtonNames = BuildValidModuleButtonNameSet();
            // Descriptors named as split sub-buttons are only added as children of their split
            // button, so the module loop below skips them as standalone buttons.
            HashSet<string> splitSubButtonNames    = BuildSplitSubButtonNameSet();

            foreach (string ribbonName in RibbonNames)
            {
                Stopwatch ribbonStopwatch = Stopwatch.StartNew();
                try
                {
                    // The indexer throws for a ribbon that is not available; the catch below then
                    // skips the rest of this ribbon, but the finally block still logs its timing.
                    Ribbon ribbon = ribbons[ribbonName];

                    RibbonTab tab         = GetOrCreateTab(ribbon, clientId, tabDisplayName);
                    RibbonPanel generalPanel  = GetOrCreatePanel(tab, clientId, GeneralPanelDisplay,  GeneralPanelName);
                    RibbonPanel propertyPanel = GetOrCreatePanel(tab, clientId, PropertyPanelDisplay, PropertyPanelInternalName);

                    // Pruning runs before any add so controls of removed modules disappear even
                    // when the panel gets no new buttons.
                    RemoveStaleModuleButtons(generalPanel.CommandControls, validModuleButtonNames);
                    RemoveStaleModuleButtons(propertyPanel.CommandControls, validModuleButtonNames);

                    // Fixed buttons are added one by one only if absent; a button that is already
                    // there keeps its position and only has its icon size reapplied.
                    if (s_configurationButtonDefinition != null)
                        AddButtonIfMissing(generalPanel, s_configurationButtonDefinition);

                    if (s_aboutButtonDefinition != null)
                        AddButtonIfMissing(generalPanel, s_aboutButtonDefinition);

                    // Donation is inserted after About when About is present in the panel;
                    // otherwise AddButtonIfMissing falls back to an empty target.
                    if (s_donationButtonDefinition != null)
                        AddButtonIfMissing(generalPanel, s_donationButtonDefinition,
                            afterControlName: s_aboutButtonDefinition?.InternalName);
                    else
                        RemoveButtonIfPresent(generalPanel.CommandControls, "PropertyTools:PropertyTools:DonateCmd");

                    if (s_toggleButtonDefinition != null)
                        AddButtonIfMissing(propertyPanel, s_toggleButtonDefinition);
                    else
                        RemoveButtonIfPresent(propertyPanel.CommandControls, "PropertyTools:PropertyTools:TogglePropertyPanel");

                    // Copy and paste use small icons, unlike the other Property panel buttons,
                    // which take the large-icon default.
                    if (s_propertyCopyButtonDefinition != null)
                        AddButtonIfMissing(propertyPanel, s_propertyCopyButtonDefinition, useLargeIcon: false);
                    else
                        RemoveButtonIfPresent(propertyPanel.CommandControls, s_clientId + ":PropertyTools:PropertyCopyCmd");

                    if (s_propertyPasteButtonDefinition != null)
                        AddButtonIfMissing(propertyPanel, s_propertyPasteButtonDefinition, useLargeIcon: false);
                    else
                        RemoveButtonIfPresent(propertyPanel.CommandControls, s_clientId + ":PropertyTools:PropertyPasteCmd");

                    if (s_hoverButtonDefinition != null)
                        AddButtonIfMissing(propertyPanel, s_hoverButtonDefinition);
                    else
                        RemoveButtonIfPresent(propertyPanel.CommandControls, "PropertyTools:PropertyTools:HoverCmd");

                    if (s_thicknessButtonDefinition != null)
                        AddButtonIfMissing(propertyPanel, s_thicknessButtonDefinition);
                    else
                        RemoveButtonIfPresent(propertyPanel.CommandControls, "PropertyTools:PropertyTools:ThicknessCmd");

                    // Routing per module: its own panel when RibbonPanelInternalName is set,
                    // otherwise the General panel; in either case a split button when it has
                    // sub-buttons, a plain button otherwise.
                    foreach ((ModuleButtonDescriptor descriptor, ButtonDefinition? buttonDef) in s_moduleButtons)
                    {
                        if (buttonDef == null) continue;
                        if (splitSubButtonNames.Contains(descriptor.InternalName)) continue;

                        bool hasSubButtons = descriptor.SplitSubButtons != null
                            && descriptor.SplitSubButtons.Count > 0;

                        if (!string.IsNullOrWhiteSpace(descriptor.RibbonPanelInternalName))
                        {
                            RibbonPanel modPanel = GetOrCreatePanel(
                                tab, clientId,
                                descriptor.RibbonPanelName,
                                descriptor.RibbonPanelInternalName);
                            // Several modules can share one panel, so the same panel may be pruned
                            // more than once per pass; repeated pruning removes nothing extra.
                            RemoveStaleModuleButtons(modPanel.CommandControls, validModuleButtonNames);

                            if (hasSubButtons)
                                AddSplitButtonIfMissing(modPanel.CommandControls,
                                    descriptor, buttonDef, descriptor.UseLargeIcon, inventorApp);
                            else
                                AddButtonIfMissing(modPanel, buttonDef, descriptor.UseLargeIcon);
                        }
                        else if (hasSubButtons)
                        {
                            AddSplitButtonIfMissing(generalPanel.CommandControls,
                                descriptor, buttonDef, descriptor.UseLargeIcon, inventorApp);
                        }
                        else
                        {
                            AddButtonIfMissing(generalPanel, buttonDef, descriptor.UseLargeIcon);
                        }
                    }
                }
                catch
                {
                    // ribbon may not exist for this doc type
                }
                finally
                {
                    // Runs even after a failure, so every ribbon in RibbonNames gets a timing
                    // line.
                    PropertyToolsLog.Write(
                        "RibbonSetup",
                        $"Ribbon timing: ribbon={ribbonName}; elapsedMs={ribbonStopwatch.ElapsedMilliseconds}");
                }
            }

            // ----------------------------------------------------------------
            // Assemble tab — add a "Flow" panel with Hover and Thickness in
            // Inventor's native Assemble ribbon tab.
            // ----------------------------------------------------------------
            try
            {
                // Looks for the native Assemble tab only on the Assembly ribbon; when it is not
                // found, no Flow panel is created.
                RibbonTab? assembleTab = FindTab(ribbons["Assembly"], AssembleTabInternalName);
                if (assembleTab != null)
                {
                    // Hover and Thickness appear both on our Property panel and here; each place
                    // is added or removed independently from the same definitions.
                    RibbonPanel assemblePanel = GetOrCreatePanel(assembleTab, clientId,
                        AssemblePanelDisplay, AssemblePanelInternalName);

                    RemoveStaleModuleButtons(assemblePanel.CommandControls, validModuleButtonNames);

                    if (s_hoverButtonDefinition != null)
                        AddButtonIfMissing(assemblePanel, s_hoverButtonDefinition);
                    else
                        RemoveButtonIfPresent(assemblePanel.CommandControls, "PropertyTools:PropertyTools:HoverCmd");

                    if (s_thicknessButtonDefinition != null)
                        AddButtonIfMissing(assemblePanel, s_thicknessButtonDefinition);
                    else
                        RemoveButtonIfPresent(assemblePanel.CommandControls, "PropertyTools:PropertyTools:ThicknessCmd");
                }
            }
            catch
            {
                // Assemble tab may not be accessible in all contexts — silently skip
            }

            // The active document may be null, for example with no document open; it is only
            // handed to each module's display predicate.
            Stopwatch environmentPlacementStopwatch = Stopwatch.StartNew();
            PlaceModuleButtonsInEnvironmentTabs(
                ribbons,
                clientId,
                inventorApp.ActiveDocument,
                inventorApp);
            PropertyToolsLog.Write(
                "RibbonSetup",
                $"Ribbon placement timing: environmentTabsMs={environmentPlacementStopwatch.ElapsedMilliseconds}");

            Stopwatch nativePlacementStopwatch = Stopwatch.StartNew();
            PlaceModuleButtonsInNativePanels(ribbons);
            PropertyToolsLog.Write(
                "RibbonSetup",
                $"Ribbon placement timing: nativePanelsMs={nativePlacementStopwatch.ElapsedMilliseconds}; totalMs={totalStopwatch.ElapsedMilliseconds}");
        }

        /// <summary>
        /// The hint, when given, replaces ActiveDocument as the document passed to the display
        /// predicates, letting a caller supply the document that is about to become active.
        /// </summary>
        internal static void UpdateModuleRibbonVisibility(Application inventorApp, object? activeDocumentHint = null)
        {
            if (inventorApp == null || string.IsNullOrWhiteSpace(s_clientId)) return;

            PropertyToolsLog.Write("RibbonSetup", "UpdateModuleRibbonVisibility starting.");
            // The null-forgiving operator is backed by the whitespace check above.
            PlaceModuleButtonsInEnvironmentTabs(
                inventorApp.UserInterfaceManager.Ribbons,
                s_clientId!,
                activeDocumentHint ?? inventorApp.ActiveDocument,
                inventorApp);
            PlaceModuleButtonsInNativePanels(inventorApp.UserInterfaceManager.Ribbons);
            PropertyToolsLog.Write("RibbonSetup", "UpdateModuleRibbonVisibility completed.");
        }

        /// <summary>
        /// Places module buttons that opt in to environment tabs into per-module panels on four
        /// native tabs, shows or hides each one through its display predicate, then deletes our
        /// environment panels that ended up empty or unused.
        /// </summary>
        private static void PlaceModuleButtonsInEnvironmentTabs(
            Ribbons ribbons,
            string clientId,
            object? activeDocumentHint,
            Application inventorApp)
        {
            // Returning when no module opts in also skips the empty-panel cleanup at the end of
            // each tab loop.
            bool hasEnvironmentTabButtons = false;
            foreach ((ModuleButtonDescriptor descriptor, _) in s_moduleButtons)
            {
                if (!descriptor.PlaceInEnvironmentTabs) continue;
                hasEnvironmentTabButtons = true;
                break;
            }

            if (!hasEnvironmentTabButtons) return;

            (string RibbonName, string TabInternalName, string PanelPrefix, DocumentTabFilter Filter)[] tabTargets =
            {
                ("Assembly",  AssembleTabInternalName, "Environment:Assemble",   DocumentTabFilter.Assembly),
                ("Part",      "id_TabModel",            "Environment:Part",      DocumentTabFilter.Part),
                ("Part",      "id_TabSheetMetal",       "Environment:SheetMetal", DocumentTabFilter.SheetMetal),
                ("Drawing",   "id_TabPlaceViews",       "Environment:Drawing",   DocumentTabFilter.Drawing)
            };

            // The Part ribbon appears twice, once for the model tab and once for the sheet metal
            // tab, each with its own panel prefix and filter flag.
            foreach ((string ribbonName, string tabInternalName, string panelPrefix, DocumentTabFilter tabFilter) in tabTargets)
            {
                try
                {
                    RibbonTab? tab = FindTab(ribbons[ribbonName], tabInternalName);
                    if (tab == null) continue;

                    // Collects every environment panel name this pass wants to keep on this tab,
                    // whether or not its button is shown, so DeleteEmptyEnvironmentPanels can tell
                    // kept panels from leftovers.
                    HashSet<string> touchedPanelNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    HashSet<string> splitSubButtonNames = BuildSplitSubButtonNameSet();

                    foreach ((ModuleButtonDescriptor descriptor, ButtonDefinition? buttonDef) in s_moduleButtons)
                    {
                        if (!descriptor.PlaceInEnvironmentTabs) continue;
                        if (buttonDef == null) continue;
                        if (splitSubButtonNames.Contains(descriptor.InternalName)) continue;
                        // The filter is tested as bit flags; for example, a module whose filter
                        // combines Part and SheetMetal goes to the model and sheet metal tabs but
                        // is skipped for Assembly and Drawing.
                        if ((descriptor.EnvironmentTabFilter & tabFilter) == 0) continue;

                        // Panels are grouped per module or per configured panel id, so modules
                        // sharing a RibbonPanelInternalName share one panel on each tab.
                        string panelInternalName = BuildEnvironmentPanelInternalName(panelPrefix, descriptor);
                        // Recorded before the visibility check, so a panel whose button is hidden
                        // is kept unless it becomes empty.
                        touchedPanelNames.Add(panelInternalName);

                        RibbonPanel? existingPanel = FindPanel(tab, panelInternalName);
                        if (existingPanel != null)
                            RemoveStaleModuleButtons(existingPanel.CommandControls, BuildValidModuleButtonNameSet());

                        // Evaluated for every pass and tab, so a module can appear or disappear as
                        // the active document changes.
                        bool shouldDisplayButton = ShouldDisplayEnvironmentRibbonButton(descriptor, activeDocumentHint);
                        if (shouldDisplayButton)
                        {
                            // A new panel is created only when a button will be shown, so hidden
                            // modules never create empty panels.
                            RibbonPanel envPanel = existingPanel
                                ?? GetOrCreatePanel(tab, clientId, GetEnvironmentPanelDisplayName(descriptor), panelInternalName);

                            // Large only when the module asks for large icons and does not ask for
                            // small ones in environment tabs.
                            bool useLargeIcon = descriptor.UseLargeIcon && !descriptor.UseSmallIconInEnvironmentTabs;

                            bool hasSubButtons = descriptor.SplitSubButtons != null && descriptor.SplitSubButtons.Count > 0;
                            if (hasSubButtons)
                                AddSplitButtonIfMissing(envPanel.CommandControls, descriptor, buttonDef, useLargeIcon, inventorApp);
                            else
                                AddButtonIfMissing(envPanel, buttonDef, useLargeIcon);
                        }
                        else if (existingPanel != null)
                        {
                            // Hidden buttons are deleted from an existing panel; if that leaves it
                            // empty, DeleteEmptyEnvironmentPanels removes the panel below.
                            RemoveButtonIfPresent(existingPanel, buttonDef.InternalName);
                        }
                    }

                    DeleteEmptyEnvironmentPanels(tab, panelPrefix, touchedPanelNames);
                    // The fixed legacy panel for this prefix is removed on every pass whenever it
                    // is still present.
                    DeleteLegacyILogicEnvironmentPanel(tab, panelPrefix);
                }
                catch
                {
                    // tab or ribbon not available in this context — silently skip
                }
            }
        }

        /// <summary>
        /// Example: prefix "Environment:Part" with panel id "Shared" gives
        /// "Environment:Part:Shared"; with no id and InternalName "Tools:Measure" it gives
        /// "Environment:Part:Tools:Panel"; a null or empty InternalName gives
        /// "Environment:Part:Module:Panel".
        /// </summary>
        private static string BuildEnvironmentPanelInternalName(string panelPrefix, ModuleButtonDescriptor descriptor)
        {
            string? configuredId = descriptor?.RibbonPanelInternalName;
            if (!string.IsNullOrWhiteSpace(configuredId))
                return panelPrefix + ":" + configuredId;

            string? moduleKey = descriptor?.InternalName?.Split(':')[0];
            return panelPrefix + ":" + (string.IsNullOrWhiteSpace(moduleKey) ? "Module" : moduleKey) + ":Panel";
        }

        /// <summary>
        /// Example: no RibbonPanelName and InternalName "Drawing:Balloon" gives "Drawing";
        /// ":Balloon" or a name without a colon gives colonIdx 0 or -1 and falls back to "Flow".
        /// </summary>
        private static string GetEnvironmentPanelDisplayName(ModuleButtonDescriptor descriptor)
        {
            if (!string.IsNullOrWhiteSpace(descriptor?.RibbonPanelName))
                return descriptor!.RibbonPanelName;

            string? internalName = descriptor?.InternalName;
            int colonIdx = internalName?.IndexOf(':') ?? -1;
            if (colonIdx <= 0) return AssemblePanelDisplay;
            return internalName!.Substring(0, colonIdx);
        }

        /// <summary>
        /// Walks the 1-based panel collection from the end so deleting a panel does not shift the
        /// panels still to visit. Only panels carrying this tab's prefix are considered, matched
        /// case-insensitively; each is deleted when this pass did not touch it or when it has no
        /// controls left.
        /// </summary>
        private static void DeleteEmptyEnvironmentPanels(RibbonTab tab, string panelPrefix, HashSet<string> touchedPanelNames)
        {
            for (int i = tab.RibbonPanels.Count; i >= 1; i--)
            {
                RibbonPanel panel = tab.RibbonPanels[i];
                if (!panel.InternalName.StartsWith(panelPrefix + ":", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!touchedPanelNames.Contains(panel.InternalName) || panel.CommandControls.Count == 0)
                    TryDeletePanel(panel);
            }
        }

        /// <summary>
        /// Every prefix used in the environment tab table maps to a panel here; any other prefix
        /// yields an empty name and the method returns.
        /// </summary>
        private static void DeleteLegacyILogicEnvironmentPanel(RibbonTab tab, string panelPrefix)
        {
            string legacyPanelInternalName = panelPrefix switch
            {
                "Environment:Assemble"   => "iLogic:Assemble:iLogicPanel",
                "Environment:Part"       => "iLogic:Part:iLogicPanel",
                "Environment:SheetMetal" => "iLogic:SheetMetal:iLogicPanel",
                "Environment:Drawing"    => "iLogic:Drawing:iLogicPanel",
                _ => string.Empty
            };

            if (string.IsNullOrWhiteSpace(legacyPanelInternalName))
                return;

            RibbonPanel? legacyPanel = FindPanel(tab, legacyPanelInternalName);
            if (legacyPanel == null)
                return;

            try
            {
                legacyPanel.Delete();
                PropertyToolsLog.WriteAlways("RibbonSetup", $"Deleted legacy environment panel '{legacyPanelInternalName}'.");
            }
            catch (Exception ex)
            {
                // When the panel itself cannot be deleted, prunes its stale module controls and
                // retries the delete only if that leaves it empty.
                PropertyToolsLog.Write("RibbonSetup", $"Could not delete legacy environment panel '{legacyPanelInternalName}'.", ex);
                RemoveStaleModuleButtons(legacyPanel.CommandControls, BuildValidModuleButtonNameSet());
                if (legacyPanel.CommandControls.Count == 0)
                    TryDeletePanel(legacyPanel);
            }
        }

        /// <summary>
        /// Deletion failures are swallowed and a null panel is a no-op, so callers can attempt
        /// cleanup without guarding.
        /// </summary>
        private static void TryDeletePanel(RibbonPanel? panel)
        {
            try { panel?.Delete(); }
            catch { }
        }

        /// <summary>
        /// Exact, case-sensitive match; only the first matching control is deleted, and the break
        /// also stops enumeration of the collection just modified.
        /// </summary>
        private static void RemoveButtonIfPresent(RibbonPanel panel, string internalName)
        {
            foreach (CommandControl ctrl in panel.CommandControls)
            {
                if (ctrl.InternalName == internalName)
                {
                    ctrl.Delete();
                    break;
                }
            }
        }

        /// <summary>
        /// Same as the panel overload but accepts any control collection, including a split
        /// button's children, and ignores a null collection or a blank name.
        /// </summary>
        private static void RemoveButtonIfPresent(CommandControls? commandControls, string internalName)
        {
            if (commandControls == null || string.IsNullOrWhiteSpace(internalName))
                return;

            foreach (CommandControl ctrl in commandControls)
            {
                if (ctrl.InternalName == internalName)
                {
                    ctrl.Delete();
                    break;
                }
            }
        }

        /// <summary>
        /// Shows the button when there is no predicate and also when the predicate throws, so a
        /// failing predicate never hides a module.
        /// </summary>
        private static bool ShouldDisplayEnvironmentRibbonButton(ModuleButtonDescriptor descriptor, object? activeDocumentHint)
        {
            if (descriptor?.ShouldDisplayInRibbon == null)
                return true;

            try
            {
                return descriptor.ShouldDisplayInRibbon(activeDocumentHint);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// For modules naming a native ribbon and panel, searches every tab of that ribbon and
        /// places the button in each matching panel, under a configured parent control when
        /// possible, otherwise directly in the panel. One log line per module reports whether any
        /// panel was found.
        /// </summary>
        private static void PlaceModuleButtonsInNativePanels(Ribbons ribbons)
        {
            HashSet<string> splitSubButtonNames = BuildSplitSubButtonNameSet();
            foreach ((ModuleButtonDescriptor descriptor, ButtonDefinition? buttonDef) in s_moduleButtons)
            {
                if (string.IsNullOrWhiteSpace(descriptor.NativeInventorPanelInternalName)) continue;
                if (string.IsNullOrWhiteSpace(descriptor.NativeInventorRibbonName))       continue;
                if (buttonDef == null) continue;
                if (splitSubButtonNames.Contains(descriptor.InternalName)) continue;

                try
                {
                    // An unknown ribbon name throws here and is logged by the catch, leaving other
                    // modules unaffected.
                    Ribbon ribbon = ribbons[descriptor.NativeInventorRibbonName];
                    bool placed = false;
                    foreach (object tabObj in ribbon.RibbonTabs)
                    {
                        RibbonPanel? panel = FindPanel((RibbonTab)tabObj, descriptor.NativeInventorPanelInternalName);
                        if (panel == null) continue;

                        // Pruning also covers native panels because module buttons are placed
                        // there; only module-prefixed names are ever removed.
                        RemoveStaleModuleButtons(panel.CommandControls, BuildValidModuleButtonNameSet());
                        // With a parent configured, any direct copy in the panel is removed first
                        // so the button ends up only under the parent; if parent placement fails
                        // the fallback below adds it directly again.
                        if (!string.IsNullOrWhiteSpace(descriptor.NativeInventorParentControlInternalName))
                        {
                            RemoveButtonIfPresent(panel.CommandControls, buttonDef.InternalName);
                        }

                        if (!TryAddButtonToNativeParentControl(panel, descriptor, buttonDef))
                        {
                            AddButtonIfMissing(panel, buttonDef, descriptor.UseLargeIcon,
                                descriptor.NativeInventorInsertAfterControl);
                        }

                        placed = true;
                    }
                    PropertyToolsLog.WriteAlways("RibbonSetup",
                        placed
                            ? $"NativePanel: placed '{descriptor.InternalName}' in '{descriptor.NativeInventorPanelInternalName}'."
                            : $"NativePanel: panel '{descriptor.NativeInventorPanelInternalName}' not found on any '{descriptor.NativeInventorRibbonName}' tab.");
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.WriteAlways("RibbonSetup", $"NativePanel: exception placing '{descriptor.InternalName}'.", ex);
                }
            }
        }

        /// <summary>
        /// Walks the panel's controls once, deleting direct copies of the button found before or
        /// between parent candidates, and on the first control matching the configured parent adds
        /// the button to that control's children and returns true. Returns false when no parent is
        /// configured, none matches, or adding under it throws, so the caller falls back to a
        /// direct add; a missing parent also dumps the panel's controls to the log.
        /// </summary>
        private static bool TryAddButtonToNativeParentControl(
            RibbonPanel panel,
            ModuleButtonDescriptor descriptor,
            ButtonDefinition buttonDef)
        {
            if (string.IsNullOrWhiteSpace(descriptor.NativeInventorParentControlInternalName))
                return false;

            foreach (CommandControl control in panel.CommandControls)
            {
                bool matches = IsMatchingCommandControl(control, descriptor.NativeInventorParentControlInternalName);
                if (!matches
                    && string.Equals(control.InternalName, buttonDef.InternalName, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        control.Delete();
                        PropertyToolsLog.WriteAlways(
                            "RibbonSetup",
                            $"Removed direct native panel copy of '{buttonDef.InternalName}'.");
                    }
                    catch (Exception ex)
                    {
                        PropertyToolsLog.Write(
                            "RibbonSetup",
                            $"Could not remove direct native panel copy of '{buttonDef.InternalName}'.",
                            ex);
                    }
                }

                if (!matches) continue;

                try
                {
                    // A second, case-sensitive removal of any direct copy before the add under the
                    // parent.
                    RemoveButtonIfPresent(panel.CommandControls, buttonDef.InternalName);
                    // Prunes stale module controls inside the parent's children, the same rule
                    // used for panels.
                    RemoveStaleModuleButtons(control.ChildControls, BuildValidModuleButtonNameSet());
                    PropertyToolsLog.WriteAlways(
                        "RibbonSetup",
                        $"NativePanel: placing '{descriptor.InternalName}' under native control '{GetCommandControlLogName(control)}'.");
                    AddButtonIfMissing(
                        control.ChildControls,
                        buttonDef,
                        descriptor.UseLargeIcon,
                        descriptor.NativeInventorInsertAfterControl);
                    return true;
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.WriteAlways(
                        "RibbonSetup",
                        $"NativePanel: could not place '{descriptor.InternalName}' under '{descriptor.NativeInventorParentControlInternalName}'.",
                        ex);
                    return false;
                }
            }

            LogNativePanelControls(panel, descriptor.NativeInventorParentControlInternalName);
            return false;
        }

        /// <summary>
        /// A parent can be named by the control's own internal name, its control definition's name,
        /// or its displayed control's name, all compared case-insensitively; a null control or
        /// blank name never matches.
        /// </summary>
        private static bool IsMatchingCommandControl(CommandControl? ctrl, string internalName)
        {
            if (ctrl == null || string.IsNullOrWhiteSpace(internalName)) return false;

            return string.Equals(ctrl.InternalName, internalName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(ctrl.ControlDefinition?.InternalName, internalName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(ctrl.DisplayedControl?.InternalName, internalName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Formats the same three names IsMatchingCommandControl compares, plus the display name,
        /// so log output shows which name to configure.
        /// </summary>
        private static string GetCommandControlLogName(CommandControl? ctrl)
        {
            if (ctrl == null) return string.Empty;
            return $"InternalName='{ctrl.InternalName}', DisplayName='{ctrl.DisplayName}', ControlDefinition='{ctrl.ControlDefinition?.InternalName}', DisplayedControl='{ctrl.DisplayedControl?.InternalName}'";
        }

        /// <summary>
        /// Diagnostic only: lists every control in the panel when the expected parent is missing;
        /// errors while listing are logged, not thrown.
        /// </summary>
        private static void LogNativePanelControls(RibbonPanel panel, string expectedParentControlInternalName)
        {
            try
            {
                PropertyToolsLog.WriteAlways(
                    "RibbonSetup",
                    $"NativePanel: parent control '{expectedParentControlInternalName}' not found in panel '{panel.InternalName}'. Controls follow.");

                foreach (CommandControl control in panel.CommandControls)
                    PropertyToolsLog.WriteAlways("RibbonSetup", "NativePanelControl: " + GetCommandControlLogName(control));
            }
            catch (Exception ex)
            {
                PropertyToolsLog.WriteAlways("RibbonSetup", "NativePanel: failed while logging panel controls.", ex);
            }
        }

        /// <summary>
        /// Returns the configured tab caption, falling back to the default on invalid-operation,
        /// IO, access or XML errors; other exception types reach the caller.
        /// </summary>
        private static string LoadTabDisplayName()
        {
            try
            {
                return PropertyToolsConfigurationStore.Load().RibbonTabName;
            }
            catch (InvalidOperationException ex)
            {
                PropertyToolsLog.Write("RibbonSetup", "Property-tools ribbon config read failed.", ex);
                return DefaultTabDisplayName;
            }
            catch (IOException ex)
            {
                PropertyToolsLog.Write("RibbonSetup", "Property-tools ribbon config read failed.", ex);
                return DefaultTabDisplayName;
            }
            catch (UnauthorizedAccessException ex)
            {
                PropertyToolsLog.Write("RibbonSetup", "Property-tools ribbon config read failed.", ex);
                return DefaultTabDisplayName;
            }
            catch (XmlException ex)
            {
                PropertyToolsLog.Write("RibbonSetup", "Property-tools ribbon config read failed.", ex);
                return DefaultTabDisplayName;
            }
        }

        /// <summary>
        /// Reuses the tab with our internal name when its caption equals the requested one
        /// (ordinal, so a case-only difference counts as a change). A differing caption deletes the
        /// tab and a new one is added with the new caption, so its panels are recreated by later
        /// GetOrCreatePanel calls. If deletion throws, the old tab is returned with its old
        /// caption.
        /// </summary>
        private static RibbonTab GetOrCreateTab(Ribbon ribbon, string clientId, string tabDisplayName)
        {
            foreach (RibbonTab tab in ribbon.RibbonTabs)
            {
                if (tab.InternalName != TabInternalName)
                    continue;

                if (string.Equals(tab.DisplayName, tabDisplayName, StringComparison.Ordinal))
                    return tab;

                try { tab.Delete(); } catch (Exception ex)
                {
                    PropertyToolsLog.Write("RibbonSetup", "Property-tools ribbon tab rename failed.", ex);
                    return tab;
                }
                // The collection has just lost a tab, so enumeration stops and a fresh tab is
                // added below.
                break;
            }

            return ribbon.RibbonTabs.Add(tabDisplayName, TabInternalName, clientId, "", false, false);
        }

        /// <summary>
        /// Matches by exact, case-sensitive internal name; an existing panel keeps its current
        /// caption even if displayName differs.
        /// </summary>
        private static RibbonPanel GetOrCreatePanel(
            RibbonTab tab, string clientId, string displayName, string internalName)
        {
            foreach (RibbonPanel panel in tab.RibbonPanels)
            {
                if (panel.InternalName == internalName)
                    return panel;
            }

            return tab.RibbonPanels.Add(displayName, internalName, clientId, "", false);
        }

        /// <summary>
        /// Case-sensitive, unlike FindTab, which compares tab names ignoring case.
        /// </summary>
        private static RibbonPanel? FindPanel(RibbonTab tab, string internalName)
        {
            foreach (RibbonPanel panel in tab.RibbonPanels)
            {
                if (panel.InternalName == internalName)
                    return panel;
            }
            return null;
        }

        /// <summary>
        /// Names that pruning keeps: every top-level descriptor's InternalName, compared ignoring
        /// case, including descriptors whose definition is null. Names listed only as split
        /// sub-buttons are not included.
        /// </summary>
        private static HashSet<string> BuildValidModuleButtonNameSet()
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach ((ModuleButtonDescriptor descriptor, _) in s_moduleButtons)
            {
                if (string.IsNullOrWhiteSpace(descriptor.InternalName)) continue;
                names.Add(descriptor.InternalName);
            }
            return names;
        }

        /// <summary>
        /// Names of every sub-button across all descriptors, compared ignoring case; blank names
        /// are ignored.
        /// </summary>
        private static HashSet<string> BuildSplitSubButtonNameSet()
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach ((ModuleButtonDescriptor descriptor, _) in s_moduleButtons)
            {
                if (descriptor.SplitSubButtons == null) continue;
                foreach (ModuleButtonDescriptor sub in descriptor.SplitSubButtons)
                {
                    if (!string.IsNullOrWhiteSpace(sub.InternalName))
                        names.Add(sub.InternalName);
                }
            }
            return names;
        }

        /// <summary>
        /// Starts from the descriptor's PreferredSplitChildInternalName; when a registry value name
        /// is configured, a string value of that name under a fixed current-user key replaces it. A
        /// missing key, missing or non-string value, or any registry error keeps the fallback.
        /// </summary>
        private static string ResolveCurrentPreferredSplitChild(ModuleButtonDescriptor descriptor)
        {
            string fallback = descriptor?.PreferredSplitChildInternalName ?? string.Empty;
            string? regValue = descriptor?.PreferredSplitChildRegistryValueName;
            if (string.IsNullOrWhiteSpace(regValue))
                return fallback;

            try
            {
                const string regPath = @"Software\Autodesk\InventorConfig\PropertyExtensions\DrawingModule";
                using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regPath);
                return key?.GetValue(regValue) as string ?? fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Orders the split button's children as preferred first, then the primary, then each
        /// sub-button definition looked up by internal name, dropping nulls and repeats. Example:
        /// primary P, sub-buttons A and B, preferred B gives [B, P, A]. Sub-buttons whose lookup
        /// throws or is not a ButtonDefinition are left out. Without sub-buttons the list holds
        /// just the primary, or is empty when the primary is null.
        /// </summary>
        private static List<ButtonDefinition> BuildOrderedSplitChildDefinitions(
            Application inventorApp,
            ModuleButtonDescriptor descriptor,
            ButtonDefinition? primaryDef)
        {
            if (descriptor?.SplitSubButtons == null || descriptor.SplitSubButtons.Count == 0)
            {
                return primaryDef != null
                    ? new List<ButtonDefinition> { primaryDef }
                    : new List<ButtonDefinition>();
            }

            List<ButtonDefinition> definitions = new List<ButtonDefinition>();

            void TryAdd(ButtonDefinition? definition)
            {
                if (definition != null && !definitions.Contains(definition))
                    definitions.Add(definition);
            }

            ButtonDefinition? preferredDef = null;
            string preferredInternalName = ResolveCurrentPreferredSplitChild(descriptor);
            if (!string.IsNullOrWhiteSpace(preferredInternalName))
            {
                // The preferred child may be the primary itself, which then simply moves to the
                // front.
                if (string.Equals(primaryDef != null ? primaryDef.InternalName : null, preferredInternalName, StringComparison.OrdinalIgnoreCase))
                {
                    preferredDef = primaryDef;
                }
                else
                {
                    foreach (ModuleButtonDescriptor subDescriptor in descriptor.SplitSubButtons)
                    {
                        try
                        {
                            if (!string.Equals(subDescriptor.InternalName, preferredInternalName, StringComparison.OrdinalIgnoreCase))
                                continue;

                            if (inventorApp.CommandManager.ControlDefinitions[subDescriptor.InternalName] is ButtonDefinition definition)
                            {
                                preferredDef = definition;
                                break;
                            }
                        }
                        catch { }
                    }
                }
            }

            TryAdd(preferredDef);
            TryAdd(primaryDef);

            foreach (ModuleButtonDescriptor subDescriptor in descriptor.SplitSubButtons)
            {
                try
                {
                    if (inventorApp.CommandManager.ControlDefinitions[subDescriptor.InternalName] is ButtonDefinition definition)
                        TryAdd(definition);
                }
                catch { }
            }

            return definitions;
        }

        /// <summary>
        /// Ensures one split button for the descriptor in the given collection. An existing control
        /// counts when it is named like the primary or has a child so named; a plain button found
        /// that way is deleted and rebuilt as a split. A new split is built from the ordered
        /// children, falling back to a plain button when at most one child resolves; an existing
        /// split gets its non-primary children removed and re-added.
        /// </summary>
        private static void AddSplitButtonIfMissing(
            CommandControls? commandControls,
            ModuleButtonDescriptor descriptor,
            ButtonDefinition primaryDef,
            bool useLargeIcon,
            Application inventorApp)
        {
            if (commandControls == null
                || descriptor?.SplitSubButtons == null
                || descriptor.SplitSubButtons.Count == 0
                || primaryDef == null)
                return;

            CommandControl? existing = null;
            foreach (CommandControl ctrl in commandControls)
            {
                if (string.Equals(ctrl.InternalName, primaryDef.InternalName, StringComparison.OrdinalIgnoreCase))
                { existing = ctrl; break; }
                if (ctrl.ChildControls != null && ctrl.ChildControls.Count > 0)
                {
                    foreach (object child in ctrl.ChildControls)
                    {
                        if (string.Equals(((CommandControl)child).InternalName, primaryDef.InternalName, StringComparison.OrdinalIgnoreCase))
                        { existing = ctrl; break; }
                    }
                    if (existing != null) break;
                }
            }

            if (existing != null && (existing.ChildControls == null || existing.ChildControls.Count == 0))
            {
                try { existing.Delete(); existing = null; }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write("RibbonSetup", $"Could not replace plain button '{primaryDef.InternalName}' with a split button.", ex);
                    // Leaves the plain button in place when it cannot be deleted, rather than
                    // adding a second control beside it.
                    return;
                }
            }

            if (existing == null)
            {
                try
                {
                    // Type.Missing leaves the optional argument of CreateObjectCollection
                    // unspecified.
                    ObjectCollection childDefs = inventorApp.TransientObjects.CreateObjectCollection(Type.Missing);
                    foreach (ButtonDefinition definition in BuildOrderedSplitChildDefinitions(inventorApp, descriptor, primaryDef))
                        childDefs.Add(definition);

                    // One child means only the primary resolved, for example when no sub-button
                    // definition is registered, so a split would offer no choice.
                    if (childDefs.Count <= 1)
                    {
                        PropertyToolsLog.WriteAlways(
                            "RibbonSetup",
                            $"Split button '{descriptor.InternalName}' has no usable child buttons; placing it as a plain button instead.");
                        AddButtonIfMissing(commandControls, primaryDef, useLargeIcon);
                        return;
                    }

                    existing = commandControls.AddSplitButtonMRU(childDefs, useLargeIcon, true, string.Empty, false);
                    // Icon size is set again on the created control; failures are ignored.
                    try { existing.UseLargeIcon = useLargeIcon; } catch { }
                    PropertyToolsLog.WriteAlways(
                        "RibbonSetup",
                        $"Created split button '{descriptor.InternalName}' with {childDefs.Count} child(ren).");
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.WriteAlways(
                        "RibbonSetup",
                        $"Failed to create split button '{descriptor.InternalName}'.",
                        ex);
                }
            }
            else if (existing.ChildControls != null)
            {
                List<ButtonDefinition> managedChildren = new List<ButtonDefinition>();
                foreach (ButtonDefinition definition in BuildOrderedSplitChildDefinitions(inventorApp, descriptor, primaryDef))
                {
                    // The primary is left where it is; only the other children are refreshed
                    // below.
                    if (definition == primaryDef)
                        continue;

                    managedChildren.Add(definition);
                }

                // All managed children are removed before any is re-added, so AddButtonIfMissing
                // does not skip them and they come back in the order from
                // BuildOrderedSplitChildDefinitions.
                foreach (ButtonDefinition definition in managedChildren)
                    RemoveButtonIfPresent(existing.ChildControls, definition.InternalName);

                foreach (ButtonDefinition definition in managedChildren)
                    AddButtonIfMissing(existing.ChildControls, definition, useLargeIcon);
            }
        }

        /// <summary>
        /// Walks the 1-based collection from the end so deletions do not shift unvisited indices,
        /// recursing into children first. A control is deleted only when its name has a module
        /// prefix, is not in the valid set and none of its children is valid; for example a split
        /// named "Tools:Old" holding a valid "Tools:New" child is kept. Controls without a module
        /// prefix, including native ones, are never touched.
        /// </summary>
        private static void RemoveStaleModuleButtons(CommandControls? commandControls, HashSet<string> validModuleButtonNames)
        {
            if (commandControls == null) return;

            for (int i = commandControls.Count; i >= 1; i--)
            {
                CommandControl ctrl = commandControls[i];
                try
                {
                    if (ctrl.ChildControls != null && ctrl.ChildControls.Count > 0)
                        RemoveStaleModuleButtons(ctrl.ChildControls, validModuleButtonNames);
                }
                catch { }

                string internalName = ctrl.InternalName;
                if (!IsPropertyToolsModuleButtonName(internalName)) continue;
                if (validModuleButtonNames.Contains(internalName)) continue;

                if (ctrl.ChildControls != null && ctrl.ChildControls.Count > 0)
                {
                    bool hasValidChild = false;
                    foreach (CommandControl child in ctrl.ChildControls)
                    {
                        if (validModuleButtonNames.Contains(child.InternalName))
                        { hasValidChild = true; break; }
                    }
                    if (hasValidChild) continue;
                }

                try
                {
                    ctrl.Delete();
                    PropertyToolsLog.WriteAlways("RibbonSetup", $"Removed stale module ribbon control '{internalName}'.");
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write("RibbonSetup", $"Could not remove stale module ribbon control '{internalName}'.", ex);
                }
            }
        }

        /// <summary>
        /// The prefixes that mark a control as a module button eligible for pruning, compared
        /// ignoring case.
        /// </summary>
        private static bool IsPropertyToolsModuleButtonName(string internalName)
        {
            return !string.IsNullOrWhiteSpace(internalName)
                && (internalName.StartsWith("iLogic:",   StringComparison.OrdinalIgnoreCase)
                 || internalName.StartsWith("Tools:",    StringComparison.OrdinalIgnoreCase)
                 || internalName.StartsWith("Drawing:",  StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Panel convenience overload; see the collection overload for placement rules.
        /// </summary>
        private static void AddButtonIfMissing(
            RibbonPanel panel,
            ButtonDefinition buttonDef,
            bool useLargeIcon = true,
            string? afterControlName = null)
        {
            AddButtonIfMissing(panel.CommandControls, buttonDef, useLargeIcon, afterControlName);
        }

        /// <summary>
        /// An existing control with the same internal name (case-sensitive) only gets its icon size
        /// updated, so repeated passes never duplicate buttons. afterControlName is used only when
        /// a control of that name is present in this collection; otherwise an empty target is
        /// passed.
        /// </summary>
        private static void AddButtonIfMissing(
            CommandControls commandControls,
            ButtonDefinition buttonDef,
            bool useLargeIcon = true,
            string? afterControlName = null)
        {
            foreach (CommandControl ctrl in commandControls)
            {
                if (ctrl.InternalName == buttonDef.InternalName)
                {
                    try { ctrl.UseLargeIcon = useLargeIcon; } catch { }
                    return;
                }
            }

            string afterControl = string.Empty;
            if (!string.IsNullOrEmpty(afterControlName))
            {
                foreach (object ctrlObj in commandControls)
                {
                    if (((CommandControl)ctrlObj).InternalName == afterControlName)
                    {
                        afterControl = afterControlName!;
                        break;
                    }
                }
            }

            CommandControl added = commandControls.AddButton(buttonDef, useLargeIcon, true, afterControl, false);
            try { added.UseLargeIcon = useLargeIcon; } catch { }
        }

        /// <summary>
        /// Case-insensitive, so it matches native tab names regardless of letter case; returns null
        /// when no tab matches.
        /// </summary>
        private static RibbonTab? FindTab(Ribbon ribbon, string internalName)
        {
            foreach (RibbonTab tab in ribbon.RibbonTabs)
            {
                if (string.Equals(tab.InternalName, internalName, StringComparison.OrdinalIgnoreCase))
                    return tab;
            }
            return null;
        }
    }
}
