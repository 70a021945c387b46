using System.IO;
using StandInHost;

namespace PropertyTools.Tests.StandIn;

/// <summary>
/// The add-in started on the host stand-in the way the start program does it: a HostApplication,
/// a new AddInServer activated on it, and copies of the sample documents in a temporary folder
/// (so saving them changes nothing shared). The configuration lives in a temporary folder too.
/// </summary>
internal sealed class StandInSession : IDisposable
{
    private readonly TemporaryConfiguration m_configuration = new();

    public StandInSession(bool activateAddIn = true)
    {
        SamplesFolder = Path.Combine(Path.GetTempPath(), "pt-samples-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(SamplesFolder);
        foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Samples")))
        {
            File.Copy(file, Path.Combine(SamplesFolder, Path.GetFileName(file)));
        }

        if (activateAddIn)
        {
            AddIn = new AddInServer();
            AddIn.Activate(new HostAddInSite(Application), true);
        }
    }

    public HostApplication Application { get; } = new HostApplication();

    public AddInServer? AddIn { get; }

    public string SamplesFolder { get; }

    public string ConfigurationFolder => m_configuration.Folder;

    public HostDocument Open(string fileName) =>
        (HostDocument)Application.Documents.Open(Path.Combine(SamplesFolder, fileName));

    public void Dispose()
    {
        AddIn?.Deactivate();
        // As the host closing: the floating windows it made for docked panels go with it.
        foreach (HostDockableWindow window in ((HostUserInterfaceManager)Application.UserInterfaceManager).Windows)
        {
            window.Form?.Dispose();
        }

        m_configuration.Dispose();
        Directory.Delete(SamplesFolder, recursive: true);
    }
}
