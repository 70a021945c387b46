using Inventor;
using PropertyTools.Configuration;
using PropertyTools.UI;
using PropertyTools.Utilities;
using System.Windows.Forms;

namespace PropertyTools.Configuration
{
    /// <summary>
    /// Enumarates mass units.
    /// </summary>
    internal enum MassDisplayUnitOption
    {
        /// <summary>
        /// DocumentSettings is value 0, so an unset field of this type means following the
        /// document's own setting.
        /// </summary>
        DocumentSettings,
        Lbmass,
        Slug,
        Gram,
        Kilogram
    }

    /// <summary>
    /// Enumarates mas precision.
    /// </summary>
    internal enum MassDisplayPrecisionOption
    {
        DocumentSettings,
        /// <summary>
        /// Zero has underlying value 1 because DocumentSettings holds 0, so the decimal count is
        /// the value minus one; for example, Two is 3.
        /// </summary>
        Zero,
        One,
        Two,
        Three,
        Four
    }

    /// <summary>
    /// Enumarates mandatory behavior.
    /// </summary>
    internal enum MandatoryRelaxMode
    {
        /// <summary>
        /// Strict is value 0, so an unset mode is the strict one.
        /// </summary>
        Strict,
        RelaxWithDialog,
        AlwaysRelaxed
    }

    /// <summary>
    /// Enumerates property panel property type options.
    /// </summary>
    internal enum PropertyPanelPropertyType
    {
        Text,
        Number,
        YesNo
    }
}
