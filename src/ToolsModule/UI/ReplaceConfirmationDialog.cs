/*
 * Shows a confirmation form stating how many occurrences of one file will be replaced by another,
 * and reports the choice through DialogResult. The constructor checks both names, fixes the client
 * size and resolves the Inventor theme before BuildUi, whose layout is computed from ClientSize.
 * Escape, the Cancel button and CancelButton all end in DialogResult.Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Inventor;
using Application = Inventor.Application;
using Point = System.Drawing.Point;

namespace ToolsModule.UI;

/// <summary>Confirmation dialog for Replace with selected — counts occurrences to replace.</summary>
internal sealed class ReplaceConfirmationDialog : Form
{
    internal ReplaceConfirmationDialog(int occurrenceCount, string targetFileName, string sourceFileName,
        Application invApp)
    {
        // Null or whitespace-only names throw before any control is built; occurrenceCount is not
        // range-checked.
        ArgumentException.ThrowIfNullOrWhiteSpace(targetFileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFileName);

        Text = "Confirm replacement";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = false; MaximizeBox = false;
        // Must come before BuildUi: labels are ClientSize.Width - 32 wide (548 here), and buttons
        // are placed relative to the right and bottom edges of this size.
        ClientSize = new Size(580, 240);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        // Lets OnKeyDown see keys before the focused control does, so Escape cancels even while a
        // button has focus.
        KeyPreview = true;

        var theme = DialogTheme.Get(invApp);
        BackColor = theme.FormBackground;
        ForeColor = theme.ContentForeground;

        BuildUi(occurrenceCount, targetFileName, sourceFileName, theme);
        KeyDown += OnKeyDown;
    }

    private void BuildUi(int occurrenceCount, string targetFileName, string sourceFileName, DialogTheme theme)
    {
        var lblHeader = new Label { Text = "Replace with selected - Summary", Location = new Point(16, 20),
            AutoSize = true, ForeColor = theme.SectionHeaderForeground, Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold) };

        // A count of exactly 1 gets the singular sentence; any other value, including 0, produces
        // "All N occurrences".
        string message = occurrenceCount == 1
            ? $"1 occurrence of '{targetFileName}' will be replaced by '{sourceFileName}'."
            : $"All {occurrenceCount} occurrences of '{targetFileName}' will be replaced by '{sourceFileName}'.";
        var lblInfo = new Label { Text = message, Location = new Point(16, 60),
            Size = new Size(ClientSize.Width - 32, 60), ForeColor = theme.ContentForeground,
            AutoEllipsis = false };

        var lblNote = new Label { Text = "Note: Constraints may not work correctly after the replacement.",
            Location = new Point(16, 130), Size = new Size(ClientSize.Width - 32, 40),
            ForeColor = theme.ErrorForeground, Font = new Font(SystemFonts.DefaultFont, FontStyle.Italic),
            AutoEllipsis = false };

        const int btnW = 92, btnH = 28;
        // At 580×240, OK sits at (366, 196) and ends at x 458; Cancel starts at 466 and, at width
        // 98, ends at 564, leaving a 16-pixel right margin that matches the labels' left inset.
        var btnOk = CreateButton("OK", ClientSize.Width - 214, ClientSize.Height - 44, btnW, btnH, theme);
        btnOk.DialogResult = DialogResult.OK;
        btnOk.AccessibleName = "Confirm and replace";
        btnOk.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };

        var btnCancel = CreateButton("Cancel", ClientSize.Width - 114, ClientSize.Height - 44, 98, btnH, theme);
        btnCancel.DialogResult = DialogResult.Cancel;
        btnCancel.AccessibleName = "Cancel";
        btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        AcceptButton = btnOk;
        CancelButton = btnCancel;

        Controls.AddRange(new Control[] { lblHeader, lblInfo, lblNote, btnOk, btnCancel });
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
    }

    private static Button CreateButton(string text, int left, int top, int width, int height, DialogTheme theme)
    {
        var button = new Button { Text = text, Location = new Point(left, top), Size = new Size(width, height),
            FlatStyle = FlatStyle.Flat, BackColor = theme.ButtonBackground, ForeColor = theme.ButtonForeground };
        button.FlatAppearance.BorderColor = theme.ButtonBorder;
        return button;
    }
}
