/*
 * Groups help-page addresses as const strings, one per help topic. Most of them are sections of
 * one help page, told apart by their fragment, and the rest are separate manual pages.
 */
namespace PropertyTools.Utilities
{
    internal static class HelpUrls
    {
        internal const string Configuration = "https://flow.example/help#9-configuration";
        internal const string About = "https://flow.example/manual/about";
        internal const string Donation = "https://flow.example/manual/donation";
        internal const string PropertyPanel = "https://flow.example/help#6-property-edit-panel";
        internal const string CopyPaste = "https://flow.example/help#613-copy-and-paste";
        internal const string Hover = "https://flow.example/help#7-hover";
        internal const string Thickness = "https://flow.example/help#8-thickness";
    }
}
