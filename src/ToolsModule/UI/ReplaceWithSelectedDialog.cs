/*
 * A Windows Forms dialog hosted in Inventor that lets the user pick a target first-level
 * occurrence and a source occurrence in the active assembly, then replaces the target, or every
 * first-level occurrence of the target's file, with the source's file through
 * ReplaceWithSelectedService. Each pick minimizes the dialog and blocks in the service's pick
 * call, while a thread-pool timer polls Escape and Space and posts StopActiveCommand back to the
 * UI thread to end the pick. Escape also closes the dialog when the pick returns without a
 * selection. The two occurrence fields hold the dialog's state. Changes to the target or the
 * checkbox re-run UpdateHighlight and UpdateStatus so the highlight set and status text stay in
 * step. Replace re-validates both picks, asks for confirmation, sends one request and closes with
 * OK, and the highlight is cleared when the form closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Inventor;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;

namespace ToolsModule.UI;

/// <summary>
/// Sealed form that owns the pick and replace workflow for one assembly document; all Inventor work
/// is delegated to ReplaceWithSelectedService.
/// </summary>
internal sealed class ReplaceWithSelectedDialog : Form
{
    private readonly Inventor.Application _invApp;
    private readonly AssemblyDocument _assemblyDocument;
    /// <summary>
    /// Log sink; the constructor substitutes a no-op delegate for null, so it is never null.
    /// </summary>
    private readonly Action<string> _log;
    private readonly TextBox _targetFileTextBox = new TextBox();
    private readonly TextBox _sourceFileTextBox = new TextBox();
    private readonly CheckBox _replaceAllOccurrencesCheckBox = new CheckBox();
    private readonly Label _statusLabel = new Label();
    /// <summary>
    /// One shared tooltip serves the pick buttons and the two file boxes; the file boxes' tooltips
    /// are replaced with the full path on each pick.
    /// </summary>
    private readonly ToolTip _toolTip = new ToolTip();

    private const int VK_SPACE = 0x20; // Space key virtual key code
    private const int VK_ESCAPE = 0x1B; // Escape key virtual key code
    
    /// <summary>
    /// Win32 call whose returned short has its high-order bit (0x8000) set while the key is
    /// physically down, regardless of which window has focus, so it works while the dialog is
    /// minimized during a pick.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Indicates whether a pick operation is currently in progress.
    /// </summary>
    internal bool IsPickInProgress => _isPickInProgress;

    /// <summary>
    /// Picked occurrences; both stay null until chosen, and every method that uses them checks for
    /// null first.
    /// </summary>
    private ComponentOccurrence? _targetOccurrence;
    private ComponentOccurrence? _sourceOccurrence;
    /// <summary>
    /// Highlight set currently shown in the assembly; ClearHighlight clears it and sets it back to
    /// null before any new set is made.
    /// </summary>
    private Inventor.HighlightSet? _highlightSet;
    private bool _isPickInProgress;
    /// <summary>
    /// Exists only for the duration of a pick; created at the start of RunPickTarget or
    /// RunPickSource and disposed in their finally blocks.
    /// </summary>
    private System.Threading.Timer? _keyMonitor;
    /// <summary>
    /// Volatile because the timer thread writes it and the UI thread reads it after the pick call
    /// returns; it tells a Space abort, which keeps the dialog, apart from an Escape abort, which
    /// closes it.
    /// </summary>
    private volatile bool _escapeDetectedDuringPick;
    
    /// <summary>
    /// Flag indicating key polling detected abort key (Escape/Space) and requested
    /// the dialog to abort the active Inventor pick command.
    /// </summary>
    private volatile bool _abortRequested;

    /// <summary>
    /// Validates the application and document, then builds the controls before LoadInitialTarget,
    /// because loading a preselected target writes to the text boxes and status label. Event
    /// handlers are attached last.
    /// </summary>
    internal ReplaceWithSelectedDialog(
        Inventor.Application invApp,
        AssemblyDocument assemblyDocument,
        Action<string>? log)
    {
        _invApp = invApp ?? throw new ArgumentNullException(nameof(invApp));
        _assemblyDocument = assemblyDocument ?? throw new ArgumentNullException(nameof(assemblyDocument));
        _log = log ?? (_ => { });

        Text = "Replace selected";
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        MaximizeBox = true;
        ClientSize = new Size(760, 330);
        MinimumSize = new Size(560, 280);
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;

        var theme = DialogTheme.Get(_invApp);
        BackColor = theme.FormBackground;
        ForeColor = theme.ContentForeground;
        TrySetDialogIcon("ReplaceSelected.png", theme);

        BuildUi(theme);
        LoadInitialTarget();

        Shown += OnShown;
        KeyDown += OnKeyDown;
        FormClosing += OnFormClosing;
        FormClosed += OnFormClosed;
    }

    private void BuildUi(DialogTheme theme)
    {
        const int labelWidth = 120;
        // Leaves room for the 34-pixel pick button, a 6-pixel gap and a 16-pixel right margin; at
        // the initial 760-pixel width this gives 760 - 120 - 34 - 6 - 16 = 584, so the box spans
        // 120 to 704 and the button 710 to 744.
        var textBoxWidth = ClientSize.Width - labelWidth - 34 - 6 - 16;

        // Short show delay and long display time so the full file paths in the read-only boxes can
        // be read on hover.
        _toolTip.AutomaticDelay = 200;
        _toolTip.ReshowDelay = 100;
        _toolTip.AutoPopDelay = 12000;
        _toolTip.ShowAlways = true;

        var descriptionLabel = new Label
        {
            Text = "Replace all occurrences of a target component with a source component.",
            Location = new Point(16, 12),
            AutoSize = true,
            ForeColor = theme.SectionHeaderForeground,
            Font = new Font(SystemFonts.DefaultFont, FontStyle.Bold)
        };

        // Placed from the bottom-right corner: at 760×330 it sits at (508, 286), ending at 638,
        // with Cancel at 646 to 744; the anchors keep both pinned to that corner when the form is
        // resized.
        var replaceButton = CreateButton("Replace selected", ClientSize.Width - 252, ClientSize.Height - 44, 130, 28, theme);
        replaceButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        // None keeps the form open when the button is pressed; OkButton_Click sets OK and closes
        // only after a successful replace, so validation failures leave the dialog up.
        replaceButton.DialogResult = DialogResult.None;
        replaceButton.AccessibleName = "Replace selected";
        replaceButton.AccessibleDescription = "Replaces selected target occurrence(s) with the selected source component.";
        replaceButton.Click += OkButton_Click;

        var cancelButton = CreateButton("Cancel", ClientSize.Width - 114, ClientSize.Height - 44, 98, 28, theme);
        cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        cancelButton.DialogResult = DialogResult.Cancel;
        cancelButton.AccessibleName = "Cancel";
        cancelButton.Click += (_, _) => Close();

        // Enter triggers the replace button's click handler, and Escape is routed to Cancel as
        // well as to OnKeyDown.
        AcceptButton = replaceButton;
        CancelButton = cancelButton;

        var targetTop = 44;
        var targetFileLabel = CreateLabel("Target file:", 16, targetTop + 4, theme);
        ConfigureTextBox(_targetFileTextBox, labelWidth, targetTop, textBoxWidth, theme);
        _targetFileTextBox.ReadOnly = true;
        _targetFileTextBox.AccessibleName = "Target file";
        _targetFileTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        // Same x as the computed text box end plus the 6-pixel gap; both pick buttons reuse the
        // Target.png image.
        var pickTargetButton = CreateButton(string.Empty, labelWidth + textBoxWidth + 6, targetTop - 1, 34, 25, theme);
        pickTargetButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        ConfigureImageButton(pickTargetButton, "Target.png", theme);
        pickTargetButton.AccessibleName = "Pick target component";
        pickTargetButton.AccessibleDescription = "Select the target component (to be replaced) from the active assembly.";
        pickTargetButton.Click += PickTargetButton_Click;
        _toolTip.SetToolTip(pickTargetButton, "Pick target component (to be replaced)");

        var sourceTop = targetTop + 34;
        var sourceFileLabel = CreateLabel("Source file:", 16, sourceTop + 4, theme);
        ConfigureTextBox(_sourceFileTextBox, labelWidth, sourceTop, textBoxWidth, theme);
        _sourceFileTextBox.ReadOnly = true;
        _sourceFileTextBox.AccessibleName = "Source file";
        _sourceFileTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        var pickSourceButton = CreateButton(string.Empty, labelWidth + textBoxWidth + 6, sourceTop - 1, 34, 25, theme);
        pickSourceButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        ConfigureImageButton(pickSourceButton, "Target.png", theme);
        pickSourceButton.AccessibleName = "Pick source component";
        pickSourceButton.AccessibleDescription = "Select the source component (replacement) from the active assembly.";
        pickSourceButton.Click += PickSourceButton_Click;
        _toolTip.SetToolTip(pickSourceButton, "Pick source component (replacement)");

        var checkboxTop = sourceTop + 34;
        _replaceAllOccurrencesCheckBox.Text = "Replace all occurrences";
        _replaceAllOccurrencesCheckBox.Location = new Point(labelWidth, checkboxTop);
        _replaceAllOccurrencesCheckBox.AutoSize = true;
        _replaceAllOccurrencesCheckBox.Checked = false;
        _replaceAllOccurrencesCheckBox.BackColor = theme.FormBackground;
        _replaceAllOccurrencesCheckBox.ForeColor = theme.ContentForeground;
        _replaceAllOccurrencesCheckBox.AccessibleName = "Replace all occurrences";
        _replaceAllOccurrencesCheckBox.AccessibleDescription = "Replace all first-level occurrences in the active assembly that reference the target file.";
        // Toggling the scope changes both which occurrences are highlighted and the count shown in
        // the status text.
        _replaceAllOccurrencesCheckBox.CheckedChanged += (_, _) =>
        {
            UpdateHighlight();
            UpdateStatus();
        };

        var statusTop = checkboxTop + 28;
        _statusLabel.Location = new Point(16, statusTop);
        // With statusTop at 44 + 34 + 34 + 28 = 140, the label is 728×138 at the initial size,
        // stopping 52 pixels above the bottom edge so it clears the buttons; AutoEllipsis off lets
        // the two-line message wrap.
        _statusLabel.Size = new Size(ClientSize.Width - 32, ClientSize.Height - statusTop - 52);
        _statusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _statusLabel.ForeColor = theme.ContentForeground;
        _statusLabel.AutoEllipsis = false;
        _statusLabel.Font = new Font(SystemFonts.DefaultFont, FontStyle.Italic);

        Controls.AddRange(new Control[]
        {
            descriptionLabel,
            targetFileLabel, _targetFileTextBox, pickTargetButton,
            sourceFileLabel, _sourceFileTextBox, pickSourceButton,
            _replaceAllOccurrencesCheckBox,
            _statusLabel,
            replaceButton, cancelButton
        });
        // Right-click Cancel gives another way to close with Cancel.
        ContextMenuStrip = new ContextMenuStrip();
        ContextMenuStrip.Items.Add("Cancel", null, (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        });
    }

    private void LoadInitialTarget()
    {
        // Uses a first-level occurrence already selected in the assembly when there is one;
        // otherwise the prompt text stays and OnShown starts a target pick.
        var occurrence = ReplaceWithSelectedService.TryGetPreselectedFirstLevelOccurrence(_assemblyDocument);
        if (occurrence != null)
        {
            SetTargetOccurrence(occurrence);
            return;
        }

        _statusLabel.Text = "Select a target component (to be replaced) to continue.";
    }

    private void SetTargetOccurrence(ComponentOccurrence occurrence)
    {
        // Only the target is also selected in the document; the source is just stored and shown.
        _targetOccurrence = occurrence ?? throw new ArgumentNullException(nameof(occurrence));
        ReplaceWithSelectedService.SelectOccurrence(_assemblyDocument, _targetOccurrence);

        var targetFileName = ReplaceWithSelectedService.GetOccurrenceFileName(_targetOccurrence);
        _targetFileTextBox.Text = targetFileName;
        _toolTip.SetToolTip(_targetFileTextBox, targetFileName);

        // Highlight must be refreshed before the status, as the status reads the same target and
        // checkbox state.
        UpdateHighlight();
        UpdateStatus();
    }

    private void SetSourceOccurrence(ComponentOccurrence occurrence)
    {
        _sourceOccurrence = occurrence ?? throw new ArgumentNullException(nameof(occurrence));
        var sourceFileName = ReplaceWithSelectedService.GetOccurrenceFileName(_sourceOccurrence);
        _sourceFileTextBox.Text = sourceFileName;
        _toolTip.SetToolTip(_sourceFileTextBox, sourceFileName);

        // No highlight refresh here because only target occurrences are ever highlighted.
        UpdateStatus();
    }

    private void UpdateHighlight()
    {
        // Clear existing highlight before re-highlighting
        ClearHighlight();

        // The old highlight is already gone, so with no target nothing stays highlighted.
        if (_targetOccurrence == null) return;

        // Checked highlights every first-level occurrence of the target's file; unchecked
        // highlights just the picked one.
        var occurrencesToHighlight = _replaceAllOccurrencesCheckBox.Checked
            ? ReplaceWithSelectedService.FindSameFileFirstLevelOccurrences(_assemblyDocument, _targetOccurrence)
            : new[] { _targetOccurrence };

        _highlightSet = ReplaceWithSelectedService.HighlightOccurrences(_assemblyDocument, occurrencesToHighlight);
    }

    /// <summary>
    /// Recomputes the checkbox availability and the status text from the current target, source and
    /// checkbox state.
    /// </summary>
    private void UpdateStatus()
    {
        if (_targetOccurrence == null)
        {
            _statusLabel.Text = "No target component selected.";
            _replaceAllOccurrencesCheckBox.Enabled = false;
            return;
        }

        var sameFileOccurrences = ReplaceWithSelectedService.FindSameFileFirstLevelOccurrences(_assemblyDocument, _targetOccurrence);
        var targetFileName = Path.GetFileName(ReplaceWithSelectedService.GetOccurrenceFileName(_targetOccurrence));

        bool hasMultipleOccurrences = sameFileOccurrences.Count > 1;
        // The scope choice only matters with two or more occurrences of the target file; with one,
        // the box is disabled and forced unchecked.
        _replaceAllOccurrencesCheckBox.Enabled = hasMultipleOccurrences;

        if (!hasMultipleOccurrences)
        {
            // Unchecking a checked box raises CheckedChanged, which re-enters UpdateHighlight and
            // this method; on re-entry the box is already unchecked, so no further change is
            // raised.
            _replaceAllOccurrencesCheckBox.Checked = false;
        }

        // The count is either the whole same-file count or 1. For example, with 3 matching
        // occurrences, checked gives "All 3 occurrences" and unchecked gives "1 occurrence".
        int occurrencesToReplace = _replaceAllOccurrencesCheckBox.Checked ? sameFileOccurrences.Count : 1;
        string occurrencesText = occurrencesToReplace == 1
            ? "1 occurrence"
            : occurrencesToReplace == sameFileOccurrences.Count
                ? $"All {occurrencesToReplace} occurrences"
                : $"{occurrencesToReplace} occurrences";

        // Without a source the status reports how many matches were found and what will be
        // replaced, then prompts for the source.
        if (_sourceOccurrence == null)
        {
            _statusLabel.Text = $"{sameFileOccurrences.Count} occurrence(s) of '{targetFileName}' found. {occurrencesText} will be replaced.\nSelect a source component (replacement) to continue.";
            return;
        }

        var sourceFileName = Path.GetFileName(ReplaceWithSelectedService.GetOccurrenceFileName(_sourceOccurrence));
        var targetFileNameFull = ReplaceWithSelectedService.GetOccurrenceFileName(_targetOccurrence);
        var sourceFileNameFull = ReplaceWithSelectedService.GetOccurrenceFileName(_sourceOccurrence);

        // Full paths are compared without regard to case, so two occurrences of the same file on
        // disk are rejected even if their path casing differs.
        if (string.Equals(targetFileNameFull, sourceFileNameFull, StringComparison.OrdinalIgnoreCase))
        {
            _statusLabel.Text = "Target and source files must be different.";
            _statusLabel.ForeColor = DialogTheme.Get(_invApp).ErrorForeground;
            return;
        }

        // Restores the normal colour after a previous same-file error.
        _statusLabel.ForeColor = DialogTheme.Get(_invApp).ContentForeground;
        _statusLabel.Text = $"Ready: {occurrencesText} of '{targetFileName}' will be replaced by '{sourceFileName}'.";
    }

    /// <summary>
    /// Runs once the form is first displayed, so the pick starts with the dialog already created
    /// and able to minimize itself.
    /// </summary>
    private void OnShown(object? sender, EventArgs e)
    {
        // If target is not pre-selected, automatically open pick dialog for target
        if (_targetOccurrence == null)
        {
            RunPickTarget();
        }
    }

    private void PickTargetButton_Click(object? sender, EventArgs e)
    {
        RunPickTarget();
    }

    private void PickSourceButton_Click(object? sender, EventArgs e)
    {
        RunPickSource();
    }

    /// <summary>
    /// Resets both abort flags before each pick so that a key press from an earlier pick is not
    /// carried over.
    /// </summary>
    private void RunPickTarget()
    {
        _escapeDetectedDuringPick = false;
        _abortRequested = false;
        _isPickInProgress = true;
        // Minimizes the dialog so the assembly window is free for picking.
        WindowState = FormWindowState.Minimized;

        // Start background key monitor to detect ESC and SPACE key presses
        _keyMonitor = new System.Threading.Timer(MonitorPickKeys, null, 0, 100);

        try
        {
            // Blocks until the user picks, or until the active command is stopped by
            // MonitorPickKeys or otherwise.
            var result = ReplaceWithSelectedService.PickFirstLevelOccurrence(
                _invApp,
                _assemblyDocument,
                "Select target component (to be replaced) - Press SPACE to return to dialog");

            if (result.Status == PickOccurrenceResultStatus.Selected && result.Occurrence != null)
            {
                SetTargetOccurrence(result.Occurrence);
            }
            else if (_escapeDetectedDuringPick)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }
        finally
        {
            // Disposing the timer first stops further polling before the window is restored, even
            // if the pick threw.
            _keyMonitor?.Dispose();
            _keyMonitor = null;
            _isPickInProgress = false;
            WindowState = FormWindowState.Normal;
            Activate();
        }
    }

    /// <summary>
    /// Same sequence as RunPickTarget, but the result is stored as the source, with no document
    /// selection and no highlight change.
    /// </summary>
    private void RunPickSource()
    {
        _escapeDetectedDuringPick = false;
        _abortRequested = false;
        _isPickInProgress = true;
        WindowState = FormWindowState.Minimized;

        // Start background key monitor to detect ESC and SPACE key presses
        _keyMonitor = new System.Threading.Timer(MonitorPickKeys, null, 0, 100);

        try
        {
            var result = ReplaceWithSelectedService.PickFirstLevelOccurrence(
                _invApp,
                _assemblyDocument,
                "Select source component (replacement) - Press SPACE to return to dialog");

            if (result.Status == PickOccurrenceResultStatus.Selected && result.Occurrence != null)
            {
                SetSourceOccurrence(result.Occurrence);
            }
            else if (_escapeDetectedDuringPick)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }
        finally
        {
            _keyMonitor?.Dispose();
            _keyMonitor = null;
            _isPickInProgress = false;
            WindowState = FormWindowState.Normal;
            Activate();
        }
    }

    /// <summary>
    /// Timer callback on a pool thread. The first detected key sets _abortRequested, so the command
    /// stop is posted at most once per pick and later ticks return immediately.
    /// </summary>
    private void MonitorPickKeys(object? state)
    {
        if (_abortRequested)
        {
            return;
        }

        var escapeKeyState = GetAsyncKeyState(VK_ESCAPE);

        // Check if ESC was pressed (high-order bit set)
        if ((escapeKeyState & 0x8000) != 0)
        {
            _abortRequested = true;
            _escapeDetectedDuringPick = true;

            // BeginInvoke queues the stop on the form's UI thread instead of calling Inventor from
            // the pool thread.
            BeginInvoke(new Action(() =>
            {
                try
                {
                    _invApp.CommandManager.StopActiveCommand();
                }
                catch
                {
                    // No active command or not in pick mode
                }
            }));
            return;
        }

        var spaceKeyState = GetAsyncKeyState(VK_SPACE);

        // Check if Space was pressed (high-order bit set)
        if ((spaceKeyState & 0x8000) != 0)
        {
            // Space only aborts the pick; _escapeDetectedDuringPick stays false, so RunPickSource
            // and RunPickTarget keep the dialog open.
            _abortRequested = true;

            BeginInvoke(new Action(() =>
            {
                try
                {
                    _invApp.CommandManager.StopActiveCommand();
                }
                catch
                {
                    // No active command or not in pick mode
                }
            }));
        }
    }

    /// <summary>
    /// Checks are repeated here even though the status already reports them, because the button is
    /// never disabled.
    /// </summary>
    private void OkButton_Click(object? sender, EventArgs e)
    {
        if (_targetOccurrence == null)
        {
            MessageBox.Show(this, "Select a target component first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (_sourceOccurrence == null)
        {
            MessageBox.Show(this, "Select a source component first.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var targetFileName = ReplaceWithSelectedService.GetOccurrenceFileName(_targetOccurrence);
        var sourceFileName = ReplaceWithSelectedService.GetOccurrenceFileName(_sourceOccurrence);

        if (string.Equals(targetFileName, sourceFileName, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "Target and source components must be different.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Looked up again at click time rather than reused from UpdateStatus.
        var sameFileOccurrences = ReplaceWithSelectedService.FindSameFileFirstLevelOccurrences(_assemblyDocument, _targetOccurrence);

        // Both branches expose Count, which feeds the confirmation dialog; the single-item array
        // keeps the request shape the same in either mode.
        var occurrencesToReplace = _replaceAllOccurrencesCheckBox.Checked
            ? sameFileOccurrences
            : new[] { _targetOccurrence };

        var targetFileNameOnly = Path.GetFileName(targetFileName);
        var sourceFileNameOnly = Path.GetFileName(sourceFileName);
        using var confirmDialog = new ReplaceConfirmationDialog(occurrencesToReplace.Count, targetFileNameOnly, sourceFileNameOnly, _invApp);
        // Anything but OK from the confirmation leaves the dialog open with the picks intact.
        if (confirmDialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // The request carries the source's full path, not the source occurrence itself.
            var request = new ReplaceWithSelectedRequest(
                _assemblyDocument,
                occurrencesToReplace,
                sourceFileName);
            ReplaceWithSelectedService.ReplaceWithSelected(request);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            MessageBox.Show(this, $"Could not replace component:\n{ex.Message}", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// KeyPreview makes the form see Escape before its child controls; the cast compares against
    /// the same virtual-key value used for polling.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == (Keys)VK_ESCAPE)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    /// <summary>
    /// Every close other than a successful replace reports Cancel, including closing from the title
    /// bar.
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        DialogResult = DialogResult == DialogResult.OK ? DialogResult.OK : DialogResult.Cancel;
    }

    /// <summary>
    /// Removes the highlight after the form closes so the assembly is not left highlighted.
    /// </summary>
    private void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        ClearHighlight();
    }

    /// <summary>
    /// Clear failures are swallowed, and the field is reset to null either way so a later highlight
    /// starts fresh.
    /// </summary>
    private void ClearHighlight()
    {
        try
        {
            _highlightSet?.Clear();
        }
        catch
        {
            // Ignore errors during cleanup
        }
        _highlightSet = null;
    }

    /// <summary>
    /// Fixed 102×20 size, which fits inside the 120-pixel label column.
    /// </summary>
    private static Label CreateLabel(string text, int left, int top, DialogTheme theme)
    {
        return new Label
        {
            Text = text,
            Location = new Point(left, top),
            Size = new Size(102, 20),
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = theme.ContentForeground
        };
    }

    /// <summary>
    /// Height 23 lines up with the 25-pixel pick buttons placed one pixel higher.
    /// </summary>
    private static void ConfigureTextBox(TextBox textBox, int left, int top, int width, DialogTheme theme)
    {
        textBox.Location = new Point(left, top);
        textBox.Size = new Size(width, 23);
        textBox.BackColor = theme.InputBackground;
        textBox.ForeColor = theme.ContentForeground;
        textBox.BorderStyle = BorderStyle.FixedSingle;
    }

    private static Button CreateButton(string text, int left, int top, int width, int height, DialogTheme theme)
    {
        return new Button
        {
            Text = text,
            Location = new Point(left, top),
            Size = new Size(width, height),
            FlatStyle = FlatStyle.Flat,
            BackColor = theme.ButtonBackground,
            ForeColor = theme.ButtonForeground,
            FlatAppearance = { BorderColor = theme.ButtonBorder }
        };
    }

    /// <summary>
    /// The recoloured bitmap is disposed after GetHicon, so the form icon is built from the icon
    /// handle; any failure, including a missing or unreadable file, leaves the default icon.
    /// </summary>
    private void TrySetDialogIcon(string imageFileName, DialogTheme theme)
    {
        var iconPath = ResolveImagePath(imageFileName);
        if (iconPath == null) return;

        try
        {
            using var original = new Bitmap(iconPath);
            // Light grey on dark themes and dark grey on light themes.
            var iconColor = theme.IsDarkMode
                ? Color.FromArgb(220, 220, 220)
                : Color.FromArgb(60, 60, 60);
            using var recolored = CreateThemedButtonBitmap(original, 16, iconColor);
            var hIcon = recolored.GetHicon();
            Icon = Icon.FromHandle(hIcon);
        }
        catch
        {
            // Icon loading is best-effort; fall back to default
        }
    }

    /// <summary>
    /// Applies a themed button icon (recolored + scaled to 16×16) from
    /// <c>{AppContext.BaseDirectory}/{imageFileName}</c> onto the supplied button.
    /// Leaves Image null if the file is not found.
    /// </summary>
    private static void ConfigureImageButton(Button button, string imageFileName, DialogTheme theme)
    {
        // A missing file leaves the button without an image, so it shows only its empty text.
        var imagePath = ResolveImagePath(imageFileName);
        if (imagePath == null) return;

        // The source bitmap is disposed on return; the recoloured copy is owned by the button.
        using var original = new Bitmap(imagePath);
        var iconColor = theme.IsDarkMode
            ? Color.FromArgb(220, 220, 220)
            : Color.FromArgb(60, 60, 60);
        button.Image = CreateThemedButtonBitmap(original, size: 16, iconColor: iconColor);
        button.ImageAlign = ContentAlignment.MiddleCenter;
    }

    /// <summary>
    /// Tries three locations in order: the application base directory, its Modules\Tools subfolder,
    /// then the directory of this assembly (or the base directory when that is null). Returns the
    /// first existing path, or null when none exists.
    /// </summary>
    internal static string? ResolveImagePath(string imageFileName)
    {
        var imagePath = Path.Combine(AppContext.BaseDirectory, imageFileName);
        if (!File.Exists(imagePath))
        {
            imagePath = Path.Combine(AppContext.BaseDirectory, "Modules", "Tools", imageFileName);
            if (!File.Exists(imagePath))
            {
                imagePath = Path.Combine(
                    Path.GetDirectoryName(typeof(ReplaceWithSelectedDialog).Assembly.Location) ?? AppContext.BaseDirectory,
                    imageFileName);
                if (!File.Exists(imagePath))
                {
                    return null;
                }
            }
        }
        return imagePath;
    }

    /// <summary>
    /// Creates a theme-colored, appropriately-sized bitmap for a button icon.
    /// Pure color remap approach:
    /// replaces all pixel RGB with the supplied icon color, preserving the
    /// alpha channel so transparent pixels stay transparent.
    /// </summary>
    private static Bitmap CreateThemedButtonBitmap(Bitmap source, int size, Color iconColor)
    {
        // The caller owns the returned bitmap. The source is stretched to size×size without
        // keeping its aspect ratio.
        var bitmap = new Bitmap(size, size,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);

        using var graphics = Graphics.FromImage(bitmap);
        using var attrs = new System.Drawing.Imaging.ImageAttributes();

        // Remap every pixel to the target color, preserving alpha
        var matrix = new System.Drawing.Imaging.ColorMatrix
        {
            Matrix00 = 0f, Matrix11 = 0f, Matrix22 = 0f, // zero out source channels
            Matrix33 = 1f,                               // preserve alpha channel
            Matrix40 = iconColor.R / 255f,               // inject target red
            Matrix41 = iconColor.G / 255f,               // inject target green
            Matrix42 = iconColor.B / 255f,               // inject target blue
            Matrix44 = 1f
        };
        attrs.SetColorMatrix(matrix,
            System.Drawing.Imaging.ColorMatrixFlag.Default,
            System.Drawing.Imaging.ColorAdjustType.Bitmap);

        // Starts from fully transparent pixels so areas the scaled image does not cover stay
        // see-through.
        graphics.Clear(Color.Transparent); // transparent canvas for proper alpha
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(source,
            new Rectangle(0, 0, size, size),
            0, 0, source.Width, source.Height,
            GraphicsUnit.Pixel, attrs);
        return bitmap;
    }
}
