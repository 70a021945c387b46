using Inventor;
using PropertyTools.Configuration;
using PropertyTools.Utilities;

namespace PropertyTools.UI;

/// <summary>
/// Property copy / paste: copy stores the configured values of the current (single) target in
/// PropertyCopyPasteCache; paste writes the properties the user picks to every current target,
/// through the same write path as Apply, and reports the outcome per property and file.
/// </summary>
internal sealed partial class PropertyPanelManager : IDisposable
{
    /// <summary>
    /// Copy needs one resolved document (or virtual component); a multi-selection has no single
    /// set of values to copy.
    /// </summary>
    internal bool CanCopyPropertiesFromCurrentTarget()
    {
        PropertyTargetContext target = ResolveCurrentTargetSafe();
        if (target?.Document == null)
        {
            return false;
        }

        return target.TargetKey == null || !target.TargetKey.StartsWith("Multi|", StringComparison.Ordinal);
    }

    internal void ExecutePropertyCopy()
    {
        try
        {
            if (!CanCopyPropertiesFromCurrentTarget())
            {
                return;
            }

            PropertyTargetContext target = ResolveCurrentTarget();
            IReadOnlyList<PropertyPanelPropertyValue> values = ReadConfiguredPropertyValues(
                target.Document,
                target.VirtualDefinition,
                skipMassRead: true);
            PropertyCopyPasteCache.Set(
                values,
                GetPasteFileName(target.Document, target.VirtualDefinition),
                ResolveDocumentCategory(target.Document, target.VirtualDefinition));
            PropertyToolsLog.Write(nameof(PropertyPanelManager), $"Properties copied: count={values.Count}; source={PropertyCopyPasteCache.SourceFileName}.");
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write(nameof(PropertyPanelManager), "Property copy failed.", ex);
            MessageBox.Show("Copying properties failed:\n" + ex.Message, "Flow", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        m_propertyPasteButton?.UpdateAvailability(null);
    }

    internal void ExecutePropertyPaste()
    {
        try
        {
            if (!PropertyCopyPasteCache.HasContent)
            {
                return;
            }

            PropertyTargetContext target = ResolveCurrentTarget();
            List<(Document Document, object VirtualDefinition)> targets = CollectPasteTargets(target);
            if (targets.Count == 0)
            {
                MessageBox.Show("There is no document to paste the properties into.", "Flow", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            IReadOnlyList<PropertyPanelPropertyValue> cached = PropertyCopyPasteCache.Properties;
            IReadOnlyList<int> selectedIndices;
            using (var dialog = new PropertiesPasteDialog(cached, PropertyCopyPasteCache.SourceFileName, targets.Count))
            {
                if (dialog.ShowDialog(m_inventorMainWindowProbe?.Invoke()) != DialogResult.OK)
                {
                    return;
                }

                selectedIndices = dialog.SelectedIndices;
            }

            List<PropertyPanelPropertyValue> selected = selectedIndices.Select(index => cached[index]).ToList();
            if (selected.Count == 0)
            {
                return;
            }

            var report = new PasteReport();
            foreach ((Document document, object virtualDefinition) in targets)
            {
                PastePropertiesToTarget(document, virtualDefinition, selected, report);
            }

            using (var reportDialog = new PasteReportDialog(report))
            {
                reportDialog.ShowDialog(m_inventorMainWindowProbe?.Invoke());
            }

            m_cachedThumbnailKey = null;
            RefreshPanel();
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write(nameof(PropertyPanelManager), "Property paste failed.", ex);
            MessageBox.Show("Pasting properties failed:\n" + ex.Message, "Flow", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            m_propertyPasteButton?.UpdateAvailability(null);
        }
    }

    private void OnPropertiesCopyRequested(object sender, EventArgs e)
    {
        ExecutePropertyCopy();
    }

    private void OnPropertiesPasteRequested(object sender, EventArgs e)
    {
        ExecutePropertyPaste();
    }

    /// <summary>
    /// Every selected document of a multi-selection, else the single target.
    /// </summary>
    private List<(Document Document, object VirtualDefinition)> CollectPasteTargets(PropertyTargetContext target)
    {
        var targets = new List<(Document, object)>();
        if (m_lastMultiSelectInfo != null && m_currentScope == PropertyEditScope.SelectedComponent)
        {
            for (int i = 0; i < m_lastMultiSelectInfo.Documents.Count; i++)
            {
                object virtualDefinition = m_lastMultiSelectInfo.VirtualDefinitions != null && i < m_lastMultiSelectInfo.VirtualDefinitions.Count
                    ? m_lastMultiSelectInfo.VirtualDefinitions[i]
                    : null;
                if (m_lastMultiSelectInfo.Documents[i] != null)
                {
                    targets.Add((m_lastMultiSelectInfo.Documents[i], virtualDefinition));
                }
            }

            return targets;
        }

        if (target?.Document != null && target.CanEdit)
        {
            targets.Add((target.Document, target.VirtualDefinition));
        }

        return targets;
    }

    /// <summary>
    /// Pastes into one document. A property the target does not show (category, hide rule) is
    /// skipped, so is a read-only property or file; a value breaking the target's mandatory or
    /// list rule is blocked; everything else goes through ApplyConfiguredProperty.
    /// </summary>
    private void PastePropertiesToTarget(
        Document document,
        object virtualDefinition,
        IReadOnlyList<PropertyPanelPropertyValue> properties,
        PasteReport report)
    {
        string fileName = GetPasteFileName(document, virtualDefinition);
        IReadOnlyList<PropertyPanelPropertyValue> targetValues;
        try
        {
            targetValues = ReadConfiguredPropertyValues(document, virtualDefinition, skipMassRead: true);
        }
        catch (Exception ex)
        {
            foreach (PropertyPanelPropertyValue property in properties)
            {
                report.AddError(property, fileName, ex.Message);
            }

            return;
        }

        bool fileReadOnly = virtualDefinition == null && IsFileReadOnly(document) && !m_allowEditingReadOnlyFiles;
        foreach (PropertyPanelPropertyValue source in properties)
        {
            PropertyPanelPropertyValue loaded = targetValues.FirstOrDefault(v => v.Id == source.Id)
                ?? targetValues.FirstOrDefault(v => string.Equals(v.Name, source.Name, StringComparison.OrdinalIgnoreCase));
            if (loaded == null)
            {
                report.AddSkippedCategory(source, fileName);
                continue;
            }

            if (fileReadOnly || loaded.IsReadOnly)
            {
                report.AddSkippedReadOnly(source, fileName);
                continue;
            }

            // The target row keeps its own list and rules; only the value is taken from the
            // source. A source without an expression keeps the target's expression text so the
            // plain value is written instead of an empty expression.
            PropertyPanelPropertyValue current = loaded with
            {
                TextValue = source.TextValue ?? string.Empty,
                BoolValue = source.BoolValue,
                ExpressionText = string.IsNullOrEmpty(source.ExpressionText) ? loaded.ExpressionText : source.ExpressionText,
                ExpressionVaries = false
            };

            if (PropertyCompliance.TryGetViolationDescription(current, out string description))
            {
                report.AddBlocked(source, fileName, description);
                continue;
            }

            try
            {
                ApplyConfiguredProperty(document, loaded, current, new[] { current.Id }, virtualDefinition);
                report.AddWritten(current, fileName);
            }
            catch (Exception ex)
            {
                report.AddError(source, fileName, ex.Message);
                PropertyToolsLog.Write(nameof(PropertyPanelManager), $"Paste of '{source.Name}' into '{fileName}' failed.", ex);
            }
        }
    }

    private static string GetPasteFileName(Document document, object virtualDefinition)
    {
        if (virtualDefinition is VirtualComponentDefinition virtualComponent)
        {
            return (virtualComponent.DisplayName ?? "Virtual") + " (virtual)";
        }

        return GetDocumentDisplayName(document);
    }
}
