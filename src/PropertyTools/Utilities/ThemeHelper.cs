using Inventor;
using PropertyTools.Configuration;
using System;
using System.Drawing;
using System.Text.Json;
using Application = Inventor.Application;
using Color = System.Drawing.Color;

namespace PropertyTools.Utilities
{
    /// <summary>
    /// Shared theme detection and color-mapping utilities for all panel UI components.
    /// Reads the active Inventor theme and maps it to panel color schemes.
    /// </summary>
    internal static class ThemeHelper
    {
        private static readonly Color AssemblyAccent = Color.FromArgb(220, 70, 70);
        private static readonly Color DrawingDarkAccent = Color.FromArgb(208, 208, 208);
        private static readonly Color DrawingLightAccent = Color.FromArgb(96, 96, 96);
        private static readonly Color LightAccent = Color.FromArgb(198, 123, 0);
        private static readonly Color DarkAccent = Color.FromArgb(191, 122, 17);
        private static readonly Color PartAccent = Color.FromArgb(70, 130, 220);

        /// <summary>
        /// Nine-colour palette used to assign a unique accent colour to each document category
        /// by position when no user-chosen colour is stored in the configuration.
        /// </summary>
        internal static readonly Color[] CategoryColourPalette =
        [
            Color.FromArgb(220, 70, 70),    // red
            Color.FromArgb(70, 130, 220),   // blue
            Color.FromArgb(96, 96, 96),     // charcoal (drawing accent, kept for index 2)
            Color.FromArgb(198, 123, 0),    // amber
            Color.FromArgb(70, 180, 100),   // green
            Color.FromArgb(150, 70, 210),   // purple
            Color.FromArgb(0, 170, 170),    // teal
            Color.FromArgb(220, 120, 50),   // orange
            Color.FromArgb(180, 60, 130),   // pink
        ];

        /// <summary>Returns the default palette colour for a category at the given zero-based index.</summary>
        internal static Color GetCategoryDefaultColor(int index, bool dark)
        {
            // Index 2 gets the theme-aware charcoal pair instead of its palette entry. Only index
            // 2 itself is checked, so higher indices that wrap onto slot 2 get the fixed palette
            // charcoal in both themes: index 11 gives 11 % 9 = 2, which is (96, 96, 96) even in
            // dark mode.
            if (index == 2)
                return dark ? DrawingDarkAccent : DrawingLightAccent;  // preserve original charcoal accent
            // Indices past the end wrap around the nine colours, so category 9 reuses red and
            // category 10 reuses blue.
            return CategoryColourPalette[index % CategoryColourPalette.Length];
        }

        internal static Color GetRibbonIconColor(Inventor.Application? inventorApp)
        {
            // Without an Inventor session the icons use the dark glyph colour meant for light
            // themes.
            if (inventorApp == null)
                return Color.FromArgb(32, 32, 32);

            var now = DateTime.UtcNow;
            // Theme lookups go through COM, so the icon colour is reused for 2 seconds. A theme
            // switch therefore shows on the ribbon icons up to 2 seconds late.
            if (s_cachedRibbonIconColor.HasValue && (now - s_lastRibbonIconColorUtc).TotalMilliseconds < 2000)
                return s_cachedRibbonIconColor.Value;

            // Dark themes get a light glyph and light themes a dark one, so the icons contrast
            // with the ribbon.
            var result = IsDarkTheme(inventorApp) ? Color.FromArgb(220, 220, 220) : Color.FromArgb(32, 32, 32);
            s_cachedRibbonIconColor = result;
            s_lastRibbonIconColorUtc = now;
            return result;
        }

