namespace PropertyTools.UI;

internal class ThemedCheckBox : CheckBox
{
}
