/*
 * Builds each command button's definition in the host. The short constructor passes no icons to
 * the full one. The full constructor needs the static InventorApplication, converts each icon to a
 * picture, registers the definition through the host's command manager and attaches the execute
 * handler.
 */
using Inventor;
using PropertyTools.Utilities;

namespace PropertyTools.Commands;

internal abstract partial class CommandButton
{
    /// <summary>
    /// Creates the button's definition in the host and forwards its execute event to OnExecute.
    /// InventorApplication must be set before any button is built.
    /// </summary>
    protected CommandButton(
        string displayName,
        string internalName,
        CommandTypesEnum commandType,
        string clientId,
        string description,
        string tooltip,
        ButtonDisplayEnum displayType,
        string helpUrl = null)
        : this(displayName, internalName, commandType, clientId, description, tooltip, null, null, displayType, helpUrl)
    {
    }

    protected CommandButton(
        string displayName,
        string internalName,
        CommandTypesEnum commandType,
        string clientId,
        string description,
        string tooltip,
        Icon standardIcon,
        Icon largeIcon,
        ButtonDisplayEnum displayType,
        string helpUrl = null)
    {
        // Activate sets this before it builds any button; without it, construction stops here.
        var application = InventorApplication ?? throw new InvalidOperationException("CommandButton.InventorApplication must be set before a button is created.");
        object standardPicture = ToPicture(standardIcon);
        object largePicture = ToPicture(largeIcon);

        // A null picture leaves the definition without an icon of that size.
        ButtonDefinition = application.CommandManager.ControlDefinitions.AddButtonDefinition(
            displayName,
            internalName,
            commandType,
            clientId,
            description,
            tooltip,
            standardPicture,
            largePicture,
            displayType);

        // The delegate is stored in m_executeHandler, so the instance attached here stays
        // available for later removal.
        m_executeHandler = ButtonDefinition_OnExecute;
        ButtonDefinition.OnExecute += m_executeHandler;
    }

    private static object ToPicture(Icon icon)
    {
        if (icon is null)
        {
            return null;
        }

        // The using declaration disposes the temporary bitmap when the method returns.
        using var bitmap = icon.ToBitmap();
        return PictureDispConverter.ToIPictureDisp(bitmap);
    }
}
