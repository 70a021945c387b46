using System;
using System.IO;
using System.Xml.Serialization;

namespace ToolsModule;

/// <summary>
/// Reads <see cref="ToolsModuleConfiguration"/> from one XML file in the add-in's configuration
/// folder. Nothing in the module edits the options, so the file is only read: a missing,
/// unreadable or malformed file gives the defaults of the option classes.
/// </summary>
internal static class ToolsModuleConfigurationStore
{
    /// <summary>
    /// Named like the add-in's other files (Flow_config.xml, Flow_Brand.xml, Flow_Global.xml).
    /// </summary>
    internal const string ConfigurationFileName = "Flow_Tools.xml";

    private static readonly XmlSerializer s_serializer = new XmlSerializer(typeof(ToolsModuleConfiguration));

    /// <summary>
    /// A blank folder gives no path, and the defaults are used.
    /// </summary>
    internal static string? GetConfigurationFilePath(string? configurationDirectory)
    {
        return string.IsNullOrWhiteSpace(configurationDirectory)
            ? null
            : Path.Combine(configurationDirectory, ConfigurationFileName);
    }

    internal static ToolsModuleConfiguration Load(string? filePath, Action<string>? log = null)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return new ToolsModuleConfiguration();
        }

        try
        {
            using FileStream stream = File.OpenRead(filePath);
            // A root holding no sections still deserializes; each section keeps its initializer.
            return s_serializer.Deserialize(stream) as ToolsModuleConfiguration ?? new ToolsModuleConfiguration();
        }
        catch (Exception ex)
        {
            log?.Invoke($"Tools configuration '{filePath}' could not be read; using defaults: {ex.GetBaseException().Message}");
            return new ToolsModuleConfiguration();
        }
    }
}
