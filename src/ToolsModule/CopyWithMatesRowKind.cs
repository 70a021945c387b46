using PropertyTools.Configuration;
using PropertyTools.Modules;
using PropertyTools.UI;
using PropertyTools.Utilities;
using System.Windows.Forms;

namespace ToolsModule
{
    /// <summary>
    /// Enumerates the comparison category of one copied mate descriptor.
    /// </summary>
    internal enum CopyWithMatesRowKind
    {
        /// <summary>
        /// Represents the mate option.
        /// </summary>
        Mate,
        /// <summary>
        /// Represents the flush option.
        /// </summary>
        Flush,
        /// <summary>
        /// Represents the angle option.
        /// </summary>
        Angle,
        /// <summary>
        /// Represents the insert option.
        /// </summary>
        Insert,
        /// <summary>
        /// Represents the tangent option.
        /// </summary>
        Tangent,
        /// <summary>
        /// Represents the symmetry option.
        /// </summary>
        Symmetry,
        /// <summary>
        /// Represents the joint option.
        /// </summary>
        Joint,
        /// <summary>
        /// Represents the other option.
        /// </summary>
        Other
    }
}