        /// <summary>
        /// Reads the Windows system-level dark/light mode preference from the registry.
        /// This reflects Windows Settings, NOT the Inventor UI theme.
        /// </summary>
        public static bool IsSystemDarkMode()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                // AppsUseLightTheme == 0 means dark mode, == 1 (or missing) means light mode
                return key?.GetValue("AppsUseLightTheme") is int useLightTheme && useLightTheme == 0;
            }
            catch
            {
                // Any registry failure is treated as light mode, not as an error.
                return false;
            }
        }

        /// <summary>
        /// Dialogs are self-contained WinForms windows and should follow the actual Windows appearance.
        /// If an Inventor session is available, prefer Inventor's active theme when present.
        /// </summary>
        internal static bool IsDialogDarkMode()
        {
            // Inventor's theme takes priority over the Windows setting whenever a session exists.
            // The Windows setting is used only when no Inventor application is available.
            if (AddInServer.InventorApp != null)
                return IsDarkTheme(AddInServer.InventorApp);

            return IsSystemDarkMode();
        }

        /// <summary>
        /// A readonly record struct, so each call returns an independent value that callers cannot
        /// change.
        /// </summary>
        internal readonly record struct DialogColors(Color FormBackground, Color ContentBackground, Color ContentForeground, Color ButtonPanelBackground);

        internal static DialogColors GetDialogColors()
        {
            // Light dialogs use the same grey for the form and the button panel, so only the
            // content area stands out in white.
            if (!IsDialogDarkMode())
                return new DialogColors(
                    FormBackground: Color.FromArgb(245, 245, 245),
                    ContentBackground: Color.White,
                    ContentForeground: Color.FromArgb(32, 32, 32),
                    ButtonPanelBackground: Color.FromArgb(245, 245, 245));

            // In dark mode the button panel (25) is darker than the form (30), and the content
            // area (37, 37, 38) is lighter, giving three visible layers.
            return new DialogColors(
                FormBackground: Color.FromArgb(30, 30, 30),
                ContentBackground: Color.FromArgb(37, 37, 38),
                ContentForeground: Color.FromArgb(220, 220, 220),
                ButtonPanelBackground: Color.FromArgb(25, 25, 25));
        }

        // Keep cache lifetime short to reduce CPU usage while preserving responsiveness
        private static readonly TimeSpan s_configCacheLifetime = TimeSpan.FromSeconds(5);
        private static PropertyToolsConfigurationData? s_cachedConfig;
        private static DateTime s_configCacheExpiry = DateTime.MinValue;
        /// <summary>
        /// Null until the first icon-colour lookup with an application, which forces that first
        /// call to read the theme.
        /// </summary>
        private static Color? s_cachedRibbonIconColor;
        private static DateTime s_lastRibbonIconColorUtc;

        /// <summary>
        /// Returns true when the active Inventor theme is a dark variant.
        /// </summary>
        public static bool IsDarkTheme(Application inventorApp)
        {
            try
            {
                // Any theme whose name contains "dark" in any letter case counts as dark. Names
                // without that word are treated as light, as is any failure while reading the
                // theme.
                return inventorApp.ThemeManager.ActiveTheme.Name.IndexOf("dark", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Queries Inventor's theme manager for the Panel background color.
        /// Falls back to a static default when ThemeManager is unavailable.
        /// </summary>
        public static Color GetBackgroundColor(Application inventorApp)
        {
            try
            {
                var panelColor = inventorApp.ThemeManager.GetComponentThemeColor("Panel");
                // Only red, green and blue are copied, so the result is always fully opaque.
                return Color.FromArgb(panelColor.Red, panelColor.Green, panelColor.Blue);
            }
            catch
            {
                // The fallback greys are used only when the theme manager call throws. They still
                // follow the dark/light decision from the theme name.
                return IsDarkTheme(inventorApp)
                    ? Color.FromArgb(54, 56, 61)
                    : Color.FromArgb(241, 241, 241);
            }
        }

        /// <summary>
        /// Returns a complete <see cref="PanelColors"/> set derived from the active Inventor theme.
        /// </summary>
        public static PanelColors GetPanelColors(Application inventorApp, Document? document = null, DocumentCategoryDefinition? matchedCategory = null)
        {
            GetBackgroundColor(inventorApp);
            // Dark panels need both a dark Inventor theme and the licence flag. The accent below
            // checks only the theme, so with a dark theme and no licence the panel is light but
            // carries the dark-theme accent.
            var dark = IsDarkTheme(inventorApp) && LicenseHelper.AllowsCoreDarkMode;

            var accentColor = GetAccentColor(inventorApp, document, matchedCategory);

            if (!dark)
            {
                // The light branch copies every field of PanelColors.Light except Accent, which is
                // replaced by the resolved accent. A field added to PanelColors must be added here
                // too, or it stays at the default Color.
                return new PanelColors
                {
                    Background = PanelColors.Light.Background,
                    SurfaceBackground = PanelColors.Light.SurfaceBackground,
                    HeaderBackground = PanelColors.Light.HeaderBackground,
                    ToolbarBackground = PanelColors.Light.ToolbarBackground,
                    ForegroundText = PanelColors.Light.ForegroundText,
                    HeaderText = PanelColors.Light.HeaderText,
                    LabelText = PanelColors.Light.LabelText,
                    TextBoxBackground = PanelColors.Light.TextBoxBackground,
                    TextBoxForeground = PanelColors.Light.TextBoxForeground,
                    ReadOnlyTextBoxBackground = PanelColors.Light.ReadOnlyTextBoxBackground,
                    ReadOnlyTextBoxForeground = PanelColors.Light.ReadOnlyTextBoxForeground,
                    ComboBoxBackground = PanelColors.Light.ComboBoxBackground,
                    ComboBoxForeground = PanelColors.Light.ComboBoxForeground,
                    EditorBorder = PanelColors.Light.EditorBorder,
                    ReadOnlyEditorBorder = PanelColors.Light.ReadOnlyEditorBorder,
                    Separator = PanelColors.Light.Separator,
                    Border = PanelColors.Light.Border,
                    ButtonBackground = PanelColors.Light.ButtonBackground,
                    ButtonForeground = PanelColors.Light.ButtonForeground,
                    ButtonBorder = PanelColors.Light.ButtonBorder,
                    ButtonHoverBackground = PanelColors.Light.ButtonHoverBackground,
                    ButtonPressedBackground = PanelColors.Light.ButtonPressedBackground,
                    Accent = accentColor
                };
            }
            else
            {
                // These are literal values, not a copy of PanelColors.Dark, and several differ
                // from it. For example, SurfaceBackground is (67, 75, 90) here but (74, 82, 98)
                // there. Editing PanelColors.Dark does not change what panels get from this
                // method.
                return new PanelColors
                {
                    Background = Color.FromArgb(53, 61, 75),
                    SurfaceBackground = Color.FromArgb(67, 75, 90),
                    HeaderBackground = Color.FromArgb(50, 58, 70),
                    ToolbarBackground = Color.FromArgb(53, 61, 75),
                    ForegroundText = Color.FromArgb(232, 232, 232),
                    HeaderText = Color.FromArgb(245, 245, 245),
                    LabelText = Color.FromArgb(222, 222, 222),
                    TextBoxBackground = Color.FromArgb(82, 88, 99),
                    TextBoxForeground = Color.White,
                    ReadOnlyTextBoxBackground = Color.FromArgb(74, 80, 90),
                    ReadOnlyTextBoxForeground = Color.FromArgb(191, 195, 203),
                    ComboBoxBackground = Color.FromArgb(86, 92, 104),
                    ComboBoxForeground = Color.White,
                    EditorBorder = Color.FromArgb(115, 123, 138),
                    ReadOnlyEditorBorder = Color.FromArgb(98, 106, 120),
                    Separator = Color.FromArgb(103, 111, 127),
                    Border = Color.FromArgb(112, 120, 136),
                    ButtonBackground = Color.FromArgb(72, 80, 95),
                    ButtonForeground = Color.FromArgb(235, 235, 235),
                    ButtonBorder = Color.FromArgb(112, 120, 136),
                    ButtonHoverBackground = Color.FromArgb(80, 88, 104),
                    ButtonPressedBackground = Color.FromArgb(69, 77, 92),
                    Accent = accentColor
                };
            }
        }

        public static Color GetDefaultAccentColor(Application inventorApp)
        {
            // The unknown document type falls through to the generic amber accent for the current
            // theme.
            return GetDefaultAccentColor(inventorApp, DocumentTypeEnum.kUnknownDocumentObject);
        }

        /// <summary>
        /// Returns the fallback accent colour for a given document type and Inventor theme
        /// when no user-chosen or configured colour is available.
        /// </summary>
        public static Color GetDefaultAccentColor(Application inventorApp, DocumentTypeEnum documentType)
        {
            // Assembly and part accents are the same in both themes. Only drawing and other
            // documents switch with the theme.
            var dark = IsDarkTheme(inventorApp);
            return documentType switch
            {
                DocumentTypeEnum.kAssemblyDocumentObject => AssemblyAccent,
                DocumentTypeEnum.kPartDocumentObject => PartAccent,
                DocumentTypeEnum.kDrawingDocumentObject => dark ? DrawingDarkAccent : DrawingLightAccent,
                _ => dark ? DarkAccent : LightAccent
            };
        }

        // Looks up the accent colour in priority order:
        // 1. A category-specific dark/light colour (when matchedCategory is provided).
        // 2. A fallback palette colour assigned to the category by its position in the
        //    configuration list, so every custom category gets a distinct default colour
        //    without the user having to pick one.
        // 3. The built-in per-document-type colour from the main configuration.
        // 4. The hardcoded theme-aware default.
        private static Color GetAccentColor(Application inventorApp, Document? document, DocumentCategoryDefinition? matchedCategory = null)
        {
            var dark = IsDarkTheme(inventorApp);
            if (matchedCategory != null)
            {
                // A theme-specific category colour wins. The single AccentColor is used only when
                // the colour for the current theme is unset.
                var categoryColor = (dark
                    ? matchedCategory.DarkAccentColor
                    : matchedCategory.LightAccentColor) ?? matchedCategory.AccentColor;
                if (categoryColor.HasValue)
                    return categoryColor.Value;
            }

            // Assign a stable palette colour based on the category's position in the list.
            // This ensures each category gets a distinct default even when the user has
            // not configured a specific colour for it.
            if (matchedCategory != null)
            {
                var config = GetCachedConfiguration();
                if (config?.DocumentCategories != null)
                {
                    for (int i = 0; i < config.DocumentCategories.Count; i++)
                    {
                        // Names match case-insensitively and the first match wins, so duplicate
                        // names share the colour of the earliest entry.
                        if (string.Equals(config.DocumentCategories[i].Name, matchedCategory.Name, StringComparison.OrdinalIgnoreCase))
                            return ThemeHelper.GetCategoryDefaultColor(i, dark);
                    }
                }
                // A category that is missing from the saved list, or a list that could not be
                // loaded, falls back to index 0, which is red.
                return ThemeHelper.GetCategoryDefaultColor(0, dark);
            }

            // A null document resolves to the unknown type, so it picks up OtherColor from the
            // configuration or the generic default.
            var resolvedType = document?.DocumentType ?? DocumentTypeEnum.kUnknownDocumentObject;
            var config2 = GetCachedConfiguration();
            if (config2 != null)
            {
                var configuredColor = resolvedType switch
                {
                    DocumentTypeEnum.kAssemblyDocumentObject => config2.AssemblyColor,
                    DocumentTypeEnum.kPartDocumentObject => config2.PartColor,
                    DocumentTypeEnum.kDrawingDocumentObject => config2.DrawingColor,
                    _ => config2.OtherColor
                };
                // A document-type colour left unset in the configuration falls through to the
                // built-in default below.
                if (configuredColor.HasValue)
                    return configuredColor.Value;
            }

            return GetDefaultAccentColor(inventorApp, resolvedType);
        }

        internal static void InvalidateConfigurationCache()
        {
            // Only the expiry is reset. The old object is kept so that a failed reload can still
            // hand it back.
            s_configCacheExpiry = DateTime.MinValue;
        }

        private static PropertyToolsConfigurationData? GetCachedConfiguration()
        {
            // Both checks are needed: a null cache or a passed expiry triggers a reload from the
            // store.
            if (s_cachedConfig != null && DateTime.UtcNow < s_configCacheExpiry)
                return s_cachedConfig;

            try
            {
                s_cachedConfig = PropertyToolsConfigurationStore.Load();
                // The expiry is set only after a successful load, so saved settings are picked up
                // at most 5 seconds late unless the cache is invalidated.
                s_configCacheExpiry = DateTime.UtcNow + s_configCacheLifetime;
                return s_cachedConfig;
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.IO.IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (System.Xml.XmlException)
            {
            }
            // On a caught load failure this returns the last good configuration, or null if none
            // has loaded yet. The expiry is not advanced, so every call retries the load until it
            // succeeds. Exception types other than the four listed propagate to the caller.
            return s_cachedConfig;
        }

        private static Color Shift(Color color, int delta)
        {
            // Each channel is clamped to 0–255 separately, so a large shift saturates rather than
            // wraps. For example, (250, 10, 0) shifted by +20 gives (255, 30, 20).
            static int Clamp(int value) => Math.Clamp(value, 0, 255);
            // The input alpha is not carried over, so the shifted colour is fully opaque.
            return Color.FromArgb(Clamp(color.R + delta), Clamp(color.G + delta), Clamp(color.B + delta));
        }
    }

    /// <summary>
    /// A fixed set of colours for one theme variant (light or dark).
    /// </summary>
    internal sealed class PanelColors
    {
        /// <summary>Pre-built light-theme colour set.</summary>
        public static PanelColors Light { get; } = new()
        {
            Background = Color.FromArgb(239, 239, 239),
            SurfaceBackground = Color.FromArgb(250, 250, 250),
            HeaderBackground = Color.FromArgb(239, 239, 239),
            ToolbarBackground = Color.FromArgb(239, 239, 239),
            ForegroundText = Color.FromArgb(30, 30, 30),
            HeaderText = Color.FromArgb(28, 37, 49),
            LabelText = Color.Black,
            TextBoxBackground = Color.FromArgb(255, 255, 255),
            TextBoxForeground = Color.Black,
            ReadOnlyTextBoxBackground = Color.FromArgb(239, 239, 239),
            ReadOnlyTextBoxForeground = Color.FromArgb(88, 88, 88),
            ComboBoxBackground = Color.FromArgb(255, 255, 255),
            ComboBoxForeground = Color.Black,
            EditorBorder = Color.FromArgb(130, 130, 130),
            ReadOnlyEditorBorder = Color.FromArgb(185, 185, 185),
            Separator = Color.FromArgb(214, 214, 214),
            Border = Color.FromArgb(186, 186, 186),
            ButtonBackground = Color.FromArgb(234, 234, 234),
            ButtonForeground = Color.FromArgb(30, 30, 30),
            ButtonBorder = Color.FromArgb(186, 186, 186),
            ButtonHoverBackground = Color.FromArgb(226, 226, 226),
            ButtonPressedBackground = Color.FromArgb(218, 218, 218),
            Accent = Color.FromArgb(198, 123, 0)
        };

        /// <summary>Pre-built dark-theme colour set.</summary>
        public static PanelColors Dark { get; } = new()
        {
            Background = Color.FromArgb(53, 61, 75),
            SurfaceBackground = Color.FromArgb(74, 82, 98),
            HeaderBackground = Color.FromArgb(50, 58, 70),
            ToolbarBackground = Color.FromArgb(53, 61, 75),
            ForegroundText = Color.FromArgb(232, 232, 232),
            HeaderText = Color.FromArgb(245, 245, 245),
            LabelText = Color.FromArgb(222, 222, 222),
            TextBoxBackground = Color.FromArgb(98, 104, 116),
            TextBoxForeground = Color.White,
            ReadOnlyTextBoxBackground = Color.FromArgb(88, 94, 105),
            ReadOnlyTextBoxForeground = Color.FromArgb(191, 195, 203),
            ComboBoxBackground = Color.FromArgb(96, 103, 116),
            ComboBoxForeground = Color.White,
            EditorBorder = Color.FromArgb(145, 155, 175),
            ReadOnlyEditorBorder = Color.FromArgb(85, 92, 105),
            Separator = Color.FromArgb(103, 111, 127),
            Border = Color.FromArgb(112, 120, 136),
            ButtonBackground = Color.FromArgb(72, 80, 95),
            ButtonForeground = Color.FromArgb(235, 235, 235),
            ButtonBorder = Color.FromArgb(112, 120, 136),
            ButtonHoverBackground = Color.FromArgb(80, 88, 104),
            ButtonPressedBackground = Color.FromArgb(69, 77, 92),
            Accent = Color.FromArgb(191, 122, 17)
        };

        /// <summary>Main form background.</summary>
        public Color Background { get; init; }
        /// <summary>Card / surface background.</summary>
        public Color SurfaceBackground { get; init; }
        /// <summary>Header bar background.</summary>
        public Color HeaderBackground { get; init; }
        /// <summary>Toolbar background.</summary>
        public Color ToolbarBackground { get; init; }
        /// <summary>General foreground / body text.</summary>
        public Color ForegroundText { get; init; }
        /// <summary>Document filename header text.</summary>
        public Color HeaderText { get; init; }
        /// <summary>Field label text.</summary>
        public Color LabelText { get; init; }
        /// <summary>Editable text-box background.</summary>
        public Color TextBoxBackground { get; init; }
        /// <summary>Editable text-box foreground.</summary>
        public Color TextBoxForeground { get; init; }
        /// <summary>Read-only text-box background.</summary>
        public Color ReadOnlyTextBoxBackground { get; init; }
        /// <summary>Read-only text-box foreground.</summary>
        public Color ReadOnlyTextBoxForeground { get; init; }
        /// <summary>Combo-box background.</summary>
        public Color ComboBoxBackground { get; init; }
        /// <summary>Combo-box foreground.</summary>
        public Color ComboBoxForeground { get; init; }
        /// <summary>Editor border when focused.</summary>
        public Color EditorBorder { get; init; }
        /// <summary>Editor border for read-only fields.</summary>
        public Color ReadOnlyEditorBorder { get; init; }
        /// <summary>Separator line colour.</summary>
        public Color Separator { get; init; }
        /// <summary>Panel border colour.</summary>
        public Color Border { get; init; }
        /// <summary>Button background.</summary>
        public Color ButtonBackground { get; init; }
        /// <summary>Button foreground.</summary>
        public Color ButtonForeground { get; init; }
        /// <summary>Button border.</summary>
        public Color ButtonBorder { get; init; }
        /// <summary>Button hover background.</summary>
        public Color ButtonHoverBackground { get; init; }
        /// <summary>Button pressed background.</summary>
        public Color ButtonPressedBackground { get; init; }
        /// <summary>Category and property accent colour.</summary>
        public Color Accent { get; init; }
    }
}
