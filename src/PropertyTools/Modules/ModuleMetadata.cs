namespace PropertyTools.Modules;

/// <summary>
/// Stable metadata assigned by the host for a known module.
/// </summary>
internal record ModuleMetadata(string ModuleId, string DisplayName);
