using Inventor;
using PropertyTools.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Environment = System.Environment;

namespace PropertyTools.UI;

internal sealed partial class PropertyPanelManager : IDisposable
{
    /// <summary>
    /// Read-only report shown after a properties paste. Lists written/skipped/blocked/errored
    /// property outcomes per file. Word-wrapped.
    /// </summary>
    private sealed class PasteReportDialog : Form
    {
        private readonly PropertyPanelManager.PasteReport m_report;

        internal PasteReportDialog(PropertyPanelManager.PasteReport report)
        {
            // A null report is replaced by an empty one, so the dialog shows "No properties were
            // pasted." rather than throwing.
            m_report = report ?? new PropertyPanelManager.PasteReport();
            Text = "Properties Paste — Report";
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 480);
            MinimumSize = new Size(480, 320);

            DialogTheme theme = DialogTheme.Get(AddInServer.InventorApp);
            BackColor = theme.FormBackground;
            ForeColor = theme.ContentForeground;

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(12)
            };
            // The text row takes all leftover height and the button row only its auto size, so
            // resizing grows the report and never the button strip.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            RichTextBox rtb = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = theme.ContentBackground,
                ForeColor = theme.ContentForeground,
                Font = new Font("Segoe UI", 9f),
                DetectUrls = false,
                WordWrap = true,
                Margin = new Padding(0, 0, 0, 10)
            };

            // The text is filled before the box is added to the layout, so all formatting is done
            // while the control is still detached.
            PopulateText(rtb);
            layout.Controls.Add(rtb, 0, 0);

            FlowLayoutPanel buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true
            };

            Button closeBtn = new Button
            {
                Text = "Close",
                DialogResult = DialogResult.OK,
                AutoSize = true,
                Padding = new Padding(8, 2, 8, 2),
                ForeColor = theme.ButtonForeground,
                BackColor = theme.ButtonBackground
            };
            // Flat style is only set in dark mode, where the system button border would clash with
            // the themed colours.
            if (theme.IsDarkMode)
            {
                closeBtn.FlatStyle = FlatStyle.Flat;
                closeBtn.FlatAppearance.BorderColor = theme.ButtonBorder;
            }
            buttonPanel.Controls.Add(closeBtn);

            layout.Controls.Add(buttonPanel, 0, 1);

            Controls.Add(layout);
            // Close is both accept and cancel, so Enter and Esc both dismiss the dialog with OK.
            AcceptButton = closeBtn;
            CancelButton = closeBtn;
        }

        private void PopulateText(RichTextBox rtb)
        {
            rtb.SuspendLayout();

            // Returns early only when all five lists are empty; if any single list has entries,
            // that section is printed.
            if (m_report.Written.Count == 0
                && m_report.SkippedCategory.Count == 0
                && m_report.SkippedReadOnly.Count == 0
                && m_report.Blocked.Count == 0
                && m_report.Errors.Count == 0)
            {
                rtb.AppendText("No properties were pasted.");
                rtb.ResumeLayout();
                return;
            }

            if (m_report.Written.Count > 0)
            {
                AppendHeader(rtb, "Written");
                // Groups on the pair of name and value, so one property pasted with two different
                // values gives two bullet lines.
                var byPropertyValue = m_report.Written
                    .GroupBy(w => (w.PropertyDisplayName, w.Value))
                    .OrderBy(g => g.Key.PropertyDisplayName, StringComparer.OrdinalIgnoreCase);
                foreach (var propGroup in byPropertyValue)
                {
                    // Each line reads like "  • Part Number → a.ipt, b.ipt", with file
                    // names in bold.
                    rtb.AppendText($"  • {propGroup.Key.PropertyDisplayName} ({propGroup.Key.Value}) → ");
                    bool firstFile = true;
                    // Files are sorted case-insensitively, so the order does not depend on the
                    // order of the paste.
                    foreach (PropertyPanelManager.PasteWriteEntry entry in propGroup.OrderBy(g => g.FileName, StringComparer.OrdinalIgnoreCase))
                    {
                        if (!firstFile)
                        {
                            rtb.AppendText(", ");
                        }
                        AppendBold(rtb, entry.FileName);
                        firstFile = false;
                    }
                    rtb.AppendText(Environment.NewLine);
                }
                rtb.AppendText(Environment.NewLine);
            }

            // Skip sections print nothing when their list is empty, so headings only show for
            // outcomes that happened.
            AppendSkipSection(rtb, "Skipped (not in target category)", m_report.SkippedCategory);
            AppendSkipSection(rtb, "Skipped (read-only on target)", m_report.SkippedReadOnly);

            if (m_report.Blocked.Count > 0)
            {
                AppendHeader(rtb, "Blocked (mandatory / property rule)");
                // Blocked and error entries stay in report order and are not grouped, because each
                // carries its own description or message.
                foreach (PropertyPanelManager.PasteBlockedEntry entry in m_report.Blocked)
                {
                    rtb.AppendText("  • " + entry.PropertyDisplayName + " on ");
                    AppendBold(rtb, entry.FileName);
                    rtb.AppendText(": " + entry.Description + Environment.NewLine);
                }
                rtb.AppendText(Environment.NewLine);
            }

            if (m_report.Errors.Count > 0)
            {
                AppendHeader(rtb, "Errors");
                foreach (PropertyPanelManager.PasteErrorEntry entry in m_report.Errors)
                {
                    rtb.AppendText("  • " + entry.PropertyDisplayName + " on ");
                    AppendBold(rtb, entry.FileName);
                    rtb.AppendText(": " + entry.Message + Environment.NewLine);
                }
            }

            // Puts the caret at the start so the dialog opens scrolled to the top instead of at
            // the last appended text.
            rtb.SelectionStart = 0;
            rtb.SelectionLength = 0;
            rtb.ResumeLayout();
        }

        private static void AppendSkipSection(RichTextBox rtb, string heading, List<PropertyPanelManager.PasteSkipEntry> entries)
        {
            if (entries.Count == 0)
            {
                return;
            }

            AppendHeader(rtb, heading);
            // The grouping key is case-sensitive, but the sort is not, so names differing only in
            // case stay as separate adjacent lines.
            var byProp = entries
                .GroupBy(e => e.PropertyDisplayName)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

            foreach (var propGroup in byProp)
            {
                rtb.AppendText("  • " + propGroup.Key + " → ");
                bool firstFile = true;
                foreach (PropertyPanelManager.PasteSkipEntry entry in propGroup.OrderBy(g => g.FileName, StringComparer.OrdinalIgnoreCase))
                {
                    if (!firstFile)
                    {
                        rtb.AppendText(", ");
                    }
                    AppendBold(rtb, entry.FileName);
                    firstFile = false;
                }
                rtb.AppendText(Environment.NewLine);
            }
            rtb.AppendText(Environment.NewLine);
        }

        private static void AppendHeader(RichTextBox rtb, string text)
        {
            // The start offset is taken before appending, so the selection covers only the new
            // text. The newline is left out of the styled range.
            int start = rtb.TextLength;
            rtb.AppendText(text + Environment.NewLine);
            rtb.Select(start, text.Length);
            // The bold font is not disposed: not every SelectionFont setter copies the font (Mono's
            // keeps drawing with it), so it lives as long as the dialog.
            Font boldFont = new Font(rtb.Font, FontStyle.Bold | FontStyle.Underline);
            {
                rtb.SelectionFont = boldFont;
                // Collapsing to the end and restoring the base font stops later AppendText calls
                // from inheriting bold.
                rtb.Select(rtb.TextLength, 0);
                rtb.SelectionFont = rtb.Font;
            }
        }

        private static void AppendBold(RichTextBox rtb, string text)
        {
            int start = rtb.TextLength;
            rtb.AppendText(text);
            rtb.Select(start, text.Length);
            Font boldFont = new Font(rtb.Font, FontStyle.Bold);
            {
                rtb.SelectionFont = boldFont;
                rtb.Select(rtb.TextLength, 0);
                rtb.SelectionFont = rtb.Font;
            }
        }
    }
    private sealed record PropertyTargetContext(Document? Document, string? DisplayName, bool CanEdit, string? TargetKey, ModelStateInfo? ModelStateInfo,
        bool IsVirtual = false, object? VirtualDefinition = null);

    /// <summary>
    /// Multi-select summary for the property panel.
    /// </summary>
    private sealed record MultiSelectInfo(IReadOnlyList<Document> Documents, string SummaryLabel, IReadOnlyList<string> FileNames, IReadOnlyList<object?>? VirtualDefinitions = null, IReadOnlyList<int>? OccurrenceCounts = null);

    private class AxHostConverter : AxHost
    {
        /// <summary>
        /// The constructor is private; the subclass only exists to reach the protected static
        /// GetPictureFromIPicture.
        /// </summary>
        private AxHostConverter() : base(string.Empty) { }

        /// <summary>
        /// Turns a COM IPicture, such as an Inventor icon, into a System.Drawing Image.
        /// </summary>
        public static Image Convert(object ipic)
        {
            return AxHost.GetPictureFromIPicture(ipic);
        }
    }

    private sealed partial record MultiSelectReadTiming(long TotalMs, long DocumentReadMs, long MergeMs);
}
