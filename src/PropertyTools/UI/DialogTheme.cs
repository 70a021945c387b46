/*
 * Holds an immutable set of dialog colours and picks between a fixed light palette and a fixed
 * dark palette based on Inventor's active theme name. Get returns the light palette unless IsDark
 * finds "dark" in that name, ignoring case. Any failure while reading the theme falls back to
 * light.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace PropertyTools.UI
{
    using Utilities;
    using Point = System.Drawing.Point;
    // -----------------------------------------------------------------------
    // Theme palettes
    // All Control.BackColor/ForeColor in forms are set explicitly from these.
    // Never assume the OS or Inventor will propagate a theme for us.
    // -----------------------------------------------------------------------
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
        /// <summary>
        /// Lets callers branch on the mode itself as well as reading the colours.
        /// </summary>
        internal bool IsDarkMode { get; init; }

        /// <summary>
        /// Passing null is handled inside IsDark and yields the light palette.
        /// </summary>
        internal static DialogTheme Get(Inventor.Application invApp)
        {
            if (!IsDark(invApp))
                return new DialogTheme
                {
                    IsDarkMode = false,
                    FormBackground         = Color.FromArgb(245, 245, 245),
                    ContentBackground      = Color.White,
                    ContentForeground      = Color.FromArgb(32, 32, 32),
                    InputBackground        = Color.White,
                    SectionHeaderForeground = Color.FromArgb(32, 32, 32),
                    ErrorForeground        = Color.FromArgb(180, 0, 0),
                    ButtonBackground       = SystemColors.Control,
                    ButtonForeground       = SystemColors.ControlText,
                    ButtonBorder           = SystemColors.ControlDark,
                };

            return new DialogTheme
            {
                IsDarkMode = true,
                FormBackground         = Color.FromArgb(53, 61, 75),
                ContentBackground      = Color.FromArgb(72, 80, 95),
                ContentForeground      = Color.FromArgb(220, 220, 220),
                InputBackground        = Color.FromArgb(64, 72, 87),
                SectionHeaderForeground = Color.FromArgb(180, 200, 230),
                ErrorForeground        = Color.FromArgb(255, 100, 100),
                ButtonBackground       = Color.FromArgb(72, 80, 95),
                ButtonForeground       = Color.FromArgb(235, 235, 235),
                ButtonBorder           = Color.FromArgb(96, 104, 120),
            };
        }

        private static bool IsDark(Inventor.Application? invApp)
        {
            try
            {
                // A null application gives an empty name, which counts as not dark.
                string themeName = invApp?.ThemeManager.ActiveTheme.Name ?? string.Empty;
                // This is a substring match, so any name containing "dark" anywhere counts. For
                // example, "Dark Blue" is dark, while "Light" is not.
                return themeName.IndexOf("dark", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                // Any exception while reading the theme manager or its active theme selects the
                // light palette instead of failing.
                return false;
            }
        }
    }
}
