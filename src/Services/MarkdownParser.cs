/*
 * Turns a markdown reply into display blocks and styled text runs. Parse splits the reply into
 * prose and code blocks on triple-backtick fences, and it copes with text that is still streaming:
 * an opening fence with no closing fence yet becomes a code block holding whatever has arrived.
 * ParseInlines takes a piece of prose, first rewrites LaTeX math into plain Unicode text, then
 * walks it line by line, turning headers, bullets, bold, italic and inline code into typed spans
 * with NewLine spans between lines. Adjacent plain runs are merged as they are added, so
 * neighbouring normal text ends up in a single span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ScreenAssist.Services;

/// <summary>
/// One block of a reply, either prose or code, carrying the fence's language tag or null when the
/// fence named none. Its values cannot change after construction.
/// </summary>
public sealed class ResponseBlockItem
{
    public ResponseBlockType Type { get; }
    public string Content { get; }
    public string? Language { get; }

    public ResponseBlockItem(ResponseBlockType type, string content, string? language = null)
    {
        Type = type;
        Content = content;
        Language = language;
    }
}

/// <summary>
/// A typed run of inline text. Text is settable because AddSpan merges consecutive Normal runs by
/// appending to the last span.
/// </summary>
public sealed class InlineSpanItem
{
    public InlineSpanType Type { get; set; }
    public string Text { get; set; }

    public InlineSpanItem(InlineSpanType type, string text)
    {
        Type = type;
        Text = text;
    }
}

public static class MarkdownParser
{
    /// <summary>
    /// Matches an opening fence, an optional tag made of letters, digits and _ # + . -, optional
    /// spaces or tabs, a required line break, and then the shortest body up to the next fence. A
    /// fence whose tag is followed by other words, or that has no line break, does not match.
    /// </summary>
    private static readonly Regex FencedBlockRegex = new(
        @"```([a-zA-Z0-9_#+.-]*)[ \t]*\r?\n([\s\S]*?)```",
        RegexOptions.Compiled);

    public static List<ResponseBlockItem> Parse(string text)
    {
        var blocks = new List<ResponseBlockItem>();
        // Null, empty or whitespace-only input gives an empty list.
        if (string.IsNullOrWhiteSpace(text)) return blocks;

        var matches = FencedBlockRegex.Matches(text);
        if (matches.Count == 0)
        {
            // Check for an unclosed/partial streaming fence before falling back to prose-only parsing
            var unclosedIdx = text.IndexOf("```", StringComparison.Ordinal);
            // With no complete fence, the first ``` is treated as an opening fence whose content
            // is still arriving. "Try:\n```py\nprint(1" yields prose "Try:" and a code block
            // "print(1" tagged "py". Any text on the fence line after the backticks becomes the
            // tag.
            if (unclosedIdx >= 0)
            {
                var beforeProse = text[..unclosedIdx].Trim();
                if (!string.IsNullOrEmpty(beforeProse))
                {
                    blocks.Add(new ResponseBlockItem(ResponseBlockType.TerminalText, beforeProse));
                }

                var afterFence = text[(unclosedIdx + 3)..];
                var newlineIdx = afterFence.IndexOfAny(new[] { '\r', '\n' });
                if (newlineIdx >= 0)
                {
                    var lang = afterFence[..newlineIdx].Trim();
                    // Only leading line breaks are removed from the partial body. Trailing text is
                    // kept as received, unlike complete blocks, whose trailing breaks are trimmed.
                    var content = afterFence[newlineIdx..].TrimStart('\r', '\n');
                    blocks.Add(new ResponseBlockItem(
                        ResponseBlockType.CodeBlock,
                        content,
                        string.IsNullOrEmpty(lang) ? null : lang));
                }
                else
                {
                    // Fence opened but content hasn't arrived yet — render as empty streaming code block
                    var lang = afterFence.Trim();
                    // For a reply ending in "```py" the tag is "py" and the body is empty, so the
                    // code block can appear before any code arrives.
                    blocks.Add(new ResponseBlockItem(
                        ResponseBlockType.CodeBlock,
                        string.Empty,
                        string.IsNullOrEmpty(lang) ? null : lang));
                }

                return blocks;
            }

            // Also detect unfenced pure code dumps (for robustness)
            if (LooksLikePureCode(text))
            {
                // Reached only when the reply contains no backticks. A reply that looks like bare
                // code is shown as one trimmed code block, with a tag that may be null.
                var guessedLang = GuessLanguageFromCode(text);
                blocks.Add(new ResponseBlockItem(ResponseBlockType.CodeBlock, text.Trim(), guessedLang));
                return blocks;
            }

            blocks.Add(new ResponseBlockItem(ResponseBlockType.TerminalText, text.Trim()));
            return blocks;
        }

        var lastIndex = 0;
        // Complete fences are visited in order. Text between the end of the previous fence and
        // this match becomes a trimmed prose block, and is dropped if blank.
        foreach (var match in matches.Cast<Match>())
        {
            if (match.Index > lastIndex)
            {
                var before = text[lastIndex..match.Index].Trim();
                if (!string.IsNullOrEmpty(before))
                {
                    blocks.Add(new ResponseBlockItem(ResponseBlockType.TerminalText, before));
                }
            }

            var lang = match.Groups[1].Value.Trim();
            var content = match.Groups[2].Value;
            
            // Remove trailing line breaks from the code block content
            content = content.TrimEnd('\r', '\n');

            blocks.Add(new ResponseBlockItem(
                ResponseBlockType.CodeBlock,
                content,
                string.IsNullOrEmpty(lang) ? null : lang));

            // The next prose slice starts just past the closing backticks.
            lastIndex = match.Index + match.Length;
        }

        if (lastIndex < text.Length)
        {
            var afterMatches = text[lastIndex..];
            // Text after the last complete fence gets the same streaming treatment as a reply with
            // no complete fence: a further ``` opens a partial code block, and otherwise the rest
            // becomes prose.
            var unclosedInMatches = afterMatches.IndexOf("```", StringComparison.Ordinal);
            if (unclosedInMatches >= 0)
            {
                var proseBefore = afterMatches[..unclosedInMatches].Trim();
                if (!string.IsNullOrEmpty(proseBefore))
                {
                    blocks.Add(new ResponseBlockItem(ResponseBlockType.TerminalText, proseBefore));
                }

                var afterFence = afterMatches[(unclosedInMatches + 3)..];
                var newlineIdx = afterFence.IndexOfAny(new[] { '\r', '\n' });
                if (newlineIdx >= 0)
                {
                    var lang = afterFence[..newlineIdx].Trim();
                    var content = afterFence[newlineIdx..].TrimStart('\r', '\n');
                    blocks.Add(new ResponseBlockItem(
                        ResponseBlockType.CodeBlock,
                        content,
                        string.IsNullOrEmpty(lang) ? null : lang));
                }
                else
                {
                    var lang = afterFence.Trim();
                    blocks.Add(new ResponseBlockItem(
                        ResponseBlockType.CodeBlock,
                        string.Empty,
                        string.IsNullOrEmpty(lang) ? null : lang));
                }
            }
            else
            {
                var after = afterMatches.Trim();
                if (!string.IsNullOrEmpty(after))
                {
                    blocks.Add(new ResponseBlockItem(ResponseBlockType.TerminalText, after));
                }
            }
        }

        return blocks;
    }

    /// <summary>
    /// Strips LaTeX math delimiters ($...$, $$...$$, \[...\], \(...\)) and converts
    /// common math commands to Unicode equivalents so formulas are readable without LaTeX.
    /// </summary>
    private static string StripMathDelimiters(string text)
    {
        // Remove display/inline math delimiters
        var result = text
            .Replace("$$", string.Empty, StringComparison.Ordinal)
            .Replace("\\[", string.Empty, StringComparison.Ordinal)
            .Replace("\\]", string.Empty, StringComparison.Ordinal)
            .Replace("\\(", string.Empty, StringComparison.Ordinal)
            .Replace("\\)", string.Empty, StringComparison.Ordinal);

        // Strip single-$ delimiters that wrap actual LaTeX math:
        // the span must contain a backslash command (\frac, \log) or one of =, _, ^.
        // This preserves literal currency values such as $20, and a $ followed by a digit never
        // closes a span, so "$20 x 12 = $240" keeps both prices.
        result = Regex.Replace(result, @"\$(?=[^$\r\n]*(?:\\[A-Za-z]|[=_^]))([^$\r\n]+)\$(?!\d)", "$1");

        // Robustly strip single-$ delimiters wrapping inline math expressions containing parentheses
        // (e.g. $ \log_a(xy)=\log_a(x)+\log_a(y) $)
        result = Regex.Replace(result, @"\$([^$\r\n]*\([^$\r\n]*\)[^$\r\n]*)\$(?!\d)", "$1");

        // Strip single-$ delimiters wrapping single-letter variables with optional subscripts/superscripts
        // (e.g. $x^2$, $e_i$) so they render as plain text.
        result = Regex.Replace(result, @"\$([A-Za-z](?:[_^][A-Za-z0-9{}]+)?)\$", "$1");

        // Convert common LaTeX commands to Unicode
        result = result
            .Replace("\\infty", "∞", StringComparison.Ordinal)
            .Replace("\\sigma", "σ", StringComparison.Ordinal)
            .Replace("\\alpha", "α", StringComparison.Ordinal)
            .Replace("\\beta", "β", StringComparison.Ordinal)
            .Replace("\\lambda", "λ", StringComparison.Ordinal)
            .Replace("\\mu", "μ", StringComparison.Ordinal)
            .Replace("\\theta", "θ", StringComparison.Ordinal)
            .Replace("\\varepsilon", "ε", StringComparison.Ordinal)
            .Replace("\\epsilon", "ε", StringComparison.Ordinal)
            .Replace("\\gamma", "γ", StringComparison.Ordinal)
            .Replace("\\delta", "δ", StringComparison.Ordinal)
            .Replace("\\pi", "π", StringComparison.Ordinal)
            .Replace("\\dots", "…", StringComparison.Ordinal)
            .Replace("\\cdots", "…", StringComparison.Ordinal)
            .Replace("\\cdot", "·", StringComparison.Ordinal)
            .Replace("\\times", "×", StringComparison.Ordinal)
            .Replace("\\leq", "≤", StringComparison.Ordinal)
            .Replace("\\geq", "≥", StringComparison.Ordinal)
            .Replace("\\rightarrow", "→", StringComparison.Ordinal)
            .Replace("\\left", string.Empty, StringComparison.Ordinal)
            .Replace("\\right", string.Empty, StringComparison.Ordinal);

        // Convert \frac{a}{b} → (a)/(b) iteratively for unlimited nesting depth
        string prev;
        // The loop also handles a fraction nested in the numerator. \frac{\frac{a}{b}}{c} first
        // becomes (\frac{a}{b})/(c), and the next pass turns that into ((a)/(b))/(c).
        do
        {
            prev = result;
            // Matches a \frac whose numerator and denominator may each hold one level of braces,
            // such as \frac{x^{2}}{y}. The loop repeats until a pass changes nothing.
            // \frac{1}{\frac{a}{b}} becomes (1)/(\frac{a}{b}) on the first pass and (1)/((a)/(b))
            // on the second.
            result = Regex.Replace(result, @"\\frac\{((?:[^{}]|\{[^{}]*\})*)\}\{((?:[^{}]|\{[^{}]*\})*)\}", "($1)/($2)");
        }
        while (!string.Equals(prev, result, StringComparison.Ordinal));

        // Convert ^{...} → ^(...)
        result = Regex.Replace(result, @"\^\{([^{}]*)\}", "^($1)");

        // Convert \text{...} → inner text
        result = Regex.Replace(result, @"\\text\{([^{}]*)\}", "$1");

        // Remove any remaining unpaired braces
        result = result.Replace("{", string.Empty, StringComparison.Ordinal)
                        .Replace("}", string.Empty, StringComparison.Ordinal);

        // Unicode subscripts and superscripts (_1 → ₁, ^2 → ², ^T → ᵀ)
        result = ConvertSimpleSubscriptsAndSuperscripts(result);

        // Order matters throughout. $$ is removed before the single-$ patterns run, and
        // \rightarrow and \cdots are replaced before \right and \cdot, which they contain. By this
        // point x^{2} has become x^(2), which the digit-only superscript pattern leaves unchanged,
        // while x^2 becomes x².
        return result;
    }

    /// <summary>
    /// Converts simple _ and ^ suffixes to Unicode subscript/superscript characters.
    /// Handles: _0.._9 subscripts, ^0.._9 superscripts, ^T → ᵀ, ^n → ⁿ.
    /// </summary>
    private static string ConvertSimpleSubscriptsAndSuperscripts(string text)
    {
        // Each digit after _ indexes the subscript string by its offset from '0', so x_12 becomes
        // x₁₂. This runs over all prose, not only math, so v_2 in ordinary text also becomes v₂.
        text = Regex.Replace(text, @"_([0-9]+)", m =>
            string.Concat(m.Groups[1].Value.Select(c => "₀₁₂₃₄₅₆₇₈₉"[c - '0'])));

        // A superscript is produced only when digits directly follow ^, so ^(2) is left as is.
        text = Regex.Replace(text, @"\^([0-9]+)", m =>
            string.Concat(m.Groups[1].Value.Select(c => "⁰¹²³⁴⁵⁶⁷⁸⁹"[c - '0'])));

        // These are plain substring replacements, and both upper-case and lower-case t map to the
        // transpose mark.
        text = text.Replace("^T", "ᵀ", StringComparison.Ordinal)
                    .Replace("^t", "ᵀ", StringComparison.Ordinal)
                    .Replace("^n", "ⁿ", StringComparison.Ordinal);

        return text;
    }

    public static List<InlineSpanItem> ParseInlines(string text)
    {
        var spans = new List<InlineSpanItem>();
        if (string.IsNullOrEmpty(text)) return spans;

        // Clean LaTeX wrapper markup before parsing and rendering
        text = StripMathDelimiters(text);

        // Split text by line boundaries to independently handle markdown headers (#) and list bullets (-)
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        // Math is rewritten over the whole text before the split, so text inside backticks also
        // has its $ delimiters and LaTeX commands converted. Line endings are normalised to LF
        // first, so CRLF input leaves no stray CR characters.
        for (int lineIdx = 0; lineIdx < lines.Length; lineIdx++)
        {
            var originalLine = lines[lineIdx];
            // Headers are recognised after leading whitespace, but the bullet tests below use the
            // untrimmed line.
            var trimmedLine = originalLine.TrimStart();

            // 1. Process Markdown Headers (# Header, ## Header, ### Header)
            if (trimmedLine.StartsWith("# ") || trimmedLine.StartsWith("## ") ||
                trimmedLine.StartsWith("### ") || trimmedLine.StartsWith("#### "))
            {
                // Strip leading hashes
                var headerText = trimmedLine.TrimStart('#').Trim();
                
                // Strip inner bold markers (**) if present in header text
                if (headerText.StartsWith("**") && headerText.EndsWith("**") && headerText.Length >= 4)
                {
                    // Header bold markers are removed only when ** wraps the whole header. The
                    // earlier TrimStart removes every leading #, so "## Title" and "#### Title"
                    // both give "Title".
                    headerText = headerText[2..^2];
                }

                // A header becomes a single span without inline parsing, so any other markers
                // inside it stay as literal characters.
                AddSpan(spans, InlineSpanType.Header, headerText);
            }
            else
            {
                // 2. Standard line formatting with inline containers (**bold**, *italics*, `code`, plus bullet lines)
                // Normalize bullet prefix e.g., "- item" or "* item" into clean "• item" UI marker
                if (originalLine.StartsWith("- ") || originalLine.StartsWith("* "))
                {
                    // Only "- " or "* " at column 0, or the same after exactly two spaces, count
                    // as bullets. They are emitted as a • marker run ahead of the item text.
                    // Deeper indents are parsed as ordinary text.
                    AddSpan(spans, InlineSpanType.Normal, "• ");
                    originalLine = originalLine[2..];
                }
                else if (originalLine.StartsWith("  - ") || originalLine.StartsWith("  * "))
                {
                    AddSpan(spans, InlineSpanType.Normal, "  • ");
                    originalLine = originalLine[4..];
                }

                ParseLineInlines(originalLine, spans);
            }

            // 3. Inject newline marker between lines to restore hard-breaks and paragraph sections
            if (lineIdx < lines.Length - 1)
            {
                // A NewLine span goes between lines but never after the last one. Input "a\n"
                // splits into "a" and "", so it still ends with a NewLine span.
                spans.Add(new InlineSpanItem(InlineSpanType.NewLine, "\n"));
            }
        }

        return spans;
    }

    private static void ParseLineInlines(string line, List<InlineSpanItem> spans)
    {
        if (string.IsNullOrEmpty(line)) return;

        // Scans left to right with i only moving forward. Markers are tried as ***, then ** or __,
        // then backtick, then a single * or _, so longer markers take priority over their
        // prefixes.
        int i = 0;
        int len = line.Length;

        while (i < len)
        {
            // 1. Check for bold-italic marker (***text***)
            if (i + 2 < len && line[i] == '*' && line[i + 1] == '*' && line[i + 2] == '*')
            {
                var startClose = i + 3;
                var close = line.IndexOf("***", startClose, StringComparison.Ordinal);
                if (close >= 0)
                {
                    var bItalicText = line[startClose..close];
                    AddSpan(spans, InlineSpanType.BoldItalic, bItalicText);
                    i = close + 3;
                    continue;
                }
                else
                {
                    // A marker with no closing partner styles the rest of the line, which keeps
                    // partially streamed text formatted before its closing marker arrives.
                    var bItalicText = line[startClose..];
                    AddSpan(spans, InlineSpanType.BoldItalic, bItalicText);
                    i = len;
                    continue;
                }
            }

            // 2. Check for bold marker (**text**) or (__text__)
            if ((i + 1 < len && line[i] == '*' && line[i + 1] == '*') ||
                (i + 1 < len && line[i] == '_' && line[i + 1] == '_'))
            {
                // The opener decides the closer, so ** closes only on ** and __ only on __.
                var boldToken = line.Substring(i, 2);
                var startClose = i + 2;
                var close = line.IndexOf(boldToken, startClose, StringComparison.Ordinal);
                if (close >= 0)
                {
                    var boldText = line[startClose..close];
                    AddSpan(spans, InlineSpanType.Bold, boldText);
                    i = close + 2;
                    continue;
                }
                else
                {
                    var boldText = line[startClose..];
                    AddSpan(spans, InlineSpanType.Bold, boldText);
                    i = len;
                    continue;
                }
            }

            // 3. Check for inline code marker (`code`)
            if (line[i] == '`')
            {
                var startClose = i + 1;
                var close = line.IndexOf('`', startClose);
                if (close >= 0)
                {
                    // Text between backticks is taken verbatim, with no further marker parsing
                    // inside.
                    var codeText = line[startClose..close];
                    AddSpan(spans, InlineSpanType.InlineCode, codeText);
                    i = close + 1;
                    continue;
                }
                else
                {
                    var codeText = line[startClose..];
                    AddSpan(spans, InlineSpanType.InlineCode, codeText);
                    i = len;
                    continue;
                }
            }

            // 4. Check for italic marker (*text* or _text_)
            if (line[i] == '*' || line[i] == '_')
            {
                var marker = line[i];

                // Opening marker must be followed by non-whitespace
                bool isOpenValid = (i + 1 < len && !char.IsWhiteSpace(line[i + 1]));
                // Word-boundary safety for underscore
                if (marker == '_')
                    isOpenValid = isOpenValid && (i == 0 || char.IsWhiteSpace(line[i - 1]));

                // An opener must be followed by a non-space character, and _ must also start the
                // line or follow whitespace. So "*a*" becomes italic "a", "* a" fails, and the _
                // in "snake_case" stays plain text.
                if (isOpenValid)
                {
                    var startClose = i + 1;
                    var close = line.IndexOf(marker, startClose);
                    // Check close marker is not preceded by whitespace
                    if (close >= 0 && !char.IsWhiteSpace(line[close - 1]))
                    {
                        // Check if close is part of double marker
                        if (!(close + 1 < len && line[close + 1] == marker))
                        {
                            // A closer followed by the same marker is rejected, so in "*a**" the
                            // italic does not close on the first of the pair and the text falls
                            // through as plain.
                            var italicText = line[startClose..close];
                            AddSpan(spans, InlineSpanType.Italic, italicText);
                            i = close + 1;
                            continue;
                        }
                    }
                }
            }

            // 5. Plain text — accumulate until the next inline marker character
            var nextMarker = len;
            // The search for the next marker starts one past i, so a marker that failed every test
            // above is emitted as text and the loop always advances. In "a * b", "* b" becomes one
            // plain chunk.
            for (int j = i + 1; j < len; j++)
            {
                var c = line[j];
                if (c == '`' || c == '*' || c == '_') { nextMarker = j; break; }
            }
            var chunk = line.Substring(i, nextMarker - i);
            AddSpan(spans, InlineSpanType.Normal, chunk);
            i = nextMarker;
        }
    }

    private static void AddSpan(List<InlineSpanItem> spans, InlineSpanType type, string text)
    {
        // Empty text is dropped, so an empty pair such as `` adds no span.
        if (string.IsNullOrEmpty(text)) return;

        // Merge with last span if same type (only for Normal type)
        if (spans.Count > 0)
        {
            var last = spans[^1];
            // Only Normal runs merge. Two adjacent Bold or Italic spans stay separate.
            if (last.Type == type && type == InlineSpanType.Normal)
            {
                last.Text += text;
                return;
            }
        }

        spans.Add(new InlineSpanItem(type, text));
    }

    private static bool LooksLikePureCode(string text)
    {
        var trimmed = text.Trim();
        // Text under 15 characters after trimming is never treated as code.
        if (trimmed.Length < 15) return false;

        var lines = trimmed.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return false;

        // Common language keywords
        var codeStarters = new[]
        {
            "public class ", "private class ", "internal class ", "class ",
            "public static ", "private static ", "def ", "function ", "func ",
            "using System", "#include ", "import ", "from ", "package ", "namespace ",
            "fn ", "val ", "var ", "const ", "let ", "SELECT ", "INSERT INTO ",
            "UPDATE ", "CREATE TABLE "
        };

        var firstLine = lines[0].Trim();
        foreach (var start in codeStarters)
        {
            // A first line that starts with any of the starters, in the same case, decides
            // immediately, as with "SELECT id FROM t" or "let x = 1"; prose such as "Let me
            // explain" is not code.
            if (firstLine.StartsWith(start, StringComparison.Ordinal))
                return true;
        }

        // Check code line endings (semicolon, braces, colon for Python)
        int codeLineCount = 0;
        foreach (var l in lines)
        {
            var t = l.Trim();
            if (t.EndsWith(";") || t.EndsWith("{") || t.EndsWith("}") || t.EndsWith("):"))
                codeLineCount++;
        }

        // Needs at least two code-like lines and at least a third of the non-empty lines, using
        // integer division. With 7 lines, 7 / 3 = 2, so two qualifying lines are enough.
        return codeLineCount >= 2 && codeLineCount >= lines.Length / 3;
    }

    private static string? GuessLanguageFromCode(string code)
    {
        var t = code.Trim();
        // The checks run in this order and the first hit wins. Because && binds tighter than ||,
        // "import " counts for Python only when "import React" is absent, and "FROM " counts for
        // SQL only together with "WHERE ". C# is tested before JavaScript, so code with both
        // "public class " and "=>" is tagged csharp.
        if (t.Contains("def ") || t.Contains("import ") && !t.Contains("import React") || t.Contains("elif "))
            return "python";
        if (t.Contains("public class ") || t.Contains("namespace ") || t.Contains("using System"))
            return "csharp";
        if (t.Contains("const ") || t.Contains("let ") || t.Contains("function ") || t.Contains("=>"))
            return "javascript";
        if (t.Contains("SELECT ") || t.Contains("FROM ") && t.Contains("WHERE "))
            return "sql";
        if (t.Contains("func ") && t.Contains("package "))
            return "go";
        if (t.Contains("fn ") && t.Contains("let mut "))
            return "rust";
        // No rule matched, so Parse builds the code block with no language.
        return null;
    }
}
