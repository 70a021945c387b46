using Inventor;
using PropertyTools.Configuration;
using System.Windows.Forms;

namespace PropertyTools.UI
{
    /// <summary>
    /// Enumerates scopes used by property edits.
    /// </summary>
    internal enum PropertyEditScope
    {
        /// <summary>
        /// Represents the active document option.
        /// </summary>
        ActiveDocument,
        /// <summary>
        /// Represents the selected component option.
        /// </summary>
        SelectedComponent
    }
}
