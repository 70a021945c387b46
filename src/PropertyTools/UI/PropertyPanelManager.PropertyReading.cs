/*
 * Reads configured property-panel rows from Inventor documents and virtual components, merges them
 * across a multi-selection, and sums the selection's physical mass.
 * ReadConfiguredPropertyValuesForMultiSelect reads each document through
 * ReadConfiguredPropertyValues with one shared read context and merges the per-document lists. It
 * then reads mass only from supported documents whose physical properties are current, and puts
 * the formatted total into the merged mass row. ReadConfiguredPropertyValue first chooses a row's
 * list of choices, then takes its value from a special property, a virtual component or the
 * document's property sets, in that order. The remaining helpers wrap late-bound COM access,
 * property-set lookups and the material-library and BOM reads used by the special properties, and
 * turn failures into empty or false results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PropertyTools.Configuration;
using PropertyTools.Utilities;

namespace PropertyTools.UI
{
    internal sealed partial class PropertyPanelManager : IDisposable
    {
        /// <summary>
        /// Returns one merged row per configured property for a multi-selection. virtualDefinitions
        /// and occurrenceCounts are matched to documents by index. A missing entry means no virtual
        /// component and one occurrence. Both out values stay null only when the document list is
        /// null or empty.
        /// </summary>
        private IReadOnlyList<PropertyPanelPropertyValue> ReadConfiguredPropertyValuesForMultiSelect(
            IReadOnlyList<Inventor.Document> documents,
            out MultiSelectReadTiming timing,
            out MultiSelectMassSummary massSummary,
            IReadOnlyList<object> virtualDefinitions = null,
            PropertyPanelReadContext readContext = null,
            IReadOnlyList<int> occurrenceCounts = null)
        {
            var totalStopwatch = Stopwatch.StartNew();
            // Both outs are assigned before the early return, so the empty-selection path still
            // leaves them null.
            timing = null;
            massSummary = null;
            if (documents == null || documents.Count == 0)
                return Array.Empty<PropertyPanelPropertyValue>();
            // One context serves every document read, so its pre-built list and definition lookups
            // are created at most once per selection.
            if (readContext == null)
                readContext = CreatePropertyPanelReadContext();

            long readMilliseconds = 0;

            // The first document is read outside the try used for the others. A failure here
            // reaches the caller, while a failure on any later document is logged and replaced by
            // an empty list.
            Inventor.Document firstDocument = documents[0];
            object firstVirtual = virtualDefinitions != null && virtualDefinitions.Count > 0 ? virtualDefinitions[0] : null;
            var readStopwatch = Stopwatch.StartNew();
            IReadOnlyList<PropertyPanelPropertyValue> firstValues =
                ReadConfiguredPropertyValues(firstDocument, firstVirtual, readContext: readContext, skipMassRead: false);
            readMilliseconds += readStopwatch.ElapsedMilliseconds;

            // Rows are kept in selection order, so index i holds document i's rows, or an empty
            // list when that read failed.
            var documentValues = new List<IReadOnlyList<PropertyPanelPropertyValue>>(documents.Count) { firstValues };
            for (int i = 1; i < documents.Count; i++)
            {
                // A virtualDefinitions list shorter than documents leaves the trailing documents
                // read from their own property sets.
                object virtualDefinition = virtualDefinitions != null && i < virtualDefinitions.Count ? virtualDefinitions[i] : null;
                readStopwatch.Restart();
                IReadOnlyList<PropertyPanelPropertyValue> values;
                try
                {
                    values = ReadConfiguredPropertyValues(
                        documents[i],
                        virtualDefinition,
                        readContext: readContext,
                        skipMassRead: false);
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write(
                        "PropertyPanelManager",
                        "ReadConfiguredPropertyValuesForMultiSelect: read failed for doc " + i + ".",
                        ex);
                    values = Array.Empty<PropertyPanelPropertyValue>();
                }
                // readMilliseconds adds up only the per-document read calls, not the loop overhead
                // or the merge.
                readMilliseconds += readStopwatch.ElapsedMilliseconds;
                documentValues.Add(values);
            }

            var mergeStopwatch = Stopwatch.StartNew();
            IReadOnlyList<PropertyPanelPropertyValue> mergedValues = PropertyPanelMultiSelectComparison.MergeMultiSelectValues(documentValues);
            long mergeMilliseconds = mergeStopwatch.ElapsedMilliseconds;

            // Read solid mass only for supported documents whose physical properties are already current.
            var dirtyBefore = documents.Select(TryReadDocumentDirty).ToArray();

            // Gather per-document mass totals and out-of-date counts.
            var masses = new List<double?>(documents.Count);
            // Counts occurrences of supported documents only. It is the denominator for deciding
            // whether the summed mass is incomplete.
            int totalSupportedOccurrences = 0;
            for (int i = 0; i < documents.Count; i++)
            {
                Inventor.Document doc = documents[i];
                // Counts below one are raised to one, and documents beyond the end of
                // occurrenceCounts count once; e.g. counts {3, 0} give 3 and 1 here.
                int occurrenceCount = occurrenceCounts != null && i < occurrenceCounts.Count
                    ? Math.Max(1, occurrenceCounts[i])
                    : 1;
                // Unsupported documents get a null placeholder, so masses stays index-aligned with
                // documents and these documents add nothing to the supported total.
                if (!MassDisplayFormatter.IsSupportedMassDocument(doc))
                {
                    masses.Add(null);
                    continue;
                }
                // The total counts occurrences rather than documents: two supported documents with
                // counts 3 and 2 add up to 5.
                totalSupportedOccurrences += occurrenceCount;

                // A supported document contributes null when its physical properties are not
                // current or the mass read fails.
                if (MassDisplayFormatter.IsPhysicalPropertiesUpToDate(doc) &&
                    MassDisplayFormatter.TryReadMass(doc, out double massKg, out _))
                {
                    masses.Add(massKg);
                }
                else
                {
                    masses.Add(null);
                }
            }
            // Compares each document's dirty flag with the value captured before the mass loop and
            // only logs a difference; nothing is restored. The logged after-value comes from a
            // second TryReadDocumentDirty call.
            for (int i = 0; i < documents.Count; i++)
            {
                if (dirtyBefore[i] != TryReadDocumentDirty(documents[i]))
                {
                    PropertyToolsLog.Write(
                        "PropertyPanelManager",
                        "Multi-select mass read changed document dirty state for doc " + i +
                        ": dirtyBefore=" + dirtyBefore[i] +
                        "; dirtyAfter=" + TryReadDocumentDirty(documents[i]) + ".");
                }
            }

            // The raw occurrenceCounts are passed here, not the values clamped to at least one in
            // the loop above.
            MassDisplayFormatter.MassAccumulationResult mass = MassDisplayFormatter.Accumulate(masses, occurrenceCounts);
            // Incomplete means the accumulation included fewer occurrences than were counted as
            // supported. With 5 supported occurrences and IncludedCount 3 the flag is set, and a
            // selection with no supported documents never sets it.
            bool hasIncompleteMass = totalSupportedOccurrences > 0 && mass.IncludedCount < totalSupportedOccurrences;

            // When at least one mass was included, the total is formatted once. The tooltip is
            // built from the accumulation text, then an update hint if incomplete, then unit
            // conversions to three digits.
            if (mass.IncludedCount > 0)
            {
                // Format kg using the LEADING document's settings.
                string formattedKg = MassDisplayFormatter.FormatMassValue(
                    GetMultiSelectMassFormatDocument(),
                    mass.Kilograms,
                    MassDisplayUnitOption.DocumentSettings,
                    MassDisplayPrecisionOption.DocumentSettings);

                string tooltip = MassDisplayFormatter.FormatAccumulatedTooltip(formattedKg, mass);
                if (hasIncompleteMass)
                    tooltip += Environment.NewLine + "Mass needs updating - click Update mass";
                tooltip += Environment.NewLine + MassDisplayFormatter.FormatMassConversions(mass.Kilograms, precisionDigits: 3);
                massSummary = new MultiSelectMassSummary(
                    formattedKg,
                    tooltip,
                    mass.IncludedCount,
                    totalSupportedOccurrences,
                    mass.TotalCount,
                    hasIncompleteMass);
                var resultList = new List<PropertyPanelPropertyValue>(mergedValues.Count);
                foreach (PropertyPanelPropertyValue pv in mergedValues)
                {
                    // Only merged rows that resolve to the physical mass special property are
                    // replaced. The row is marked existing, its expression is cleared, and the
                    // summed text and tooltip override whatever the merge produced.
                    if (PropertyTools.Configuration.SpecialPropertyCatalog.TryGet(pv.Name, out PropertyTools.Configuration.SpecialPropertyDefinition sdef) &&
                        string.Equals(sdef.Name, "¤ Physical Mass", StringComparison.OrdinalIgnoreCase))
                        resultList.Add(pv with { TextValue = formattedKg, Exists = true, ExpressionText = string.Empty, ExpressionVaries = false, Tooltip = tooltip });
                    else
                        resultList.Add(pv);
                }
                // The copy keeps the merged order; every non-mass row is passed through unchanged.
                mergedValues = resultList;
            }
            else
            {
                // With nothing included, the summary has empty text and carries the update hint
                // only when supported occurrences exist. The merged rows keep the mass text the
                // merge produced.
                string tooltip = hasIncompleteMass ? "Mass needs updating - click Update mass" : string.Empty;
                massSummary = new MultiSelectMassSummary(
                    string.Empty,
                    tooltip,
                    mass.IncludedCount,
                    totalSupportedOccurrences,
                    mass.TotalCount,
                    hasIncompleteMass);
            }

            // Total covers the whole method, including the mass loop and formatting, which have no
            // timer of their own.
            timing = new MultiSelectReadTiming(
                totalStopwatch.ElapsedMilliseconds,
                readMilliseconds,
                mergeMilliseconds);

            return mergedValues;
        }

        /// <summary>
        /// Builds one panel row for a definition. List settings are chosen first, then the value
        /// comes from the special-property reader, else the virtual component, else the document.
        /// Defaults (empty text, false, not existing) remain when no source applies or a read
        /// throws.
        /// </summary>
        private PropertyPanelPropertyValue ReadConfiguredPropertyValue(
            Inventor.Document document,
            PropertyPanelPropertyDefinition definition,
            PropertyPanelReadContext readContext,
            object virtualDefinition = null,
            bool useStaleMassCache = false,
            bool skipMassRead = false)
        {
            string textValue = string.Empty;
            string expressionText = string.Empty;
            bool boolValue = false;
            bool exists = false;
            bool isReadOnly = definition.IsReadOnly;
            bool hasList = false;
            bool listOnly = false;
            bool allowBlank = false;
            IReadOnlyList<string> listValues = Array.Empty<string>();
            IReadOnlyList<PropertyPanelListItemDefinition> listItemsValues = Array.Empty<PropertyPanelListItemDefinition>();
            bool linkedListValue = false;
            // Populate from the pre-built context dictionaries instead of rebuilding per property read.
            var listValuesById = readContext.ListValuesById;
            var listItemsById = readContext.ListItemsById;
            var listPropertyOnlyById = readContext.ListOnlyById;

            // specialForList is reused by the material-selector test below. For a name the catalog
            // does not know, that test relies on its null check.
            bool isBomProperty = PropertyTools.Configuration.SpecialPropertyCatalog.TryGet(definition.Name, out var specialForList) &&
                                 string.Equals(specialForList.Name, "¤ BOM Structure", StringComparison.OrdinalIgnoreCase);
            bool isMaterialSelector = specialForList != null && string.Equals(specialForList.Name, "¤ Material Selector", StringComparison.OrdinalIgnoreCase);

            // The list branches are exclusive and checked in this order, so a BOM or material
            // special property ignores any linked-list or ListId setting on the definition.
            if (isBomProperty)
            {
                hasList = true;
                listOnly = true;
                listValues = PropertyTools.Configuration.SpecialPropertyCatalog.BomStructureValues;
            }
            else if (isMaterialSelector)
            {
                hasList = true;
                listOnly = true;
                // The material selector's choices are library names supplied by the read context
                // for this document.
                listValues = readContext.GetMaterialLibraryNames(document);
            }
            else if (definition.UseLinkedLists)
            {
                linkedListValue = true;
                hasList = true;
                // The linked list is chosen from the current value of the linked property, and
                // listOnly comes from the chosen list. allowBlank stays false on this path.
                listItemsValues = ResolveLinkedListItems(document, definition, readContext, out listOnly);
                listValues = GetLeafValues(listItemsValues);
            }
            else if (definition.ListId.HasValue)
            {
                // Linear search over the configured lists. The first list with a matching id wins,
                // and an unknown id leaves the row without a list.
                foreach (PropertyPanelListDefinition listDef in readContext.ListDefinitions)
                {
                    if (listDef.Id == definition.ListId.Value)
                    {
                        hasList = true;
                        listOnly = listDef.ListOnly;
                        allowBlank = listDef.AllowBlank;
                        listItemsValues = listDef.Items;
                        listValues = GetLeafValues(listDef);
                        break;
                    }
                }
            }

            // Special properties are tried before any property-set read. On true, their results
            // replace the defaults, including isReadOnly from the special catalog. On false, their
            // outputs are ignored.
            if (TryReadSpecialPropertyValue(
                    document,
                    definition,
                    out string specialTextValue,
                    out bool specialBoolValue,
                    out bool specialExists,
                    out bool specialIsReadOnly,
                    out double massInKg,
                    useStaleMassCache,
                    skipMassRead))
            {
                textValue = specialTextValue;
                boolValue = specialBoolValue;
                exists = specialExists;
                isReadOnly = specialIsReadOnly;
            }
            else if (virtualDefinition != null)
            {
                try
                {
                    // exists reflects only whether the lookup succeeded. If reading Value below
                    // throws, exists stays true while the text keeps its default.
                    Inventor.Property virtualProperty = TryGetConfiguredPropertyFromVirtual(virtualDefinition, definition, out bool virtualExists);
                    exists = virtualExists;
                    if (virtualProperty != null)
                    {
                        object value = virtualProperty.Value;
                        // Yes/No rows store the text as bool.ToString(); e.g. an int value 1
                        // becomes "True". Other types use current-culture text but still fill
                        // boolValue.
                        if (definition.Type == PropertyPanelPropertyType.YesNo)
                        {
                            boolValue = ConvertPropertyValueToBool(value);
                            textValue = boolValue.ToString();
                        }
                        else
                        {
                            textValue = Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
                            boolValue = ConvertPropertyValueToBool(value);
                        }
                        // The expression is compared with this text, so a literal whose expression
                        // equals its value gets no expression.
                        expressionText = ReadPropertyExpression(virtualProperty, textValue);
                    }
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write("PropertyPanelManager", "Read virtual configured property '" + definition.Name + "' failed.", ex);
                }
            }
            else if (document != null)
            {
                try
                {
                    // Same read as the virtual branch, but against the document's own property
                    // sets. A null document without a virtual component keeps every default.
                    Inventor.Property property = TryGetConfiguredProperty(document, definition, out bool docExists);
                    exists = docExists;

                    if (property != null)
                    {
                        object value = property.Value;
                        if (definition.Type == PropertyPanelPropertyType.YesNo)
                        {
                            boolValue = ConvertPropertyValueToBool(value);
                            textValue = boolValue.ToString();
                        }
                        else
                        {
                            textValue = Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
                            boolValue = ConvertPropertyValueToBool(value);
                        }
                        expressionText = ReadPropertyExpression(property, textValue);
                    }
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write("PropertyPanelManager", "Read configured property '" + definition.Name + "' failed.", ex);
                }
            }

            string tooltip = definition.Tooltip ?? string.Empty;
            // massInKg is above zero only after a fresh mass read, so skipped or stale-cache mass
            // rows get no conversion line. A definition tooltip "Weight" becomes "Weight", a
            // newline, then the conversions.
            if (massInKg > 0)
            {
                string suffix = MassDisplayFormatter.FormatMassConversions(massInKg, precisionDigits: 3);
                tooltip = string.IsNullOrEmpty(tooltip) ? suffix : tooltip + Environment.NewLine + suffix;
            }

            return new PropertyPanelPropertyValue(
                definition.Id,
                definition.Name,
                definition.DisplayName,
                definition.Type,
                definition.IsCustom,
                isReadOnly,
                definition.IsMandatory,
                exists,
                textValue,
                boolValue,
                hasList,
                listOnly,
                allowBlank,
                listValues,
                listItemsValues,
                linkedListValue,
                definition.LinkedListPropertyName ?? string.Empty,
                definition.LinkedListPropertyId,
                definition.LinkedListMappings,
                listValuesById,
                listItemsById,
                listPropertyOnlyById,
                expressionText,
                tooltip,
                false);
        }

        // ── List helpers ──────────────────────────────────────────────────────

        private static IReadOnlyList<string> GetLeafValues(PropertyPanelListDefinition listDefinition)
        {
            // A null list definition yields an empty array rather than null.
            return listDefinition?.GetLeafValues() ?? Array.Empty<string>();
        }

        /// <summary>
        /// Collects the leaf (non-category) values from a list of items.
        /// </summary>
        private static IReadOnlyList<string> GetLeafValues(IReadOnlyList<PropertyPanelListItemDefinition> items)
        {
            // Category entries are skipped and a null Value becomes an empty string; e.g.
            // [category "Steel", "S235", "S355"] gives ["S235", "S355"].
            if (items == null || items.Count == 0) return Array.Empty<string>();
            var result = new List<string>();
            foreach (var item in items)
            {
                if (!item.IsCategory)
                    result.Add(item.Value ?? string.Empty);
            }
            return result;
        }

        /// <summary>
        /// Prefers the linked definition's current name found by id, and falls back to the stored
        /// LinkedListPropertyName when the id is absent or not in the dictionary.
        /// </summary>
        private static string ResolveLinkedPropertyName(
            PropertyPanelPropertyDefinition definition,
            IReadOnlyDictionary<int, PropertyPanelPropertyDefinition> propertyDefinitionsById)
        {
            if (definition.LinkedListPropertyId.HasValue &&
                propertyDefinitionsById != null &&
                propertyDefinitionsById.TryGetValue(definition.LinkedListPropertyId.Value, out PropertyPanelPropertyDefinition linkedDefinition))
            {
                return linkedDefinition.Name;
            }

            return definition.LinkedListPropertyName;
        }

        /// <summary>
        /// Returns the leaf values of the list mapped from the linked property's current value in
        /// this document, or an empty array when any step finds nothing.
        /// </summary>
        private static IReadOnlyList<string> ResolveLinkedListValues(
            Inventor.Document document,
            PropertyPanelPropertyDefinition definition,
            PropertyPanelReadContext readContext)
        {
            if (definition == null)
                return Array.Empty<string>();

            string linkedPropertyName = ResolveLinkedPropertyName(definition, readContext.PropertyDefinitionsById);
            if (string.IsNullOrWhiteSpace(linkedPropertyName))
                return Array.Empty<string>();

            string linkedValue = TryReadPropertyByName(document, linkedPropertyName, readContext) ?? string.Empty;
            // Matching is case-insensitive and the first matching mapping wins. A mapping with a
            // null Value matches an empty or unreadable linked value.
            PropertyPanelLinkedListMapping mapping = definition.LinkedListMappings.FirstOrDefault(mapping =>
                string.Equals(mapping.Value ?? string.Empty, linkedValue, StringComparison.OrdinalIgnoreCase));

            // No mapping, or a mapping without a list id, gives no choices.
            if (mapping?.ListId is not int listId)
                return Array.Empty<string>();

            foreach (PropertyPanelListDefinition list in readContext.ListDefinitions)
                if (list.Id == listId)
                    return GetLeafValues(list);

            return Array.Empty<string>();
        }

        /// <summary>
        /// Same resolution as ResolveLinkedListValues, but it returns the full item list,
        /// categories included, and reports the chosen list's ListOnly flag.
        /// </summary>
        private static IReadOnlyList<PropertyPanelListItemDefinition> ResolveLinkedListItems(
            Inventor.Document document,
            PropertyPanelPropertyDefinition definition,
            PropertyPanelReadContext readContext,
            out bool listOnly)
        {
            // listOnly is assigned first, so every early return reports a list that is not
            // list-only.
            listOnly = false;
            if (definition == null)
                return Array.Empty<PropertyPanelListItemDefinition>();

            string linkedPropertyName = ResolveLinkedPropertyName(definition, readContext.PropertyDefinitionsById);
            if (string.IsNullOrWhiteSpace(linkedPropertyName))
                return Array.Empty<PropertyPanelListItemDefinition>();

            string linkedValue = TryReadPropertyByName(document, linkedPropertyName, readContext) ?? string.Empty;
            PropertyPanelLinkedListMapping mapping = definition.LinkedListMappings.FirstOrDefault(mapping =>
                string.Equals(mapping.Value ?? string.Empty, linkedValue, StringComparison.OrdinalIgnoreCase));

            if (mapping?.ListId is not int listId)
                return Array.Empty<PropertyPanelListItemDefinition>();

            foreach (PropertyPanelListDefinition list in readContext.ListDefinitions)
            {
                if (list.Id == listId)
                {
                    listOnly = list.ListOnly;
                    return list.Items;
                }
            }

            return Array.Empty<PropertyPanelListItemDefinition>();
        }

        // ── COM helpers ───────────────────────────────────────────────────────

        private static string ReadPropertyExpression(Inventor.Property property, string calculatedValue)
        {
            if (property == null)
                return string.Empty;

            // Inventor exposes the current definition of a selected iProperty through Property.Expression in the
            // late-bound COM object. Some custom properties do not surface it, and normal literal properties only
            // expose their current value. Therefore only return explicit expression text and never invent a formula.
            string expression = Convert.ToString(
                TryReadComProperty(property, "Expression") ?? TryReadComProperty(property, "Formula"),
                CultureInfo.CurrentCulture)?.Trim() ?? string.Empty;
            // A blank expression, or neither Expression nor Formula being readable, yields empty.
            if (string.IsNullOrWhiteSpace(expression))
                return string.Empty;

            // e.g. Expression "Steel" with value "Steel" gives empty, while "=<Part Number>-A" is
            // returned unchanged because it starts with "=".
            string calculated = (calculatedValue ?? string.Empty).Trim();
            if (!expression.StartsWith("=", StringComparison.Ordinal) &&
                string.Equals(expression, calculated, StringComparison.Ordinal))
            {
                // Inventor can expose Expression equal to a literal Value. For non-formula properties we keep the
                // expression empty so the property panel row does not permanently show the fx expression button.
                return string.Empty;
            }

            return expression;
        }

        private static object TryReadComProperty(object instance, string propertyName)
        {
            // Reads a member by name through reflection's InvokeMember on the runtime type. A null
            // instance, a blank name or any exception gives null.
            if (instance == null || string.IsNullOrWhiteSpace(propertyName))
                return null;

            try
            {
                // Late binding is used because some Inventor iProperty/expression members are exposed as COM
                // dynamic members. A failed member probe is not fatal; callers simply treat the expression as empty.
                return instance.GetType().InvokeMember(
                    propertyName,
                    BindingFlags.GetProperty,
                    null,
                    instance,
                    null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets a member by name through InvokeMember. It returns true on success and false for a
        /// null instance, a blank name or any exception, including a missing member.
        /// </summary>
        private static bool TryWriteComProperty(object instance, string propertyName, object value)
        {
            if (instance == null || string.IsNullOrWhiteSpace(propertyName))
                return false;

            try
            {
                instance.GetType().InvokeMember(
                    propertyName,
                    BindingFlags.SetProperty,
                    null,
                    instance,
                    new[] { value });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks up a definition's property on a document. Custom names go straight to the custom
        /// set, and standard names must be in InventorStandardPropertyCatalog, which supplies the
        /// set and property name.
        /// </summary>
        private static Inventor.Property TryGetConfiguredProperty(Inventor.Document document, PropertyPanelPropertyDefinition definition, out bool exists)
        {
            exists = false;
            if (document == null || definition == null)
                return null;

            try
            {
                // Custom properties and Inventor standard properties live in different OLE property sets.
                // Custom values still live in the standard Inventor "User Defined Properties" set.
                if (definition.IsCustom)
                {
                    Inventor.Property customProperty = document.PropertySets[CustomPropertySetName][definition.Name];
                    // exists is set only after the indexer returns, so a missing set or property
                    // throws into the catch and leaves it false with a null result.
                    exists = true;
                    return customProperty;
                }

                // A non-custom name unknown to the catalog is reported as not existing.
                if (!InventorStandardPropertyCatalog.TryGet(definition.Name, out InventorStandardPropertyDefinition standardDefinition))
                    return null;

                // The catalog's property name is used here, not definition.Name.
                Inventor.Property standardProperty = document.PropertySets[standardDefinition.PropertySetName][standardDefinition.Name];
                exists = true;
                return standardProperty;
            }
            catch
            {
                return null;
            }
        }

        // Virtual component overload — mirrors TryGetConfiguredProperty but for VirtualComponentDefinition.
        private static Inventor.Property TryGetConfiguredPropertyFromVirtual(
            object virtualDefinition,
            PropertyPanelPropertyDefinition definition,
            out bool exists)
        {
            // Anything that is not a VirtualComponentDefinition, or a null definition, gives null
            // with exists false.
            exists = false;
            if (!(virtualDefinition is Inventor.VirtualComponentDefinition virtualDef) || definition == null)
                return null;

            try
            {
                string setName = definition.IsCustom
                    ? CustomPropertySetName
                    : null;

                if (!definition.IsCustom)
                {
                    if (!InventorStandardPropertyCatalog.TryGet(definition.Name, out InventorStandardPropertyDefinition standardDefinition))
                        return null;
                    setName = standardDefinition.PropertySetName;
                }

                Inventor.PropertySet propertySet = virtualDef.PropertySets[setName];
                if (propertySet == null)
                    return null;

                // Unlike the document lookup, standard properties are looked up here by
                // definition.Name rather than the catalog's name.
                Inventor.Property property = propertySet[definition.Name];
                exists = true;
                return property;
            }
            catch
            {
                return null;
            }
        }

        private static void WritePropertyToVirtual(object virtualDefinition, PropertyPanelPropertyValue propertyValue, object value)
        {
            // Objects that are not virtual components and rows without a name are ignored
            // silently.
            if (!(virtualDefinition is Inventor.VirtualComponentDefinition virtualDef) ||
                string.IsNullOrWhiteSpace(propertyValue?.Name))
                return;

            try
            {
                string setName;
                if (propertyValue.IsCustom)
                {
                    setName = CustomPropertySetName;
                }
                else
                {
                    // Standard properties unknown to the catalog are not written.
                    if (!InventorStandardPropertyCatalog.TryGet(propertyValue.Name, out InventorStandardPropertyDefinition standardDefinition))
                        return;
                    setName = standardDefinition.PropertySetName;
                }

                Inventor.PropertySet propertySet = null;
                // The set indexer throws when the set is missing, and that exception is how a
                // missing set is detected.
                try { propertySet = virtualDef.PropertySets[setName]; }
                catch
                {
                    // Only the custom property set is created when it does not exist yet.
                    if (!propertyValue.IsCustom)
                        return;
                    try { propertySet = virtualDef.PropertySets.Add(setName); }
                    catch { return; }
                }
                if (propertySet == null)
                    return;

                Inventor.Property property = null;
                // A failed property lookup counts as absent, so the property is then added with
                // the value instead of assigned.
                try { property = propertySet[propertyValue.Name]; } catch { }
                if (property == null)
                    propertySet.Add(value, propertyValue.Name);
                else
                    property.Value = value;
            }
            catch (Exception ex)
            {
                // Failures from Add or the Value assignment are logged and not rethrown.
                PropertyToolsLog.Write("PropertyPanelManager", "WritePropertyToVirtual '" + propertyValue.Name + "' failed.", ex);
            }
        }

        /// <summary>
        /// Maps a property value to a bool. "True" or "false" strings parse, but "1" or "yes" give
        /// false. Nonzero short or int values give true, as does a double whose absolute value
        /// exceeds double.Epsilon. Any other type, null included, gives false.
        /// </summary>
        private static bool ConvertPropertyValueToBool(object value)
        {
            switch (value)
            {
                case bool b:
                    return b;
                case string s when bool.TryParse(s, out bool parsed):
                    return parsed;
                case short shortValue:
                    return shortValue != 0;
                case int intValue:
                    return intValue != 0;
                case double doubleValue:
                    return Math.Abs(doubleValue) > double.Epsilon;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns true only for the three special properties it handles. Their outputs then become
        /// the row's values.
        /// </summary>
        private bool TryReadSpecialPropertyValue(
            Inventor.Document document,
            PropertyPanelPropertyDefinition definition,
            out string textValue,
            out bool boolValue,
            out bool exists,
            out bool isReadOnly,
            out double massInKilograms,
            bool useStaleCache = false,
            bool skipMassRead = false)
        {
            textValue = string.Empty;
            boolValue = false;
            exists = false;
            // isReadOnly starts from the definition and is overwritten by the special catalog once
            // the name resolves.
            isReadOnly = definition?.IsReadOnly ?? false;
            massInKilograms = 0;

            if (definition == null || !PropertyTools.Configuration.SpecialPropertyCatalog.TryGet(definition.Name, out PropertyTools.Configuration.SpecialPropertyDefinition specialDefinition))
                return false;

            isReadOnly = specialDefinition.IsReadOnly;

            // Catalog entries other than these three return false, leaving the caller to read them
            // as ordinary properties.
            switch (specialDefinition.Name)
            {
                case "¤ Physical Mass":
                    // exists reflects only document support, even when the read is skipped. The
                    // precedence is: skipMassRead gives empty text, useStaleCache gives the cached
                    // display, otherwise a supported document is read.
                    exists = MassDisplayFormatter.IsSupportedMassDocument(document);
                    if (skipMassRead)
                    {
                        textValue = string.Empty;
                    }
                    else if (useStaleCache)
                    {
                        // The cached display has no kilogram value, so massInKilograms stays 0 and
                        // no conversion tooltip is added.
                        textValue = m_cachedMassDisplay ?? string.Empty;
                    }
                    else if (exists)
                    {
                        var (display, kg) = ReadMassDisplayWithValue(document);
                        textValue = display;
                        massInKilograms = kg;
                    }
                    else
                    {
                        textValue = string.Empty;
                    }
                    return true;
                case "¤ BOM Structure":
                    // Part and assembly documents report their BOM structure; anything else leaves
                    // exists false with empty text.
                    exists = TryReadBomStructure(document, out textValue);
                    return true;
                case "¤ Material Selector":
                    // Only part documents produce a value; see TryReadMaterialSelector.
                    exists = TryReadMaterialSelector(document, out textValue);
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Lists display names of asset libraries that contain at least one material asset, sorted
        /// case-insensitively. Any failure, even partway through, returns an empty list.
        /// </summary>
        private static IReadOnlyList<string> ReadMaterialLibraryNames(Inventor.Document document)
        {
            try
            {
                // Uses the document's parent application when it is one, otherwise the add-in's
                // application.
                Inventor.Application application = (document?.Parent as Inventor.Application) ?? AddInServer.InventorApp;
                Inventor.AssetLibraries assetLibraries = application?.AssetLibraries;
                if (assetLibraries == null)
                    return Array.Empty<string>();

                var values = new List<string>();
                // COM collections here are indexed from 1 to Count inclusive.
                for (int index = 1; index <= assetLibraries.Count; index++)
                {
                    Inventor.AssetLibrary library = assetLibraries[index] as Inventor.AssetLibrary;
                    if (library?.MaterialAssets != null && library.MaterialAssets.Count > 0)
                        values.Add(library.DisplayName);
                }

                values.Sort(StringComparer.OrdinalIgnoreCase);
                return values;
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Produces "library|material" for a part's active material; e.g. "LibA|Steel". A library
        /// that cannot be resolved still leaves "|Steel".
        /// </summary>
        private static bool TryReadMaterialSelector(Inventor.Document document, out string textValue)
        {
            textValue = string.Empty;

            try
            {
                if (!(document is Inventor.PartDocument part))
                    return false;

                Inventor.Application application = (part.Parent as Inventor.Application) ?? AddInServer.InventorApp;
                Inventor.Asset activeMaterial = null;
                // An unreadable active material is treated as none. The library then falls back to
                // the application's active library, and the name falls back to the component
                // definition's material.
                try { activeMaterial = part.ActiveMaterial as Inventor.Asset; } catch { }

                string libraryName = ResolveMaterialLibraryName(application, activeMaterial);
                if (string.IsNullOrWhiteSpace(libraryName))
                {
                    try { libraryName = application?.ActiveMaterialLibrary?.DisplayName ?? string.Empty; } catch { }
                }

                string materialName = activeMaterial?.DisplayName
                    ?? part.ComponentDefinition.Material?.Name
                    ?? string.Empty;

                textValue = libraryName + "|" + materialName;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds which library holds the active material by trying three passes in turn: the
        /// application's active library matched by name or display name, then every library by
        /// internal name, then every library by display name. It returns empty when all three fail.
        /// </summary>
        private static string ResolveMaterialLibraryName(Inventor.Application application, Inventor.Asset activeMaterial)
        {
            if (application?.AssetLibraries == null || activeMaterial == null)
                return string.Empty;

            string assetName;
            string displayName;
            try
            {
                assetName = activeMaterial.Name;
                displayName = activeMaterial.DisplayName;
            }
            catch
            {
                return string.Empty;
            }

            // The selected/active material may come from any library, not always from the part's default
            // material asset library. First check the currently active library, then search all asset libraries.
            Inventor.AssetLibrary activeLibrary;
            try { activeLibrary = application.ActiveMaterialLibrary; }
            catch { activeLibrary = null; }
            if (activeLibrary != null && LibraryContainsMaterial(
                    activeLibrary,
                    asset => MaterialAssetMatches(asset, assetName, displayName)))
            {
                return activeLibrary.DisplayName ?? string.Empty;
            }

            // Prefer exact internal asset-name matches. DisplayName can be localized,
            // so it is only a fallback when the internal name is unavailable/not found.
            if (!string.IsNullOrEmpty(assetName))
            {
                for (int index = 1; index <= application.AssetLibraries.Count; index++)
                {
                    Inventor.AssetLibrary library = application.AssetLibraries[index] as Inventor.AssetLibrary;
                    if (LibraryContainsMaterial(library, asset => string.Equals(asset.Name, assetName, StringComparison.OrdinalIgnoreCase)))
                        return library?.DisplayName ?? string.Empty;
                }
            }

            if (!string.IsNullOrWhiteSpace(displayName))
            {
                for (int index = 1; index <= application.AssetLibraries.Count; index++)
                {
                    Inventor.AssetLibrary library = application.AssetLibraries[index] as Inventor.AssetLibrary;
                    if (LibraryContainsMaterial(library, asset => string.Equals(asset.DisplayName, displayName, StringComparison.OrdinalIgnoreCase)))
                        return library?.DisplayName ?? string.Empty;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// True when the asset matches the non-empty internal name, or else the non-blank display
        /// name, compared case-insensitively.
        /// </summary>
        private static bool MaterialAssetMatches(Inventor.Asset asset, string assetName, string displayName)
        {
            if (asset == null)
                return false;

            if (!string.IsNullOrEmpty(assetName) && string.Equals(asset.Name, assetName, StringComparison.OrdinalIgnoreCase))
                return true;

            return !string.IsNullOrWhiteSpace(displayName) && string.Equals(asset.DisplayName, displayName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Scans a library's material assets with the predicate. A null library, or any exception
        /// from the enumeration or the predicate, gives false, so callers move on to the next
        /// library.
        /// </summary>
        private static bool LibraryContainsMaterial(Inventor.AssetLibrary library, Func<Inventor.Asset, bool> predicate)
        {
            try
            {
                Inventor.AssetsEnumerator assets = library?.MaterialAssets;
                if (assets == null)
                    return false;

                for (int index = 1; index <= assets.Count; index++)
                {
                    Inventor.Asset asset = assets[index] as Inventor.Asset;
                    if (asset != null && predicate(asset))
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Reads BOMStructure from a part or assembly component definition and converts it to
        /// display text. Any other document type or any exception gives false with empty text.
        /// </summary>
        private static bool TryReadBomStructure(Inventor.Document document, out string textValue)
        {
            textValue = string.Empty;

            try
            {
                if (document is Inventor.PartDocument part)
                {
                    textValue = BomStructureToDisplayText(part.ComponentDefinition.BOMStructure);
                    return true;
                }

                if (document is Inventor.AssemblyDocument assembly)
                {
                    textValue = BomStructureToDisplayText(assembly.ComponentDefinition.BOMStructure);
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
