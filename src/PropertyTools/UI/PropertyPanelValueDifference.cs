using Inventor;
using PropertyTools.Configuration;
using PropertyTools.UI;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PropertyTools.UI
{
    /// <summary>
    /// Enumerates property panel values differences between properties.
    /// </summary>
    [Flags]
    internal enum PropertyPanelValueDifference
    {
        /// <summary>
        /// Represents the none option.
        /// </summary>
        None = 0,
        /// <summary>
        /// Represents the text option.
        /// </summary>
        Text = 1 << 0,
        /// <summary>
        /// Represents the expression option.
        /// </summary>
        Expression = 1 << 1,
        /// <summary>
        /// Represents the exists option.
        /// </summary>
        Exists = 1 << 2,
        /// <summary>
        /// Represents the bool option.
        /// </summary>
        Bool = 1 << 3,
        /// <summary>
        /// Represents the list option
        /// </summary>
        List = 1 << 4
    }
}
