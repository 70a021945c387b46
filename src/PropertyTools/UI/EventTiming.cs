using Inventor;
using System.Windows.Forms;

namespace PropertyTools.UI
{
    /// <summary>
    /// Enumerates when a model-state mutation runs.
    /// </summary>
    internal enum EventTiming
    {
        /// <summary>
        /// Represents the before option.
        /// </summary>
        Before,
        /// <summary>
        /// Represents the after option.
        /// </summary>
        After
    }
}
