using System.Collections.Generic;
using System.Drawing;

namespace PropertyTools.UI
{
    /// <summary>
    /// Immutable snapshot of a property panel's displayed state.
    /// </summary>
    internal sealed record PropertyPanelValues(
        PropertyEditScope Scope,
        string? TargetFileName,
        string? TargetFilePath,
        string? DocumentCategory,
        bool HasDocument,
        bool CanEdit,
        bool IsReadOnly,
        string? Description,
        string? Author,
        string? MassDisplay,
        bool IsPartOrAssembly,
        bool PhysicalPropertiesUpToDate,
        ModelStateInfo? ModelState,
        Bitmap? Thumbnail,
        IReadOnlyList<PropertyPanelPropertyValue>? DefinedProperties,
        IReadOnlyList<PropertyGroupRenderInfo>? DefinedPropertyGroups = null,
        string MassConversions = "")
    {
    }
}
