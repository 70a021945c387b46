/*
 * Renders a small subset of Markdown into a RichTextBox by appending styled runs after whatever
 * text the box already holds. Render splits the input into lines and sorts each one into a code
 * fence, a code line, a blank line, a heading, a bullet or a paragraph. It passes inline text to
 * AppendInline, which separates out [text](target) links and strips bold and code markers. Every
 * run goes through AppendStyledText, which puts the formatting on the empty selection at the end
 * of the text and then appends. Link positions in the box's text are reported to an optional
 * callback.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PropertyTools.Utilities;

internal static class MarkdownRenderer
{
    /// <summary>
    /// Group 1 is the link text and group 2 the target; each must hold at least one character. The
    /// target stops at its first ')', and empty brackets or parentheses do not match, so they stay
    /// as literal text.
    /// </summary>
    private static readonly Regex s_markdownLinkRegex = new(@"\[([^\]]+)\]\(([^\)]+)\)", RegexOptions.Compiled);

    /// <summary>
    /// Background is used behind body text, headings and links, and CodeBackground behind lines
    /// inside a fenced block.
    /// </summary>
    internal readonly struct MarkdownPalette
    {
        public MarkdownPalette(Color background, Color foreground, Color codeBackground, Color linkColor)
        {
            Background = background;
            Foreground = foreground;
            CodeBackground = codeBackground;
            LinkColor = linkColor;
        }

        public Color Background { get; }

        public Color Foreground { get; }

        public Color CodeBackground { get; }

        public Color LinkColor { get; }
    }

    /// <summary>
    /// Appends to the existing content and never clears it. A null box or blank markdown appends
    /// nothing. onLink receives the start offset and length of each link's visible text in the box,
    /// plus its trimmed target.
    /// </summary>
    public static void Render(RichTextBox textBox, string markdown, MarkdownPalette palette, Action<int, int, string>? onLink = null, bool underlineLinks = true, bool ensureTrailingNewLine = false)
    {
        if (textBox == null || string.IsNullOrWhiteSpace(markdown))
        {
            return;
        }

        // CRLF is collapsed to LF before splitting, so no line keeps a trailing '\r'.
        string[] lines = markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        // Each fence line flips this flag. An unclosed fence renders every remaining line as code.
        bool inCodeBlock = false;

        // The fonts are not disposed: a text box may keep drawing with the font it was given
        // (Mono's does), so they live as long as the text box.
        Font bodyFont = new("Segoe UI", 10f);
        Font codeFont = new("Consolas", 9.5f);
        Font headingOneFont = new("Segoe UI Semibold", 15f);
        Font headingTwoFont = new("Segoe UI Semibold", 12.5f);
        Font headingThreeFont = new("Segoe UI Semibold", 11f);

        foreach (string sourceLine in lines)
        {
            // Only trailing whitespace is dropped from line, so code lines and paragraphs keep
            // their indentation. trimmedLine is used only to classify the line.
            string line = sourceLine.TrimEnd();
            string trimmedLine = line.Trim();

            // The fence line itself is never shown, and any text after the backticks is ignored. A
            // closing fence adds one empty line after the block.
            if (trimmedLine.StartsWith("```", StringComparison.Ordinal))
            {
                inCodeBlock = !inCodeBlock;
                if (!inCodeBlock)
                {
                    AppendStyledText(textBox, Environment.NewLine, bodyFont, palette.Foreground, palette.Background);
                }

                continue;
            }

            if (inCodeBlock)
            {
                // Code lines get no inline processing, so brackets, asterisks and backticks appear
                // literally.
                AppendStyledText(textBox, line + Environment.NewLine, codeFont, palette.Foreground, palette.CodeBackground);
                continue;
            }

            if (string.IsNullOrWhiteSpace(trimmedLine))
            {
                AppendStyledText(textBox, Environment.NewLine, bodyFont, palette.Foreground, palette.Background);
                continue;
            }

            // The checks run longest prefix first because "###" also starts with "#". TrimStart
            // removes every leading '#' and space, so "#### Notes" renders as a level-three
            // heading reading "Notes", and "#tag" becomes a level-one heading reading "tag".
            if (trimmedLine.StartsWith("###", StringComparison.Ordinal))
            {
                AppendInline(textBox, trimmedLine.TrimStart('#', ' '), headingThreeFont, palette, onLink, underlineLinks);
                AppendStyledText(textBox, Environment.NewLine, headingThreeFont, palette.Foreground, palette.Background);
                continue;
            }

            if (trimmedLine.StartsWith("##", StringComparison.Ordinal))
            {
                AppendInline(textBox, trimmedLine.TrimStart('#', ' '), headingTwoFont, palette, onLink, underlineLinks);
                AppendStyledText(textBox, Environment.NewLine, headingTwoFont, palette.Foreground, palette.Background);
                continue;
            }

            if (trimmedLine.StartsWith("#", StringComparison.Ordinal))
            {
                AppendInline(textBox, trimmedLine.TrimStart('#', ' '), headingOneFont, palette, onLink, underlineLinks);
                AppendStyledText(textBox, Environment.NewLine, headingOneFont, palette.Foreground, palette.Background);
                continue;
            }

            // A marker only counts when a space follows it. [2..] drops the marker and that space,
            // and nesting depth is not kept.
            if (trimmedLine.StartsWith("- ", StringComparison.Ordinal) || trimmedLine.StartsWith("* ", StringComparison.Ordinal))
            {
                AppendStyledText(textBox, "• ", bodyFont, palette.Foreground, palette.Background);
                AppendInline(textBox, trimmedLine[2..], bodyFont, palette, onLink, underlineLinks);
                AppendStyledText(textBox, Environment.NewLine, bodyFont, palette.Foreground, palette.Background);
                continue;
            }

            // A paragraph uses the untrimmed line, so its leading spaces stay in the output.
            AppendInline(textBox, line, bodyFont, palette, onLink, underlineLinks);
            AppendStyledText(textBox, Environment.NewLine, bodyFont, palette.Foreground, palette.Background);
        }

        // Adds a final line break only when the box holds text that does not already end with one.
        if (ensureTrailingNewLine && textBox.TextLength > 0 && !textBox.Text.EndsWith(Environment.NewLine, StringComparison.Ordinal))
        {
            AppendStyledText(textBox, Environment.NewLine, bodyFont, palette.Foreground, palette.Background);
        }
    }

    public static void AppendStyledText(RichTextBox textBox, string text, Font font, Color foreColor, Color backColor)
    {
        // The caret is collapsed at the end before the formatting is set, so the font and colors
        // apply to the appended text and not to anything already in the box.
        textBox.SelectionStart = textBox.TextLength;
        textBox.SelectionLength = 0;
        textBox.SelectionFont = font;
        textBox.SelectionColor = foreColor;
        textBox.SelectionBackColor = backColor;
        textBox.AppendText(text);
    }

    /// <summary>
    /// Removes every "**", "__" and backtick, paired or not; single '*' and '_' are kept. For
    /// example, "**bold** `x`" becomes "bold x". Null and empty input both give an empty string.
    /// </summary>
    public static string NormalizeInlineText(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        return text
            .Replace("**", string.Empty, StringComparison.Ordinal)
            .Replace("__", string.Empty, StringComparison.Ordinal)
            .Replace("`", string.Empty, StringComparison.Ordinal);
    }

    private static void AppendInline(RichTextBox textBox, string? text, Font font, MarkdownPalette palette, Action<int, int, string>? onLink, bool underlineLinks)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // cursor marks the first character of text not yet emitted, so the plain text between
        // links and after the last link is appended exactly once.
        int cursor = 0;
        foreach (Match match in s_markdownLinkRegex.Matches(text))
        {
            if (match.Index > cursor)
            {
                AppendStyledText(textBox, NormalizeInlineText(text[cursor..match.Index]), font, palette.Foreground, palette.Background);
            }

            string linkText = NormalizeInlineText(match.Groups[1].Value);
            string target = match.Groups[2].Value.Trim();
            // The offset is taken before the append, so it points at the first character of the
            // link text. The reported length is the normalized text that was actually appended.
            int linkStart = textBox.TextLength;
            AppendStyledText(textBox, linkText, font, palette.LinkColor, palette.Background);

            if (underlineLinks)
            {
                // The selection collapses to the end after the underline font is applied, so the
                // next append does not inherit the underline.
                textBox.Select(linkStart, linkText.Length);
                Font underlineFont = new(font, font.Style | FontStyle.Underline);
                textBox.SelectionFont = underlineFont;
                textBox.Select(textBox.TextLength, 0);
            }

            onLink?.Invoke(linkStart, linkText.Length, target);
            cursor = match.Index + match.Length;
        }

        if (cursor < text.Length)
        {
            AppendStyledText(textBox, NormalizeInlineText(text[cursor..]), font, palette.Foreground, palette.Background);
        }
    }
}
