using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using PropertyTools.Configuration;

namespace PropertyTools.Tests.StandIn;

/// <summary>
/// The configuration store's add-in folder is the folder of PropertyTools.dll (beside the test
/// assembly), and it keeps Flow_Global.xml and Flow_Brand.xml (and reads a legacy Property-tools.xml) there. This points Flow_Global.xml's
/// ConfigurationFolderPath to a new temporary folder, and puts both files back as they were on Dispose.
/// </summary>
internal sealed class TemporaryConfiguration : IDisposable
{
    private readonly Dictionary<string, byte[]?> m_addInFilesBefore = new();

    public TemporaryConfiguration()
    {
        Folder = Path.Combine(Path.GetTempPath(), "pt-config-" + Guid.NewGuid().ToString("N"));
        string addInDirectory = Path.GetDirectoryName(typeof(PropertyToolsConfigurationStore).Assembly.Location)!;
        foreach (string name in new[] { "Flow_Global.xml", "Flow_Brand.xml", "Property-tools.xml" })
        {
            string path = Path.Combine(addInDirectory, name);
            m_addInFilesBefore[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        Directory.CreateDirectory(Folder);
        new XDocument(new XElement("FlowGlobal",
                new XElement("ConfigurationFolderPath", Folder),
                new XElement("LoggingEnabled", false)))
            .Save(Path.Combine(addInDirectory, "Flow_Global.xml"));
        PropertyToolsConfigurationStore.InvalidateCache();
    }

    public string Folder { get; }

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
        Directory.Delete(Folder, recursive: true);
    }
}
