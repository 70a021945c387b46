namespace PropertyTools.UI;

/// <summary>
/// Immutable snapshot of a property grid group's visual state, exposed for testing.
/// Captured during rendering so that group configuration can be validated without a live UI.
/// </summary>
/// <param name="Name">Group name as configured.</param>
/// <param name="CollapsedByDefault">Whether the group started in the collapsed state.</param>
/// <param name="PropertyCount">Number of properties in the group at render time.</param>
internal sealed record PropertyGroupRenderInfo(
    string Name,
    bool CollapsedByDefault,
    int PropertyCount);
