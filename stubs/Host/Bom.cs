// Part of the stand-in for the CAD host (which can't be had here). Stands in for an assembly's bill of materials: the
// structured and parts-only BOM views (each off until enabled, as in the host), their rows with real quantities
// counted from the assembly's occurrences, child rows, and the occurrences and definitions behind each row.
// Rules: suppressed components and Reference components are left out; a Phantom component's children take its place;
// a Purchased assembly is one item (no child rows; one row in the parts-only view); virtual components are items.
using Inventor;

namespace StandInHost;

public class HostBOM : BOM
{
    private readonly HostAssemblyComponentDefinition m_definition;
    private bool m_structuredViewEnabled;
    private bool m_partsOnlyViewEnabled;

    internal HostBOM(HostAssemblyComponentDefinition definition)
    {
        m_definition = definition;
    }

    public bool StructuredViewEnabled
    {
        get => m_structuredViewEnabled;
        set
        {
            m_structuredViewEnabled = value;
            m_definition.AssemblyDocument.MarkChanged();
        }
    }

    public bool PartsOnlyViewEnabled
    {
        get => m_partsOnlyViewEnabled;
        set
        {
            m_partsOnlyViewEnabled = value;
            m_definition.AssemblyDocument.MarkChanged();
        }
    }

    /// <summary>The enabled views (structured first), with rows counted from the occurrences as they are now.</summary>
    public BOMViews BOMViews
    {
        get
        {
            var views = new HostBOMViews();
            if (StructuredViewEnabled)
            {
                views.Items.Add(new HostBOMView("Structured", BOMViewTypeEnum.kStructuredBOMViewType, StructuredRows(m_definition.AllOccurrences.Items, 1, 1, string.Empty)));
            }

            if (PartsOnlyViewEnabled)
            {
                views.Items.Add(new HostBOMView("Parts Only", BOMViewTypeEnum.kPartsOnlyBOMViewType, PartsOnlyRows()));
            }

            return views;
        }
    }

    private static string StructureName(ComponentDefinition definition) => definition switch
    {
        HostPartComponentDefinition part => BomStructures.ToName(part.BOMStructure),
        HostAssemblyComponentDefinition assembly => BomStructures.ToName(assembly.BOMStructure),
        HostVirtualComponentDefinition virtualDefinition => BomStructures.ToName(virtualDefinition.BOMStructure),
        _ => "Normal",
    };

    /// <summary>The occurrences that are items at this level: phantoms replaced by their children, reference and suppressed ones left out.</summary>
    private static IEnumerable<HostOccurrence> Items(IEnumerable<HostOccurrence> occurrences)
    {
        foreach (HostOccurrence occurrence in occurrences.Where(o => !o.Suppressed))
        {
            string structure = StructureName(occurrence.Definition);
            if (structure == "Reference")
            {
                continue;
            }

            if (structure == "Phantom")
            {
                foreach (HostOccurrence child in Items(occurrence.SubOccurrences.Cast<HostOccurrence>()))
                {
                    yield return child;
                }

                continue;
            }

            yield return occurrence;
        }
    }

    private static bool Expands(ComponentDefinition definition) =>
        definition is HostAssemblyComponentDefinition && StructureName(definition) != "Purchased";

    /// <summary>
    /// Rows for one level: one per definition, ItemQuantity = how many in one parent, TotalQuantity = how many in the
    /// whole assembly. Child rows list the sub-occurrences seen through every parent of the row.
    /// </summary>
    /// <param name="occurrences">The occurrences of this level, seen through each of the parents.</param>
    /// <param name="parents">How many parents the occurrences are seen through (1 at the top).</param>
    /// <param name="parentTotal">How many of the parent there are in the whole assembly (1 at the top).</param>
    private static HostBOMRowsEnumerator StructuredRows(IEnumerable<HostOccurrence> occurrences, int parents, int parentTotal, string numberPrefix)
    {
        var rows = new HostBOMRowsEnumerator();
        foreach (var group in Items(occurrences).GroupBy(o => o.Definition))
        {
            List<HostOccurrence> members = group.ToList();
            int itemQuantity = members.Count / parents;
            int totalQuantity = itemQuantity * parentTotal;
            string itemNumber = numberPrefix + (rows.Count + 1);
            HostBOMRowsEnumerator children = Expands(group.Key)
                ? StructuredRows(members.SelectMany(m => m.SubOccurrences.Cast<HostOccurrence>()), members.Count, totalQuantity, itemNumber + ".")
                : new HostBOMRowsEnumerator();
            rows.Items.Add(new HostBOMRow(itemNumber, group.Key, members, itemQuantity, totalQuantity, children));
        }

        return rows;
    }

