using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using PropertyTools.Configuration;

namespace PropertyTools.Tests;

/// <summary>
/// The store's add-in folder is the folder of PropertyTools.dll (beside the test assembly), and it
/// keeps Flow_Global.xml and Flow_Brand.xml there. The test points Flow_Global.xml's
/// ConfigurationFolderPath to a temporary folder, and puts both files back as they were afterwards.
/// </summary>
public sealed class PropertyToolsConfigurationStoreTests : IDisposable
{
    private readonly string m_configFolder =
        Path.Combine(Path.GetTempPath(), "pt-config-" + Guid.NewGuid().ToString("N"));
    private readonly Dictionary<string, byte[]?> m_addInFilesBefore = new();

    public PropertyToolsConfigurationStoreTests()
    {
        string addInDirectory = Path.GetDirectoryName(typeof(PropertyToolsConfigurationStore).Assembly.Location)!;
        foreach (string name in new[] { "Flow_Global.xml", "Flow_Brand.xml" })
        {
            string path = Path.Combine(addInDirectory, name);
            m_addInFilesBefore[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        Directory.CreateDirectory(m_configFolder);
        new XDocument(new XElement("FlowGlobal",
                new XElement("ConfigurationFolderPath", m_configFolder),
                new XElement("LoggingEnabled", false)))
            .Save(Path.Combine(addInDirectory, "Flow_Global.xml"));
        PropertyToolsConfigurationStore.InvalidateCache();
    }

    public void Dispose()
    {
        foreach (KeyValuePair<string, byte[]?> file in m_addInFilesBefore)
        {
            if (file.Value is null)
                File.Delete(file.Key);
            else
                File.WriteAllBytes(file.Key, file.Value);
        }

        PropertyToolsConfigurationStore.InvalidateCache();
        Directory.Delete(m_configFolder, recursive: true);
    }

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
        PropertyToolsConfigurationStore.InvalidateCache();

        PropertyToolsConfigurationData loaded = PropertyToolsConfigurationStore.Load();

        Assert.Equal(Path.GetFullPath(m_configFolder), loaded.ConfigurationFolderPath);
        Assert.True(File.Exists(loaded.ConfigurationFilePath));
        Assert.Equal("My Panel", loaded.PropertyPanelTitle);
        Assert.False(loaded.AllowEditingReadOnlyFiles);
        Assert.Equal(MandatoryRelaxMode.AlwaysRelaxed, loaded.RelaxMandatoryOnMultiSelect);
        Assert.Equal(0x123456, loaded.PartColor!.Value.ToArgb() & 0xFFFFFF);
        Assert.Equal(MassDisplayUnitOption.Gram, loaded.MassUnit);
        Assert.Equal(MassDisplayPrecisionOption.Two, loaded.MassPrecision);
        Assert.Equal(42, loaded.ThicknessRayLengthMm);
        Assert.False(loaded.HoverShowThumbnail);
        Assert.Equal(new[] { "ToolsModule" }, loaded.DisabledModuleIds.ToArray());
        DocumentCategoryDefinition loadedCategory = Assert.Single(loaded.DocumentCategories);
        Assert.Equal("Purchased", loadedCategory.Name);
        DocumentCategoryRule rule = Assert.Single(loadedCategory.Rules);
        Assert.Equal(("iProperty", "Vendor", "Exists"), (rule.SourceType, rule.PropertyName, rule.Operator));
    }
}
