/*
 * Reads and writes the configured properties of Inventor documents for the property panel.
 * ReadConfiguredPropertyValues builds the list of values a document shows, ordered by its matched
 * category's groups when there are any. The apply methods compare those loaded values with the
 * panel's current values and pass each changed one to ApplyConfiguredProperty. That method routes
 * the value to the BOM structure or material writer, a virtual-component writer, the expression
 * writer or the plain value writer. Failures are collected per property and shown in one warning
 * box after every property has been tried, so one bad value does not stop the others.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using PropertyTools.Configuration;
using PropertyTools.Utilities;
using Inventor;

namespace PropertyTools.UI
{
    /// <summary>
    /// Manages the property panel dockable window lifecycle, command registration, events, and UI.
    /// </summary>
    internal sealed partial class PropertyPanelManager : IDisposable
    {
        /// <summary>
        /// Lists the standard and custom property values of the current target for the expression
        /// picker, with each value read as text. Any failure leaves the lists partly or fully empty
        /// instead of throwing.
        /// </summary>
        internal void EnumerateCurrentTargetPropertyEntries(
            out IReadOnlyList<ExpressionPickerDialog.PropertyEntry> standardEntries,
            out IReadOnlyList<ExpressionPickerDialog.PropertyEntry> customEntries)
        {
            // Both out lists are assigned before anything can fail, so every early return still
            // hands the caller two valid, possibly empty, lists.
            var standard = new List<ExpressionPickerDialog.PropertyEntry>();
            var custom = new List<ExpressionPickerDialog.PropertyEntry>();
            standardEntries = standard;
            customEntries = custom;

            Document document;
            try
            {
                // A throw from target resolution is logged and yields empty lists; a null target
                // or document also yields empty lists, through the check below.
                document = ResolveCurrentTargetSafe()?.Document;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "EnumerateCurrentTargetPropertyEntries: target resolution failed.", ex);
                return;
            }

            if (document == null)
                return;

            // One entry is added per catalog name that has a definition, even when reading the
            // document's value fails, so the standard list follows the catalog's order and length.
            foreach (string name in InventorStandardPropertyCatalog.PropertyNames)
            {
                if (!InventorStandardPropertyCatalog.TryGet(name, out InventorStandardPropertyDefinition def))
                    continue;

                string expression = string.Empty;
                try
                {
                    // The catalog's set name and internal name locate the property; a missing set
                    // or property throws here and the entry keeps an empty value.
                    Property p = document.PropertySets[def.PropertySetName][def.Name];
                    expression = p.Value?.ToString() ?? string.Empty;
                }
                catch
                {
                }

                // The entry is keyed by the catalog name being iterated, not by def.Name, so the
                // picker shows the catalog's naming.
                standard.Add(new ExpressionPickerDialog.PropertyEntry(name, expression));
            }

            try
            {
                // Any throw while opening or walking the custom set is logged once and keeps the
                // custom entries gathered so far.
                PropertySet customSet = document.PropertySets[CustomPropertySetName];
                if (customSet != null)
                {
                    foreach (Property p in customSet)
                    {
                        if (p == null)
                            continue;

                        string pName;
                        // A property whose name cannot be read is skipped instead of ending the
                        // whole enumeration.
                        try { pName = p.Name ?? string.Empty; }
                        catch { continue; }

                        // Blank names are dropped, since an entry without a name cannot be picked.
                        if (string.IsNullOrWhiteSpace(pName))
                            continue;

                        string expression = string.Empty;
                        // A value that cannot be read still yields an entry, with empty text.
                        try { expression = p.Value?.ToString() ?? string.Empty; }
                        catch { }

                        custom.Add(new ExpressionPickerDialog.PropertyEntry(pName, expression));
                    }
                }
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write("PropertyPanelManager", "EnumerateCurrentTargetPropertyEntries: custom set enumeration failed.", ex);
            }
        }

        /// <summary>
        /// Writes a custom text property only when its value changed, comparing ordinally after
        /// treating null as empty. For example, loaded null and current "" count as equal and
        /// nothing is written.
        /// </summary>
        private static void WriteCustomPropertyIfNeeded(Document document, string propertyName, string loadedValue, string currentValue)
        {
            string normalizedLoaded = loadedValue ?? string.Empty;
            string normalizedCurrent = currentValue ?? string.Empty;
            if (string.Equals(normalizedLoaded, normalizedCurrent, StringComparison.Ordinal))
                return;

            // An empty value is never used to create a custom property that does not exist yet;
            // clearing only applies to existing ones.
            if (!CustomPropertyExists(document, propertyName)
                && string.IsNullOrEmpty(normalizedCurrent))
            {
                return;
            }

            WriteCustomProperty(document, propertyName, normalizedCurrent);
        }

        /// <summary>
        /// Writes a custom yes/no property only when the user touched the control. A touched value
        /// is written when the property is missing, even if it equals the loaded value, so touching
        /// creates the property.
        /// </summary>
        private static void WriteCustomBoolPropertyIfNeeded(Document document, string propertyName, bool loadedValue, bool currentValue, bool touched)
        {
            if (!touched)
                return;

            if (CustomPropertyExists(document, propertyName) && loadedValue == currentValue)
                return;

            WriteCustomProperty(document, propertyName, currentValue);
        }

        /// <summary>
        /// Applies the panel's edits to several selected documents, or virtual components when
        /// virtualDefinitions has an entry at the same index. It first picks which properties were
        /// really edited, then rereads each document's own values so every comparison is made
        /// against that document and not against the merged panel values.
        /// </summary>
        private void ApplyConfiguredPropertiesMultiSelect(
            IReadOnlyList<Document> documents,
            IReadOnlyList<PropertyPanelPropertyValue> loadedProperties,
            IReadOnlyList<PropertyPanelPropertyValue> currentProperties,
            IReadOnlyCollection<int> touchedYesNoPropertyIds,
            IReadOnlyList<object> virtualDefinitions = null)
        {
            // Ids of configured properties the user edited; null means no edit tracking is
            // available, and then every non-varying text property is treated as a candidate.
            IReadOnlyCollection<int> touchedIds = m_panelControl?.GetTouchedConfiguredPropertyIds();

            var touchedCurrentProperties = new List<PropertyPanelPropertyValue>(currentProperties.Count);
            foreach (PropertyPanelPropertyValue current in currentProperties)
            {
                // The sentinel marks a field whose values differed across the selection and was
                // left untouched, so it must never be written out as literal text.
                bool currentIsVaries = string.Equals(current.TextValue, VariesSentinel, StringComparison.Ordinal);

                if (current.Type == PropertyPanelPropertyType.YesNo)
                {
                    // Yes/no values count only when their control was touched, because a merged
                    // checkbox state would otherwise overwrite differing values.
                    if (touchedYesNoPropertyIds == null || !touchedYesNoPropertyIds.Contains(current.Id))
                        continue;
                }
                else if (currentIsVaries)
                {
                    continue;
                }
                else if (touchedIds != null && !touchedIds.Contains(current.Id))
                {
                    // An untouched text field is still applied when its expression changed, unless
                    // the change is a plain text edit over an expression that varies across the
                    // selection.
                    PropertyPanelPropertyValue loaded = loadedProperties?.FirstOrDefault(
                        p => p.Id == current.Id);

                    bool plainTextEditOverExpression = PropertyPanelMultiSelectComparison.IsPlainTextEditOverVaryingExpression(loaded, current);
                    bool exprChanged = loaded != null && !string.Equals(
                        loaded.ExpressionText ?? string.Empty,
                        current.ExpressionText ?? string.Empty,
                        StringComparison.Ordinal);

                    if (plainTextEditOverExpression || !exprChanged)
                        continue;
                }

                touchedCurrentProperties.Add(current);
            }

            // Nothing was edited, so no document is read or written and no message is shown.
            if (touchedCurrentProperties.Count == 0)
                return;

            var errors = new List<string>();

            for (int i = 0; i < documents.Count; i++)
            {
                Document document = documents[i];
                if (document == null)
                    continue;

                // virtualDefinitions is matched to documents by index; a missing or shorter list
                // means the entry at i is a real document.
                object virtualDef = virtualDefinitions != null && i < virtualDefinitions.Count
                    ? virtualDefinitions[i]
                    : null;

                // Read-only files are skipped unless the setting allows editing them; virtual
                // components are never skipped here.
                if (virtualDef == null && IsFileReadOnly(document) && !m_allowEditingReadOnlyFiles)
                {
                    PropertyToolsLog.Write(
                        "PropertyPanelManager",
                        "ApplyConfiguredPropertiesMultiSelect: skipping read-only document '" + GetSafeDocumentDescription(document) + "'.");
                    continue;
                }

                // Reading per document makes loaded values such as the expression and BoolValue
                // describe this document, so ApplyConfiguredProperty only writes where this
                // document differs.
                IReadOnlyList<PropertyPanelPropertyValue> perDocLoaded = ReadConfiguredPropertyValues(document, virtualDef);
                var perDocLoadedById = new Dictionary<int, PropertyPanelPropertyValue>(perDocLoaded.Count);
                foreach (PropertyPanelPropertyValue v in perDocLoaded)
                    perDocLoadedById[v.Id] = v;

                string currentDescription = virtualDef != null
                    ? "virtual component"
                    : document.DisplayName ?? "unknown";

                foreach (PropertyPanelPropertyValue current in touchedCurrentProperties)
                {
                    // When this document yields no value for the id, the current value stands in
                    // as loaded, so the text and expression comparisons find no change.
                    PropertyPanelPropertyValue perDocLoadedProperty =
                        perDocLoadedById.TryGetValue(current.Id, out PropertyPanelPropertyValue matched)
                            ? matched
                            : current;

                    try
                    {
                        ApplyConfiguredProperty(document, perDocLoadedProperty, current, touchedYesNoPropertyIds, virtualDef);
                    }
                    catch (Exception ex)
                    {
                        // Each error names the document or virtual component and the property, so
                        // the single summary shows where every failure happened.
                        errors.Add($"{currentDescription} / {current.DisplayName}: {ex.Message}");
                        PropertyToolsLog.Write(
                            "PropertyPanelManager",
                            $"ApplyConfiguredPropertiesMultiSelect: write '{current.Name}' on '{currentDescription}' failed.",
                            ex);
                    }
                }
            }

            // One warning box lists every failed write after all documents have been processed.
            if (errors.Count > 0)
            {
                MessageBox.Show(
                    "Some properties could not be written:\n" + string.Join("\n", errors),
                    "Flow",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Applies panel edits to one document or virtual component by comparing each current value
        /// with the loaded value of the same id. A property is passed on when its expression,
        /// touched text or touched yes/no value changed.
        /// </summary>
        private void ApplyConfiguredProperties(
            Document document,
            IReadOnlyList<PropertyPanelPropertyValue> loadedProperties,
            IReadOnlyList<PropertyPanelPropertyValue> currentProperties,
            IReadOnlyCollection<int> touchedYesNoPropertyIds,
            object virtualDefinition = null)
        {
            IReadOnlyCollection<int> touchedIds = m_panelControl?.GetTouchedConfiguredPropertyIds();

            var errors = new List<string>();
            var loadedById = new Dictionary<int, PropertyPanelPropertyValue>();
            foreach (PropertyPanelPropertyValue v in loadedProperties)
                loadedById[v.Id] = v;

            foreach (PropertyPanelPropertyValue current in currentProperties)
            {
                // A property missing from the loaded list is compared with itself, so only a
                // touched yes/no value that does not exist can still count as changed.
                PropertyPanelPropertyValue loaded = loadedById.TryGetValue(current.Id, out PropertyPanelPropertyValue existing)
                    ? existing
                    : current;

                // An expression change counts whether or not the field is in the touched set.
                bool exprChanged = !string.Equals(
                    loaded.ExpressionText ?? string.Empty,
                    current.ExpressionText ?? string.Empty,
                    StringComparison.Ordinal);

                // A text difference counts only for touched fields, or for all fields when no
                // touched set is available.
                bool textChanged = !string.Equals(
                    loaded.TextValue ?? string.Empty,
                    current.TextValue ?? string.Empty,
                    StringComparison.Ordinal)
                    && (touchedIds == null || touchedIds.Contains(current.Id));
                // Yes/no changes need a touch and then either a missing property or a different
                // value, so touching a missing property creates it.
                bool boolChanged = current.Type == PropertyPanelPropertyType.YesNo
                    && touchedYesNoPropertyIds != null
                    && touchedYesNoPropertyIds.Contains(current.Id)
                    && (!loaded.Exists || loaded.BoolValue != current.BoolValue);

                // A property with no change of any kind is never written.
                if (!textChanged && !exprChanged && !boolChanged)
                    continue;

                try
                {
                    ApplyConfiguredProperty(document, loaded, current, touchedYesNoPropertyIds, virtualDefinition);
                }
                catch (Exception ex)
                {
                    errors.Add(current.DisplayName + ": " + ex.Message);
                    PropertyToolsLog.Write("PropertyPanelManager", "Write configured property '" + current.Name + "' failed.", ex);
                }
            }

            if (errors.Count > 0)
            {
                MessageBox.Show(
                    "Some properties could not be written:\n" + string.Join("\n", errors),
                    "Flow",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Decides how one property value is written and whether it is written at all. Special
        /// properties, read-only entries, unchanged values and empty values for missing properties
        /// are all filtered here, so callers can pass every candidate.
        /// </summary>
        private static void ApplyConfiguredProperty(
            Document document,
            PropertyPanelPropertyValue loadedProperty,
            PropertyPanelPropertyValue currentProperty,
            IReadOnlyCollection<int> touchedYesNoPropertyIds,
            object virtualDefinition = null)
        {
            // Guards again against writing the varies sentinel as a real value.
            if (string.Equals(currentProperty.TextValue, VariesSentinel, StringComparison.Ordinal))
                return;

            // BOM Structure is stored on the component definition rather than in a property set,
            // so it has its own writer and compares only text.
            if (virtualDefinition == null
                && SpecialPropertyCatalog.TryGet(currentProperty.Name, out SpecialPropertyDefinition specialDef)
                && string.Equals(specialDef.Name, "¤ BOM Structure", StringComparison.OrdinalIgnoreCase))
            {
                string loadedText = loadedProperty.TextValue ?? string.Empty;
                string currentText = currentProperty.TextValue ?? string.Empty;
                if (!string.Equals(loadedText, currentText, StringComparison.Ordinal))
                {
                    WriteBomStructure(document, currentText);
                }
                return;
            }

            if (virtualDefinition == null
                && SpecialPropertyCatalog.TryGet(currentProperty.Name, out SpecialPropertyDefinition materialDef)
                && string.Equals(materialDef.Name, "¤ Material Selector", StringComparison.OrdinalIgnoreCase))
            {
                string loadedText = loadedProperty.TextValue ?? string.Empty;
                string currentText = currentProperty.TextValue ?? string.Empty;
                if (!string.Equals(loadedText, currentText, StringComparison.Ordinal))
                {
                    WriteMaterialSelector(document, currentText);
                }
                return;
            }

            // Special properties have no representation on a virtual component, so none of them is
            // written there.
            if (virtualDefinition != null
                && SpecialPropertyCatalog.Contains(currentProperty.Name))
            {
                return;
            }

            // Read-only entries are skipped without error.
            if (currentProperty.IsReadOnly)
                return;

            if (currentProperty.Type == PropertyPanelPropertyType.YesNo)
            {
                if (touchedYesNoPropertyIds == null
                    || !touchedYesNoPropertyIds.Contains(currentProperty.Id))
                {
                    return;
                }

                // Skips a yes/no value that exists and did not change; a value that does not exist
                // yet is always written.
                if (currentProperty.Exists && loadedProperty.BoolValue == currentProperty.BoolValue)
                    return;

                if (virtualDefinition != null)
                {
                    WritePropertyToVirtual(virtualDefinition, currentProperty, currentProperty.BoolValue);
                }
                else
                {
                    WriteConfiguredPropertyValue(document, currentProperty, currentProperty.BoolValue);
                }
                return;
            }

            string loadedValue = loadedProperty.TextValue ?? string.Empty;
            string currentValue = currentProperty.TextValue ?? string.Empty;
            string loadedExpression = loadedProperty.ExpressionText ?? string.Empty;
            string currentExpression = currentProperty.ExpressionText ?? string.Empty;

            bool plainTextEditOverVaryingExpression = PropertyPanelMultiSelectComparison.IsPlainTextEditOverVaryingExpression(loadedProperty, currentProperty);

            // An expression change wins over a value change and is written instead of the text; a
            // plain text edit over an expression that varies across the selection falls through
            // and is written as a value.
            if (!plainTextEditOverVaryingExpression
                && !string.Equals(loadedExpression, currentExpression, StringComparison.Ordinal))
            {
                if (virtualDefinition != null)
                {
                    WritePropertyToVirtual(virtualDefinition, currentProperty, currentExpression);
                }
                else
                {
                    WriteConfiguredPropertyExpression(document, currentProperty, currentExpression);
                }
                return;
            }

            // Text equal to the loaded text, after null became empty, is left alone.
            if (string.Equals(loadedValue, currentValue, StringComparison.Ordinal))
                return;

            if (currentProperty.Type == PropertyPanelPropertyType.Number)
            {
                // Clearing a number that does not exist is a no-op, but clearing an existing
                // number throws, and the caller reports it as a failed write.
                if (string.IsNullOrWhiteSpace(currentValue))
                {
                    if (!currentProperty.Exists)
                        return;

                    throw new InvalidOperationException("Number properties require a numeric value.");
                }

                // Invalid numeric text throws instead of being stored as text; a valid one is
                // written as a double.
                if (!TryParseNumericPropertyValue(currentValue, out double parsed))
                    throw new InvalidOperationException("Number properties require a valid numeric value.");

                if (virtualDefinition != null)
                {
                    WritePropertyToVirtual(virtualDefinition, currentProperty, parsed);
                }
                else
                {
                    WriteConfiguredPropertyValue(document, currentProperty, parsed);
                }
                return;
            }

            // An empty value never creates a missing custom property.
            if (!currentProperty.Exists
                && currentProperty.IsCustom
                && string.IsNullOrEmpty(currentValue))
            {
                return;
            }

            if (virtualDefinition != null)
            {
                WritePropertyToVirtual(virtualDefinition, currentProperty, currentValue);
            }
            else
            {
                WriteConfiguredPropertyValue(document, currentProperty, currentValue);
            }
        }

        /// <summary>
        /// Parses numeric input, trying the current culture and then the invariant one, each only
        /// when its digit grouping is well formed. value is set to 0 first because both TryParse
        /// calls can be skipped by short-circuiting, and the out parameter must still be assigned.
        /// </summary>
        private static bool TryParseNumericPropertyValue(string text, out double value)
        {
            const NumberStyles numberStyles = NumberStyles.AllowLeadingWhite
                | NumberStyles.AllowTrailingWhite
                | NumberStyles.AllowLeadingSign
                | NumberStyles.AllowDecimalPoint
                | NumberStyles.AllowThousands
                | NumberStyles.AllowExponent;

            // Current culture is tried first so local input such as "1,5" in a comma-decimal
            // culture parses as 1.5; invariant is the fallback, so "1.5" is also accepted there.
            // AllowThousands means a string like "1,500" can parse as 1500 in cultures using a
            // comma group separator; a culture is only tried when the group before its decimal
            // separator holds three digits.
            value = 0;
            return (HasWellFormedGroups(text, CultureInfo.CurrentCulture.NumberFormat)
                    && double.TryParse(text, numberStyles, CultureInfo.CurrentCulture, out value))
                || (HasWellFormedGroups(text, CultureInfo.InvariantCulture.NumberFormat)
                    && double.TryParse(text, numberStyles, CultureInfo.InvariantCulture, out value));
        }

        private static bool HasWellFormedGroups(string text, NumberFormatInfo format)
        {
            // Only the last group of the integer part is checked, as cultures such as en-IN use
            // other sizes for the groups before it.
            string integerPart = (text ?? string.Empty).Split(new[] { format.NumberDecimalSeparator }, StringSplitOptions.None)[0];
            string[] groups = integerPart.Split(new[] { format.NumberGroupSeparator }, StringSplitOptions.None);
            // True when there is no group separator, or when the last group starts with exactly
            // three digits. Leading digits are counted so an exponent or trailing space after them
            // is allowed. For example, with comma groups "1,500" gives groups "1" and "500", which
            // passes; "1,5" gives "1" and "5", which fails.
            return groups.Length == 1 || groups[groups.Length - 1].TakeWhile(char.IsDigit).Count() == 3;
        }

        /// <summary>
        /// Writes a plain value into the custom set, or into the standard set and name given by the
        /// catalog. A null document or a special property name is silently ignored.
        /// </summary>
        private static void WriteConfiguredPropertyValue(
            Document document,
            PropertyPanelPropertyValue propertyValue,
            object value)
        {
            if (document == null)
                return;
            if (SpecialPropertyCatalog.Contains(propertyValue.Name))
                return;

            if (propertyValue.IsCustom)
            {
                PropertySet set = document.PropertySets[CustomPropertySetName];
                // The helper receives the value as well; the assignment after it sets the value on
                // a property that already exists too.
                Property property = GetOrCreateCustomProperty(set, propertyValue.Name, value);
                property.Value = value;
                return;
            }

            // A standard property without a catalog entry cannot be located, so this throws and
            // the caller reports the failure.
            if (!InventorStandardPropertyCatalog.TryGet(propertyValue.Name, out InventorStandardPropertyDefinition definition))
                throw new InvalidOperationException("Standard property definition not found.");

            Property standard = document.PropertySets[definition.PropertySetName][definition.Name];
            standard.Value = value;
        }

        /// <summary>
        /// Converts the displayed BOM text to the enum and sets it on a part or assembly component
        /// definition. Any other document type is left unchanged without error.
        /// </summary>
        private static void WriteBomStructure(Document document, string textValue)
        {
            if (document == null)
                return;

            // Unrecognised text throws with the list of accepted values, which the caller shows in
            // its warning.
            if (!TryDisplayTextToBomStructure(textValue, out BOMStructureEnum bomValue))
            {
                throw new InvalidOperationException(
                    "BOM Structure must be Normal, Inseparable, Purchased, Phantom, or Reference.");
            }

            // The value is assigned only when it differs from the current one, which avoids a
            // redundant write.
            if (document is PartDocument part)
            {
                if (part.ComponentDefinition.BOMStructure != bomValue)
                    part.ComponentDefinition.BOMStructure = bomValue;
                return;
            }

            if (document is AssemblyDocument assembly)
            {
                if (assembly.ComponentDefinition.BOMStructure != bomValue)
                    assembly.ComponentDefinition.BOMStructure = bomValue;
            }
        }

        /// <summary>
        /// Writes an expression to a custom or standard property, creating a missing custom
        /// property first. A blank expression clears the value instead.
        /// </summary>
        private static void WriteConfiguredPropertyExpression(
            Document document,
            PropertyPanelPropertyValue propertyValue,
            string expressionText)
        {
            if (document == null)
                return;
            // A blank expression is handled as writing an empty value; the value writer applies
            // the same special-name check.
            if (string.IsNullOrWhiteSpace(expressionText))
            {
                WriteConfiguredPropertyValue(document, propertyValue, string.Empty);
                return;
            }
            if (SpecialPropertyCatalog.Contains(propertyValue.Name))
                return;

            Property property;
            if (propertyValue.IsCustom)
            {
                PropertySet set = document.PropertySets[CustomPropertySetName];
                property = GetOrCreateCustomProperty(set, propertyValue.Name, expressionText);
            }
            else
            {
                if (!InventorStandardPropertyCatalog.TryGet(propertyValue.Name, out InventorStandardPropertyDefinition definition))
                    throw new InvalidOperationException("Standard property definition not found.");

                property = document.PropertySets[definition.PropertySetName][definition.Name];
            }

            // The Expression member is tried first, then Formula; the second is tried only when
            // the first write does not succeed.
            if (TryWriteComProperty(property, "Expression", expressionText)
                || TryWriteComProperty(property, "Formula", expressionText))
            {
                return;
            }

            // When neither member can be written, the expression text is stored as the plain
            // value.
            property.Value = expressionText;
        }

        /// <summary>
        /// Null configuration lists become empty arrays, so readers never need to check for null
        /// definitions.
        /// </summary>
        private PropertyPanelReadContext CreatePropertyPanelReadContext()
        {
            return new PropertyPanelReadContext(
                m_propertyDefinitions ?? Array.Empty<PropertyPanelPropertyDefinition>(),
                m_listDefinitions ?? Array.Empty<PropertyPanelListDefinition>());
        }

        /// <summary>
        /// Reads the values a document shows in the panel. A context can be passed in so several
        /// reads share one; otherwise a new one is built from the current configuration.
        /// </summary>
        private IReadOnlyList<PropertyPanelPropertyValue> ReadConfiguredPropertyValues(Document document, object virtualDefinition = null, bool useStaleMassCache = false, PropertyPanelReadContext readContext = null, bool skipMassRead = false)
        {
            if (readContext == null)
                readContext = CreatePropertyPanelReadContext();

            IReadOnlyList<PropertyPanelPropertyDefinition> allDefinitions = readContext.PropertyDefinitions;

            // A matched category with groups decides both which properties appear and their order;
            // otherwise every configured definition is read in configuration order.
            DocumentCategoryDefinition matchedCategory = TryMatchCategory(document, virtualDefinition);

            if (matchedCategory != null
                && matchedCategory.GroupIds.Count > 0
                && m_propertyPanelGroups != null
                && m_propertyPanelGroups.Count > 0)
            {
                var groupsById = new Dictionary<int, PropertyPanelGroupDefinition>(m_propertyPanelGroups.Count);
                foreach (PropertyPanelGroupDefinition group in m_propertyPanelGroups)
                    groupsById[group.Id] = group;

                var orderedIds = new List<int>();
                var seen = new HashSet<int>();
                // Groups are walked in the category's order and unknown group ids are skipped. For
                // example, groups A=[1,2] and B=[2,3] give ids 1, 2, 3.
                foreach (int groupId in matchedCategory.GroupIds)
                {
                    if (!groupsById.TryGetValue(groupId, out PropertyPanelGroupDefinition group))
                        continue;

                    foreach (int propId in group.PropertyIds)
                    {
                        // The first occurrence of an id keeps its position; later duplicates from
                        // other groups are dropped.
                        if (seen.Add(propId))
                            orderedIds.Add(propId);
                    }
                }

                var groupResult = new List<PropertyPanelPropertyValue>(orderedIds.Count);
                foreach (int id in orderedIds)
                {
                    // Ids with no group-selectable definition in the context are skipped.
                    if (!readContext.GroupSelectableDefinitionsById.TryGetValue(id, out PropertyPanelPropertyDefinition definition))
                        continue;

                    if (!ShouldDisplayConfiguredProperty(document, definition, readContext))
                        continue;

                    groupResult.Add(ReadConfiguredPropertyValue(document, definition, readContext, virtualDefinition, useStaleMassCache, skipMassRead));
                }
                // The group path returns even when no ids survived, so it then returns an empty
                // list instead of falling back to all definitions.
                return groupResult;
            }

            // Fallback used when no category matched, the category has no groups, or no panel
            // groups are configured.
            var result = new List<PropertyPanelPropertyValue>(allDefinitions.Count);
            foreach (PropertyPanelPropertyDefinition definition in allDefinitions)
            {
                if (!ShouldDisplayConfiguredProperty(document, definition, readContext))
                    continue;

                result.Add(ReadConfiguredPropertyValue(document, definition, readContext, virtualDefinition, useStaleMassCache, skipMassRead));
            }
            return result;
        }
    }
}
