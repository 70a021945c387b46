/*
 * Picks one of two fixed color palettes for the module's WinForms dialogs by asking the running
 * Inventor application for its active theme name. Callers call Get once and read the returned
 * immutable struct's properties to color forms, labels and buttons. IsDark is the only code that
 * touches Inventor, so every lookup failure ends in the light palette.
 */
using System;
using System.Drawing;
using Inventor;
using Application = Inventor.Application;
using Color = System.Drawing.Color;

namespace ToolsModule.UI;

/// <summary>
/// Resolves Inventor UI-theme colors for WinForms dialogs in the module. Falls back to light-mode
/// defaults on any failure. Tracks Inventor's active theme name (contains "dark" → dark mode).
/// </summary>
internal readonly struct DialogTheme
{
    internal Color FormBackground { get; init; }
    internal Color ContentBackground { get; init; }
    internal Color ContentForeground { get; init; }
    internal Color InputBackground { get; init; }
    internal Color SectionHeaderForeground { get; init; }
    internal Color ErrorForeground { get; init; }
    internal Color ButtonBackground { get; init; }
    internal Color ButtonForeground { get; init; }
    internal Color ButtonBorder { get; init; }
    internal Color RowAltBackground { get; init; }
    internal Color RowAltForeground { get; init; }
    internal bool IsDarkMode { get; init; }

    internal static DialogTheme Get(Application invApp)
    {
        // Light palette: the three button colors come from Windows SystemColors and so follow the
        // system's control colors, while the other entries are fixed RGB values.
        if (!IsDark(invApp))
        {
            return new DialogTheme { IsDarkMode = false,
                FormBackground = Color.FromArgb(245, 245, 245), ContentBackground = Color.White,
                ContentForeground = Color.FromArgb(32, 32, 32),  InputBackground = Color.White,
                SectionHeaderForeground = Color.FromArgb(32, 32, 32), ErrorForeground = Color.FromArgb(180, 0, 0),
                ButtonBackground = SystemColors.Control, ButtonForeground = SystemColors.ControlText,
                ButtonBorder = SystemColors.ControlDark, RowAltBackground = Color.FromArgb(230, 239, 250),
                RowAltForeground = Color.FromArgb(32, 32, 32) };
        }
        // Dark palette: every entry is a fixed RGB value, buttons included.
        return new DialogTheme { IsDarkMode = true,
            FormBackground = Color.FromArgb(53, 61, 75), ContentBackground = Color.FromArgb(72, 80, 95),
            ContentForeground = Color.FromArgb(220, 220, 220), InputBackground = Color.FromArgb(64, 72, 87),
            SectionHeaderForeground = Color.FromArgb(180, 200, 230), ErrorForeground = Color.FromArgb(255, 100, 100),
            ButtonBackground = Color.FromArgb(72, 80, 95), ButtonForeground = Color.FromArgb(235, 235, 235),
            ButtonBorder = Color.FromArgb(96, 104, 120), RowAltBackground = Color.FromArgb(80, 88, 104),
            RowAltForeground = Color.FromArgb(235, 235, 235) };
    }

    // Active theme name contains "dark" (case-insensitive) → dark dialogs; else light-fallback.
    private static bool IsDark(Application invApp)
    {
        try
        {
            // A null invApp makes the null-conditional chain yield null instead of throwing; a
            // null ThemeManager or ActiveTheme throws NullReferenceException, which the catch
            // turns into false.
            string? themeName = invApp?.ThemeManager.ActiveTheme.Name;
            // Example: a theme named "DarkBlue" gives IndexOf 0, so true; "Light" gives -1, so
            // false; a null name becomes empty and also gives -1.
            return (themeName ?? string.Empty).IndexOf("dark", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch { return false; }
    }
}
