/*
 * Shows a borderless, topmost window with a step caption and a progress bar while configuration
 * loads. The bar starts as an indeterminate marquee. A caller that knows the work size calls
 * SetTotalSteps to switch to a counted bar, then calls ReportStep once per step to update the
 * caption and advance the bar by one. Colours are fixed at construction from
 * ThemeHelper.IsDialogDarkMode. Because the form has no border, a one-pixel frame is painted
 * instead.
 */
using System;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using static PropertyTools.Utilities.MarkdownRenderer;

namespace PropertyTools.UI
{
    using Utilities;
    using Point = System.Drawing.Point;

    // -----------------------------------------------------------------------
    // Loading screen shown while configuration initialisation runs on first load.
    // -----------------------------------------------------------------------
    internal sealed class ConfigurationLoadingScreen : Form
    {
        private readonly Label m_stepLabel;
        private readonly ProgressBar m_progressBar;

        internal ConfigurationLoadingScreen()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            // GrowAndShrink with a minimum width of 360 and a zero minimum height lets the form
            // size itself to the layout, but never narrower than 360 pixels.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            MinimumSize = new Size(360, 0);

            // Step label
            Label stepLabel = new()
            {
                AutoSize = true,
                Dock = DockStyle.None,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "Loading configuration…",
                Font = new Font(Font.FontFamily, 9f),
                Padding = new Padding(0),
                Margin = new Padding(0, 0, 0, 8)
            };
            // Kept in a field so ReportStep can change the caption later.
            m_stepLabel = stepLabel;

            // Progress bar
            m_progressBar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 25,
                Minimum = 0,
                Maximum = 1,
                Step = 1,
                Height = 6,
                Dock = DockStyle.Fill,
            };

            // Outer layout with padding
            TableLayoutPanel layout = new()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(16, 14, 16, 14),
                Margin = Padding.Empty
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The second row, which holds the progress bar, is fixed at 8 pixels, while the first
            // row grows to fit the caption.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 8F));
            layout.Controls.Add(stepLabel, 0, 0);
            layout.Controls.Add(m_progressBar, 0, 1);
            Controls.Add(layout);

            // Apply theme
            ApplyTheme();
        }

        internal void SetTotalSteps(int total)
        {
            // Zero or negative totals are ignored, and the bar stays in marquee mode.
            if (total <= 0)
            {
                return;
            }

            // Switches from marquee to a counted bar that starts empty at 0 of total.
            m_progressBar.Style = ProgressBarStyle.Continuous;
            m_progressBar.Minimum = 0;
            m_progressBar.Maximum = total;
            m_progressBar.Value = 0;
        }

        internal void ReportStep(string stepName)
        {
            m_stepLabel.Text = stepName;
            // The bar counts only in continuous mode and stops at Maximum, because ProgressBar
            // throws when Value goes above Maximum. With total 3, four calls give values 1, 2, 3,
            // 3.
            if (m_progressBar.Style == ProgressBarStyle.Continuous && m_progressBar.Value < m_progressBar.Maximum)
            {
                m_progressBar.Value++;
            }
            // Refresh repaints immediately rather than waiting for the message loop, so the new
            // caption appears even while the caller keeps the UI thread busy.
            Refresh();
        }

        private void ApplyTheme()
        {
            // The theme is read once. The Paint handler captures isDark, so later theme changes
            // are not picked up.
            bool isDark = ThemeHelper.IsDialogDarkMode();
            BackColor = isDark ? Color.FromArgb(45, 45, 48) : Color.FromArgb(240, 240, 240);
            ForeColor = isDark ? Color.FromArgb(220, 220, 220) : Color.FromArgb(32, 32, 32);
            m_stepLabel.ForeColor = ForeColor;

            // One-pixel border
            Paint += (_, pe) =>
            {
                using Pen borderPen = new(isDark ? Color.FromArgb(80, 80, 80) : Color.FromArgb(180, 180, 180));
                // DrawRectangle with a one-pixel pen covers width + 1 pixels, so subtracting 1
                // keeps the right and bottom edges inside the form.
                pe.Graphics.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
            };
        }
    }
}
