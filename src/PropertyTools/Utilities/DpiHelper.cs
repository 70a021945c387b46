/*
 * Gets the DPI of a window, defaulting to 96, and scales physical pixel points to 96-DPI logical
 * ones.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Inventor;
using Point = System.Drawing.Point;
using Application = Inventor.Application;

namespace PropertyTools.Utilities
{
    internal static class DpiHelper
    {
        /// <summary>
        /// Where the user32 export is missing, the call throws and the catch in GetDpiForWindow
        /// returns 96.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetDpiForWindow", SetLastError = false)]
        private static extern int GetDpiForWindowNative(nint hwnd);

        public static int GetDpiForWindow(nint hwnd)
        {
            if (hwnd == 0)
            {
                return 96;
            }

            try
            {
                int dpi = GetDpiForWindowNative(hwnd);
                // A zero or negative result, as for an invalid handle, is replaced by the default
                // 96.
                return dpi > 0 ? dpi : 96;
            }
            catch
            {
                return 96;
            }
        }

        public static int GetDpiForInventorWindow(Application inventorApplication)
        {
            return GetDpiForWindow(ThemedTooltipForm.TryGetInventorMainWindowHandle(inventorApplication));
        }

        public static Point PhysicalToLogical(Point physical, int dpi)
        {
            // At 144 DPI, the physical point (300, 150) gives 300*96/144=200 and 150*96/144=100,
            // so the result is (200, 100). At 96 or an invalid dpi, the point is returned
            // unchanged.
            if (dpi <= 0 || dpi == 96)
            {
                return physical;
            }

            return new Point(
                (int)Math.Round(physical.X * 96d / dpi),
                (int)Math.Round(physical.Y * 96d / dpi));
        }
    }
}
