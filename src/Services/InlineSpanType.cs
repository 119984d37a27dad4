/*
 * Inline formatting kinds for text spans, with line breaks as their own kind.
 */
namespace ScreenAssist.Services
{
    public enum InlineSpanType { Normal, Bold, Italic, BoldItalic, InlineCode, Header, NewLine }
}
