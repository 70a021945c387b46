using System;
using System.Collections.Generic;
using ILogicModule.UI;
using Inventor;
using PropertyTools.Configuration;
using PropertyTools.Modules;
using PropertyTools.UI;
using PropertyTools.Utilities;
using Path = System.IO.Path;

namespace ILogicModule
{
    /// <summary>
    /// The iLogic module: one ribbon button per rule configured on its settings page, each running
    /// its rule file on the active document through the host's iLogic add-in.
    /// </summary>
    public sealed class ILogicRulesModule : IPropertyToolsModule
    {
        /// <summary>
        /// Same as the add-in's licence name for this module and the configuration dialog's help key.
        /// </summary>
        public const string Id = "iLogic";

        /// <summary>
        /// Prefix of the buttons' internal names; RibbonSetup treats "iLogic:" controls as module
        /// buttons and puts them in the "iLogic" panel of the environment tabs.
        /// </summary>
        public const string ButtonNamePrefix = "iLogic:";

        private IModuleHost m_host;

        public string ModuleId => Id;

        public string DisplayName => "iLogic Rules";

        public void Initialize(IModuleHost host)
        {
            ArgumentNullException.ThrowIfNull(host);
            m_host = host;
        }

        /// <summary>
        /// The configuration file in the host's current configuration folder (the folder can
        /// change in the General tab, so it is asked for each time).
        /// </summary>
        internal string GetConfigPath()
        {
            if (m_host == null)
                throw new InvalidOperationException("The iLogic module has not been initialized.");

            return ILogicConfigStore.GetConfigPath(m_host.GetConfigDirectory());
        }

        public Control CreateSettingsPage()
        {
            string configPath = GetConfigPath();
            return new ILogicSettingsPage(configPath, m_host.GetDocumentCategories());
        }

        /// <summary>
        /// Reads the configuration file on every call, so the add-in's button reload after the
        /// settings page saves shows the saved rules. Rules without a rule file are skipped. An
        /// unreadable file is logged and gives no buttons.
        /// </summary>
        public IReadOnlyList<ModuleButtonDescriptor> GetRibbonButtons()
        {
            if (m_host == null)
                return Array.Empty<ModuleButtonDescriptor>();

            string configPath;
            ILogicModuleConfiguration configuration;
            try
            {
                configPath = GetConfigPath();
                configuration = ILogicConfigStore.Load(configPath);
            }
            catch (Exception ex)
            {
                m_host.Log("Could not read the iLogic rule configuration; no rule buttons.", ex);
                return Array.Empty<ModuleButtonDescriptor>();
            }

            List<ModuleButtonDescriptor> descriptors = new List<ModuleButtonDescriptor>();
            for (int i = 0; i < configuration.Rules.Count; i++)
            {
                ILogicRuleEntry rule = configuration.Rules[i];
                if (string.IsNullOrWhiteSpace(rule.RulePath))
                    continue;

                descriptors.Add(CreateDescriptor(rule, i, configPath));
            }

            return descriptors;
        }

        private ModuleButtonDescriptor CreateDescriptor(ILogicRuleEntry rule, int index, string configPath)
        {
            // Same fallbacks as the settings page: a rule read without an id is "RuleN", a blank
            // label shows the rule file's name.
            string ruleId = string.IsNullOrWhiteSpace(rule.RuleId) ? "Rule" + (index + 1) : rule.RuleId.Trim();
            string rulePath = ResolvePath(rule.RulePath.Trim(), configPath);
            string label = string.IsNullOrWhiteSpace(rule.ButtonLabel)
                ? Path.GetFileNameWithoutExtension(rulePath)
                : rule.ButtonLabel.Trim();
            string iconPath = string.IsNullOrWhiteSpace(rule.IconPath) ? null : ResolvePath(rule.IconPath.Trim(), configPath);
            DocumentTabFilter filter = GetDocumentFilter(rule);
            int categoryFilterId = rule.CategoryFilterId;
            string categoryFilterName = rule.CategoryFilter?.Trim() ?? string.Empty;

            return new ModuleButtonDescriptor
            {
                InternalName = ButtonNamePrefix + ruleId,
                Label = label,
                // Blank: the add-in's default, the label.
                Tooltip = string.IsNullOrWhiteSpace(rule.ButtonTooltip) ? null : rule.ButtonTooltip.Trim(),
                IconFilePath = iconPath,
                UseLargeIcon = rule.UseLargeIcon,
                ThemedIcon = rule.ThemedIcon,
                PlaceInEnvironmentTabs = rule.PlaceInRibbon,
                EnvironmentTabFilter = filter,
                ShouldEnable = documentHint => IsEnabledFor(documentHint, filter, categoryFilterId, categoryFilterName),
                Execute = () => RunRule(rulePath, label)
            };
        }