    /// <summary>One row per part (or purchased assembly, or virtual component) anywhere in the assembly, with its total count.</summary>
    private HostBOMRowsEnumerator PartsOnlyRows()
    {
        var leaves = new List<HostOccurrence>();
        void Collect(IEnumerable<HostOccurrence> occurrences)
        {
            foreach (HostOccurrence occurrence in Items(occurrences))
            {
                if (Expands(occurrence.Definition))
                {
                    Collect(occurrence.SubOccurrences.Cast<HostOccurrence>());
                }
                else
                {
                    leaves.Add(occurrence);
                }
            }
        }

        Collect(m_definition.AllOccurrences.Items);
        var rows = new HostBOMRowsEnumerator();
        foreach (var group in leaves.GroupBy(o => o.Definition))
        {
            List<HostOccurrence> members = group.ToList();
            rows.Items.Add(new HostBOMRow((rows.Count + 1).ToString(), group.Key, members, members.Count, members.Count, new HostBOMRowsEnumerator()));
        }

        return rows;
    }
}

public class HostBOMViews : HostList<BOMView>, BOMViews
{
    /// <summary>By 1-based number or by name ("Structured", "Parts Only"); throws when missing, like the host.</summary>
    public BOMView this[object Index] => HostErrors.Find(Items, Index, view => ((HostBOMView)view).Name, "BOMViews");
}

public class HostBOMView : BOMView
{
    internal HostBOMView(string name, BOMViewTypeEnum viewType, HostBOMRowsEnumerator rows)
    {
        Name = name;
        ViewType = viewType;
        BOMRows = rows;
    }

    public string Name { get; }

    public BOMViewTypeEnum ViewType { get; }

    public BOMRowsEnumerator BOMRows { get; }

    public override string ToString() => Name;
}

public class HostBOMRow : BOMRow
{
    internal HostBOMRow(string itemNumber, ComponentDefinition definition, IEnumerable<HostOccurrence> occurrences, int itemQuantity,
        int totalQuantity, HostBOMRowsEnumerator children)
    {
        ItemNumber = itemNumber;
        var definitions = new HostComponentDefinitionsEnumerator();
        definitions.Items.Add(definition);
        ComponentDefinitions = definitions;
        var list = new HostOccurrencesEnumerator();
        list.Items.AddRange(occurrences);
        ComponentOccurrences = list;
        ItemQuantity = itemQuantity;
        TotalQuantity = totalQuantity.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ChildRows = children;
    }

    public string ItemNumber { get; }

    public ComponentDefinitionsEnumerator ComponentDefinitions { get; }

    public ComponentOccurrencesEnumerator ComponentOccurrences { get; }

    public int ItemQuantity { get; }

    public string TotalQuantity { get; }

    public BOMRowsEnumerator ChildRows { get; }

    public override string ToString() => $"{ItemNumber}: {ComponentOccurrences.Count} x {ComponentOccurrences[1].Name} (QTY {ItemQuantity}, total {TotalQuantity})";
}

public class HostBOMRowsEnumerator : HostList<BOMRow>, BOMRowsEnumerator
{
}

public class HostComponentDefinitionsEnumerator : HostList<ComponentDefinition>, ComponentDefinitionsEnumerator
{
}
