// Part of the stand-in for the CAD host (which can't be had here). Stands in for the host's iLogic add-in as seen
// from ApplicationAddIns: its automation object records each external rule it is asked to run (rule file and
// document) where the run can be read back. It does not interpret rule files.
using Inventor;

namespace StandInHost;

public sealed class HostILogicAddIn : ApplicationAddIn
{
    /// <summary>The class id the host registers its iLogic add-in under.</summary>
    public const string ClassId = "{3BDD8D79-2179-4B11-8A5A-257B1C0263AC}";

    public string ClassIdString => ClassId;

    public string DisplayName => "iLogic";

    public bool Activated => true;

    public HostILogicAutomation ILogicAutomation { get; } = new();

    public object Automation => ILogicAutomation;
}

/// <summary>The automation object; RunExternalRule is public because callers invoke it by name.</summary>
public sealed class HostILogicAutomation
{
    public List<(string RuleFile, object Document)> Runs { get; } = new();

    public void RunExternalRule(object Document, string FileName)
    {
        if (!File.Exists(FileName))
        {
            throw HostErrors.Failed($"Rule file not found: {FileName}");
        }

        Runs.Add((FileName, Document));
    }
}
