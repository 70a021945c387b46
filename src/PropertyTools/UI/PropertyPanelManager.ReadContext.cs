/*
 * Holds the lookups and caches used while reading property panel data. The constructor turns null
 * definition lists into empty arrays and builds id-keyed indexes once. Document property values
 * and material library names are loaded only when first requested and are then reused for the life
 * of the context. The file also declares a summary record for multi-select mass display and a
 * sequential-layout struct with fixed-length inline string buffers for native interop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Inventor;
using PropertyTools.Configuration;

namespace PropertyTools.UI
{
    internal sealed partial class PropertyPanelManager : IDisposable
    {
        private sealed partial record MultiSelectReadTiming;

        /// <summary>
        /// As a positional record, two summaries with equal components compare equal by value.
        /// </summary>
        private sealed record MultiSelectMassSummary(string DisplayText, string Tooltip, int IncludedCount, int SupportedCount, int TotalCount, bool NeedsMassUpdate);

        /// <summary>
        /// Create one context per read pass, because its caches are never cleared or invalidated.
        /// </summary>
        private sealed class PropertyPanelReadContext
        {
            private bool m_materialLibraryNamesLoaded;
            /// <summary>
            /// Keyed by reference identity rather than Document's own Equals, so only the same
            /// object instance finds a cached entry.
            /// </summary>
            private readonly Dictionary<Document, IReadOnlyDictionary<string, string>> m_documentPropertyValues = new Dictionary<Document, IReadOnlyDictionary<string, string>>(ReferenceEqualityComparer.Instance);

            internal PropertyPanelReadContext(IReadOnlyList<PropertyPanelPropertyDefinition> propertyDefinitions, IReadOnlyList<PropertyPanelListDefinition> listDefinitions)
            {
                // Null inputs become empty arrays so the builders and loops below always get a
                // list to walk.
                PropertyDefinitions = propertyDefinitions ?? Array.Empty<PropertyPanelPropertyDefinition>();
                ListDefinitions = listDefinitions ?? Array.Empty<PropertyPanelListDefinition>();
                // ListDefinitions must be assigned before these builders run, since they read the
                // normalized property.
                ListValuesById = PropertyPanelManager.BuildListValuesById(ListDefinitions);
                ListItemsById = PropertyPanelManager.BuildListItemsById(ListDefinitions);
                ListOnlyById = PropertyPanelManager.BuildListOnlyById(ListDefinitions);
                PropertyDefinitionsById = new Dictionary<int, PropertyPanelPropertyDefinition>();
                foreach (PropertyPanelPropertyDefinition propertyDefinition in PropertyDefinitions)
                {
                    // If two definitions share an id, the later one overwrites the earlier in this
                    // index.
                    PropertyDefinitionsById[propertyDefinition.Id] = propertyDefinition;
                }

                // Built from the normalized PropertyDefinitions, and indexed below with the same
                // last-wins rule for duplicate ids.
                GroupSelectableDefinitions = SpecialPropertyCatalog.CreateGroupSelectablePropertyDefinitions(PropertyDefinitions);
                GroupSelectableDefinitionsById = new Dictionary<int, PropertyPanelPropertyDefinition>();
                foreach (PropertyPanelPropertyDefinition definition in GroupSelectableDefinitions)
                {
                    GroupSelectableDefinitionsById[definition.Id] = definition;
                }
            }

            internal IReadOnlyList<PropertyPanelPropertyDefinition> PropertyDefinitions { get; }

            internal IReadOnlyList<PropertyPanelListDefinition> ListDefinitions { get; }

            internal IReadOnlyList<PropertyPanelPropertyDefinition> GroupSelectableDefinitions { get; }

            internal Dictionary<int, IReadOnlyList<string>> ListValuesById { get; }

            internal Dictionary<int, IReadOnlyList<PropertyPanelListItemDefinition>> ListItemsById { get; }

            internal Dictionary<int, bool> ListOnlyById { get; }

            internal Dictionary<int, PropertyPanelPropertyDefinition> PropertyDefinitionsById { get; }

            internal Dictionary<int, PropertyPanelPropertyDefinition> GroupSelectableDefinitionsById { get; }

            /// <summary>
            /// Stays empty until GetMaterialLibraryNames has run once.
            /// </summary>
            internal IReadOnlyList<string> MaterialLibraryNames { get; private set; } = Array.Empty<string>();

            /// <summary>
            /// Returns a case-insensitive map of property name to text value, gathered from every
            /// property set of the document and cached per instance; a null document gets the
            /// shared empty map and is never cached.
            /// </summary>
            internal IReadOnlyDictionary<string, string> GetDocumentPropertyValues(Document document)
            {
                if (document == null)
                {
                    return EmptyPropertyValues;
                }

                if (m_documentPropertyValues.TryGetValue(document, out IReadOnlyDictionary<string, string> values))
                {
                    return values;
                }

                var loaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                bool cacheValues = false;
                try
                {
                    // Sets are read in order, and the first occurrence of a name wins: "Title" in
                    // the first set and "title" in a later one leave only the first value.
                    foreach (PropertySet propertySet in document.PropertySets)
                    {
                        foreach (Inventor.Property property in propertySet)
                        {
                            string name = property.Name;
                            if (!string.IsNullOrWhiteSpace(name) && !loaded.ContainsKey(name))
                            {
                                // Booleans render as "True" or "False", and a null value is stored
                                // as an empty string.
                                loaded[name] = property.Value is bool boolValue ? boolValue.ToString() : property.Value?.ToString() ?? string.Empty;
                            }
                        }
                    }

                    // Set only after every set has been enumerated without an exception.
                    cacheValues = true;
                }
                catch
                {
                }

                // If enumeration threw, the partial map is still returned but is not cached, so
                // the next call reads the document again.
                values = loaded;
                if (cacheValues)
                {
                    m_documentPropertyValues[document] = values;
                }

                return values;
            }

            /// <summary>
            /// A flag marks the load rather than a null check, so the names are read only once per
            /// context even when the result is empty. Only the document passed on the first call is
            /// used.
            /// </summary>
            internal IReadOnlyList<string> GetMaterialLibraryNames(Document document)
            {
                if (m_materialLibraryNamesLoaded)
                {
                    return MaterialLibraryNames;
                }

                MaterialLibraryNames = ReadMaterialLibraryNames(document);
                m_materialLibraryNamesLoaded = true;
                return MaterialLibraryNames;
            }

            /// <summary>
            /// Shared read-only result for null documents; it is never stored in the cache.
            /// </summary>
            private static readonly IReadOnlyDictionary<string, string> EmptyPropertyValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

    /// <summary>
    /// Sequential layout with auto character set; the two string fields are inline fixed-size
    /// buffers rather than pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct ShFileInfo
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }
    }
}
