/*
 * Checks that the configuration store writes and reads back its settings, moves a legacy file from
 * the add-in directory, and still loads when the global file cannot be written. Each test first
 * saves or arranges files on disk, then calls InvalidateCache so the next Load reads those files
 * rather than earlier data. TemporaryConfiguration points Flow_Global.xml at a fresh temporary
 * folder and restores the add-in directory's files on Dispose, which undoes the tests that rewrite
 * Flow_Global.xml or put files beside the add-in.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using PropertyTools.Configuration;
using PropertyTools.Tests.StandIn;

namespace PropertyTools.Tests;

public sealed class PropertyToolsConfigurationStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder, and
    /// Dispose restores the add-in files after each one.
    /// </summary>
    private readonly TemporaryConfiguration m_configuration = new();

    private string m_configFolder => m_configuration.Folder;

    public void Dispose() => m_configuration.Dispose();

    [Fact]
    public void SavedConfiguration_LoadsBack()
    {
        var category = new DocumentCategoryDefinition
        {
            Id = 7,
            Name = "Purchased",
            Rules = new List<DocumentCategoryRule>
            {
                new() { Id = 1, SourceType = "iProperty", PropertyName = "Vendor", Operator = DocumentCategoryRuleOperators.Exists, Value = "" },
            },
        };

        // Several lists are passed as null; this test checks only the fields it asserts below and
        // the single document category.
        PropertyToolsConfigurationStore.Save(
            m_configFolder, "My Panel", "My Tab", null, false,
            otherColor: null, assemblyColor: null, partColor: System.Drawing.Color.FromArgb(0x12, 0x34, 0x56), drawingColor: null,
            showDebugPropertyPanelGroups: false, allowEditingReadOnlyFiles: false,
            relaxMandatoryOnMultiSelect: MandatoryRelaxMode.AlwaysRelaxed,
            relaxMandatoryOnSingleComponent: MandatoryRelaxMode.Strict,
            massUnit: MassDisplayUnitOption.Gram, massPrecision: MassDisplayPrecisionOption.Two,
            propertyDefinitions: null!, listDefinitions: null!,
            documentCategories: new[] { category }, propertyPanelGroups: null!,
            thicknessShowRay: true, thicknessRayLengthMm: 42,
            hoverShowThumbnail: false, hoverTooltipOpacityPercent: 90,
            disabledModuleIds: new[] { "ToolsModule" });
        // Without this, Load could return what was held before Save instead of reading the file
        // just written.
        PropertyToolsConfigurationStore.InvalidateCache();

        PropertyToolsConfigurationData loaded = PropertyToolsConfigurationStore.Load();

        // The store reports the folder as a full path, so the temporary path is normalised before
        // comparing.
        Assert.Equal(Path.GetFullPath(m_configFolder), loaded.ConfigurationFolderPath);
        Assert.True(File.Exists(loaded.ConfigurationFilePath));
        Assert.Equal("My Panel", loaded.PropertyPanelTitle);
        Assert.False(loaded.AllowEditingReadOnlyFiles);
        Assert.Equal(MandatoryRelaxMode.AlwaysRelaxed, loaded.RelaxMandatoryOnMultiSelect);
        // Only the low 24 bits are compared because the alpha byte is dropped: FromArgb(0x12,
        // 0x34, 0x56) has alpha 255, so ToArgb gives 0xFF123456, and 0xFF123456 & 0xFFFFFF is
        // 0x123456.
        Assert.Equal(0x123456, loaded.PartColor!.Value.ToArgb() & 0xFFFFFF);
        Assert.Equal(MassDisplayUnitOption.Gram, loaded.MassUnit);
        Assert.Equal(MassDisplayPrecisionOption.Two, loaded.MassPrecision);
        Assert.Equal(42, loaded.ThicknessRayLengthMm);
        Assert.False(loaded.HoverShowThumbnail);
        Assert.Equal(new[] { "ToolsModule" }, loaded.DisabledModuleIds.ToArray());
        // Assert.Single fails unless there is exactly one category, and it returns that category
        // for the checks that follow.
        DocumentCategoryDefinition loadedCategory = Assert.Single(loaded.DocumentCategories);
        Assert.Equal("Purchased", loadedCategory.Name);
        DocumentCategoryRule rule = Assert.Single(loadedCategory.Rules);
        Assert.Equal(("iProperty", "Vendor", "Exists"), (rule.SourceType, rule.PropertyName, rule.Operator));
    }

    [Fact]
    public void LegacyConfigurationBesideTheAddIn_MovesIntoAFolderThatDoesNotExistYet()
    {
        // A configuration is saved the normal way first, so a valid file exists that can then be
        // moved into the legacy name and place.
        PropertyToolsConfigurationStore.Save(
            m_configFolder, "Legacy Panel", "My Tab", null, false,
            otherColor: null, assemblyColor: null, partColor: null, drawingColor: null,
            showDebugPropertyPanelGroups: false, allowEditingReadOnlyFiles: true,
            relaxMandatoryOnMultiSelect: MandatoryRelaxMode.Strict, relaxMandatoryOnSingleComponent: MandatoryRelaxMode.Strict,
            massUnit: MassDisplayUnitOption.DocumentSettings, massPrecision: MassDisplayPrecisionOption.DocumentSettings,
            propertyDefinitions: null!, listDefinitions: null!, documentCategories: null!, propertyPanelGroups: null!,
            thicknessShowRay: true, thicknessRayLengthMm: 30, hoverShowThumbnail: true, hoverTooltipOpacityPercent: 100);
        string addInDirectory = Path.GetDirectoryName(typeof(PropertyToolsConfigurationStore).Assembly.Location)!;
        string legacyFile = Path.Combine(addInDirectory, "Property-tools.xml");
        // Load supplies the saved file's path, and the file is moved beside the add-in as
        // Property-tools.xml.
        File.Move(PropertyToolsConfigurationStore.Load().ConfigurationFilePath, legacyFile);
        string newFolder = Path.Combine(m_configFolder, "not-yet-there");
        // Flow_Global.xml now names a folder that has not been created; Load must create it to
        // receive the moved file.
        new XDocument(new XElement("FlowGlobal", new XElement("ConfigurationFolderPath", newFolder)))
            .Save(Path.Combine(addInDirectory, "Flow_Global.xml"));
        PropertyToolsConfigurationStore.InvalidateCache();

        PropertyToolsConfigurationData loaded = PropertyToolsConfigurationStore.Load();

        Assert.Equal("Legacy Panel", loaded.PropertyPanelTitle);
        // The legacy file must be gone after the move, and the configuration file now sits under
        // the new folder.
        Assert.False(File.Exists(legacyFile));
        Assert.StartsWith(newFolder, loaded.ConfigurationFilePath);
    }

    [Fact]
    public void GlobalFileThatCannotBeWritten_StillLoadsTheDefaultFoldersConfiguration()
    {
        string addInDirectory = Path.GetDirectoryName(typeof(PropertyToolsConfigurationStore).Assembly.Location)!;
        string globalFile = Path.Combine(addInDirectory, "Flow_Global.xml");
        // A default "Config" folder beside the add-in holds a Flow_config.xml that sets only the
        // panel title, so the title shows whether this file was read.
        string defaultFolder = Path.Combine(addInDirectory, "Config");
        Directory.CreateDirectory(defaultFolder);
        new XDocument(new XElement("PropertyTools", new XElement("PropertyPanel", new XElement("Title", "Shop Panel"))))
            .Save(Path.Combine(defaultFolder, "Flow_config.xml"));
        // A folder in the global file's place makes its write fail, as a read-only add-in directory does.
        File.Delete(globalFile);
        // Deleting the file and creating a directory with the same name makes any write to that
        // path fail.
        Directory.CreateDirectory(globalFile);
        PropertyToolsConfigurationStore.InvalidateCache();
        try
        {
            Assert.Equal("Shop Panel", PropertyToolsConfigurationStore.Load().PropertyPanelTitle);
        }
        finally
        {
            // This cleanup runs even when the assertion fails; otherwise the directory would stay
            // at the global file's path, and TemporaryConfiguration could not write the original
            // file back there.
            Directory.Delete(globalFile);
            Directory.Delete(defaultFolder, recursive: true);
        }
    }
}
