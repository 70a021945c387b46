/*
 * Exercises the iLogic rules module inside a StandInSession. Rules are saved to the module's
 * configuration file, either directly through ILogicConfigStore or through the settings page's
 * controls. VerifiedModule.Load then loads the module, which turns each saved rule into a ribbon
 * button named "iLogic:" plus its RuleId. The tests check the store round trip, the button
 * definitions, that executing a button records a run on the active document in the host's iLogic
 * add-in, and category filtering through the button descriptor's ShouldEnable. Dispose releases
 * the module before the session.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ILogicModule;
using ILogicModule.UI;
using Inventor;
using PropertyTools.Configuration;
using PropertyTools.Tests.StandIn;
using StandInHost;

namespace PropertyTools.Tests;

/// <summary>
/// The iLogic module on the host stand-in, loaded as ModuleLoader loads a verified module.
/// </summary>
public sealed class ILogicModuleTests : IDisposable
{
    private readonly StandInSession m_session = new(activateAddIn: false);
    private readonly ILogicRulesModule m_module = new();

    public void Dispose()
    {
        m_module.Dispose();
        m_session.Dispose();
    }

    /// <summary>
    /// The file SaveRules writes to and the first test reads back, kept inside the session's
    /// configuration folder.
    /// </summary>
    private string ConfigPath => ILogicConfigStore.GetConfigPath(m_session.ConfigurationFolder);

    private string WriteRuleFile(string name)
    {
        string path = Path.Combine(m_session.ConfigurationFolder, name);
        // The rule files only need to exist on disk; no test checks their text.
        File.WriteAllText(path, "' rule");
        return path;
    }

    private void SaveRules(params ILogicRuleEntry[] rules)
    {
        // A new configuration holds only the given rules, so each call replaces the rules saved
        // before it.
        var configuration = new ILogicModuleConfiguration();
        configuration.Rules.AddRange(rules);
        ILogicConfigStore.Save(configuration, ConfigPath);
    }

    [Fact]
    public void RulesSavedByTheSettingsPage_AreReadBackByTheStore()
    {
        VerifiedModule.Load(m_session.Application, m_module, m_session.SamplesFolder);
        string ruleFile = WriteRuleFile("Stamp.iLogicVb");
        var page = (ILogicSettingsPage)m_module.CreateSettingsPage();
        using var form = new Form();
        form.Controls.Add(page);
        // Button.PerformClick only raises Click when the button can be selected, which needs it
        // shown, so the page is placed on a visible form first.
        form.Show();

        // Drives the page's private controls as a user would: add a rule, fill in its file and
        // name, save the rule, then Save the page to write the configuration.
        Control<Button>(page, "m_addRuleButton").PerformClick();
        Control<TextBox>(page, "m_ruleFileTextBox").Text = ruleFile;
        Control<TextBox>(page, "m_ruleNameTextBox").Text = "Stamp";
        Control<Button>(page, "m_saveRuleButton").PerformClick();
        page.Save();

        // Assert.Single fails if the page saved no rule or more than one.
        ILogicRuleEntry rule = Assert.Single(ILogicConfigStore.Load(ConfigPath).Rules);
        Assert.Equal((ruleFile, "Stamp"), (rule.RulePath, rule.ButtonLabel));
    }

    [Fact]
    public void EachRule_GivesItsButton()
    {
        SaveRules(
            new ILogicRuleEntry { RuleId = "a", RulePath = WriteRuleFile("A.iLogicVb"), ButtonLabel = "First" },
            new ILogicRuleEntry { RuleId = "b", RulePath = WriteRuleFile("B.iLogicVb"), ButtonLabel = "Second" });

        var loader = VerifiedModule.Load(m_session.Application, m_module, m_session.SamplesFolder);

        // Buttons follow the saved rule order, with InternalName "iLogic:" plus RuleId; the rule's
        // ButtonLabel becomes the definition's DisplayName.
        Assert.Equal(new[] { "iLogic:a", "iLogic:b" }, loader.ModuleButtons.Select(b => b.ButtonDef!.InternalName).ToArray());
        Assert.Equal("Second", ((HostButtonDefinition)m_session.Application.CommandManager.ControlDefinitions["iLogic:b"]).DisplayName);
    }

    [Fact]
    public void ExecutingARuleButton_RunsThatRuleOnTheActiveDocument()
    {
        string ruleFile = WriteRuleFile("Stamp.iLogicVb");
        SaveRules(new ILogicRuleEntry { RuleId = "stamp", RulePath = ruleFile, ButtonLabel = "Stamp" });
        // Opened before the button runs, so Cart is the active document the rule is run on.
        HostDocument cart = m_session.Open("Cart.iam");
        VerifiedModule.Load(m_session.Application, m_module, m_session.SamplesFolder);

        m_session.Application.CommandManager.ControlDefinitions["iLogic:stamp"].Execute();

        // The host's iLogic add-in records each run; exactly one must exist, with the rule's file
        // and the same Cart document object.
        var iLogic = (HostILogicAddIn)m_session.Application.ApplicationAddIns[HostILogicAddIn.ClassId];
        var run = Assert.Single(iLogic.ILogicAutomation.Runs);
        Assert.Equal(ruleFile, run.RuleFile);
        Assert.Same(cart, run.Document);
    }

    [Fact]
    public void ARuleFilteredToACategory_IsEnabledOnlyOnDocumentsOfThatCategory()
    {
        // Category 7 matches documents whose file extension is ipt, and is stored in the session's
        // configuration folder.
        var fileRule = new DocumentCategoryRule { Id = 1, SourceType = "File extension", Operator = "Is", Value = "ipt" };
        PanelHarness.Store(m_session.ConfigurationFolder, categories: new[]
        {
            new DocumentCategoryDefinition { Id = 7, Name = "Parts", Rules = new() { fileRule } },
        });
        // Enabled for both parts and assemblies, so only CategoryFilterId 7 can tell Post.ipt from
        // Cart.iam.
        SaveRules(new ILogicRuleEntry
        {
            RuleId = "stamp", RulePath = WriteRuleFile("Stamp.iLogicVb"), EnableForPart = true, EnableForAssembly = true, CategoryFilterId = 7,
        });

        var loader = VerifiedModule.Load(m_session.Application, m_module, m_session.SamplesFolder);
        Func<object?, bool> shouldEnable = loader.ModuleButtons.Single().Descriptor.ShouldEnable!;

        Assert.True(shouldEnable(m_session.Open("Post.ipt")));
        Assert.False(shouldEnable(m_session.Open("Cart.iam")));
    }

    /// <summary>
    /// Reads a private field of the page by name; a renamed field makes the ! throw here.
    /// </summary>
    private static T Control<T>(ILogicSettingsPage page, string field) =>
        (T)typeof(ILogicSettingsPage).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(page)!;
}
