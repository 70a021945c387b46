using System;
using System.Collections.Generic;

namespace PropertyTools.Modules
{
    /// <summary>
    /// Describes one button owned by a configured module assembly.
    /// </summary>
    public sealed class ModuleButtonDescriptor
    {
        /// <summary>
        /// Gets the stable ribbon/control name used by Inventor.
        /// </summary>
        public string? InternalName { get; init; }

        /// <summary>
        /// Gets the label shown below or beside the ribbon button.
        /// </summary>
        public string? Label { get; init; }

        /// <summary>
        /// Gets the short tooltip text.
        /// </summary>
        public string? Tooltip { get; init; }

        /// <summary>
        /// Gets descriptive help text.
        /// </summary>
        public string? Description { get; init; }

        /// <summary>
        /// Gets the icon file path for the button.
        /// </summary>
        public string? IconFilePath { get; init; }

        /// <summary>
        /// Gets the display name of the ribbon panel that holds the button.
        /// </summary>
        public string? RibbonPanelName { get; init; }

        /// <summary>
        /// Gets the internal name of the ribbon panel that holds the button.
        /// </summary>
        public string? RibbonPanelInternalName { get; init; }

        /// <summary>
        /// Gets whether the small icon is used in environment tabs.
        /// </summary>
        public bool UseSmallIconInEnvironmentTabs { get; init; }

        /// <summary>
        /// Gets whether the module manages the button icon itself.
        /// </summary>
        public bool SelfManagedIcon { get; init; }

        /// <summary>
        /// Gets whether the button is placed in environment tabs.
        /// </summary>
        public bool PlaceInEnvironmentTabs { get; init; }

        /// <summary>
        /// Gets whether the large icon variant is requested.
        /// Defaults to <c>true</c>.
        /// </summary>
        public bool UseLargeIcon { get; init; } = true;

        /// <summary>
        /// Gets whether the icon should be reported as a dark/light theme-aware pair.
        /// </summary>
        public bool ThemedIcon { get; init; } = true;

        /// <summary>
        /// Gets the suitable environment-tab visibility filter.
        /// </summary>
        public DocumentTabFilter EnvironmentTabFilter { get; init; } = DocumentTabFilter.All;

        /// <summary>
        /// Gets the action invoked when the button and environment toggle are used.
        /// </summary>
        public Action? Execute { get; init; }

        /// <summary>
        /// Gets a callback that receives the active Inventor document. Return
        /// <c>false</c> to disable the ribbon button and environment-tab toggle.
        /// </summary>
        public Func<object?, bool>? ShouldEnable { get; init; }

        /// <summary>
        /// Gets a callback that decides whether this button should be shown in the
        /// ribbon. Return <c>false</c> to keep the button registered as a command
        /// and environment-tab fallback without adding it to a visible ribbon panel.
        /// </summary>
        public Func<object?, bool>? ShouldDisplayInRibbon { get; init; }

        /// <summary>
        /// Gets the internal name of the native Inventor panel to place the button in.
        /// </summary>
        public string? NativeInventorPanelInternalName { get; init; }

        /// <summary>
        /// Gets the name of the native Inventor ribbon to place the button in.
        /// </summary>
        public string? NativeInventorRibbonName { get; init; }

        /// <summary>
        /// Gets the native Inventor control after which the button is inserted.
        /// </summary>
        public string? NativeInventorInsertAfterControl { get; init; }

        /// <summary>
        /// Gets the internal name of the native Inventor parent control.
        /// </summary>
        public string? NativeInventorParentControlInternalName { get; init; }

        /// <summary>
        /// Gets the submenu buttons when this descriptor represents a split ribbon button.
        /// </summary>
        public IReadOnlyList<ModuleButtonDescriptor>? SplitSubButtons { get; init; }

        /// <summary>
        /// Gets the internal name of the submenu item that should run when the
        /// split button itself is pressed.
        /// </summary>
        public string? PreferredSplitChildInternalName { get; init; }

        /// <summary>
        /// Gets the registry value name that stores the last-used child for this split's icon.
        /// </summary>
        public string? PreferredSplitChildRegistryValueName { get; init; }
    }
}
