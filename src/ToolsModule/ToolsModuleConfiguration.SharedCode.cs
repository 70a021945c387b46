/*
 * Defines the settings tree that XmlSerializer reads and writes for the tools module: a root
 * object holding one options object per tool, with each property stored as an XML element. Every
 * nested options object is created up front, and most properties start with a default. A freshly
 * built configuration, or one deserialized from XML that leaves elements out, therefore keeps
 * those defaults for anything absent. The auto-size options also map an older boolean element onto
 * the newer update-mode enum.
 */
using System.Xml.Serialization;

namespace ToolsModule
{
    /// <summary>
    /// The document element name is fixed here instead of being taken from the class name.
    /// </summary>
    [XmlRoot("ToolsModuleConfiguration")]
    public sealed class ToolsModuleConfiguration
    {
        [XmlElement]
        public ExportPngOptions ExportPng { get; set; } = new ExportPngOptions();

        [XmlElement]
        public PlaceFromTabsOptions PlaceFromTabs { get; set; } = new PlaceFromTabsOptions();

        [XmlElement]
        public MassToCustomPropertyOptions MassToCustomProperty { get; set; } = new MassToCustomPropertyOptions();

        [XmlElement]
        public CreateIndependentOptions CreateIndependent { get; set; } = new CreateIndependentOptions();

        [XmlElement]
        public AutoSizeOptions AutoSize { get; set; } = new AutoSizeOptions();

        [XmlElement]
        public CopyWithMatesOptions CopyWithMates { get; set; } = new CopyWithMatesOptions();

        [XmlElement]
        public EditWithMatesOptions EditWithMates { get; set; } = new EditWithMatesOptions();
    }

    public sealed class AutoSizeOptions
    {
        [XmlElement]
        public bool Enabled { get; set; } = true;

        [XmlElement]
        public bool UseOrientedBoundingBox { get; set; }

        [XmlElement]
        public AutoSizeUpdateOnSaveMode UpdateOnSaveMode { get; set; } = AutoSizeUpdateOnSaveMode.OnDirtySaveOnly;

        /// <summary>
        /// Accepts the older UpdateOnSave element and converts it into UpdateOnSaveMode: true
        /// becomes OnEverySave and false becomes Never. Reading it back is lossy, because the
        /// getter is true only for OnEverySave, so the default OnDirtySaveOnly reads as false.
        /// </summary>
        [XmlElement("UpdateOnSave")]
        public bool UpdateOnSaveLegacy
        {
            get { return UpdateOnSaveMode == AutoSizeUpdateOnSaveMode.OnEverySave; }
            set { UpdateOnSaveMode = value ? AutoSizeUpdateOnSaveMode.OnEverySave : AutoSizeUpdateOnSaveMode.Never; }
        }

        /// <summary>
        /// XmlSerializer calls ShouldSerialize plus the property name and skips that element when
        /// the method returns false. The legacy element is therefore accepted on load but never
        /// written, and saved files carry only UpdateOnSaveMode.
        /// </summary>
        public bool ShouldSerializeUpdateOnSaveLegacy() { return false; }

        [XmlElement]
        public string ParameterNameX { get; set; } = "AutoSizeX";

        [XmlElement]
        public string ParameterNameY { get; set; } = "AutoSizeY";

        [XmlElement]
        public string ParameterNameZ { get; set; } = "AutoSizeZ";

        [XmlElement]
        public string ActivatedPropertyName { get; set; } = "AutoSizeActivated";

        [XmlElement]
        public string ParameterFormatUnits { get; set; } = "mm";

        [XmlElement]
        public int ParameterFormatPrecision { get; set; }

        [XmlElement]
        public bool ParameterFormatShowLeadingZeros { get; set; } = true;

        [XmlElement]
        public bool ParameterFormatShowUnitsString { get; set; }

        [XmlElement]
        public bool ParameterFormatShowTrailingZeros { get; set; }

        [XmlElement]
        public bool DeleteParametersOnDeactivation { get; set; } = true;
    }

    public sealed class CreateIndependentOptions
    {
        [XmlElement]
        public bool AllowVaultNumbering { get; set; } = true;

        [XmlElement]
        public bool UseVaultNumberingByDefault { get; set; }

        [XmlElement]
        public string DefaultVaultSchemeName { get; set; } = string.Empty;

        [XmlElement]
        public bool KeepCopiedDrawingOpen { get; set; } = true;
    }

    public sealed class ExportPngOptions
    {
        /// <summary>
        /// Verbatim string, so the backslash is kept literally as a Windows path separator.
        /// </summary>
        [XmlElement]
        public string TargetFolder { get; set; } = @"C:\Projects";

        [XmlElement]
        public int WidthPixels { get; set; } = 3000;

        [XmlElement]
        public bool TransparentBackground { get; set; }

        [XmlElement]
        public bool HideWorkFeatures { get; set; }
    }

    public sealed class PlaceFromTabsOptions
    {
        [XmlElement]
        public bool Enabled { get; set; } = true;
    }
    
    public sealed class CopyWithMatesOptions
    {
        [XmlElement]
        public bool Enabled { get; set; } = true;

        [XmlElement]
        public double InsertOffsetCentimeters { get; set; } = 10.0;
    }

    public sealed class EditWithMatesOptions
    {
        [XmlElement]
        public bool Enabled { get; set; } = true;
    }
    
    public sealed class MassToCustomPropertyOptions
    {
        /// <summary>
        /// Off by default, unlike every other Enabled switch in this configuration.
        /// </summary>
        [XmlElement]
        public bool Enabled { get; set; }

        [XmlElement]
        public string CustomPropertyName { get; set; } = "Mass";

        [XmlElement]
        public int Decimals { get; set; } = 1;

        [XmlElement]
        public string Unit { get; set; } = "kilogram";

        [XmlElement]
        public bool ShowUnit { get; set; } = true;
    }
}
