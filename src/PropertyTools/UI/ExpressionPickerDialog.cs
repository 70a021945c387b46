/*
 * Builds a floating, non-modal tool window that lists standard and custom property entries and
 * hands the chosen name to a caller-supplied insert callback. The constructor builds a six-row
 * table: a title, two header-and-list pairs, and a button row. It then selects a default item and
 * syncs the AutoSize button from the probe. The owner can later call RefreshContent to reload both
 * lists and PositionRelativeToPanel to place the window next to a panel on screen. Insert,
 * AutoSize and probe callbacks run inside try blocks. Their exceptions are logged or swallowed, so
 * a failing host action never escapes into WinForms event dispatch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    /// <summary>
    /// Non-modal floating dialog (like a tool palette) that lists standard and custom Property names
    /// and inserts the selected name into the attached expression editor.
    /// </summary>
    internal sealed class ExpressionPickerDialog : Form
    {
        // ---- Result data ----

        internal readonly record struct PropertyEntry(string Name, string Value)
        {
            /// <summary>
            /// The list boxes show this text. For example, Name "Title" with Value "Report" shows
            /// as "Title   (Report)", and an empty Value shows the bare name.
            /// </summary>
            public override string ToString()
            {
                if (string.IsNullOrEmpty(Value))
                {
                    return Name;
                }

                // The value is cut to 40 characters so long values do not widen the list line.
                return $"{Name}   ({Truncate(Value, 40)})";
            }

            private static string Truncate(string text, int maxLength)
            {
                if (string.IsNullOrEmpty(text))
                {
                    return string.Empty;
                }

                // Line breaks become spaces so a multi-line value stays on one list row, for
                // example "a\r\nb" becomes "a  b". The length check then runs on this flattened
                // text, so a 50-character value shows its first 40 characters plus "...".
                string single = text.Replace('\r', ' ').Replace('\n', ' ');
                return single.Length <= maxLength ? single : single.Substring(0, maxLength) + "...";
            }
        }

        /// <summary>
        /// State for the AutoSize button in the picker: whether the button is shown, whether
        /// AutoSize is active on the document, and an optional icon.
        /// </summary>
        internal readonly record struct AutoSizeInfo(bool Enabled, bool Active, Bitmap Icon = null);

        /// <summary>
        /// Fill color for the AutoSize button while the probe reports Active. Its lighter and
        /// darker shades are derived from it for hover and press.
        /// </summary>
        private static readonly Color s_autoSizeActiveColor = Color.FromArgb(0x3C, 0xAA, 0x50);

        // ---- Controls ----

        private readonly ListBox m_standardListBox;
        private readonly ListBox m_customListBox;
        private readonly Button m_insertButton;
        private readonly Button m_cancelButton;
        private readonly Button m_autoSizeButton;
        private ToolTip m_toolTip;
        private readonly Panel m_buttonRow;
        private readonly Action<string> m_insertCallback;
        /// <summary>
        /// A null probe, or a probe that returns null or Enabled false, keeps the AutoSize button
        /// hidden.
        /// </summary>
        private readonly Func<AutoSizeInfo?> m_autoSizeProbe;
        /// <summary>
        /// Invoked by the AutoSize button when AutoSize is not active. The deactivate callback
        /// below is used when it is active.
        /// </summary>
        private readonly Action m_refreshCallback;
        private readonly Action m_deactivateCallback;
        private readonly PanelColors m_colors;
        /// <summary>
        /// Owned copy of the icon currently assigned to the form, kept so it can be disposed when
        /// it is replaced or when the form is disposed.
        /// </summary>
        private Icon m_formIcon;

        /// <summary>
        /// Releases the unmanaged icon handle that Bitmap.GetHicon creates, which the managed Icon
        /// wrappers do not free.
        /// </summary>
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Constructs the dialog.
        /// </summary>
        /// <param name="propertyDisplayName">Label of the property being edited.</param>
        /// <param name="standardProperties">Entries for standard properties.</param>
        /// <param name="customProperties">Entries for custom properties.</param>
        /// <param name="insertCallback">Invoked with the text to insert into the expression editor.</param>
        /// <param name="autoSizeProbe">Returns the current AutoSize state as <see cref="AutoSizeInfo"/>,
        /// or <c>null</c> to hide the AutoSize button entirely.</param>
        /// <param name="colors">Color scheme used for the dialog itself.</param>
        public ExpressionPickerDialog(
            string propertyDisplayName,
            IReadOnlyList<PropertyEntry> standardProperties,
            IReadOnlyList<PropertyEntry> customProperties,
            Action<string> insertCallback,
            Func<AutoSizeInfo?> autoSizeProbe,
            PanelColors colors,
            Action refreshCallback = null,
            Action deactivateCallback = null)
        {
            // Colors are checked too because every control below reads from them. The probe,
            // refresh and deactivate callbacks may be null, and each is invoked with a
            // null-conditional call.
            ArgumentNullException.ThrowIfNull(insertCallback);
            ArgumentNullException.ThrowIfNull(colors);

            m_insertCallback = insertCallback;
            m_autoSizeProbe = autoSizeProbe;
            m_colors = colors;
            m_refreshCallback = refreshCallback;
            m_deactivateCallback = deactivateCallback;

            // ---- Form properties ----

            Text = "Edit expression";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            TopMost = false;
            // Manual start position lets PositionRelativeToPanel set Location without WinForms
            // overriding it when the form is first shown.
            StartPosition = FormStartPosition.Manual;
            MinimizeBox = false;
            MaximizeBox = false;
            // KeyPreview routes key presses to the form first, so OnKeyDown sees Escape even while
            // a list box has focus.
            KeyPreview = true;
            MinimumSize = new Size(280, 260);
            ClientSize = new Size(360, 480);
            Font = new Font("Segoe UI", 8.5f);
            BackColor = colors.SurfaceBackground;
            ForeColor = colors.ForegroundText;

            // ---- Root table layout ----

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                Padding = new Padding(8),
                BackColor = colors.SurfaceBackground,
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));                               // title
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));                               // standard header
            // The two list rows each take 50 percent of the height left after the auto-sized rows,
            // so the standard and custom lists always share the space evenly.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));                           // standard list box
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));                               // custom header
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));                           // custom list box
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));                               // button row

            var titleLabel = new Label
            {
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 6),
                Text = string.IsNullOrWhiteSpace(propertyDisplayName)
                    ? "Insert a property reference into the expression."
                    : $"Editing: {propertyDisplayName}",
                ForeColor = colors.ForegroundText,
            };
            root.Controls.Add(titleLabel, 0, 0);

            root.Controls.Add(CreateSectionHeader("Standard properties", colors), 0, 1);
            m_standardListBox = CreateListBox(colors);
            root.Controls.Add(m_standardListBox, 0, 2);
            PopulateListBox(m_standardListBox, standardProperties);

            root.Controls.Add(CreateSectionHeader("Custom properties", colors), 0, 3);
            m_customListBox = CreateListBox(colors);
            root.Controls.Add(m_customListBox, 0, 4);
            PopulateListBox(m_customListBox, customProperties);

            // ---- Button row ----

            m_buttonRow = new Panel
            {
                Dock = DockStyle.Fill,
                Height = 32,
                BackColor = colors.SurfaceBackground,
                Margin = new Padding(0, 6, 0, 0),
            };

            // The Close button closes the form rather than hiding it, so the owner must create a
            // new dialog after it is closed.
            m_cancelButton = CreateDialogButton("Close", colors);
            m_cancelButton.Click += (_, _) => { Close(); };

            m_insertButton = CreateDialogButton("Insert", colors);
            m_insertButton.Click += InsertButton_Click;

            // The AutoSize button starts hidden. RefreshAutoSizeButton at the end of the
            // constructor decides whether it is shown.
            m_autoSizeButton = CreateDialogButton("AutoSize", colors);
            m_autoSizeButton.AccessibleName = "AutoSize";
            m_autoSizeButton.Width = 96;
            m_autoSizeButton.ImageAlign = ContentAlignment.MiddleLeft;
            m_autoSizeButton.TextImageRelation = TextImageRelation.ImageBeforeText;
            m_autoSizeButton.Visible = false;
            m_autoSizeButton.Click += AutoSizeButton_Click;

            m_buttonRow.Controls.Add(m_autoSizeButton);
            m_buttonRow.Controls.Add(m_insertButton);
            m_buttonRow.Controls.Add(m_cancelButton);
            // The buttons are placed by hand in LayoutButtonRow rather than docked, so they are
            // re-placed on every size change of the row.
            m_buttonRow.SizeChanged += (_, _) => { LayoutButtonRow(); };

            root.Controls.Add(m_buttonRow, 0, 5);

            Controls.Add(root);

            // Pressing Enter triggers Insert, so the current selection is inserted without closing
            // the dialog.
            AcceptButton = m_insertButton;
            CancelButton = m_cancelButton;

            // ---- Wiring events ----

            m_standardListBox.DoubleClick += (_, e) => { InsertSelected(m_standardListBox); };
            m_customListBox.DoubleClick += (_, e) => { InsertSelected(m_customListBox); };

            // Entering one list clears the other's selection. InsertButton_Click relies on this,
            // because it prefers the standard list whenever that list has a selected item.
            m_standardListBox.Enter += (_, e) => { m_customListBox.ClearSelected(); };
            m_customListBox.Enter += (_, e) => { m_standardListBox.ClearSelected(); };

            // Default selection: first standard item
            if (m_standardListBox.Items.Count > 0)
            {
                // Selecting an item up front makes Insert and Enter work straight away. The custom
                // list is used only when the standard list is empty.
                m_standardListBox.SelectedIndex = 0;
            }
            else if (m_customListBox.Items.Count > 0)
            {
                m_customListBox.SelectedIndex = 0;
            }

            RefreshAutoSizeButton();
        }

        // ---- Content refresh ----

        /// <summary>
        /// Re-populates the standard and custom Property lists in place, keeping the selected
        /// indices where possible, and refreshes the AutoSize button.
        /// </summary>
        public void RefreshContent(
            IReadOnlyList<PropertyEntry> standardProperties,
            IReadOnlyList<PropertyEntry> customProperties)
        {
            // The owner may call this after the user closed the form, so a disposed dialog
            // silently ignores the refresh.
            if (IsDisposed)
            {
                return;
            }

            // Selection is restored by position, not by name. If a list shrinks below the old
            // index, that list is left with no selection.
            int previousStandard = m_standardListBox.SelectedIndex;
            int previousCustom = m_customListBox.SelectedIndex;

            m_standardListBox.BeginUpdate();
            // PopulateListBox only appends, so each list is cleared here first. Nested
            // BeginUpdate/EndUpdate pairs are counted, so the inner pair in PopulateListBox does
            // not repaint early.
            m_standardListBox.Items.Clear();
            PopulateListBox(m_standardListBox, standardProperties);
            m_standardListBox.EndUpdate();
            if (previousStandard >= 0 && previousStandard < m_standardListBox.Items.Count)
            {
                m_standardListBox.SelectedIndex = previousStandard;
            }

            m_customListBox.BeginUpdate();
            m_customListBox.Items.Clear();
            PopulateListBox(m_customListBox, customProperties);
            m_customListBox.EndUpdate();
            if (previousCustom >= 0 && previousCustom < m_customListBox.Items.Count)
            {
                m_customListBox.SelectedIndex = previousCustom;
            }

            RefreshAutoSizeButton();
        }

        // ---- Positioning ----

        /// <summary>
        /// Positions the dialog to the right (or left if space) of the panel inside the
        /// owning monitor's work area, and matches its height to the panel's height.
        /// </summary>
        public void PositionRelativeToPanel(Rectangle panelScreenBounds)
        {
            // Uses the monitor that contains most of the panel, so on a multi-monitor setup the
            // dialog lands on the same screen.
            Screen monitor = Screen.FromRectangle(panelScreenBounds);
            Rectangle workArea = monitor.WorkingArea;
            const int offset = 8;

            // match the panel's height
            int targetHeight = Math.Max(MinimumSize.Height, Math.Min(panelScreenBounds.Height, workArea.Height - offset * 2));
            // The height is clamped between MinimumSize and the work area minus 8 pixels on each
            // side. For example, a 900-pixel panel in a 1040-pixel work area gives 900, while a
            // 200-pixel panel gives the 260 minimum.
            Height = targetHeight;

            // Preferred: right of panel. Fallback: left of panel. Fallback: centre of work area.
            int spaceOnRight = workArea.Right - panelScreenBounds.Right;
            int spaceOnLeft = panelScreenBounds.Left - workArea.Left;
            int targetLeft;

            // Each side needs the dialog width plus two offsets. For example, with a 1920-wide
            // work area, the panel's right edge at 1500 and a width of 360, 420 is free on the
            // right, which is at least 376, so the left edge becomes 1508.
            if (spaceOnRight >= Width + offset * 2)
            {
                targetLeft = panelScreenBounds.Right + offset;
            }
            else if (spaceOnLeft >= Width + offset * 2)
            {
                targetLeft = panelScreenBounds.Left - Width - offset;
            }
            else
            {
                // The centre fallback is floored at the work area's left edge when the dialog is
                // wider than the work area.
                targetLeft = workArea.Left + Math.Max(0, (workArea.Width - Width) / 2);
            }

            // If both the chosen position and the centred position lie on the same side of the
            // panel, move towards the centre of the work area.
            int centeredLeft = workArea.Left + (workArea.Width - Width) / 2;
            // When the chosen spot and the true centre both lie right of the panel, the smaller
            // left edge is kept. The mirrored case below keeps the larger one.
            if (targetLeft > panelScreenBounds.Right + offset
                && centeredLeft > panelScreenBounds.Right + offset)
            {
                targetLeft = Math.Min(targetLeft, centeredLeft);
            }
            else if (targetLeft + Width < panelScreenBounds.Left - offset
                && centeredLeft + Width < panelScreenBounds.Left - offset)
            {
                targetLeft = Math.Max(targetLeft, centeredLeft);
            }

            // Top: align with panel top, then clamp to work area
            int targetTop = panelScreenBounds.Top;
            // The top follows the panel but stays 8 pixels inside the work area. A panel near the
            // bottom pushes the dialog up so its full height remains visible.
            targetTop = Math.Max(workArea.Top + offset, Math.Min(targetTop, workArea.Bottom - Height - offset));

            // Final clamp: keep the dialog inside the work area horizontally.
            targetLeft = Math.Max(workArea.Left + offset * 1 / 2,
                Math.Min(targetLeft, workArea.Right - Width - (offset * 1 / 2)));
            Location = new Point(targetLeft, targetTop);
        }

        // ---- Helpers ----

        private static Label CreateSectionHeader(string text, PanelColors colors)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = colors.ForegroundText,
                Margin = new Padding(0, 4, 0, 2),
            };
        }

        /// <summary>
        /// IntegralHeight is off so a docked list fills its table cell exactly instead of snapping
        /// to whole rows.
        /// </summary>
        private static ListBox CreateListBox(PanelColors colors)
        {
            return new ListBox
            {
                Dock = DockStyle.Fill,
                IntegralHeight = false,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = colors.TextBoxBackground,
                ForeColor = colors.TextBoxForeground,
                Font = new Font("Segoe UI", 8.5f),
                Margin = new Padding(0, 0, 0, 4),
            };
        }

        private Button CreateDialogButton(string text, PanelColors colors)
        {
            return new Button
            {
                Text = text,
                Size = new Size(72, 26),
                FlatStyle = FlatStyle.Flat,
                BackColor = colors.ButtonBackground,
                ForeColor = colors.ButtonForeground,
                FlatAppearance = { BorderColor = colors.ButtonBorder },
            };
        }

        /// <summary>
        /// Null input adds nothing. Entries with blank names are dropped, and the rest are sorted
        /// by name with ordinal, case-insensitive comparison. Duplicate names are kept as separate
        /// rows.
        /// </summary>
        private static void PopulateListBox(
            ListBox listBox,
            IReadOnlyList<PropertyEntry> entries)
        {
            if (entries == null)
            {
                return;
            }

            // try/finally makes sure EndUpdate runs even if enumeration throws, so the list is not
            // left with painting suspended.
            listBox.BeginUpdate();
            try
            {
                IEnumerable<PropertyEntry> ordered = entries
                    .Where(e => !string.IsNullOrWhiteSpace(e.Name))
                    .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase);

                foreach (PropertyEntry entry in ordered)
                {
                    listBox.Items.Add(entry);
                }
            }
            finally
            {
                listBox.EndUpdate();
            }
        }

        /// <summary>
        /// Close sits at the right edge, Insert 6 pixels to its left, and AutoSize at the left
        /// edge, all centred vertically. With a 344-pixel row, Close starts at 272 and Insert at
        /// 194.
        /// </summary>
        private void LayoutButtonRow()
        {
            int rowWidth = m_buttonRow.ClientSize.Width;
            int rowHeight = m_buttonRow.ClientSize.Height;
            int buttonTop = (rowHeight - m_cancelButton.Height) / 2;

            m_cancelButton.Location = new Point(rowWidth - m_cancelButton.Width, buttonTop);
            m_insertButton.Location = new Point(m_cancelButton.Left - m_insertButton.Width - 6, buttonTop);
            m_autoSizeButton.Location = new Point(0, buttonTop);
        }

        /// <summary>
        /// Pushes the current AutoSize state down onto the picker's AutoSize button. Visibility
        /// follows <see cref="AutoSizeInfo.Enabled"/>; colors and tooltip follow
        /// <see cref="AutoSizeInfo.Active"/>.
        /// </summary>
        private void RefreshAutoSizeButton()
        {
            AutoSizeInfo? info = null;
            try
            {
                // A throwing probe is logged and treated like a null result, which hides the
                // button.
                info = m_autoSizeProbe?.Invoke();
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("ExpressionPickerDialog", "AutoSize probe failed.", ex);
            }

            bool visible = info.HasValue && info.Value.Enabled;
            m_autoSizeButton.Visible = visible;
            if (!visible)
            {
                return;
            }

            AutoSizeInfo data = info.Value;
            // The form icon is updated only while the form is alive. The caller's bitmap is never
            // stored directly; both the form and the button receive copies.
            if (data.Icon is not null && !IsDisposed)
            {
                try
                {
                    // Setting the form icon is best-effort, and any failure leaves the previous
                    // icon in place. The handle from GetHicon is released once the form holds its own copy.
                    IntPtr hIcon = data.Icon.GetHicon();
                    try
                    {
                        using Icon handleIcon = Icon.FromHandle(hIcon);
                        // Icon.FromHandle does not own the handle, so a clone is taken before
                        // DestroyIcon frees it. The old owned icon is disposed only after the new
                        // one is assigned.
                        Icon newIcon = (Icon)handleIcon.Clone();
                        Icon = newIcon;
                        m_formIcon?.Dispose();
                        m_formIcon = newIcon;
                    }
                    finally
                    {
                        DestroyIcon(hIcon);
                    }
                }
                catch
                {
                    // ignored
                }

                // The button keeps its own copy of the icon so the caller may dispose its bitmap.
                if (m_autoSizeButton.Image is null || m_autoSizeButton.Image.Size != data.Icon.Size)
                {
                    m_autoSizeButton.Image?.Dispose();
                    m_autoSizeButton.Image = (Bitmap)data.Icon.Clone();
                }
            }

            if (data.Active)
            {
                // The active state uses a fixed fill with derived hover and press shades. The
                // inactive branch restores the scheme's normal button colors.
                m_autoSizeButton.BackColor = s_autoSizeActiveColor;
                m_autoSizeButton.ForeColor = Color.White;
                m_autoSizeButton.FlatAppearance.MouseOverBackColor = ControlPaint.Light(s_autoSizeActiveColor, 0.3f);
                m_autoSizeButton.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(s_autoSizeActiveColor, 0.1f);
                EnsureToolTip().SetToolTip(m_autoSizeButton, "AutoSize is active on this document. Click to deactivate AutoSize.");
            }
            else
            {
                m_autoSizeButton.BackColor = m_colors.ButtonBackground;
                m_autoSizeButton.ForeColor = m_colors.ButtonForeground;
                m_autoSizeButton.FlatAppearance.MouseOverBackColor = m_colors.ButtonHoverBackground;
                m_autoSizeButton.FlatAppearance.MouseDownBackColor = m_colors.ButtonPressedBackground;
                EnsureToolTip().SetToolTip(m_autoSizeButton, "AutoSize is not active on this document.");
            }

            // The button may have just become visible, so it is re-placed in the row.
            LayoutButtonRow();
        }

        private ToolTip EnsureToolTip()
            => m_toolTip ??= new ToolTip
            {
                ShowAlways = true,
                AutoPopDelay = 5000,
            };

        /// <summary>
        /// The probe is re-read at click time instead of trusting the button's colors, so the
        /// action matches the document's current state. A failing probe counts as not active and
        /// leads to the refresh callback.
        /// </summary>
        private void AutoSizeButton_Click(object sender, EventArgs e)
        {
            AutoSizeInfo? info = null;

            try
            {
                info = m_autoSizeProbe?.Invoke();
            }
            catch
            {
                // ignored
            }

            if (info.HasValue && info.Value.Active)
            {
                try
                {
                    m_deactivateCallback?.Invoke();
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write("ExpressionPickerDialog", "AutoSize deactivate callback failed.", ex);
                }
            }
            else
            {
                try
                {
                    m_refreshCallback?.Invoke();
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write("ExpressionPickerDialog", "AutoSize refresh callback failed.", ex);
                }
            }

            // Re-probing after either callback makes the button show whatever state the callback
            // left behind.
            RefreshAutoSizeButton();
        }

        private void InsertButton_Click(object sender, EventArgs e)
        {
            // The standard list wins when both have a selection. The Enter handlers normally keep
            // only one list selected.
            ListBox target = m_standardListBox.SelectedItem != null
                ? m_standardListBox
                : m_customListBox;

            InsertSelected(target);
        }

        private void InsertSelected(ListBox listBox)
        {
            // SelectedItem is boxed, so the nullable cast gives null when nothing is selected
            // instead of throwing.
            PropertyEntry? selected = listBox?.SelectedItem as PropertyEntry?;
            if (selected is null || string.IsNullOrWhiteSpace(selected.Value.Name))
            {
                return;
            }

            try
            {
                // Only the name is inserted, never the value. The dialog stays open, so several
                // references can be inserted one after another.
                m_insertCallback(selected.Value.Name);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("ExpressionPickerDialog", "Insert callback failed.", ex);
            }
        }

        // ---- Overrides ----

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // The row is laid out once on load, after the table has given the button row its final
            // size.
            LayoutButtonRow();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Escape closes the form here because KeyPreview sends keys to the form before the
            // focused list box.
            if (e.KeyCode == Keys.Escape)
            {
                Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_toolTip?.Dispose();
            }
            base.Dispose(disposing);
            if (disposing)
            {
                // The owned form icon is disposed only after base disposal has torn the form down,
                // and the field is cleared so it cannot be disposed twice.
                m_formIcon?.Dispose();
                m_formIcon = null;
            }
        }
    }
}
