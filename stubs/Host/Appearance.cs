// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's ThemeManager (a light
// and a dark theme with per-component colours) and its material libraries (AssetLibraries, AssetLibrary, the
// material assets with a density the stand-in uses for mass).
using Inventor;

namespace StandInHost;

public class HostTheme : Theme
{
    internal HostTheme(string name, IDictionary<string, (byte R, byte G, byte B)> colors)
    {
        Name = name;
        Colors = new Dictionary<string, (byte R, byte G, byte B)>(colors, StringComparer.OrdinalIgnoreCase);
    }

    public string Name { get; }

    public bool IsDark => Name.IndexOf("dark", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>Component name -> colour, e.g. "Panel", "Text", "Background".</summary>
    public Dictionary<string, (byte R, byte G, byte B)> Colors { get; }

    public override string ToString() => Name;
}

public class HostThemeManager : ThemeManager
{
    private readonly HostApplication m_application;

    internal HostThemeManager(HostApplication application)
    {
        m_application = application;
        Themes = new List<HostTheme>
        {
            new("LightTheme", new Dictionary<string, (byte, byte, byte)>
            {
                ["Panel"] = (245, 245, 245), ["Background"] = (255, 255, 255), ["Text"] = (30, 30, 30),
                ["Ribbon"] = (236, 236, 236), ["Browser"] = (250, 250, 250), ["Border"] = (204, 204, 204),
                ["Accent"] = (0, 120, 215),
            }),
            new("DarkTheme", new Dictionary<string, (byte, byte, byte)>
            {
                ["Panel"] = (59, 68, 83), ["Background"] = (34, 41, 51), ["Text"] = (240, 240, 240),
                ["Ribbon"] = (46, 53, 65), ["Browser"] = (51, 59, 72), ["Border"] = (85, 95, 112),
                ["Accent"] = (38, 154, 255),
            }),
        };
        ActiveTheme = Themes[0];
    }

    public List<HostTheme> Themes { get; }

    public Theme ActiveTheme { get; private set; }

    public Inventor.Color GetComponentThemeColor(string ComponentName)
    {
        if (!((HostTheme)ActiveTheme).Colors.TryGetValue(ComponentName ?? string.Empty, out var color))
        {
            throw HostErrors.InvalidArgument($"The theme has no component '{ComponentName}'.");
        }

        return new HostColor(color.R, color.G, color.B);
    }

    /// <summary>Switches theme ("LightTheme" or "DarkTheme") and announces it as an application option change.</summary>
    public void SetActiveTheme(string name)
    {
        HostTheme theme = Themes.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw HostErrors.InvalidArgument($"No theme named '{name}'.");
        if (ReferenceEquals(theme, ActiveTheme))
        {
            return;
        }

        m_application.Events.RaiseApplicationOptionChange(EventTimingEnum.kBefore);
        ActiveTheme = theme;
        m_application.Events.RaiseApplicationOptionChange(EventTimingEnum.kAfter);
    }
}

/// <summary>A material asset; it is also the Material the part's component definition reports.</summary>
public class HostMaterialAsset : Asset, Material
{
    internal HostMaterialAsset(HostAssetLibrary library, string name, string displayName, double density)
    {
        Library = library;
        Name = name;
        DisplayName = displayName;
        Density = density;
    }

    public HostAssetLibrary Library { get; }

    /// <summary>The internal asset name (set is the Material interface's; the stand-in keeps it as given).</summary>
    public string Name { get; set; }

    public string DisplayName { get; }

    /// <summary>Density in g/cm³.</summary>
    public double Density { get; }

    public override string ToString() => DisplayName;
}

public class HostAssets : HostList<Asset>, AssetsEnumerator
{
    public Asset this[object Index] => HostErrors.Find(Items, Index, asset => asset.DisplayName, "Assets");
}

public class HostAssetLibrary : AssetLibrary
{
    private readonly HostAssets m_materials = new();

    internal HostAssetLibrary(string internalName, string displayName)
    {
        InternalName = internalName;
        DisplayName = displayName;
    }

    public string InternalName { get; }

    public string DisplayName { get; }

    public AssetsEnumerator MaterialAssets => m_materials;

    public HostMaterialAsset AddMaterial(string name, string displayName, double density)
    {
        var material = new HostMaterialAsset(this, name, displayName, density);
        m_materials.Items.Add(material);
        return material;
    }

    /// <summary>By internal or display name, case-insensitive; null when absent.</summary>
    public HostMaterialAsset? FindMaterial(string name) =>
        m_materials.Items.Cast<HostMaterialAsset>().FirstOrDefault(material =>
            string.Equals(material.Name, name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(material.DisplayName, name, StringComparison.OrdinalIgnoreCase));

    public override string ToString() => DisplayName;
}

/// <summary>The application's libraries: a material library, a small custom one, and an appearance library with no materials.</summary>
public class HostAssetLibraries : HostList<AssetLibrary>, AssetLibraries
{
    internal HostAssetLibraries()
    {
        var standard = new HostAssetLibrary("StandInMaterialLibrary", "Stand-in Material Library");
        standard.AddMaterial("Generic", "Generic", 1.00);
        standard.AddMaterial("Steel", "Steel", 7.85);
        standard.AddMaterial("Stainless Steel", "Stainless Steel", 8.00);
        standard.AddMaterial("Aluminum 6061", "Aluminum 6061", 2.70);
        standard.AddMaterial("Rubber", "Rubber", 1.20);
        standard.AddMaterial("ABS Plastic", "ABS Plastic", 1.06);
        var custom = new HostAssetLibrary("StandInCustomLibrary", "Custom Library");
        custom.AddMaterial("Powder Coated Steel", "Powder Coated Steel", 7.85);
        custom.AddMaterial("Oak", "Oak", 0.75);
        var appearance = new HostAssetLibrary("StandInAppearanceLibrary", "Stand-in Appearance Library");
        Items.AddRange(new AssetLibrary[] { standard, custom, appearance });
    }

    public AssetLibrary this[object Index] =>
        HostErrors.Find(Items, Index, library => library.DisplayName, "AssetLibraries");

    /// <summary>The material with this name in the given library (any library when null); null when absent.</summary>
    public HostMaterialAsset? FindMaterial(string name, string? libraryName = null) =>
        Items.Cast<HostAssetLibrary>()
            .Where(library => libraryName == null || string.Equals(library.DisplayName, libraryName, StringComparison.OrdinalIgnoreCase))
            .Select(library => library.FindMaterial(name))
            .FirstOrDefault(material => material != null);
}
