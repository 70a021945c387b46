/*
 * Restyles the dialog's tab buttons so that only the button whose key equals m_activeTabKey looks
 * selected. UpdateTabButtonAppearance checks each fixed tab key, then each runtime module tab,
 * against the active key and passes every button with its result to ApplyTabButtonTheme.
 * ApplyTabButtonTheme takes its colours from m_currentColors and switches the font between bold
 * and regular. The file also holds a small record for combo box entries that displays its name.
 */
using System;
using System.Data.OleDb;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using static PropertyTools.Utilities.MarkdownRenderer;
using Point = System.Drawing.Point;
namespace PropertyTools.UI
{
    using Utilities;

    // -----------------------------------------------------------------------
    // Configuration Tool — top-level Form
    // -----------------------------------------------------------------------
    internal sealed partial class ConfigurationDialog : Form
    {
        private void UpdateTabButtonAppearance()
        {
            // Keys are compared ordinally, so case must match exactly; if the active key matches
            // no tab, every button gets the unselected look.
            ApplyTabButtonTheme(m_generalTabButton, string.Equals(m_activeTabKey, GeneralTabKey, StringComparison.Ordinal));
            ApplyTabButtonTheme(m_colourTabButton, string.Equals(m_activeTabKey, ColourTabKey, StringComparison.Ordinal));
            ApplyTabButtonTheme(m_propertiesTabButton, string.Equals(m_activeTabKey, PropertiesTabKey, StringComparison.Ordinal));
            ApplyTabButtonTheme(m_listsTabButton, string.Equals(m_activeTabKey, ListsTabKey, StringComparison.Ordinal));
            ApplyTabButtonTheme(m_docCategoryTabButton, string.Equals(m_activeTabKey, DocCategoryTabKey, StringComparison.Ordinal));
            ApplyTabButtonTheme(m_groupsTabButton, string.Equals(m_activeTabKey, GroupsTabKey, StringComparison.Ordinal));
            ApplyTabButtonTheme(m_otherTabButton, string.Equals(m_activeTabKey, OtherTabKey, StringComparison.Ordinal));
            // Module tabs are added at runtime, so they are styled from m_moduleTabs after the seven
            // fixed tabs.
            foreach (var tab in m_moduleTabs)
            {
                string key = tab.TabKey;
                Button button = tab.Button;
                bool isActive = string.Equals(m_activeTabKey, key, StringComparison.Ordinal);
                ApplyTabButtonTheme(button, isActive);
            }
        }
        /// <summary>
        /// Makes the selected tab share the surface background and bold header text, while idle
        /// tabs use toolbar colours and regular label text.
        /// </summary>
        private void ApplyTabButtonTheme(Button button, bool selected)
        {
            ArgumentNullException.ThrowIfNull(button);

            button.BackColor = selected ? m_currentColors.SurfaceBackground : m_currentColors.ToolbarBackground;
            button.ForeColor = selected ? m_currentColors.HeaderText : m_currentColors.LabelText;

            Font currentFont = button.Font;
            FontStyle targetStyle = selected ? FontStyle.Bold : FontStyle.Regular;
            // A new Font is built only when the style actually changes, so repeated refreshes of
            // an unchanged tab allocate nothing.
            if (currentFont.Style != targetStyle)
            {
                // This Font constructor keeps the family and size of the current font and changes
                // only the style.
                button.Font = new Font(currentFont, targetStyle);
            }

            button.FlatAppearance.BorderColor = GetTabOutlineColor();
            // For the selected tab, the hover and pressed colours equal its own background, so it
            // gives no visual feedback when pointed at or clicked.
            button.FlatAppearance.MouseOverBackColor = selected
                ? m_currentColors.SurfaceBackground
                : m_currentColors.ButtonHoverBackground;
            button.FlatAppearance.MouseDownBackColor = selected
                ? m_currentColors.SurfaceBackground
                : m_currentColors.ButtonPressedBackground;
        }


        /// <summary>
        /// A ComboBox with no display member shows each item's ToString(), and this returns Name,
        /// or an empty string when Name is null.
        /// </summary>
        private sealed record CategoryComboItem(int Id, string Name)
        {
            public override string ToString() => Name ?? string.Empty;
        }
    }
}
