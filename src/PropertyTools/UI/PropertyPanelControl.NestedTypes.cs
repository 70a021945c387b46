/*
 * Provides the helper types behind the property panel: two per-thread keyboard hooks, records that
 * hold the controls of property rows and group rows, and a text box and a combo box that turn
 * Enter and Escape into events. Key presses reach the panel either through the hooks, which call
 * the owner's TryApplyFromShortcut, TryEscapeActiveEditor or HandleNodeActivation, or through the
 * editors' ApplyShortcutRequested and EscapeRequested events. The combo box keeps several pieces
 * of per-instance state: a nesting counter for suspended redraw, a count of pending deferred
 * refresh passes, a cached GDI brush and a subclass on its Edit child. BeginProgrammaticUpdate and
 * EndProgrammaticUpdate must be called in pairs, and each hook unhooks itself only when it is
 * disposed.
 */
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using TextBox = System.Windows.Forms.TextBox;
using Control = System.Windows.Forms.Control;

namespace PropertyTools.UI
{
    internal sealed partial class PropertyPanelControl : UserControl
    {
        internal sealed partial class CategorizedTreeDropDown : Control
        {
            /// <summary>
            /// Commits or toggles a tree node. A category node only flips between expanded and
            /// collapsed and stays in the drop-down. Any other node closes the drop-down, stores
            /// the node's value as the control's text, repaints, takes focus and raises
            /// ValueSelected.
            /// </summary>
            internal void HandleNodeActivation(TreeNode node)
            {
                PropertyPanelListItemDefinition tag = node?.Tag as PropertyPanelListItemDefinition;
                // A null node, or a node whose Tag is not a PropertyPanelListItemDefinition, is
                // ignored with no side effects.
                if (tag == null)
                    return;

                if (tag.IsCategory)
                {
                    m_suppressNextAutoClose = true;
                    if (node.IsExpanded)
                        node.Collapse(false);
                    else
                        node.Expand();
                    // Expanding or collapsing changes how many nodes are visible, so the drop-down
                    // is resized to the tree straight after the toggle.
                    ResizeDropDownToTree();
                    return;
                }

                // A definition with a null Value commits an empty string rather than null.
                string value = tag.Value ?? string.Empty;
                // The drop-down is closed with the ItemClicked reason before the text changes; if
                // no drop-down exists, this step is skipped.
                m_dropDown?.Close(ToolStripDropDownCloseReason.ItemClicked);
                m_text = value;
                Invalidate();
                Focus();
                // The event is raised last, so handlers run after the new text is stored and a
                // repaint is requested.
                ValueSelected?.Invoke(this, EventArgs.Empty);
            }

            protected override void Dispose(bool disposing)
            {
                // The drop-down is released only on explicit disposal, not on the finalizer path.
                if (disposing)
                    DisposeDropDown();
                base.Dispose(disposing);
            }

            /// <summary>
            /// Thread keyboard hook that turns Enter and Space into an activation of
            /// the tree's selected node while the hook is installed.  Both keys are
            /// swallowed; all other keys are passed on to the next hook.
            /// </summary>
            private sealed class TreeDropDownKeyboardHook : IDisposable
            {
                /// <summary>
                /// WH_KEYBOARD selects a keyboard hook; HC_ACTION is the hook code under which a
                /// call carries a key message the hook may act on.
                /// </summary>
                private const int WH_KEYBOARD = 2;
                private const int HC_ACTION = 0;
                private const int VK_RETURN = 0x0D;
                private const int VK_SPACE = 0x20;

                private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

                private readonly CategorizedTreeDropDown m_owner;
                /// <summary>
                /// The delegate is kept in a field so it stays reachable for the garbage collector
                /// while the native hook holds a pointer to it.
                /// </summary>
                private readonly HookProc m_proc;
                private IntPtr m_hook;

                [DllImport("user32.dll", SetLastError = true)]
                private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn,
                                                                IntPtr hMod, uint dwThreadId);
                [DllImport("user32.dll")]
                private static extern bool UnhookWindowsHookEx(IntPtr hhk);
                [DllImport("user32.dll")]
                private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam,
                                                             IntPtr lParam);
                [DllImport("kernel32.dll")]
                private static extern uint GetCurrentThreadId();

                internal TreeDropDownKeyboardHook(CategorizedTreeDropDown owner)
                {
                    m_owner = owner;
                    m_proc = Callback;
                    // A null module handle together with the current thread id installs a hook for
                    // this UI thread only. On failure m_hook stays zero and Dispose does nothing.
                    m_hook = SetWindowsHookEx(WH_KEYBOARD, m_proc, IntPtr.Zero, GetCurrentThreadId());
                }

                public void Dispose()
                {
                    // Zeroing the handle after unhooking makes a second Dispose a no-op.
                    if (m_hook != IntPtr.Zero)
                    {
                        UnhookWindowsHookEx(m_hook);
                        m_hook = IntPtr.Zero;
                    }
                }

