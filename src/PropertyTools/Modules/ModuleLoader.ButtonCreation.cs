using Inventor;
using PropertyTools.Utilities;

namespace PropertyTools.Modules;

internal sealed partial class ModuleLoader
{
    /// <summary>
    /// Creates the host button for a module descriptor. A click runs the descriptor that holds
    /// the button's internal name at that moment. Returns null, after logging, when the host
    /// refuses the definition.
    /// </summary>
    private ButtonDefinition? TryCreateButtonDefinition(ModuleButtonDescriptor descriptor)
    {
        if (string.IsNullOrWhiteSpace(descriptor.InternalName))
        {
            return null;
        }

        string internalName = descriptor.InternalName!;
        string label = descriptor.Label ?? internalName;
        string tooltip = descriptor.Tooltip ?? label;
        string description = descriptor.Description ?? tooltip;

        try
        {
            ButtonDefinition buttonDef = m_inventorApp.CommandManager.ControlDefinitions.AddButtonDefinition(
                label,
                internalName,
                CommandTypesEnum.kQueryOnlyCmdType,
                m_clientId,
                description,
                tooltip,
                ButtonDisplay: ButtonDisplayEnum.kDisplayTextInLearningMode);

            if (!descriptor.SelfManagedIcon && !string.IsNullOrWhiteSpace(descriptor.IconFilePath))
            {
                ApplyButtonIcon(buttonDef, descriptor.IconFilePath!, GetCurrentIconColor(), descriptor.ThemedIcon);
            }

            buttonDef.OnExecute += _ => ExecuteCurrentDescriptor(internalName);
            return buttonDef;
        }
        catch (Exception ex)
        {
            PropertyToolsLog.Write("ModuleLoader", $"Create module ButtonDefinition failed for '{internalName}'.", ex);
            return null;
        }
    }
}
