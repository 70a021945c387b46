/*
 * Shows a modal, themed dialog that lists property-rule violations and reports whether the user
 * both ticked the override box and pressed the action button. TryShow builds the dialog, shows it
 * modally and disposes it. The constructor lays out a single-column table: message, caption,
 * scrolling violation list, override checkbox and button row. The action button stays disabled
 * until the checkbox is ticked. OnFormClosing copies the checkbox state into OverrideConfirmed
 * only on an OK close, so any other close leaves it false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    // Themed confirmation, raised when an edit would leave properties that do not meet
    // the mandatory/property rule. The user must consciously tick "Override rule" and
    // then press the action button.
    internal sealed class MandatoryRelaxDialog : Form
    {
        private readonly CheckBox m_overrideCheckBox;
        private readonly Button m_okButton;

        /// <summary>
        /// Stays false unless the form closes with DialogResult.OK; TryShow reads it after
        /// ShowDialog returns.
        /// </summary>
        internal bool OverrideConfirmed { get; private set; }

        /// <summary>
        /// Returns true only when the dialog closed with OK and the override was confirmed; Cancel,
        /// Escape or the close box all give false. Null violations become an empty list. A null
        /// scope label becomes empty, which the constructor then replaces with "the target". A null
        /// owner shows the dialog without a parent window.
        /// </summary>
        internal static bool TryShow(IWin32Window owner, IReadOnlyList<string> violations, string scopeLabel, string actionLabel = "Apply", string valueNoun = "edited values")
        {
            using var dialog = new MandatoryRelaxDialog(violations ?? Array.Empty<string>(), scopeLabel ?? string.Empty, actionLabel, valueNoun);
            var result = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
            return result == DialogResult.OK && dialog.OverrideConfirmed;
        }

        private MandatoryRelaxDialog(IReadOnlyList<string> violations, string scopeLabel, string actionLabel, string valueNoun)
        {
            ArgumentNullException.ThrowIfNull(violations);

            // Blank labels fall back to the same defaults as TryShow's optional parameters, so an
            // explicit null or whitespace argument still yields "Apply" and "edited values".
            var action = string.IsNullOrWhiteSpace(actionLabel) ? "Apply" : actionLabel;
            var noun = string.IsNullOrWhiteSpace(valueNoun) ? "edited values" : valueNoun;
            Text = $"{action} — property rule override";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(470, 320);
            MinimumSize = new Size(360, 240);

            // Every control below takes its colours from this one theme object, read from the host
            // application's current theme.
            var theme = DialogTheme.Get(AddInServer.InventorApp);
            BackColor = theme.FormBackground;
            ForeColor = theme.ContentForeground;
            TrySetDialogIcon(theme);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(14),
                BackColor = theme.FormBackground,
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Only the violation list row is percentage-sized, so it takes whatever height the
            // auto-sized rows leave and scrolls when the list is longer.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var scope = string.IsNullOrWhiteSpace(scopeLabel) ? "the target" : scopeLabel;
            var blocked = new Label
            {
                Text = action + " is blocked because " + scope + " has one or more properties that do not meet the mandatory/property rule.",
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                ForeColor = theme.ContentForeground,
                Margin = new Padding(0, 0, 0, 10),
            };
            layout.Controls.Add(blocked, 0, 0);

            var listCaption = new Label
            {
                Text = "Non-compliant properties:",
                AutoSize = true,
                ForeColor = theme.SectionHeaderForeground,
                Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 4),
            };
            layout.Controls.Add(listCaption, 0, 1);

            var violationsPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = theme.ContentBackground,
                Margin = new Padding(0, 0, 0, 12),
            };
            // Panel has no layout of its own, so each label is placed by hand at a running
            // vertical offset. The offset advances by the label's preferred height plus 4, e.g. a
            // first label at 0 with preferred height 15 puts the next at 19.
            int linePos = 0;
            foreach (var text in violations)
            {
                var line = new Label
                {
                    Text = text,
                    AutoSize = true,
                    MaximumSize = new Size(420, 0),
                    ForeColor = theme.ErrorForeground,
                    BackColor = theme.ContentBackground,
                    Margin = new Padding(4, 2, 4, 2),
                    Location = new Point(4, linePos),
                };
                violationsPanel.Controls.Add(line);
                linePos += line.PreferredHeight + 4;
            }
            layout.Controls.Add(violationsPanel, 0, 2);

            m_overrideCheckBox = new CheckBox
            {
                Text = "Override rule and apply the " + noun,
                AutoSize = true,
                ForeColor = theme.ContentForeground,
                BackColor = theme.FormBackground,
                Margin = new Padding(0, 0, 0, 10),
            };
            // Toggling the checkbox is the only thing that enables or disables the action button.
            m_overrideCheckBox.CheckedChanged += (_, _) => UpdateOkState();
            layout.Controls.Add(m_overrideCheckBox, 0, 3);

            var buttonRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Margin = new Padding(0),
                BackColor = theme.FormBackground,
            };
            var cancelButton = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                AutoSize = true,
                Padding = new Padding(8, 2, 8, 2),
                ForeColor = theme.ButtonForeground,
                BackColor = theme.ButtonBackground,
            };
            m_okButton = new Button
            {
                Text = action,
                DialogResult = DialogResult.OK,
                AutoSize = true,
                Padding = new Padding(8, 2, 8, 2),
                ForeColor = theme.ButtonForeground,
                BackColor = theme.ButtonBackground,
            };
            // Border colour only takes effect on flat-styled buttons, so dark mode switches both
            // buttons to flat.
            if (theme.IsDarkMode)
            {
                m_okButton.FlatStyle = FlatStyle.Flat;
                m_okButton.FlatAppearance.BorderColor = theme.ButtonBorder;
                cancelButton.FlatStyle = FlatStyle.Flat;
                cancelButton.FlatAppearance.BorderColor = theme.ButtonBorder;
            }
            buttonRow.Controls.Add(cancelButton);
            buttonRow.Controls.Add(m_okButton);
            layout.Controls.Add(buttonRow, 0, 4);

            Controls.Add(layout);
            // Enter and Escape map to the action and Cancel buttons. Each button also carries its
            // own DialogResult, which closes the modal form when it is clicked.
            AcceptButton = m_okButton;
            CancelButton = cancelButton;

            // Called here so the action button starts disabled, matching the unticked checkbox.
            UpdateOkState();
        }

        private void UpdateOkState()
        {
            m_okButton.Enabled = m_overrideCheckBox.Checked;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);

            // Capture the confirmation before the dialog result is finalised.
            if (DialogResult == DialogResult.OK)
            {
                // A close with any other result never sets the flag, so it keeps its initial
                // false.
                OverrideConfirmed = m_overrideCheckBox.Checked;
            }
        }

        /// <summary>
        /// Sets the title-bar icon from an embedded image, recoloured to light grey on dark themes
        /// or dark grey on light ones. A missing resource or any exception leaves the default form
        /// icon.
        /// </summary>
        private void TrySetDialogIcon(DialogTheme theme)
        {
            try
            {
                using var source = ThemeImageHelper.LoadResourceBitmap("PropertyPaste.png");
                if (source is null)
                {
                    return;
                }

                var tint = theme.IsDarkMode ? Color.FromArgb(220, 220, 220) : Color.FromArgb(60, 60, 60);
                using var themedBitmap = ThemeImageHelper.CreateThemedBitmap(source, 16, tint, false);
                var handle = themedBitmap.GetHicon();
                Icon = Icon.FromHandle(handle);
            }
            catch
            {
                // Icon loading is best-effort
            }
        }
    }
}
