/*
 * Highlighting categories for code tokens; whitespace and newlines are kinds too.
 */
namespace ScreenAssist.Services
{
    public enum TokenType
    {
        Default,
        Keyword,
        Type,
        String,
        Comment,
        Number,
        Function,
        Punctuation,
        Whitespace,
        NewLine
    }
}