        private static DocumentTabFilter GetDocumentFilter(ILogicRuleEntry rule)
        {
            DocumentTabFilter filter = DocumentTabFilter.None;
            if (rule.EnableForPart) filter |= DocumentTabFilter.Part;
            if (rule.EnableForSheetMetal) filter |= DocumentTabFilter.SheetMetal;
            if (rule.EnableForAssembly) filter |= DocumentTabFilter.Assembly;
            if (rule.EnableForDrawing) filter |= DocumentTabFilter.Drawing;
            return filter;
        }

        /// <summary>
        /// As the settings page resolves editor paths: rooted paths stay, relative ones are taken
        /// from the configuration file's folder.
        /// </summary>
        private static string ResolvePath(string path, string configPath)
        {
            if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path))
                return path;

            string configDirectory = Path.GetDirectoryName(configPath);
            if (string.IsNullOrWhiteSpace(configDirectory))
                return path;

            try
            {
                return Path.GetFullPath(Path.Combine(configDirectory, path));
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// Enabled when there is a document, its type is one the rule is enabled for, and, with a
        /// category filter, the document's category is that category.
        /// </summary>
        private bool IsEnabledFor(object documentHint, DocumentTabFilter filter, int categoryFilterId, string categoryFilterName)
        {
            Document document = documentHint as Document ?? GetActiveDocument();
            if (document == null)
                return false;

            if ((GetDocumentKind(document) & filter) == 0)
                return false;

            if (categoryFilterId <= 0 && string.IsNullOrWhiteSpace(categoryFilterName))
                return true;

            IReadOnlyList<DocumentCategoryDefinition> categories = m_host?.GetDocumentCategories()
                ?? Array.Empty<DocumentCategoryDefinition>();
            DocumentCategoryDefinition wanted = FindFilterCategory(categories, categoryFilterId, categoryFilterName);
            // A filter naming a category that no longer exists limits nothing, as the settings page
            // shows it as "all categories".
            if (wanted == null)
                return true;

            DocumentCategoryDefinition matched = PropertyPanelManager.TryMatchCategory(categories, document, null);
            return ReferenceEquals(matched, wanted);
        }

        /// <summary>
        /// The category a rule's filter names: by id first, then by name without regard to case (as
        /// the settings page selects it). Null when neither is set or neither is found.
        /// </summary>
        private static DocumentCategoryDefinition FindFilterCategory(
            IReadOnlyList<DocumentCategoryDefinition> categories,
            int categoryId,
            string categoryName)
        {
            if (categoryId > 0)
            {
                foreach (DocumentCategoryDefinition category in categories)
                {
                    if (category != null && category.Id == categoryId)
                        return category;
                }
            }

            if (!string.IsNullOrWhiteSpace(categoryName))
            {
                foreach (DocumentCategoryDefinition category in categories)
                {
                    if (category != null && string.Equals(category.Name, categoryName, StringComparison.OrdinalIgnoreCase))
                        return category;
                }
            }

            return null;
        }

        private static DocumentTabFilter GetDocumentKind(Document document)
        {
            try
            {
                switch (document.DocumentType)
                {
                    case DocumentTypeEnum.kPartDocumentObject:
                        return (document as PartDocument)?.ComponentDefinition is SheetMetalComponentDefinition
                            ? DocumentTabFilter.SheetMetal
                            : DocumentTabFilter.Part;
                    case DocumentTypeEnum.kAssemblyDocumentObject:
                        return DocumentTabFilter.Assembly;
                    case DocumentTypeEnum.kDrawingDocumentObject:
                        return DocumentTabFilter.Drawing;
                    default:
                        return DocumentTabFilter.None;
                }
            }
            catch
            {
                return DocumentTabFilter.None;
            }
        }

        private Document GetActiveDocument()
        {
            try
            {
                return m_host?.InventorApp?.ActiveDocument;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs the rule file on the active document. A failure is logged and shown in the host's
        /// status bar.
        /// </summary>
        private void RunRule(string rulePath, string label)
        {
            IModuleHost host = m_host;
            Inventor.Application app = host?.InventorApp;
            if (app == null)
                return;

            Document document = GetActiveDocument();
            if (document == null)
            {
                ReportFailure(host, app, label, "No active document.");
                return;
            }

            string errorMessage;
            bool ran;
            try
            {
                ran = ILogicAutomationHelper.TryRunExternalRule(app, document, rulePath, out errorMessage);
            }
            catch (Exception ex)
            {
                ran = false;
                errorMessage = ex.Message;
            }

            if (ran)
            {
                host.Log($"Ran iLogic rule '{rulePath}'.");
                return;
            }

            ReportFailure(host, app, label, errorMessage);
        }

        private static void ReportFailure(IModuleHost host, Inventor.Application app, string label, string errorMessage)
        {
            string message = $"iLogic rule '{label}' did not run: {errorMessage}";
            host.Log(message);
            try { app.StatusBarText = message; } catch { }
        }

        public void Dispose()
        {
            m_host = null;
        }
    }
}
