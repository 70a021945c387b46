/*
 * Loads a PropertyPanelValues snapshot into the panel's editors, labels and visibility flags,
 * switches the target-file label between single-document and multi-select wording, and wraps bulk
 * changes in a nested suspend and resume of layout and redraw. SetValues sets m_isLoading while it
 * writes controls and clears it before recomputing apply state and group layout. BeginPanelUpdate
 * and EndPanelUpdate share a counter, so only the outermost pair suspends and restores, and every
 * Begin needs a matching End. Handle creation makes the keyboard hook, and handle destruction
 * releases the timer, hook, images, fonts, tooltip and menu.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PropertyTools.UI
{
    /// <summary>
    ///     Value loading, multi-select labelling and batched panel updates.
    /// </summary>
    internal sealed partial class PropertyPanelControl
    {
        public void SetValues(PropertyPanelValues values)
        {
            // Taken before the try so the finally's EndPanelUpdate always balances this suspend,
            // even when loading throws partway.
            BeginPanelUpdate();
            try
            {
                m_isLoading = true;
                m_loadedValues = values;
                ApplyPropertyAreaBackgrounds();
                // A fresh load drops the edit flag and both touched-property sets, so nothing from
                // the previous document still counts as edited.
                m_hasUserEditedValues = false;
                m_touchedConfiguredPropertyIds.Clear();
                m_touchedDefinedYesNoPropertyIds.Clear();
                ClearMandatoryAccents();
                SetSelectedScope(values.Scope, false);

                // Three cases: no name shows a placeholder; a non-default model-state scope splits
                // off a suffix; otherwise the whole name is the base with no suffix.
                if (string.IsNullOrWhiteSpace(values.TargetFileName))
                {
                    m_targetFileBaseName = "(Not available)";
                    m_targetFileMsSuffix = string.Empty;
                    m_targetFileMsSuffixLong = string.Empty;
                }
                else if (values.ModelState.Scope != default)
                {
                    // Example: "Bracket (ms)" with a scope other than SelectedComponent gives
                    // suffix " (MS)"; the case-insensitive match leaves base "Bracket".
                    bool allComponents = values.Scope == PropertyEditScope.SelectedComponent;
                    m_targetFileMsSuffix = allComponents ? " (All MS)" : " (MS)";
                    m_targetFileMsSuffixLong = allComponents ? " (All Model States)" : " (Model State)";

                    string fileName = values.TargetFileName;
                    m_targetFileBaseName = fileName.EndsWith(m_targetFileMsSuffix, StringComparison.OrdinalIgnoreCase)
                        ? fileName.Substring(0, fileName.Length - m_targetFileMsSuffix.Length)
                        : fileName;
                }
                else
                {
                    m_targetFileBaseName = values.TargetFileName;
                    m_targetFileMsSuffix = string.Empty;
                    m_targetFileMsSuffixLong = string.Empty;
                }

                // The label's Text is emptied, and the base-name and suffix fields above are kept
                // alongside it.
                m_targetFileLabel.Text = string.Empty;
                m_targetFileLabel.Invalidate();
                UpdateTargetFileMenuState();
                UpdateTargetFileTooltip(values);
                UpdateCategoryLabel(values);

                // Author is always left read-only here, whatever CanEdit says.
                if (!m_authorTextBox.ReadOnly)
                {
                    m_authorTextBox.ReadOnly = true;
                }

                // ReadOnly equal to CanEdit is the mismatched state, so it is written only then.
                if (m_descriptionTextBox.ReadOnly == values.CanEdit)
                {
                    m_descriptionTextBox.ReadOnly = !values.CanEdit;
                }

                // The two test combos and the check box are not filled from values; each load
                // resets their items and clears their text and check.
                ResetComboItems(m_testListComboBox, s_testListOptions);
                ResetComboItems(m_testComboComboBox, s_testComboOptions);

                // Null becomes empty, and Text is assigned only when it differs, as with the other
                // guarded setters here.
                string description = values.Description ?? string.Empty;
                if (m_descriptionTextBox.Text != description)
                {
                    m_descriptionTextBox.Text = description;
                }

                SetComboText(m_testListComboBox, string.Empty);
                SetComboText(m_testComboComboBox, string.Empty);
                if (m_testBoolCheckBox.Checked)
                {
                    m_testBoolCheckBox.Checked = false;
                }

                string author = values.Author ?? string.Empty;
                if (m_authorTextBox.Text != author)
                {
                    m_authorTextBox.Text = author;
                }

                string massText = NormalizeSingleLineValue(values.MassDisplay);
                m_massValueLabel.Text = massText;
                UpdateMassTooltip(massText);

                // The update-mass button is enabled only while physical properties are out of
                // date.
                bool massNeedsUpdate = !values.PhysicalPropertiesUpToDate;
                if (m_updateMassButton.Enabled != massNeedsUpdate)
                {
                    m_updateMassButton.Enabled = massNeedsUpdate;
                }

                if (m_massEditorPanel.Visible != values.IsPartOrAssembly)
                {
                    m_massEditorPanel.Visible = values.IsPartOrAssembly;
                }

                if (m_massLabel.Visible != values.IsPartOrAssembly)
                {
                    m_massLabel.Visible = values.IsPartOrAssembly;
                }

                // Actions need both a document and a part or assembly; the property table and the
                // no-document panel are set to opposite visibility.
                bool showActions = values.HasDocument && values.IsPartOrAssembly;
                if (m_actionPanel.Visible != showActions)
                {
                    m_actionPanel.Visible = showActions;
                }

                if (m_propertyTableHost.Visible != values.HasDocument)
                {
                    m_propertyTableHost.Visible = values.HasDocument;
                }

                if (m_noDocumentPanel.Visible != !values.HasDocument)
                {
                    m_noDocumentPanel.Visible = !values.HasDocument;
                }

                // The panel disposes the image it is replacing, but not when it is the same object
                // as the new thumbnail, which would leave it showing a disposed image.
                if (m_previewPictureBox.Image != null && m_previewPictureBox.Image != values.Thumbnail)
                {
                    m_previewPictureBox.Image.Dispose();
                }

                m_previewPictureBox.Image = values.Thumbnail;

                // These refreshes run while m_isLoading is still true.
                UpdateConfiguredPropertyRows();
                RefreshLinkedListRowsFromEditors(null);
                ApplyTheme(m_currentColors);
                RefreshExpressionIndicators();
                UpdatePreviewVisibility();
                ApplyMandatoryAccentToEmptyRows();
                UpdateDocumentCategoryVisibility();

                // Cleared before apply state and button text are computed, so they are worked out
                // from the finished load.
                m_isLoading = false;
                UpdateApplyState();
                UpdateApplyButtonText();
                UpdateGroupLayout();
            }
            finally
            {
                // Repeated in the finally so category visibility is updated even when loading
                // fails partway.
                UpdateDocumentCategoryVisibility();
                EndPanelUpdate();
            }
        }

        public void SetMultiSelectTooltip(IReadOnlyList<string> fileNames, string accumulatedMassTooltip = null)
        {
            // Null or an empty list both mean single selection.
            m_multiSelectFileNames = fileNames != null && fileNames.Count > 0 ? fileNames : null;
            m_multiSelectMassTooltip = accumulatedMassTooltip;
            UpdateTargetFileMenuState();

            if (m_multiSelectFileNames != null)
            {
                // On the first switch into multi-select, the current base name moves into the
                // suffix: base "Bracket" becomes suffix " Bracket" under "Selected components:".
                // The guard keeps later calls from moving that heading into the suffix.
                if (!m_isMultiSelectLabel)
                {
                    m_targetFileMsSuffix = m_targetFileBaseName.Length > 0 ? " " + m_targetFileBaseName : string.Empty;
                }
                m_targetFileMsSuffixLong = string.Empty;
                m_targetFileBaseName = "Selected components:";
                m_isMultiSelectLabel = true;
            }
            else
            {
                // Leaving multi-select does not restore the base name; the next SetValues
                // recomputes it.
                m_isMultiSelectLabel = false;
            }

            // Null-conditional, since the label or mass label may not exist yet when this is
            // called.
            m_targetFileLabel?.Invalidate();
            UpdateTargetFileTooltip(m_loadedValues);
            UpdateMassTooltip(m_massValueLabel?.Text ?? string.Empty);
        }

        private void BeginPanelUpdate()
        {
            // checked makes an overflowing nest count throw rather than wrap to a negative value.
            m_panelUpdateSuspendCount = checked(m_panelUpdateSuspendCount + 1);
            // Only the first, outermost call suspends layout and painting.
            if (m_panelUpdateSuspendCount != 1)
            {
                return;
            }

            m_propertyTable?.SuspendLayout();
            m_propertyTableHost?.SuspendLayout();
            m_contentPanel?.SuspendLayout();
            if (IsHandleCreated)
            {
                SendMessage(Handle, WM_SETREDRAW, false, 0);
            }
        }

        private void EndPanelUpdate()
        {
            // An End without a matching Begin is ignored, so the count never goes below zero.
            if (m_panelUpdateSuspendCount <= 0)
            {
                return;
            }

            m_panelUpdateSuspendCount--;
            // Inner Ends only lower the count; the outermost one resumes everything.
            if (m_panelUpdateSuspendCount != 0)
            {
                return;
            }

            m_propertyTable?.ResumeLayout(true);
            m_propertyTableHost?.ResumeLayout(true);
            m_contentPanel?.ResumeLayout(true);
            // Combo layout and resize-handle bounds are set after layout resumes, then layout is
            // forced so they take effect before repainting.
            ApplyComboLayoutProfile();
            UpdateLabelResizeHandleBounds();
            m_propertyTableHost?.PerformLayout();
            m_contentPanel?.PerformLayout();

            if (IsHandleCreated)
            {
                SendMessage(Handle, WM_SETREDRAW, true, 0);
                // Combo highlights are suppressed after painting is re-enabled and before
                // RedrawWindow repaints all children at once.
                SuppressAllComboHighlightsBeforeRedraw();
                // RDW_INVALIDATE | RDW_ALLCHILDREN | RDW_UPDATENOW
                RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x0001 | 0x0080 | 0x0100);
            }

            InvalidateGroupSeparators();
            m_propertyTable?.Invalidate();
            m_propertyTableHost?.Invalidate();
            m_contentPanel?.Invalidate();
            DeferComboInvalidation();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The hook is nulled on handle destruction, so a recreated handle gets a new hook.
            if (m_enterKeyboardHook == null)
            {
                m_enterKeyboardHook = new EnterKeyboardHook(this);
            }

            DeferComboInvalidation();
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // The Tick handler is removed before disposal so the timer no longer refers to this
            // control.
            if (m_layoutRefreshTimer != null)
            {
                m_layoutRefreshTimer.Stop();
                m_layoutRefreshTimer.Tick -= LayoutRefreshTimer_Tick;
                m_layoutRefreshTimer.Dispose();
                m_layoutRefreshTimer = null;
            }

            if (m_enterKeyboardHook != null)
            {
                m_enterKeyboardHook.Dispose();
                m_enterKeyboardHook = null;
            }

            m_updateButtonSourceImage?.Dispose();
            m_updateButtonSourceImage = null;
            m_menuButtonSourceImage?.Dispose();
            m_menuButtonSourceImage = null;
            m_applyButtonSourceImage?.Dispose();
            m_applyButtonSourceImage = null;
            m_groupExpandedSourceImage?.Dispose();
            m_groupExpandedSourceImage = null;
            m_groupCollapsedSourceImage?.Dispose();
            m_groupCollapsedSourceImage = null;
            m_expressionIndicatorSourceImage?.Dispose();
            m_expressionIndicatorSourceImage = null;
            m_propertyLabelRegularFont?.Dispose();
            m_propertyLabelHoverFont?.Dispose();
            m_toolTip?.Dispose();
            m_toolTip = null;
            m_thumbnailContextMenu?.Dispose();
            m_thumbnailContextMenu = null;
            m_targetFileSuffixFont?.Dispose();
            m_targetFileSuffixFont = null;
            m_targetFileSuffixRegularFont?.Dispose();
            m_targetFileSuffixRegularFont = null;
            // The base handler runs last, after this control's resources are released.
            base.OnHandleDestroyed(e);
        }
    }
}
