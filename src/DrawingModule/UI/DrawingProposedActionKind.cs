/*
 * Names the kinds of drawing change an action can propose, including None.
 */
namespace DrawingModule.UI
{
    internal enum DrawingProposedActionKind
    {
        None,
        UpdateViewLabel,
        SetUnknownViewLabel,
        AddSheet,
        AddView,
        DeleteView
    }
}
