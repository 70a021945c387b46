/*
 * Base for the add-in's ribbon commands: every button shares one Inventor application reference
 * through a static property, and the execute event handler forwards to each subclass's OnExecute.
 */
using Inventor;
using PropertyTools.Utilities;
using Application = Inventor.Application;

namespace PropertyTools.Commands;

internal abstract partial class CommandButton
{
    private static Application? s_inventorApp;
    private ButtonDefinitionSink_OnExecuteEventHandler? m_executeHandler;

    public static Application? InventorApplication
    {
        get => s_inventorApp;
        set => s_inventorApp = value;
    }

    public ButtonDefinition? ButtonDefinition { get; private set; }

    protected abstract void OnExecute(NameValueMap context);

    private void ButtonDefinition_OnExecute(NameValueMap context)
    {
        OnExecute(context);
    }
}
