/*
 * Pins down MarkdownParser's two passes. Parse splits a model response into prose and code blocks,
 * including a fence that is still streaming. ParseInlines turns prose into typed spans and
 * rewrites LaTeX as plain text. Two helpers turn the results into tuples, so each test checks a
 * whole sequence with one Assert.Equal.
 */
using ScreenAssist.Services;

namespace ScreenAssist.Tests;

public sealed class MarkdownParserTests
{
    /// <summary>
    /// Keeps type, content and language, so a wrong language tag fails the test as surely as wrong
    /// content; a null language means the block has no tag.
    /// </summary>
    private static (ResponseBlockType, string, string?)[] Blocks(string text) =>
        MarkdownParser.Parse(text).Select(b => (b.Type, b.Content, b.Language)).ToArray();

    private static (InlineSpanType, string)[] Spans(string text) =>
        MarkdownParser.ParseInlines(text).Select(s => (s.Type, s.Text)).ToArray();

    [Fact]
    public void Parse_SplitsProseAndFencedCode()
    {
        // The blank line before the closing python fence is trimmed from the content. The untagged
        // fence gets a null language. The (string?) cast on the last tuple gives the collection
        // expression its element type.
        Assert.Equal(
            [
                (ResponseBlockType.TerminalText, "Use this:", null),
                (ResponseBlockType.CodeBlock, "print(1)", "python"),
                (ResponseBlockType.TerminalText, "Then:", null),
                (ResponseBlockType.CodeBlock, "ls", null),
                (ResponseBlockType.TerminalText, "Done.", (string?)null),
            ],
            Blocks("Use this:\n```python\nprint(1)\n\n```\nThen:\n```\nls\n```\nDone."));
    }

    [Fact]
    public void Parse_ShowsAFenceStillStreamingAsACodeBlock()
    {
        // An unclosed fence is still a code block, holding whatever has arrived so far.
        Assert.Equal([(ResponseBlockType.TerminalText, "Try:", null), (ResponseBlockType.CodeBlock, "print(1", "py")],
            Blocks("Try:\n```py\nprint(1"));
        // A fence line alone gives an empty code block that already carries its language.
        Assert.Equal([(ResponseBlockType.CodeBlock, "", "py")], Blocks("```py"));
        // A closed fence, then prose, then an unclosed fence: only the last block is still open.
        Assert.Equal([(ResponseBlockType.CodeBlock, "a", null), (ResponseBlockType.TerminalText, "Next", null), (ResponseBlockType.CodeBlock, "b = 2", "js")],
            Blocks("```\na\n```\nNext\n```js\nb = 2"));
    }

    [Fact]
    public void Parse_TagsBareCodeAndKeepsProseAsText()
    {
        // Unfenced code is detected too. A one-line SQL query is trimmed and tagged "sql", while
        // semicolon-terminated lines become untagged code.
        Assert.Equal([(ResponseBlockType.CodeBlock, "SELECT id FROM users WHERE x = 1", "sql")], Blocks("  SELECT id FROM users WHERE x = 1 "));
        Assert.Equal([(ResponseBlockType.CodeBlock, "x = 1;\ny = 2;\nreturn x + y;", null)], Blocks("x = 1;\ny = 2;\nreturn x + y;"));
        Assert.Equal([(ResponseBlockType.TerminalText, "A deadlock is two threads waiting on each other.", null)],
            Blocks("A deadlock is two threads waiting on each other."));
        Assert.Equal([(ResponseBlockType.TerminalText, "Let me explain how a deadlock happens.", null)],
            Blocks("Let me explain how a deadlock happens."));
        // Input that is only whitespace and line breaks yields no blocks at all.
        Assert.Empty(Blocks(" \n "));
    }

    [Fact]
    public void ParseInlines_TypesHeadersBulletsAndInlineMarkers()
    {
        // Traced: "## **Title**" drops both the hashes and the bold markers. "\r\n" becomes one
        // NewLine "\n", and "- " and an indented "  * " become bullets that keep their indent. The
        // underscores in snake_case stay literal while _it_ turns italic. Asterisks with spaces
        // around them stay normal, "***" gives BoldItalic, and an unclosed "__" still bolds to the
        // end.
        Assert.Equal(
            [
                (InlineSpanType.Header, "Title"), (InlineSpanType.NewLine, "\n"),
                (InlineSpanType.Normal, "• "), (InlineSpanType.Bold, "bold"), (InlineSpanType.Normal, " and "),
                (InlineSpanType.Italic, "it"), (InlineSpanType.Normal, " "), (InlineSpanType.InlineCode, "x"),
                (InlineSpanType.NewLine, "\n"),
                (InlineSpanType.Normal, "  • snake_case "), (InlineSpanType.BoldItalic, "both"), (InlineSpanType.Normal, " a * b "),
                (InlineSpanType.Bold, "open"),
            ],
            Spans("## **Title**\r\n- **bold** and _it_ `x`\n  * snake_case ***both*** a * b __open"));
    }

    [Fact]
    public void ParseInlines_RewritesLatexMathAsPlainText()
    {
        // A lone "$20" is not math. \frac becomes (a)/(b), even when nested. \leq, ^2, _2 and ^T
        // become ≤, ², ₂ and ᵀ, and $$…$$ is unwrapped like $…$. The whole result stays one Normal
        // span.
        Assert.Equal([(InlineSpanType.Normal, "Cost $20, (a)/(b) ≤ x², ((1)/(2))/(c), α·β, v₂ and Aᵀ")],
            Spans(@"Cost $20, $\frac{a}{b} \leq x^2$, \frac{\frac{1}{2}}{c}, $$\alpha\cdot\beta$$, v_2 and $A^T$"));
    }
}
