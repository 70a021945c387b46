using System.Collections;
using System.Reflection;
using PropertyTools.Modules;
using StandInHost;

namespace PropertyTools.Tests.StandIn;

/// <summary>
/// Loads a module the way ModuleLoader does once its DLL has passed the signature check: a
/// ModuleHost, Initialize, the loader's module lists, and the loader's own button registration.
/// No module DLL here is signed, so the check itself refuses every real one; tests begin behind it.
/// </summary>
internal static class VerifiedModule
{
    public const string ClientId = "{FF39A4D0-5E2D-4DC0-8032-97D5CF0B6D69}";

    public static ModuleLoader Load(HostApplication application, IPropertyToolsModule module, string modulesDirectory)
    {
        var loader = new ModuleLoader(application, ClientId);
        var host = new ModuleHost(application, ClientId, modulesDirectory, module.ModuleId);
        module.Initialize(host);

        Field(loader, "m_modulesDirectory").SetValue(loader, modulesDirectory);
        ((IList)Field(loader, "m_modules").GetValue(loader)).Add(module);
        ((IList)Field(loader, "m_settingsModules").GetValue(loader)).Add(module);
        ((IList)Field(loader, "m_moduleHosts").GetValue(loader)).Add(host);
        typeof(ModuleLoader).GetMethod("RegisterModuleButtons", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(loader, new object[] { module });
        return loader;
    }

    private static FieldInfo Field(ModuleLoader loader, string name) =>
        typeof(ModuleLoader).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!;
}
