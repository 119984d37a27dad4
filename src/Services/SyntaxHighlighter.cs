/*
 * Maps a language hint to display metadata and turns code text into coloured WPF runs. A caller
 * resolves the hint with GetLanguageMeta to get the label, then Tokenize walks the code once from
 * left to right. At each position it tries newline, whitespace, comments, strings, numbers, words
 * and punctuation in a fixed order, and the resolved language key only changes how '#', '--' and
 * '$' are handled. WrapSingleLineComment splits long single-line comments into several comment
 * tokens joined by newline tokens. Each token then goes through CreateRun, which picks one of the
 * shared frozen brushes plus a font weight or style.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Documents;
using System.Windows.Media;

namespace ScreenAssist.Services
{
    /// <summary>A single lexical token produced by the highlighter.</summary>
    public readonly record struct SyntaxToken(string Text, TokenType Type);

    /// <summary>Language metadata for label display and syntax highlighting.</summary>
    public sealed record LanguageMeta(
        string Key,           // canonical key, e.g. "csharp"
        string DisplayName,   // shown in UI, e.g. "C#"
        Color AccentColor,    // label background wash color
        Color DotColor        // colored dot in the label
    );

    /// <summary>
    /// Zero-dependency language-agnostic syntax highlighter.
    /// Uses a hand-written finite-state tokenizer — no libraries beyond BCL + WPF.
    /// Token types map to a colour palette modelled after the VS Code Dark+ theme.
    /// </summary>
    public static class SyntaxHighlighter
    {
        // ── Token colours — modelled after VS Code Dark+ theme ────────────
        private static SolidColorBrush CreateBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Freezing makes the brush immutable, so one instance can be shared by every run and
            // used from any thread; an unfrozen brush belongs to the thread that created it.
            brush.Freeze();
            return brush;
        }

        // ── Canonical language metadata database ───────────────────────────
        private static readonly Dictionary<string, LanguageMeta> KnownLanguages =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["python"]     = new("python",     "PYTHON",     Color.FromRgb(75,139,190),  Color.FromRgb(48,105,152)),
                ["py"]         = new("python",     "PYTHON",     Color.FromRgb(75,139,190),  Color.FromRgb(48,105,152)),
                ["csharp"]     = new("csharp",     "C#",         Color.FromRgb(161,116,220), Color.FromRgb(155,73,147)),
                ["cs"]         = new("csharp",     "C#",         Color.FromRgb(161,116,220), Color.FromRgb(155,73,147)),
                ["dotnet"]     = new("csharp",     "C# .NET",    Color.FromRgb(161,116,220), Color.FromRgb(155,73,147)),
                ["typescript"] = new("typescript", "TYPESCRIPT", Color.FromRgb(49,120,198),  Color.FromRgb(35,90,151)),
                ["ts"]         = new("typescript", "TYPESCRIPT", Color.FromRgb(49,120,198),  Color.FromRgb(35,90,151)),
                ["tsx"]        = new("typescript", "TSX",        Color.FromRgb(49,120,198),  Color.FromRgb(35,90,151)),
                ["javascript"] = new("javascript", "JAVASCRIPT", Color.FromRgb(247,223,30),  Color.FromRgb(222,197,0)),
                ["js"]         = new("javascript", "JAVASCRIPT", Color.FromRgb(247,223,30),  Color.FromRgb(222,197,0)),
                ["jsx"]        = new("javascript", "JSX",        Color.FromRgb(247,223,30),  Color.FromRgb(222,197,0)),
                ["cpp"]        = new("cpp",        "C++",        Color.FromRgb(243,75,125),  Color.FromRgb(0,89,156)),
                ["c++"]        = new("cpp",        "C++",        Color.FromRgb(243,75,125),  Color.FromRgb(0,89,156)),
                ["c"]          = new("c",          "C",          Color.FromRgb(85,85,85),    Color.FromRgb(168,185,204)),
                ["java"]       = new("java",       "JAVA",       Color.FromRgb(231,111,0),   Color.FromRgb(176,114,25)),
                ["kotlin"]     = new("kotlin",     "KOTLIN",     Color.FromRgb(169,123,255), Color.FromRgb(127,82,255)),
                ["kt"]         = new("kotlin",     "KOTLIN",     Color.FromRgb(169,123,255), Color.FromRgb(127,82,255)),
                ["go"]         = new("go",         "GO",         Color.FromRgb(0,173,216),   Color.FromRgb(0,125,156)),
                ["golang"]     = new("go",         "GO",         Color.FromRgb(0,173,216),   Color.FromRgb(0,125,156)),
                ["rust"]       = new("rust",       "RUST",       Color.FromRgb(222,165,132), Color.FromRgb(206,65,43)),
                ["rs"]         = new("rust",       "RUST",       Color.FromRgb(222,165,132), Color.FromRgb(206,65,43)),
                ["sql"]        = new("sql",        "SQL",        Color.FromRgb(227,140,0),   Color.FromRgb(250,137,0)),
                ["bash"]       = new("bash",       "BASH",       Color.FromRgb(137,224,81),  Color.FromRgb(78,170,37)),
                ["sh"]         = new("bash",       "SHELL",      Color.FromRgb(137,224,81),  Color.FromRgb(78,170,37)),
                ["shell"]      = new("bash",       "SHELL",      Color.FromRgb(137,224,81),  Color.FromRgb(78,170,37)),
                ["powershell"] = new("powershell", "POWERSHELL", Color.FromRgb(83,145,254),  Color.FromRgb(1,36,86)),
                ["ps1"]        = new("powershell", "POWERSHELL", Color.FromRgb(83,145,254),  Color.FromRgb(1,36,86)),
                ["json"]       = new("json",       "JSON",       Color.FromRgb(88,166,255),  Color.FromRgb(133,232,157)),
                ["yaml"]       = new("yaml",       "YAML",       Color.FromRgb(203,23,30),   Color.FromRgb(203,36,49)),
                ["yml"]        = new("yaml",       "YAML",       Color.FromRgb(203,23,30),   Color.FromRgb(203,36,49)),
                ["html"]       = new("html",       "HTML",       Color.FromRgb(227,79,38),   Color.FromRgb(228,77,38)),
                ["css"]        = new("css",        "CSS",        Color.FromRgb(21,114,182),  Color.FromRgb(38,77,228)),
                ["markdown"]   = new("markdown",   "MARKDOWN",   Color.FromRgb(142,142,147), Color.FromRgb(8,63,169)),
                ["md"]         = new("markdown",   "MARKDOWN",   Color.FromRgb(142,142,147), Color.FromRgb(8,63,169)),
            };

        /// <summary>
        /// Returned only for a null, empty or blank hint. Unknown non-empty hints get a new entry
        /// built from the hint itself, in these same two colours.
        /// </summary>
        private static readonly LanguageMeta DefaultLanguage = new("code", "CODE",
            Color.FromRgb(88, 166, 255), Color.FromRgb(0, 122, 255));

        // VS Code Dark+ theme — exact hex values
        public static readonly SolidColorBrush KeywordBrush     = CreateBrush(86, 156, 214);  // #569CD6
        public static readonly SolidColorBrush TypeBrush        = CreateBrush(78, 201, 176);  // #4EC9B0
        public static readonly SolidColorBrush StringBrush      = CreateBrush(206, 145, 120); // #CE9178
        public static readonly SolidColorBrush CommentBrush     = CreateBrush(106, 153, 85);  // #6A9955
        public static readonly SolidColorBrush NumberBrush      = CreateBrush(181, 206, 168); // #B5CEA8
        public static readonly SolidColorBrush FunctionBrush    = CreateBrush(220, 220, 170); // #DCDCAA
        public static readonly SolidColorBrush PunctuationBrush = CreateBrush(212, 212, 212); // #D4D4D4
        /// <summary>
        /// CreateRun uses DefaultBrush for both plain identifiers and whitespace tokens.
        /// </summary>
        public static readonly SolidColorBrush DefaultBrush     = CreateBrush(229, 229, 234); // #E5E5EA

        // ── Universal keyword set covering multiple languages ──────────────
        private static readonly HashSet<string> UniversalKeywords = new(StringComparer.Ordinal)
        {
            // Programming keywords
            "if","else","elif","switch","case","default","for","foreach","while","do",
            "return","break","continue","goto","yield","throw","try","catch","finally","except",
            "raise","class","struct","interface","enum","record","type","func","fn","function",
            "def","public","private","protected","internal","static","readonly","const","let","var",
            "val","async","await","import","from","export","using","namespace","package","extern",
            "new","delete","is","as","in","not","and","or","typeof","sizeof","instanceof",
            "null","nil","true","false","None","True","False","undefined","NaN",
            "this","self","base","super","with","pass","assert","lambda","global","nonlocal",
            "defer","go","chan","select","match","impl","trait","mut",
            // SQL
            "SELECT","FROM","WHERE","JOIN","INNER","LEFT","RIGHT","ON","GROUP","BY",
            "HAVING","ORDER","INSERT","INTO","VALUES","UPDATE","SET","DELETE","CREATE",
            "ALTER","DROP","TABLE","VIEW","LIMIT","OFFSET","UNION","ALL","DISTINCT",
            "AS","AND","OR","NOT","IN","EXISTS","BETWEEN","LIKE","IS","NULL"
        };

        /// <summary>
        /// Both sets compare ordinally, so case matters: "SELECT" and "select" are keywords (the
        /// latter through the general entries), but "Where" is not. Tokenize checks keywords before
        /// types, so a word listed in both would be shown as a keyword.
        /// </summary>
        private static readonly HashSet<string> UniversalTypes = new(StringComparer.Ordinal)
        {
            "int","float","double","string","bool","boolean","char","byte","long","short",
            "uint","ulong","ushort","sbyte","decimal","object","void","any","never","unknown",
            "list","dict","set","tuple","str","bytes","int32","int64","float32","float64",
            "i8","i16","i32","i64","i128","u8","u16","u32","u64","u128","usize","isize",
            "f32","f64","List","Dictionary","Map","Set","Tuple","Array","Task","Action",
            "Func","Promise","Vector","Option","Result"
        };

        // ── Language metadata lookup ───────────────────────────────────────

        public static LanguageMeta GetLanguageMeta(string? langHint)
        {
            // A null or blank hint skips all lookups and yields the generic "CODE" label.
            if (string.IsNullOrWhiteSpace(langHint)) return DefaultLanguage;
            // Trimming matters because the table keys contain no spaces. Lowercasing also fixes
            // the casing of the key used in the fallback below, since the dictionary lookup itself
            // already ignores case.
            var key = langHint.Trim().ToLowerInvariant();
            if (KnownLanguages.TryGetValue(key, out var meta)) return meta;
            // The second attempt drops a trailing run of digits and dots, so "python3" and
            // "python3.11" resolve to "python" and "html5" to "html"; "c++" is unchanged because
            // it ends in '+'.
            var unversionedKey = Regex.Replace(key, @"[0-9.]+$", "");
            if (KnownLanguages.TryGetValue(unversionedKey, out meta)) return meta;
            // Unmatched hints still get a label: "es6" (stripped to "es", which is not known
            // either) comes back with key "es6" and display "ES6" in the default colours. Its key
            // is never one of the special keys, so Tokenize applies only the generic rules to such
            // code.
            return new LanguageMeta(key, key.ToUpperInvariant(),
                DefaultLanguage.AccentColor, DefaultLanguage.DotColor);
        }

        // ── Universal Tokenizer ────────────────────────────────────────────

        /// <summary>
        /// Tokenizes source code using a language-agnostic finite-state scanner.
        /// Handles strings, comments, keywords, types, and numbers universally.
        /// </summary>
        public static List<SyntaxToken> Tokenize(string code, string language)
        {
            // Empty or null code gives an empty list rather than null.
            var tokens = new List<SyntaxToken>();
            if (string.IsNullOrEmpty(code)) return tokens;

            // Only the canonical key is used, so aliases such as "py" or "sh" switch on the same
            // comment and '$' rules as "python" or "bash".
            var langKey = GetLanguageMeta(language).Key;
            int n = code.Length;
            int i = 0;

            // Each branch below either consumes at least one character and continues, or falls
            // through to the next. Their order settles overlaps: "//" becomes a comment before it
            // could be punctuation, and three quotes become a comment before they could be a
            // string.
            while (i < n)
            {
                char c = code[i];

                // 1. Newlines
                if (c == '\r' || c == '\n')
                {
                    // A "\r\n" pair is consumed as one break, and every break form, including a
                    // lone '\r', becomes a single "\n" token, so line endings are normalised in
                    // the output.
                    if (c == '\r' && i + 1 < n && code[i + 1] == '\n') i += 2;
                    else i++;
                    tokens.Add(new(Text: "\n", Type: TokenType.NewLine));
                    continue;
                }

                // 2. Whitespace (excluding newlines)
                if (c == ' ' || c == '\t')
                {
                    int start = i;
                    while (i < n && (code[i] == ' ' || code[i] == '\t')) i++;
                    // Tabs are expanded to four spaces in the token text, so both the displayed
                    // indentation and the indent measured for comment wrapping count a tab as four
                    // columns.
                    string ws = code[start..i].Replace("\t", "    ");
                    tokens.Add(new(Text: ws, Type: TokenType.Whitespace));
                    continue;
                }

                // 3. Single-line comments
                bool isLineComment = (c == '/' && i + 1 < n && code[i + 1] == '/')
                                  || (c == '#' && (langKey == "python" || langKey == "bash" || langKey == "powershell" || langKey == "yaml"))
                                  || (c == '-' && i + 1 < n && code[i + 1] == '-' && langKey == "sql");
                // '#' starts a comment only for the listed keys and otherwise falls through to
                // punctuation; '--' is a comment only for SQL.
                if (isLineComment)
                {
                    int start = i;
                    while (i < n && code[i] != '\n' && code[i] != '\r') i++;
                    string rawComment = code[start..i];
                    // The whitespace token just before the comment, if any, is its indentation.
                    // Wrapped continuation lines repeat it so they line up; the first line needs
                    // no indent because that whitespace token was already emitted.
                    string indent = tokens.Count > 0 && tokens[^1].Type == TokenType.Whitespace ? tokens[^1].Text : string.Empty;
                    // The comment text is rewritten, not copied: the prefix gets exactly one
                    // following space and words are joined by single spaces, so "//x" is shown as
                    // "// x".
                    var wrappedLines = WrapSingleLineComment(rawComment, indent, 45);
                    for (int k = 0; k < wrappedLines.Count; k++)
                    {
                        // A newline token goes between pieces but never before the first, so a
                        // comment that fits yields exactly one comment token.
                        if (k > 0)
                        {
                            tokens.Add(new(Text: "\n", Type: TokenType.NewLine));
                        }
                        tokens.Add(new(Text: wrappedLines[k], Type: TokenType.Comment));
                    }
                    continue;
                }

                // 4. Multi-line comments (/* ... */ and """ ... """)
                if (c == '/' && i + 1 < n && code[i + 1] == '*')
                {
                    int start = i;
                    i += 2;
                    // The closing '*' must follow the opening one, so "/*/" does not end there.
                    while (i < n && !(i - 2 > start && code[i - 1] == '*' && code[i] == '/')) i++;
                    // Steps past the closing '/' only when one was found, which keeps i within n
                    // for the slice.
                    if (i < n) i++;
                    tokens.Add(new(Text: code[start..i], Type: TokenType.Comment));
                    continue;
                }
                // Python-style triple-quoted strings are shown as comments
                if (c == '"' && i + 2 < n && code[i + 1] == '"' && code[i + 2] == '"')
                {
                    int start = i;
                    i += 3;
                    while (i + 2 < n && !(code[i] == '"' && code[i + 1] == '"' && code[i + 2] == '"')) i++;
                    // Without a closing triple quote, the rest of the code becomes one comment
                    // token.
                    if (i + 2 < n) i += 3; else i = n;
                    tokens.Add(new(Text: code[start..i], Type: TokenType.Comment));
                    continue;
                }

                // 5. Strings
                if (c == '"' || c == '\'' || c == '`')
                {
                    char quote = c;
                    int start = i;
                    i++;
                    // A backslash makes the next character literal, so "a\"b" stays one string.
                    // The flag is cleared after one character, so in "\\" the second backslash
                    // does not escape the closing quote that follows.
                    bool escaped = false;
                    // Single- and double-quoted strings end at an unescaped matching quote or, if
                    // unclosed, just before the line break, which is left for the newline branch.
                    // Backtick strings run across lines, and any string still open at the end of
                    // the code ends there.
                    while (i < n)
                    {
                        char sc = code[i];
                        if (escaped) { escaped = false; }
                        else if (sc == '\\') { escaped = true; }
                        else if (sc == quote) { i++; break; }
                        else if (sc == '\n' || sc == '\r') { if (quote != '`') break; }
                        i++;
                    }
                    tokens.Add(new(Text: code[start..i], Type: TokenType.String));
                    continue;
                }

                // 6. Numbers
                if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(code[i + 1])))
                {
                    // A number starts with a digit, or with a dot followed by a digit such as
                    // ".5".
                    int start = i;
                    // After the first character, letters, digits, dots and underscores are all
                    // absorbed, so "0x1F", "1_000", "3.14f" and "2.5e10" are each one token.
                    // "1e-5" splits at the '-' into a number, a punctuation token and another
                    // number.
                    i++;
                    while (i < n && (char.IsLetterOrDigit(code[i]) || code[i] == '.' || code[i] == '_')) i++;
                    tokens.Add(new(Text: code[start..i], Type: TokenType.Number));
                    continue;
                }

                // 7. Words (Identifiers / Keywords / Types / Functions)
                if (char.IsLetter(c) || c == '_' || (c == '$' && (langKey == "bash" || langKey == "powershell" || langKey == "javascript" || langKey == "typescript")))
                {
                    int start = i;
                    // The first character is taken before the loop, because the loop does not
                    // accept '$': "$HOME" is one word, and a lone '$' still moves the scan on.
                    i++;
                    while (i < n && (char.IsLetterOrDigit(code[i]) || code[i] == '_')) i++;
                    // Letters, digits and underscores form the word, so "foo_bar2" is one token,
                    // while dots split member access into separate words.
                    string word = code[start..i];

                    // Check for function call by looking ahead for '('
                    int lookahead = i;
                    while (lookahead < n && (code[lookahead] == ' ' || code[lookahead] == '\t')) lookahead++;
                    // Only spaces and tabs are skipped before the '(' test, so "print (" counts as
                    // a call but a name followed by '(' on the next line does not.
                    bool isFunctionCall = lookahead < n && code[lookahead] == '(';

                    bool isKeyword = UniversalKeywords.Contains(word);
                    bool isType    = UniversalTypes.Contains(word);

                    // Precedence is keyword, then type, then function: "int(" shows as a type and
                    // "if (" as a keyword, so only unlisted names before '(' get the function
                    // colour.
                    if (isKeyword)
                        tokens.Add(new(Text: word, Type: TokenType.Keyword));
                    else if (isType)
                        tokens.Add(new(Text: word, Type: TokenType.Type));
                    else if (isFunctionCall)
                        tokens.Add(new(Text: word, Type: TokenType.Function));
                    else
                        tokens.Add(new(Text: word, Type: TokenType.Default));
                    continue;
                }

                // 8. Operators and Punctuation
                {
                    // Gathers a run of symbols such as "=>" or "!=" into one token. It stops at
                    // any character another branch may need to start a token, including '/', '-'
                    // and '#', so in "x+=//c" the "+=" ends before the comment.
                    int start = i;
                    while (i < n)
                    {
                        char pc = code[i];
                        if (char.IsLetterOrDigit(pc) || pc == ' ' || pc == '\t' || pc == '\n' || pc == '\r' || pc == '"' || pc == '\'' || pc == '`' || pc == '#' || pc == '/' || pc == '-' || pc == '_') break;
                        i++;
                    }
                    if (i > start)
                    {
                        tokens.Add(new(Text: code[start..i], Type: TokenType.Punctuation));
                    }
                    else
                    {
                        // When the very first character is one of those stop characters but no
                        // earlier branch took it, such as a lone '/' or '-', or '#' outside the
                        // listed languages, it becomes a one-character token so the scan always
                        // advances.
                        tokens.Add(new(Text: code[i..(i + 1)], Type: TokenType.Punctuation));
                        i++;
                    }
                }
            }

            return tokens;
        }

        // ── WPF Run Factory ───────────────────────────────────────────────

        /// <summary>
        /// Converts a token into a colour-formatted WPF Run.
        /// </summary>
        public static Run CreateRun(SyntaxToken token)
        {
            // The run text is the token text as produced, including expanded tabs and the
            // indentation added to wrapped comment lines.
            var run = new Run(token.Text);
            switch (token.Type)
            {
                // Keywords are the only bold runs and comments the only italic ones; every other
                // type differs by colour alone.
                case TokenType.Keyword:
                    run.Foreground = KeywordBrush;
                    run.FontWeight = System.Windows.FontWeights.SemiBold;
                    break;
                case TokenType.Type:
                    run.Foreground = TypeBrush;
                    break;
                case TokenType.String:
                    run.Foreground = StringBrush;
                    break;
                case TokenType.Comment:
                    run.Foreground = CommentBrush;
                    run.FontStyle = System.Windows.FontStyles.Italic;
                    break;
                case TokenType.Number:
                    run.Foreground = NumberBrush;
                    break;
                case TokenType.Function:
                    run.Foreground = FunctionBrush;
                    break;
                case TokenType.Punctuation:
                    run.Foreground = PunctuationBrush;
                    break;
                case TokenType.Whitespace:
                    run.Foreground = DefaultBrush;
                    break;
                default:
                    run.Foreground = DefaultBrush;
                    break;
            }
            return run;
        }

        public static List<string> WrapSingleLineComment(string commentText, string indent, int maxLineLength = 45)
        {
            // The result always has at least one element, so a caller can emit its pieces with
            // breaks between them without checking for an empty list.
            var results = new List<string>();
            if (string.IsNullOrWhiteSpace(commentText))
            {
                // Blank input comes back unchanged as the only line.
                results.Add(commentText);
                return results;
            }

            // Extract prefix (e.g. "//", "#", "--") and trim whitespace
            string trimmedComment = commentText.TrimStart();
            string prefix = "";
            // Each recognised prefix becomes itself plus one space, and blanks after it are
            // dropped, so "#x" and "#   x" both become "# x".
            if (trimmedComment.StartsWith("//")) { prefix = "// "; trimmedComment = trimmedComment[2..].TrimStart(); }
            else if (trimmedComment.StartsWith("#")) { prefix = "# "; trimmedComment = trimmedComment[1..].TrimStart(); }
            else if (trimmedComment.StartsWith("--")) { prefix = "-- "; trimmedComment = trimmedComment[2..].TrimStart(); }
            else
            {
                // Text without one of the three prefixes is returned untouched and never wrapped.
                results.Add(commentText);
                return results;
            }

            // The indent eats into the line budget, with a floor of 20. With the default 45 and a
            // four-space indent the limit is 41; a 30-space indent would give 15, which is raised
            // to 20.
            int limit = Math.Max(maxLineLength - indent.Length, 20);
            // For example, "// ok" is 5 characters after normalising, well under 41, so it comes
            // back as one line.
            if (trimmedComment.Length + prefix.Length <= limit)
            {
                results.Add(prefix + trimmedComment);
                return results;
            }

            // Splitting on spaces and tabs and dropping empty entries collapses any run of blanks
            // between words into a single space.
            var words = trimmedComment.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var current = new StringBuilder();
            bool isFirstLine = true;

            foreach (var word in words)
            {
                // A word starts a new line when the current text, a joining space, the word and
                // the prefix would together exceed the limit. With limit 41 and prefix "// ", each
                // line holds at most 38 characters of words. A single longer word is never split
                // and sits on its own line.
                if (current.Length > 0 && (current.Length + 1 + word.Length + prefix.Length > limit))
                {
                    // Only the first line omits the indent, because in Tokenize that indent is
                    // already present as the preceding whitespace token; later lines carry indent
                    // and prefix in their own text.
                    results.Add(isFirstLine ? (prefix + current.ToString()) : (indent + prefix + current.ToString()));
                    current.Clear();
                    current.Append(word);
                    isFirstLine = false;
                }
                else
                {
                    if (current.Length > 0) current.Append(' ');
                    current.Append(word);
                }
            }
            // Flushes the last, partly filled line. There is always at least one word here,
            // because the trimmed text begins with a non-blank character.
            if (current.Length > 0)
            {
                results.Add(isFirstLine ? (prefix + current.ToString()) : (indent + prefix + current.ToString()));
            }

            return results;
        }
    }
}
