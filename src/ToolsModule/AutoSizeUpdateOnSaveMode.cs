using PropertyTools.Modules;
using System.Windows.Forms;

namespace ToolsModule
{
    /// <summary>
    /// Enumerates the available auto-size update on save modes.
    /// </summary>
    public enum AutoSizeUpdateOnSaveMode
    {
        /// <summary>
        /// Represents the never option.
        /// </summary>
        Never,
        /// <summary>
        /// Represents the on dirty save only option.
        /// </summary>
        OnDirtySaveOnly,
        /// <summary>
        /// Represents the on every save option.
        /// </summary>
        OnEverySave
    }
}
