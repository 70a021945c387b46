using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using PropertyTools.Modules;

namespace PropertyTools.Tests;

public sealed class ModuleLoaderTests : IDisposable
{
    private readonly string m_modulesDirectory =
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pt-modules-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(m_modulesDirectory, recursive: true);

    [Fact]
    public void UnsignedModuleDll_IsNotLoaded()
    {
        // The test assembly itself, renamed: it exports a module type (ProbeModule), so only the
        // missing .sig keeps it out.
        File.Copy(typeof(ModuleLoaderTests).Assembly.Location, Path.Combine(m_modulesDirectory, "X.Module.dll"));
        ProbeModule.Initialized = false;

        // The loader touches the host application only for modules that pass verification.
        using var loader = new ModuleLoader(null!, "test-client");
        loader.DiscoverAndLoad(m_modulesDirectory);

        Assert.Empty(loader.Modules);
        Assert.Empty(loader.AllDiscoveredModules);
        Assert.False(ProbeModule.Initialized);
    }
}

/// <summary>A module the loader would find in the renamed test assembly if it skipped the check.</summary>
public sealed class ProbeModule : IPropertyToolsModule
{
    public static bool Initialized { get; set; }

    public string ModuleId => "Probe";
    public string DisplayName => "Probe";
    public void Initialize(IModuleHost host) => Initialized = true;
    public IReadOnlyList<ModuleButtonDescriptor> GetRibbonButtons() => Array.Empty<ModuleButtonDescriptor>();
    public Control CreateSettingsPage() => null!;
    public void Dispose() { }
}
