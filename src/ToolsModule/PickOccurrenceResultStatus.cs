#nullable enable
using Inventor;

namespace ToolsModule
{
    /// <summary>
    /// Enumerates the outcome of one occurrence pick.
    /// </summary>
    internal enum PickOccurrenceResultStatus
    {
        /// <summary>
        /// Represents the selected option.
        /// </summary>
        Selected,
        /// <summary>
        /// Represents the canceled option.
        /// </summary>
        Canceled
    }
}
