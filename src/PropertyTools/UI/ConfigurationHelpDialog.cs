/*
 * Shows help text as rendered markdown in a read-only, themed RichTextBox, with a single Close
 * button. The constructor builds the layout, applies the given PanelColors and renders the
 * markdown. When the dialog is shown, the caret returns to the start and focus moves to Close.
 * ReadHelpText loads a named file from a Resources folder. It checks next to the application base
 * directory first and then next to the assembly. If neither file exists it returns an explanatory
 * message, which can be passed in as the markdown like any other text.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;


using Point = System.Drawing.Point;
using static PropertyTools.Utilities.MarkdownRenderer;
namespace PropertyTools.UI
{
    using Utilities;

    internal sealed class ConfigurationHelpDialog : Form
    {
        private readonly PanelColors m_colors;
        private readonly RichTextBox m_helpTextBox = new();
        private readonly Button m_closeButton = new();

        internal ConfigurationHelpDialog(string title, string markdown, PanelColors colors)
        {
            m_colors = colors;
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(720, 520);
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;

            m_helpTextBox.Dock = DockStyle.Fill;
            m_helpTextBox.ReadOnly = true;
            m_helpTextBox.BorderStyle = BorderStyle.FixedSingle;
            m_helpTextBox.HideSelection = true;
            m_helpTextBox.Margin = Padding.Empty;
            m_helpTextBox.BackColor = m_colors.TextBoxBackground;
            m_helpTextBox.ForeColor = m_colors.TextBoxForeground;

            m_closeButton.Text = "Close";
            m_closeButton.AutoSize = true;
            // When the form is opened with ShowDialog, clicking a button with a DialogResult sets
            // that result and closes the form.
            m_closeButton.DialogResult = DialogResult.OK;
            m_closeButton.Anchor = AnchorStyles.Right;
            m_closeButton.Margin = Padding.Empty;
            ApplyThemeToButton(m_closeButton);

            var footerPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Height = 42,
                Padding = new Padding(12, 6, 12, 6)
            };
            footerPanel.Controls.Add(m_closeButton);

            // WinForms docks controls from the back of the z-order, so adding the fill box before
            // the bottom footer lets the footer claim its strip first and the text box fill the
            // rest.
            Controls.Add(m_helpTextBox);
            Controls.Add(footerPanel);
            // Both Enter and Escape press Close, so either key dismisses the dialog.
            AcceptButton = m_closeButton;
            CancelButton = m_closeButton;
            BackColor = m_colors.Background;
            ForeColor = m_colors.ForegroundText;

            AppendMarkdownContent(markdown);
            Shown += HelpDialog_Shown;
        }

        internal static string ReadHelpText(string helpFileName)
        {
            string helpPath = Path.Combine(AppContext.BaseDirectory, "Resources", helpFileName);
            // If GetDirectoryName returns null, the assembly lookup falls back to the base
            // directory.
            string assemblyPath = Path.Combine(Path.GetDirectoryName(typeof(ConfigurationHelpDialog).Assembly.Location) ?? AppContext.BaseDirectory, "Resources", helpFileName);
            // When both files exist, the copy under the base directory wins.
            string resolvedPath = File.Exists(helpPath) ? helpPath : assemblyPath;
            if (!File.Exists(resolvedPath))
            {
                // A missing file is reported as the help text itself, naming both checked paths,
                // rather than raising an exception.
                return $"No help file found for this tab.\r\n\r\nExpected file:\r\n{helpPath}\r\n\r\nAlso checked:\r\n{assemblyPath}";
            }

            return File.ReadAllText(resolvedPath);
        }

        private void HelpDialog_Shown(object? sender, EventArgs e)
        {
            // Clears any selection left by rendering, so no text appears highlighted when the
            // window first opens.
            m_helpTextBox.SelectionStart = 0;
            m_helpTextBox.SelectionLength = 0;
            // With focus on Close, pressing Enter or Space closes the dialog at once.
            m_closeButton.Focus();
        }

        private void ApplyThemeToButton(Button button)
        {
            button.BackColor = m_colors.ButtonBackground;
            button.ForeColor = m_colors.ButtonForeground;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = m_colors.ButtonBorder;
            button.FlatAppearance.MouseOverBackColor = m_colors.ButtonHoverBackground;
            button.FlatAppearance.MouseDownBackColor = m_colors.ButtonPressedBackground;
        }

        private void AppendMarkdownContent(string markdown)
        {
            // Null, empty or whitespace-only markdown leaves the box blank.
            if (string.IsNullOrWhiteSpace(markdown)) return;
            var bg = m_colors.TextBoxBackground;
            var fg = m_colors.TextBoxForeground;
            // Brightness below 0.5 counts as a dark background and gets a light blue link colour.
            // A white background, with brightness 1.0, gets the darker blue instead.
            Color linkColor = bg.GetBrightness() < 0.5f
                ? Color.FromArgb(140, 190, 255)
                : Color.FromArgb(0, 102, 204);

            var palette = new MarkdownPalette(bg, fg, m_colors.Background, linkColor);
            MarkdownRenderer.Render(m_helpTextBox, markdown, palette);
            // Puts the caret back at the start after rendering.
            m_helpTextBox.Select(0, 0);
        }
    }
}