                private IntPtr Callback(int nCode, IntPtr wParam, IntPtr lParam)
                {
                    if (nCode == HC_ACTION)
                    {
                        // For this hook type wParam holds the virtual-key code. Bit 31 of lParam
                        // is the transition state, and it is 0 while the key is being pressed.
                        int vk = wParam.ToInt32();
                        bool keyIsDown = (lParam.ToInt64() & 0x80000000L) == 0;
                        if (keyIsDown
                        && (vk == VK_RETURN || vk == VK_SPACE))
                        {
                            // Activation is posted with BeginInvoke so it runs on the UI thread
                            // after the hook callback has returned, not inside it.
                            if (m_owner.m_treeView?.SelectedNode != null)
                            {
                                m_owner.BeginInvoke(new Action(() =>
                                {
                                    // The selection is checked again when the posted action runs,
                                    // because the tree or its selection may have changed after the
                                    // key press.
                                    if (m_owner.m_treeView?.SelectedNode != null)
                                        m_owner.HandleNodeActivation(m_owner.m_treeView.SelectedNode);
                                }));
                            }
                            // Enter and Space key-downs are swallowed even when no node is
                            // selected. Their key-ups and all other keys go on to the next hook.
                            return new IntPtr(1);
                        }
                    }
                    return CallNextHookEx(m_hook, nCode, wParam, lParam);
                }
            }
        }

        /// <summary>
        /// A thread keyboard hook for the whole panel. It acts on Enter and Escape only while the
        /// focused window is the panel itself or one of its descendants, and it swallows a key only
        /// when the owner reports that it handled it.
        /// </summary>
        private sealed class EnterKeyboardHook : IDisposable
        {
            private const int HC_ACTION = 0;
            private const int VK_RETURN = 0x0D;
            private const int VK_ESCAPE = 0x1B;
            private const int WH_KEYBOARD = 2;

            private delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);

            private readonly PropertyPanelControl m_owner;
            private readonly HookProc m_hookProc;
            private IntPtr m_hookHandle;

            [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
            private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);

            [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall)]
            private static extern bool UnhookWindowsHookEx(IntPtr hhk);

            [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall)]
            private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

            [DllImport("kernel32.dll")]
            private static extern uint GetCurrentThreadId();

            [DllImport("user32.dll")]
            private static extern IntPtr GetFocus();

            [DllImport("user32.dll")]
            private static extern bool IsChild(IntPtr hWndParent, IntPtr hWnd);

            public EnterKeyboardHook(PropertyPanelControl owner)
            {
                m_owner = owner;
                m_hookProc = KeyboardHookCallback;
                // As with the tree hook, the hook covers only the current thread, and the field
                // keeps the delegate alive for as long as it is installed.
                m_hookHandle = SetWindowsHookEx(WH_KEYBOARD, m_hookProc, IntPtr.Zero, GetCurrentThreadId());
                DebugLog($"EnterKeyboardHook installed: handle=0x{m_hookHandle:X}, threadId={GetCurrentThreadId()}");
            }

            public void Dispose()
            {
                if (m_hookHandle != IntPtr.Zero)
                {
                    UnhookWindowsHookEx(m_hookHandle);
                    DebugLog("EnterKeyboardHook removed");
                    m_hookHandle = IntPtr.Zero;
                }
            }

            private IntPtr KeyboardHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
            {
                if (nCode == HC_ACTION)
                {
                    int virtualKey = wParam.ToInt32();
                    bool keyIsDown = (lParam.ToInt64() & 0x80000000L) == 0;
                    // IsHandleCreated is checked first because reading Handle on a control without
                    // a handle would create one from inside the hook.
                    if (keyIsDown && m_owner.IsHandleCreated)
                    {
                        IntPtr focusWnd = GetFocus();
                        // For example, when focus is in a text box placed inside the panel,
                        // IsChild returns true and isMine is true. When focus is in another form,
                        // or nothing has focus (GetFocus returns zero), isMine is false and the
                        // key passes through.
                        bool isMine = focusWnd != IntPtr.Zero && (focusWnd == m_owner.Handle || IsChild(m_owner.Handle, focusWnd));
                        if (virtualKey == VK_RETURN && isMine)
                        {
                            DebugLog($"Hook VK_RETURN: focused=0x{focusWnd:X}, ownerHandle=0x{m_owner.Handle:X}, isMine={isMine}");
                            bool result = m_owner.TryApplyFromShortcut();
                            DebugLog($"Hook VK_RETURN: TryApply={result}");
                            // When TryApplyFromShortcut returns false, Enter is not swallowed and
                            // falls through to CallNextHookEx, so the focused control still
                            // receives it.
                            if (result)
                                return new IntPtr(1);
                        }
                        else if (virtualKey == VK_ESCAPE && isMine)
                        {
                            DebugLog($"Hook VK_ESCAPE: focused=0x{focusWnd:X}, ownerHandle=0x{m_owner.Handle:X}");
                            bool handled = m_owner.TryEscapeActiveEditor();
                            DebugLog($"Hook VK_ESCAPE: handled={handled}");
                            if (handled)
                                return new IntPtr(1);
                        }
                    }
                }
                // Key-ups, keys other than Enter and Escape, focus outside the panel and unhandled
                // keys all reach this call unchanged.
                return CallNextHookEx(m_hookHandle, nCode, wParam, lParam);
            }
        }

        /// <summary>
        /// Groups the controls of one property row. Everything passed to the constructor is fixed
        /// except Property. The indicator pictures and the mandatory and expression flags are
        /// assigned after construction, so they start as null or false.
        /// </summary>
        private sealed class ConfiguredPropertyRow
        {
            public ConfiguredPropertyRow(
                PropertyPanelPropertyValue property,
                int rowIndex,
                System.Windows.Forms.Label label,
                PictureBox expressionIndicator,
                Panel editorHost,
                Control editor,
                ApplyShortcutTextBox textBox,
                CheckBox checkBox,
                ApplyShortcutComboBox comboBox,
                Label massValueLabel,
                Button massUpdateButton,
                ApplyShortcutComboBox materialLibraryComboBox = null,
                ApplyShortcutComboBox materialComboBox = null,
                CategorizedTreeDropDown treeDropDown = null)
            {
                Property = property;
                RowIndex = rowIndex;
                Label = label;
                ExpressionIndicator = expressionIndicator;
                EditorHost = editorHost;
                Editor = editor;
                TextBox = textBox;
                CheckBox = checkBox;
                ComboBox = comboBox;
                TreeDropDown = treeDropDown;
                MassValueLabel = massValueLabel;
                MassUpdateButton = massUpdateButton;
                MaterialLibraryComboBox = materialLibraryComboBox;
                MaterialComboBox = materialComboBox;
            }

            /// <summary>
            /// The only constructor value that can be replaced later, which lets a row be pointed
            /// at a new property value without rebuilding its controls.
            /// </summary>
            internal PropertyPanelPropertyValue Property { get; set; }
            internal int RowIndex { get; }
            internal System.Windows.Forms.Label Label { get; }
            internal PictureBox ExpressionIndicator { get; }
            /// <summary>
            /// These indicators are not constructor arguments and stay null until assigned, so
            /// callers must check them before use.
            /// </summary>
            internal PictureBox NotInListIndicator { get; set; }
            internal PictureBox TypeConflictIndicator { get; set; }
            internal PictureBox MandatoryBadge { get; set; }
            internal bool MandatoryAccentActive { get; set; }
            internal bool MandatoryAccentPending { get; set; }
            internal bool ExpressionIndicatorHovered { get; set; }
            internal bool IsExpressionEditMode { get; set; }
            internal Panel EditorHost { get; }
            internal Control Editor { get; }
            internal ApplyShortcutTextBox TextBox { get; }
            internal CheckBox CheckBox { get; }
            internal ApplyShortcutComboBox ComboBox { get; }
            internal CategorizedTreeDropDown TreeDropDown { get; }
            internal Label MassValueLabel { get; }
            internal Button MassUpdateButton { get; }
            internal ApplyShortcutComboBox MaterialLibraryComboBox { get; }
            internal ApplyShortcutComboBox MaterialComboBox { get; }
        }

        /// <summary>
        /// Holds one group header's indexes, toggle button and label, all fixed at construction.
        /// </summary>
        private sealed class ConfiguredGroupRow
        {
            public ConfiguredGroupRow(
                int groupIndex,
                int tableRowIndex,
                Button toggleButton,
                System.Windows.Forms.Label headerLabel,
                int firstPropertyRowGlobalIndex,
                int propertyRowCount)
            {
                GroupIndex = groupIndex;
                TableRowIndex = tableRowIndex;
                ToggleButton = toggleButton;
                HeaderLabel = headerLabel;
                FirstPropertyRowGlobalIndex = firstPropertyRowGlobalIndex;
                PropertyRowCount = propertyRowCount;
            }

            internal int GroupIndex { get; }
            internal int TableRowIndex { get; }
            internal Button ToggleButton { get; }
            internal System.Windows.Forms.Label HeaderLabel { get; }
            internal int FirstPropertyRowGlobalIndex { get; }
            internal int PropertyRowCount { get; }
        }

        /// <summary>
        /// A text box that reports Enter and Escape through events instead of handing them to the
        /// native edit, and that keeps the caret hidden while it is read-only.
        /// </summary>
        private sealed class ApplyShortcutTextBox : TextBox
        {
            private const int WM_KEYDOWN = 0x0100;
            private const int WM_KEYUP = 0x0101;
            private const int WM_LBUTTONUP = 0x0202;
            private const int WM_SETFOCUS = 0x0007;
            private const int VK_RETURN = 0x0D;
            private const int VK_ESCAPE = 0x1B;

            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            private static extern bool HideCaret(IntPtr hWnd);

            public event EventHandler ApplyShortcutRequested;
            public event EventHandler EscapeRequested;

            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                // Set once the native handle exists, so the selection highlight is hidden whenever
                // the box is not focused.
                HideSelection = true;
            }

            protected override bool IsInputKey(Keys keyData)
            {
                // Masking to the low 16 bits removes the modifier flags, so Shift+Escape and
                // Ctrl+Escape also count. Returning true makes WinForms deliver Escape to this
                // control as an ordinary key instead of treating it as a dialog key.
                if (((int)keyData & 0xFFFF) == VK_ESCAPE)
                    return true;
                return base.IsInputKey(keyData);
            }

            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                // base.WndProc is skipped, so the native edit never receives the Enter key-down.
                if (m.Msg == WM_KEYDOWN && (int)m.WParam == VK_RETURN)
                {
                    PropertyPanelControl.DebugLog("TextBox.WndProc: VK_RETURN received");
                    ApplyShortcutRequested?.Invoke(this, EventArgs.Empty);
                    return;
                }

                if (m.Msg == WM_KEYDOWN && (int)m.WParam == VK_ESCAPE)
                {
                    EscapeRequested?.Invoke(this, EventArgs.Empty);
                    return;
                }

                // The caret is hidden after base processing because focus, mouse-up and key-up
                // handling can show it again on a read-only box.
                base.WndProc(ref m);

                if (ReadOnly)
                {
                    if (m.Msg == WM_SETFOCUS || m.Msg == WM_LBUTTONUP || m.Msg == WM_KEYUP)
                    {
                        HideCaret(Handle);
                    }
                }
            }
        }

        private sealed partial class ApplyShortcutComboBox : ComboBox
        {
            private const int WM_KEYDOWN = 0x0100;
            private const int WM_PAINT = 0x000F;
            private const int WM_SETREDRAW = 0x000B;
            private const int WM_LBUTTONDOWN = 0x0201;
            private const int WM_LBUTTONDBLCLK = 0x0203;
            private const int WM_CTLCOLOREDIT = 0x0133;
            private const int WM_MOUSEWHEEL = 0x020A;
            private const int VK_RETURN = 0x0D;
            private const int VK_ESCAPE = 0x1B;
            private const int VK_TAB = 0x09;

            [DllImport("gdi32.dll", CharSet = CharSet.Auto)]
            private static extern IntPtr CreateSolidBrush(int crColor);

            [DllImport("gdi32.dll", CharSet = CharSet.Auto)]
            private static extern bool DeleteObject(IntPtr hObject);

            [DllImport("gdi32.dll", CharSet = CharSet.Auto)]
            private static extern int SetTextColor(IntPtr hdc, int crColor);

            [DllImport("gdi32.dll", CharSet = CharSet.Auto)]
            private static extern int SetBkColor(IntPtr hdc, int crColor);

            /// <summary>
            /// Packs a color into the 0x00BBGGRR order that GDI expects and drops alpha. For
            /// example, R=0x12, G=0x34, B=0x56 gives 0x563412.
            /// </summary>
            private static int ToWin32Color(Color c) => c.R | (c.G << 8) | (c.B << 16);

            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

            [DllImport("user32.dll")]
            private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            private static extern bool SetWindowTextW(IntPtr hWnd, string lpString);

            private const uint GW_CHILD = 5u;
            private const int EM_GETSEL = 0x00B0;
            private const int EM_SETSEL = 0x00B1;
            private const int EM_SCROLLCARET = 0x00B7;
            private const int CB_SETEDITSEL = 0x0142;
            /// <summary>
            /// The number of posted passes that RefreshVisualState schedules after its immediate
            /// pass.
            /// </summary>
            private const int VisualRefreshPassCount = 3;

            /// <summary>
            /// Keeps a single GDI brush for the most recent background color. When the color
            /// changes, the old brush is deleted and a new one is created, so the control owns at
            /// most one brush at a time and must release it in Dispose.
            /// </summary>
            private IntPtr GetOrCreateEditBrush(Color color)
            {
                if (m_editBgBrush == IntPtr.Zero || color != m_editBgBrushColor)
                {
                    if (m_editBgBrush != IntPtr.Zero)
                        DeleteObject(m_editBgBrush);
                    m_editBgBrush = CreateSolidBrush(ToWin32Color(color));
                    m_editBgBrushColor = color;
                }
                return m_editBgBrush;
            }

            protected override void Dispose(bool disposing)
            {
                // The brush is a native GDI object, so it is deleted even when Dispose runs from
                // the finalizer with disposing false.
                if (m_editBgBrush != IntPtr.Zero)
                {
                    DeleteObject(m_editBgBrush);
                    m_editBgBrush = IntPtr.Zero;
                }

                if (disposing)
                {
                    // The Edit child subclass is a managed object, so it is released only on
                    // explicit disposal.
                    m_editSubclass?.ReleaseHandle();
                    m_editSubclass = null;
                }

                base.Dispose(disposing);
            }

            public event EventHandler ApplyShortcutRequested;
            public event EventHandler EscapeRequested;
            public bool IsReadOnly { get; set; }
            public bool HasCategoryItems { get; set; }
            public bool AllowScrollWheel { get; set; }
            public bool NotInList { get; set; }
            public string NotInListDisplayText { get; set; }
            /// <summary>
            /// Nesting depth of BeginProgrammaticUpdate calls. Redraw is off whenever this is above
            /// zero.
            /// </summary>
            private int m_programmaticUpdateSuspendCount;
            /// <summary>
            /// Passes still owed to the deferred refresh chain. RefreshVisualState raises it, and
            /// each posted pass lowers it by one.
            /// </summary>
            private int m_visualRefreshPassesPending;
            private ApplyShortcutComboBox.EditChildSubclass m_editSubclass;

            private bool ShouldSuppressEditChildSelection
            {
                // The Edit child's selection is only blanked while the combo is
                // closed and not focused, so a selection the user is typing stays.
                get { return DropDownStyle == ComboBoxStyle.DropDown && !DroppedDown && !this.Focused; }
            }

            /// <summary>
            /// Only the outermost call turns redraw off. Begin, Begin, End, End turns redraw off at
            /// the first call and back on at the last. Without a handle the call does nothing and
            /// is not counted.
            /// </summary>
            public void BeginProgrammaticUpdate()
            {
                if (!IsHandleCreated)
                    return;

                if (m_programmaticUpdateSuspendCount++ == 0)
                    SendMessage(Handle, WM_SETREDRAW, System.IntPtr.Zero, System.IntPtr.Zero);
            }

            public void EndProgrammaticUpdate()
            {
                // An End with no matching counted Begin returns early, so the counter never drops
                // below zero.
                if (!IsHandleCreated || m_programmaticUpdateSuspendCount <= 0)
                    return;

                m_programmaticUpdateSuspendCount--;
                if (m_programmaticUpdateSuspendCount != 0)
                    return;

                // The subclass is reattached and the highlight cleared while redraw is still off,
                // so the first repaint after the update already shows no selection.
                if (DropDownStyle == ComboBoxStyle.DropDown)
                {
                    ReattachEditChildSubclassIfChanged();
                    SuppressEditSelectionHighlight();
                }

                // Redraw is turned back on before Invalidate, because the invalidation would
                // otherwise be ignored.
                SendMessage(Handle, WM_SETREDRAW, new System.IntPtr(1), System.IntPtr.Zero);
                Invalidate();
            }

            public void RefreshVisualState()
            {
                if (!IsHandleCreated)
                    return;

                ApplyImmediateVisualState();
                if (!Visible)
                    return;

                // The combo's Edit child can bring its selection highlight back after
                // several ComboBox changes.  Clear it now and schedule a few deferred
                // passes so it stays cleared.
                if (m_visualRefreshPassesPending < VisualRefreshPassCount)
                    m_visualRefreshPassesPending = VisualRefreshPassCount;
                ScheduleDeferredVisualRefresh();
            }

            /// <summary>
            /// Applies only the immediate pass and schedules no deferred ones.
            /// </summary>
            private void RefreshVisualStateImmediate()
            {
                if (!IsHandleCreated)
                    return;

                ApplyImmediateVisualState();
            }

            private void ApplyImmediateVisualState()
            {
                // While the list is open, the edit selection is left as it is.
                if (DropDownStyle == ComboBoxStyle.DropDown && !DroppedDown)
                {
                    SuppressEditSelectionHighlight();
                }

                Invalidate();
            }

            /// <summary>
            /// Each call posts one pass, and each pass schedules the next until the counter reaches
            /// zero. Chains posted by repeated calls share the counter, so they drain it together
            /// rather than each running its own passes.
            /// </summary>
            private void ScheduleDeferredVisualRefresh()
            {
                if (!IsHandleCreated || !Visible || m_visualRefreshPassesPending <= 0)
                    return;

                BeginInvoke(new Action(delegate
                {
                    // If the control has lost its handle, been disposed or been hidden before the
                    // pass runs, the remaining passes are cancelled by zeroing the counter.
                    if (!IsHandleCreated || IsDisposed || !Visible || m_visualRefreshPassesPending <= 0)
                    {
                        m_visualRefreshPassesPending = 0;
                        return;
                    }

                    m_visualRefreshPassesPending--;
                    ApplyImmediateVisualState();

                    if (m_visualRefreshPassesPending > 0)
                        ScheduleDeferredVisualRefresh();
                }));
            }

            private void SuppressEditSelectionHighlight()
            {
                if (!IsHandleCreated)
                    return;

                // Collapse the ComboBox's own edit selection (a start of -1 removes it).
                SendMessage(Handle, CB_SETEDITSEL, System.IntPtr.Zero, new System.IntPtr(-1));

                // Locate the Edit child via GW_CHILD and, only when it still holds a
                // selected run, collapse it with EM_SETSEL and scroll back to the caret.
                nint childHandle = GetWindow(Handle, GW_CHILD);
                if (childHandle == System.IntPtr.Zero)
                    return;

                nint currentSel = SendMessage(childHandle, EM_GETSEL,
                    System.IntPtr.Zero, System.IntPtr.Zero);
                // EM_GETSEL packs the start position in the low word and the end position in the
                // high word. A selection from 2 to 7 returns 0x00070002, giving selStart 2 and
                // selEnd 7, so the selection is collapsed to position 0.
                int selStart = (int)(((long)currentSel) & 0xFFFF);
                int selEnd = (int)((((long)currentSel) >> 16) & 0xFFFF);

                // An empty selection, where selEnd equals selStart, is left alone so the caret and
                // scroll position do not move.
                if (selEnd > selStart)
                {
                    SendMessage(childHandle, EM_SETSEL,
                        System.IntPtr.Zero, System.IntPtr.Zero);
                    SendMessage(childHandle, EM_SCROLLCARET,
                        System.IntPtr.Zero, System.IntPtr.Zero);
                }
            }

            /// <summary>
            /// Unlike SuppressEditSelectionHighlight, this always collapses the selection and
            /// scrolls back, whether or not any text is selected.
            /// </summary>
            private void ResetEditScrollToStart()
            {
                if (!IsHandleCreated)
                    return;

                nint childHandle = GetWindow(Handle, GW_CHILD);
                if (childHandle == System.IntPtr.Zero)
                    return;

                // Collapse any text selection first, then scroll caret to the beginning.
                // EM_SCROLLCARET after EM_SETSEL(0,0) causes the Edit child to scroll
                // its horizontal position back to 0.
                SendMessage(childHandle, EM_SETSEL,
                    System.IntPtr.Zero, System.IntPtr.Zero);
                SendMessage(childHandle, EM_SCROLLCARET,
                    System.IntPtr.Zero, System.IntPtr.Zero);
            }

            protected override void OnVisibleChanged(EventArgs e)
            {
                base.OnVisibleChanged(e);
                // A control that becomes visible starts a new round of immediate and deferred
                // passes, since the deferred passes stop while it is hidden.
                if (Visible && IsHandleCreated)
                {
                    RefreshVisualState();
                }
            }

            protected override void OnHandleCreated(EventArgs e)
            {
                base.OnHandleCreated(e);
                // Only the DropDown style has an editable Edit child to subclass.
                if (DropDownStyle == ComboBoxStyle.DropDown)
                    AttachEditChildSubclass();
                RefreshVisualState();
            }

            protected override void OnHandleDestroyed(EventArgs e)
            {
                // The subclass is released before the base handler runs, while the child handle it
                // wraps still exists.
                m_editSubclass?.ReleaseHandle();
                m_editSubclass = null;
                base.OnHandleDestroyed(e);
            }

            private void AttachEditChildSubclass()
            {
                IntPtr childHandle = GetWindow(Handle, GW_CHILD);
                if (childHandle == System.IntPtr.Zero)
                    return;

                // One subclass object is reused; before being assigned to a new child handle it is
                // detached from its old one.
                if (m_editSubclass == null)
                    m_editSubclass = new ApplyShortcutComboBox.EditChildSubclass(this);
                else
                    m_editSubclass.ReleaseHandle();

                m_editSubclass.AssignHandle(childHandle);
            }

            private void ReattachEditChildSubclassIfChanged()
            {
                IntPtr childHandle = GetWindow(Handle, GW_CHILD);
                if (childHandle == System.IntPtr.Zero)
                    return;

                // No work is needed when the subclass already wraps the current Edit child.
                if (m_editSubclass != null && m_editSubclass.Handle == childHandle)
                    return;

                if (m_editSubclass == null)
                    m_editSubclass = new ApplyShortcutComboBox.EditChildSubclass(this);
                else
                    m_editSubclass.ReleaseHandle();

                m_editSubclass.AssignHandle(childHandle);
            }

            protected override void OnDropDownClosed(EventArgs e)
            {
                base.OnDropDownClosed(e);
                // Closing the list can leave the Edit child with selected text, so the
                // highlight-clearing passes run again.
                RefreshVisualState();
            }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);

                // In DropDown mode the Edit child may have been replaced; reattach the
                // subclass and clear the selection highlight right away.
                if (DropDownStyle == ComboBoxStyle.DropDown && IsHandleCreated)
                {
                    // Both refresh calls below also run in other styles; the reattach is needed
                    // only when an Edit child exists.
                    ReattachEditChildSubclassIfChanged();
                }

                RefreshVisualStateImmediate();
                RefreshVisualState();
            }

            protected override void OnLostFocus(EventArgs e)
            {
                base.OnLostFocus(e);
                // After focus leaves, ShouldSuppressEditChildSelection-style conditions hold
                // again, so the highlight is cleared.
                RefreshVisualState();
            }

            protected override bool IsInputKey(Keys keyData)
            {
                // Same masking and reason as in ApplyShortcutTextBox: Escape with any modifiers is
                // handed to WndProc as an input key.
                if (((int)keyData & 0xFFFF) == VK_ESCAPE)
                    return true;
                return base.IsInputKey(keyData);
            }

            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                const int WM_SETFOCUS = 0x0007;
                const int WM_CTLCOLORSTATIC = 0x0138;
                const int WM_PARENTNOTIFY = 0x0210;
                const int WM_CREATE = 0x0001;

                // A read-only combo swallows clicks and every key-down before any other check, so
                // Enter and Escape raise no events while IsReadOnly is set.
                if (IsReadOnly)
                {
                    if (m.Msg == WM_LBUTTONDOWN || m.Msg == WM_LBUTTONDBLCLK || m.Msg == WM_KEYDOWN)
                        return;
                }

                if (m.Msg == WM_KEYDOWN && (int)m.WParam == VK_RETURN)
                {
                    PropertyPanelControl.DebugLog($"ComboBox.WndProc: VK_RETURN received, DroppedDown={DroppedDown}");
                    // With the list closed, Enter raises ApplyShortcutRequested and never reaches
                    // the native combo.
                    if (!DroppedDown)
                    {
                        ApplyShortcutRequested?.Invoke(this, EventArgs.Empty);
                        return;
                    }

                    // Dropdown is open — commit the text typed in the edit box
                    if (DropDownStyle == ComboBoxStyle.DropDown)
                    {
                        string rawText = this.Text;
                        // When the selection runs from SelectionStart to the end of the text, only
                        // the part before it counts as typed. For example, rawText "Steel 304"
                        // with SelectionStart 3 and SelectionLength 6 gives "Ste". Any other
                        // selection keeps the whole text.
                        string typedText = SelectionStart > 0 && SelectionLength > 0 && SelectionStart + SelectionLength == rawText.Length
                            ? rawText.Substring(0, SelectionStart)
                            : rawText;
                        PropertyToolsLog.WriteAlways(nameof(ApplyShortcutComboBox), $"ENTER: rawText='{rawText}'  selStart={SelectionStart}  selLen={SelectionLength}  => typedText='{typedText}'  droppedDown={DroppedDown}", null);
                        DroppedDown = false;
                        // Clearing the selected index keeps the highlighted list item from
                        // replacing the typed text.
                        SelectedIndex = -1;
                        var editHandle = GetWindow(Handle, GW_CHILD);
                        PropertyToolsLog.WriteAlways(nameof(ApplyShortcutComboBox), $"ENTER: editHandle={editHandle}  writing SetWindowTextW('{typedText}')", null);
                        // The text is written straight into the Edit child when one is found;
                        // without it, Text is set on the combo instead.
                        if (editHandle != System.IntPtr.Zero)
                            SetWindowTextW(editHandle, typedText);
                        else
                            this.Text = typedText;
                        SelectionStart = typedText.Length;
                        SelectionLength = 0;
                        PropertyToolsLog.WriteAlways(nameof(ApplyShortcutComboBox), $"ENTER: after set Text='{this.Text}'  selStart={SelectionStart}  selLen={SelectionLength}  selIdx={SelectedIndex}", null);
                        ApplyShortcutRequested?.Invoke(this, EventArgs.Empty);
                        // With the list open in DropDownList style, none of the branches above
                        // return, and Enter continues through the checks below to base.WndProc.
                        return;
                    }
                }

                // Escape closes an open list, then raises EscapeRequested, and is never passed to
                // the native combo.
                if (m.Msg == WM_KEYDOWN && (int)m.WParam == VK_ESCAPE)
                {
                    if (DroppedDown)
                        DroppedDown = false;
                    EscapeRequested?.Invoke(this, EventArgs.Empty);
                    return;
                }

                // Tab with the list open selects the first item and closes the list;
                // the key is then passed on so focus moves as usual.
                if (m.Msg == WM_KEYDOWN && (int)m.WParam == VK_TAB && DroppedDown)
                {
                    if (Items.Count > 0)
                        SelectedIndex = 0;
                    DroppedDown = false;
                }

                // While the list is closed, the wheel is swallowed unless AllowScrollWheel is set,
                // so scrolling over the combo does not change its selection.
                if (m.Msg == WM_MOUSEWHEEL && !AllowScrollWheel && !DroppedDown)
                {
                    m.Result = System.IntPtr.Zero;
                    return;
                }

                // The Edit child asks for its colors: answer with the combo's own.
                if (m.Msg == WM_CTLCOLOREDIT && DropDownStyle == ComboBoxStyle.DropDown)
                {
                    // wParam is the device context of the Edit child. Setting both colors there
                    // and returning the cached brush makes the edit area use the combo's BackColor
                    // and ForeColor.
                    var bg = this.BackColor;
                    var fg = this.ForeColor;
                    SetBkColor(m.WParam, ToWin32Color(bg));
                    SetTextColor(m.WParam, ToWin32Color(fg));
                    m.Result = GetOrCreateEditBrush(bg);
                    return;
                }

                // A DropDownList asks for static colors for its face: answer with the combo's own.
                if (m.Msg == WM_CTLCOLORSTATIC && DropDownStyle == ComboBoxStyle.DropDownList)
                {
                    // Same handling as for the Edit child, applied to the face of a DropDownList
                    // combo.
                    var bg = this.BackColor;
                    var fg = this.ForeColor;
                    SetBkColor(m.WParam, ToWin32Color(bg));
                    SetTextColor(m.WParam, ToWin32Color(fg));
                    m.Result = GetOrCreateEditBrush(bg);
                    return;
                }

                if (m.Msg == WM_PARENTNOTIFY)
                {
                    // The low word of wParam names the child event. WM_CREATE means a new child
                    // window, so the subclass is moved to it if the Edit child handle changed.
                    int eventType = (int)m.WParam.ToInt64() & 0xFFFF;
                    if (eventType == WM_CREATE && DropDownStyle == ComboBoxStyle.DropDown)
                    {
                        ReattachEditChildSubclassIfChanged();
                    }
                }

                // Only messages not handled by an early return above reach the native combo.
                base.WndProc(ref m);

                if (m.Msg == WM_SETFOCUS)
                {
                    // Refreshed after base has processed focus, so the native focus handling runs
                    // before the highlight is cleared.
                    RefreshVisualState();
                }

                // The custom drawing runs after base.WndProc so it lies on top of what the native
                // paint produced. A DropDown combo that is focused or open keeps its native face
                // but still gets the custom arrow and border.
                if (m.Msg == WM_PAINT && FlatStyle == FlatStyle.Flat)
                {
                    // Flat combos get their closed face, arrow and border painted here.
                    if (DropDownStyle == ComboBoxStyle.DropDownList
                        || ShouldPaintDropDownClosedFace())
                    {
                        PaintClosedFace();
                    }
                    PaintCustomArrow();

                    PaintCustomBorder();

                }
            }

            private bool ShouldPaintDropDownClosedFace()
            {
                return DropDownStyle == ComboBoxStyle.DropDown && !DroppedDown && !this.Focused;
            }

            /// <summary>
            /// Paints the combo's closed face (background + current text) over the
            /// standard client area, excluding the scrollbar strip so the native
            /// arrow button remains visible.
            /// </summary>
            private void PaintClosedFace()
            {
                // For example, with a client width of 120 and a scrollbar width of 17, the face
                // rectangle is 103 wide, and the text rectangle below, inset 4 pixels on each
                // side, is 95 wide.
                int scrollBarWidth = SystemInformation.VerticalScrollBarWidth;
                Rectangle renderRect = new Rectangle(ClientRectangle.Left, ClientRectangle.Top,
                    ClientRectangle.Width - scrollBarWidth, ClientRectangle.Height);

                try
                {
                    using (Graphics g = Graphics.FromHwnd(Handle))
                    {
                        using (SolidBrush bgBrush = new SolidBrush(this.BackColor))
                        {
                            g.FillRectangle(bgBrush, renderRect);
                            string displayText = GetClosedFaceDisplayText();
                            if (!String.IsNullOrEmpty(displayText))
                            {
                                Rectangle textRect = new Rectangle(
                                    renderRect.Left + 4,
                                    renderRect.Top,
                                    renderRect.Width - 8,
                                    renderRect.Height);
                                TextRenderer.DrawText(
                                    g,
                                    displayText,
                                    this.Font,
                                    textRect,
                                    this.ForeColor,
                                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed paint is logged and swallowed so that WndProc carries on.
                    DebugLog("ComboBox.PaintClosedFace failed: " + ex.Message);
                }
            }

            /// <summary>
            /// The text that should appear in the closed combo face.  Resolves
            /// the "not in list" marker first, then falls back to the Edit child
            /// text (DropDown) or the selected item's value (other styles).
            /// </summary>
            private string GetClosedFaceDisplayText()
            {
                if (!String.IsNullOrEmpty(NotInListDisplayText))
                    return NotInListDisplayText;

                if (DropDownStyle == ComboBoxStyle.DropDown)
                {
                    return this.Text ?? string.Empty;
                }

                if (SelectedIndex >= 0 && SelectedIndex < Items.Count)
                {
                    ComboListItem item = Items[SelectedIndex] as ComboListItem;
                    // A ComboListItem shows its Value, with null becoming an empty string instead
                    // of falling back to ToString. Any other item shows its ToString result.
                    return (item != null ? (item.Value ?? string.Empty) : (Items[SelectedIndex]?.ToString() ?? string.Empty));
                }

                // With no valid selected index, the combo's own Text is shown.
                return this.Text ?? string.Empty;
            }
        }
    }
}
