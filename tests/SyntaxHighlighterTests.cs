/*
 * Pins down SyntaxHighlighter.Tokenize for each language. The tests cover how '$' words, line and
 * block comments, strings, numbers, types and calls are classified. They also check that a long
 * single-line comment wraps under its indent through WrapSingleLineComment. Most tests use a
 * helper that drops Whitespace tokens and compares (type, text) pairs.
 */
using ScreenAssist.Services;

namespace ScreenAssist.Tests;

public sealed class SyntaxHighlighterTests
{
    /// <summary>Tokenizes off the test thread, so a scan that never ends fails the test instead of hanging it.</summary>
    private static (TokenType, string)[] Tokens(string code, string language)
    {
        // Wait returns false after 5 seconds; Result is read only once the scan has finished.
        var scan = Task.Run(() => SyntaxHighlighter.Tokenize(code, language));
        Assert.True(scan.Wait(TimeSpan.FromSeconds(5)), "Tokenize did not return.");
        return scan.Result.Where(t => t.Type != TokenType.Whitespace).Select(t => (t.Type, t.Text)).ToArray();
    }

    [Fact]
    public void Tokenize_TakesADollarWordAsOneWordInShellAndScriptLanguages()
    {
        // In bash "$HOME" is one Default word. In js a '$' followed by '(' is a Function, while in
        // Python '$' is bare punctuation followed by a separate word.
        Assert.Equal([(TokenType.Default, "echo"), (TokenType.Default, "$HOME")], Tokens("echo $HOME", "bash"));
        Assert.Equal([(TokenType.Function, "$"), (TokenType.Punctuation, "("), (TokenType.String, "'#id'"), (TokenType.Punctuation, ")")],
            Tokens("$('#id')", "js"));
        Assert.Equal([(TokenType.Punctuation, "$"), (TokenType.Default, "x")], Tokens("$x", "python"));
    }

    [Fact]
    public void Tokenize_StartsLineCommentsByLanguage()
    {
        // Comment text is normalised to one space after its prefix, so "#note" becomes "# note"
        // and "--one" becomes "-- one". In C#, '#' is punctuation. In Go, "+=" is read as one
        // operator before "//" starts the comment.
        Assert.Equal([(TokenType.Default, "x"), (TokenType.Comment, "# note")], Tokens("x #note", "py"));
        Assert.Equal([(TokenType.Punctuation, "#"), (TokenType.Default, "region")], Tokens("#region", "csharp"));
        Assert.Equal([(TokenType.Keyword, "SELECT"), (TokenType.Number, "1"), (TokenType.Comment, "-- one")], Tokens("SELECT 1 --one", "sql"));
        Assert.Equal([(TokenType.Punctuation, "+="), (TokenType.Comment, "// c")], Tokens("+=//c", "go"));
        // A block comment, and a Python triple-quoted string, are each a single Comment token
        // across lines; "\r\n" becomes one NewLine "\n".
        Assert.Equal([(TokenType.Comment, "/* a\nb */"), (TokenType.Default, "x")], Tokens("/* a\nb */ x", "c"));
        Assert.Equal([(TokenType.Comment, "\"\"\"doc\"\"\""), (TokenType.NewLine, "\n"), (TokenType.Keyword, "pass")],
            Tokens("\"\"\"doc\"\"\"\r\npass", "python"));
    }

    [Fact]
    public void Tokenize_ReadsStringsNumbersAndWords()
    {
        // The escaped quote stays inside its string, and "int" is a Type. 0x1F and .5 are Numbers,
        // and "parse" counts as a call despite the space before '('. The unclosed 'open ends at
        // the line break, while the backtick string runs across lines.
        Assert.Equal(
            [
                (TokenType.Keyword, "var"), (TokenType.Default, "s"), (TokenType.Punctuation, "="), (TokenType.String, "\"a\\\"b\""),
                (TokenType.Punctuation, "+"), (TokenType.Type, "int"), (TokenType.Punctuation, "("), (TokenType.Number, "0x1F"),
                (TokenType.Punctuation, ","), (TokenType.Number, ".5"), (TokenType.Punctuation, ")"), (TokenType.Punctuation, "+"),
                (TokenType.Function, "parse"), (TokenType.Punctuation, "("), (TokenType.String, "'open"), (TokenType.NewLine, "\n"),
                (TokenType.String, "`multi\nline`"),
            ],
            Tokens("var s = \"a\\\"b\" + int(0x1F, .5) + parse ('open\n`multi\nline`", "csharp"));
    }

    [Fact]
    public void Tokenize_WrapsALongCommentUnderItsIndent()
    {
        // Tokenize is called directly here, so the leading Whitespace token stays in the
        // comparison.
        var tokens = SyntaxHighlighter.Tokenize("    // one two three four five six seven eight nine ten", "js");

        // The first line's indent is its own Whitespace token. The continuation repeats the indent
        // inside its Comment token, along with the "// " prefix.
        Assert.Equal(
            [
                new("    ", TokenType.Whitespace), new("// one two three four five six seven", TokenType.Comment),
                new("\n", TokenType.NewLine), new("    // eight nine ten", TokenType.Comment),
            ],
            tokens);
    }

    [Fact]
    public void WrapSingleLineComment_NormalisesThePrefixAndKeepsLongWordsWhole()
    {
        // Extra spaces after '#' are cut to one, and text without a known prefix comes back as a
        // single unchanged line.
        Assert.Equal(["# x"], SyntaxHighlighter.WrapSingleLineComment("#   x", ""));
        Assert.Equal(["no prefix here"], SyntaxHighlighter.WrapSingleLineComment("no prefix here", ""));
        var indent = new string(' ', 30);
        var longWord = new string('w', 30);
        // The 30-letter word cannot fit after the 30-space indent, yet it goes on its own line
        // whole. Each continuation gets the indent and the "-- " prefix.
        Assert.Equal(["-- a", indent + "-- " + longWord, indent + "-- b"],
            SyntaxHighlighter.WrapSingleLineComment($"-- a {longWord} b", indent));
    }
}
