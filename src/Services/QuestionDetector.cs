/*
 * Finds a question in transcribed speech by splitting the text into sentences at end punctuation
 * or line breaks, then testing those sentences from last to first. Each candidate is tested whole
 * by IsSingleSentenceQuestion first and then, if it contains commas, semicolons or dashes, clause
 * by clause from the end. IsSingleSentenceQuestion strips leading filler, rejects first-person
 * statements, then runs an ordered chain of phrase-list and shape tests where the first hit wins.
 * Matched text is normalised by EnsureQuestionForm into a capitalised string ending in '?'. All
 * state is static word lists that no member writes to, so calls share nothing that changes.
 */
using System.Text.RegularExpressions;

namespace ScreenAssist.Services;

/// <summary>
/// Detects interview questions in free-form speech transcriptions.
///
/// Two hard rules:
///   1. Sentence boundaries come ONLY from end punctuation (. ? ! or a line
///      break).  We never split on pauses.
///   2. Detection works on one sentence at a time — a question between two
///      other sentences is still found.
/// </summary>
public static class QuestionDetector
{
    // ----------------------------------------------------------------------
    // MULTI-WORD STARTERS
    // ----------------------------------------------------------------------

    private static readonly string[] ComparisonStarters =
    [
        "different between", "difference between", "differences between",
        "different in", "difference in", "differences in",
        "distinction between", "distinguish between", "differentiate between",
        "compare and contrast", "compare", "contrast",
        "pros and cons of", "pros and cons",
        "advantages and disadvantages of", "advantages and disadvantages",
        "advantages of", "disadvantages of",
        "tradeoffs between", "trade-offs between", "tradeoffs of", "trade-offs of",
        "which is better", "which one is better", "which one would you choose",
        "which one should i use", "which one should we use",
        "when to use", "when should we use", "when should i use",
        "when would you prefer", "why choose", "better to use"
    ];

    /// <summary>
    /// Unlike ComparisonStarters, these match only when followed by a space or when they are the
    /// whole sentence, so 'use of' never matches 'use offset'.
    /// </summary>
    private static readonly string[] ConceptAndUsageStarters =
    [
        "use of", "uses of", "use case of", "use case for", "use cases of", "use cases for",
        "purpose of", "the purpose of", "main purpose of", "need of", "need for", "why need",
        "benefit of", "benefits of", "advantage of", "advantages of",
        "disadvantage of", "disadvantages of",
        "feature of", "features of", "properties of", "property of",
        "characteristics of", "characteristic of",
        "type of", "types of", "kinds of", "kind of",
        "example of", "examples of", "sample of", "samples of",
        "definition of", "meaning of", "concept of", "concepts of",
        "syntax of", "syntax for", "working of", "mechanism of",
        "role of", "importance of", "limitation of", "limitations of",
        "drawback of", "drawbacks of",
        "lifecycle of", "life cycle of", "architecture of", "internals of",
        "under the hood of", "best practice for", "best practices for",
        "best practices in", "best practice in", "overview of", "summary of",
        "details on", "details of", "info on", "touch on", "touch upon"
    ];

    // ----------------------------------------------------------------------
    // SINGLE-WORD CONCEPT SUFFIXES
    // ----------------------------------------------------------------------

    private static readonly string[] ConceptSuffixes =
    [
        "use", "uses", "usage", "purpose", "definition", "meaning",
        "example", "examples", "syntax", "working",
        "advantages", "benefits", "pros and cons", "difference", "differences",
        "tradeoffs",
        "type", "types", "classification", "class", "classes",
        "methods", "functions", "variables", "parameters", "arguments",
        "interfaces", "inheritance", "polymorphism", "encapsulation", "abstraction",
        "exceptions", "complexity", "performance", "optimization",
        "decorators", "generators", "iterators", "collections",
        "architecture", "internals", "lifecycle", "security", "scalability",
        "testing", "deployment"
    ];

    // ----------------------------------------------------------------------
    // INTERVIEW-STYLE PROMPTS (imperative / request prefixes)
    // ----------------------------------------------------------------------

    private static readonly string[] InterviewImperativeVerbs =
    [
        "explain", "define", "describe", "discuss", "elaborate on",
        "clarify", "illustrate", "summarize",
        "implement", "design", "write a function", "write code",
        "write a query", "write an sql", "write an", "write a", "write",
        "code a", "code an", "code",
        "solve", "create a", "create an", "create", "build a", "build an", "build",
        "show me", "show how", "show",
        "give me", "give", "list down", "list",
        "compare", "distinguish", "differentiate",
        "demonstrate", "find"
    ];

    /// <summary>
    /// These are matched as raw lowercase prefixes, and only after the comparison, concept and
    /// shape tests have all failed; for example 'what about REST vs GraphQL' is caught earlier by
    /// the versus test, which gives the same output.
    /// </summary>
    private static readonly string[] InterviewPromptPrefixes =
    [
        "tell me about", "tell us about", "tell me how", "tell me why",
        "tell me what", "tell me the difference", "tell me the",
        "tell me", "tell us the difference", "tell us",
        "walk me through", "walk us through",
        "give me an example", "give an example", "give us an example",
        "give me details", "give details", "give the difference",
        "give me the difference",
        "talk about your", "talk about how", "talk to me about", "talk about",
        "what are your thoughts", "what's your thought", "what is your approach",
        "what's your approach",
        "how would you approach", "how would you design", "how would you solve",
        "how would you build", "how would you handle", "how would you test",
        "how would you optimize", "how would you implement",
        "how do you handle", "how do you approach", "how do you solve",
        "how do you optimize", "how do you design", "how do you implement",
        "how to scale", "how to optimize", "how to prevent", "how to implement",
        "how to design", "how to build",
        "can you tell me", "could you tell me", "would you tell me",
        "can you explain", "could you explain", "would you explain",
        "can you describe", "could you describe", "would you describe",
        "can you walk me", "could you walk me",
        "can you give", "could you give",
        "can you write", "could you write",
        "can you implement", "could you implement",
        "how about", "what about", "what if",
        "suppose you", "suppose we", "imagine you", "imagine we",
        "how come", "why not use", "why not"
    ];

    // ----------------------------------------------------------------------
    // DISCOURSE MARKERS — stripped before classification.
    // Interviewers love lead-ins like "Okay great," / "Thank you," /
    // "Next question is," / "So,".  Without stripping, the actual question
    // hides behind them (verb/wh-word is not at sentence start).
    // ----------------------------------------------------------------------

    private static readonly string[] DiscourseMarkers =
    [
        "okay great", "ok great", "alright great", "great thank you",
        "thank you", "thanks", "sounds good", "that's correct", "thats correct",
        "got it", "i see",
        "next question is", "next question", "my next question is",
        "my question is", "another question is", "one question", "quick question",
        "moving on to", "moving on", "moving forward",
        "let's move on to", "lets move on to", "let's switch to", "lets switch to",
        "let's talk about", "lets talk about", "let's look at", "lets look at",
        "switching to", "in terms of", "speaking of", "nice explanation",
        "good answer",
        "so tell me", "so", "and", "well", "now", "okay", "ok", "alright",
        "great", "cool", "sure", "yeah", "yes", "next", "also", "then", "like",
        "actually", "honestly", "by the way", "anyway",
        "please", "just",
        "awesome", "perfect"
    ];

    /// <summary>
    /// Splits `text` into sentences and returns the last sentence (or
    /// sub-clause) that matches a question pattern, falling back to the
    /// whole text.
    /// </summary>
    public static bool TryDetectQuestion(string text, out string question)
    {
        // question is assigned up front, so callers see an empty string on every false return.
        question = string.Empty;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var sentences = SplitIntoSentences(text);
        if (sentences.Count == 0) return false;

        // Scanning backwards returns the latest question in the text. Within each sentence the
        // whole-sentence test runs before the clause split, so a sentence that qualifies whole is
        // returned intact rather than cut down to its last clause.
        for (int i = sentences.Count - 1; i >= 0; i--)
        {
            var sentence = sentences[i];
            if (IsSingleSentenceQuestion(sentence, out var extracted))
            {
                question = extracted;
                return true;
            }

            if (TryDetectInSubClauses(sentence, out var subQuestion))
            {
                question = subQuestion;
                return true;
            }
        }

        // This runs only when no single sentence qualified, and the joined text can pass where its
        // pieces did not. 'Why? Really?' splits into two one-word sentences that each fail the
        // two-word minimum, but the whole text has two words and a '?', so it is returned as 'Why?
        // Really?'.
        if (IsSingleSentenceQuestion(text, out var fallbackQuestion))
        {
            question = fallbackQuestion;
            return true;
        }

        // This splits the full text on clause separators, ignoring sentence ends, so one clause
        // may span several sentences.
        if (TryDetectInSubClauses(text, out var fallbackSub))
        {
            question = fallbackSub;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Split a long run-on sentence on commas / semicolons / em-dashes / en-dashes
    /// and check the sub-clauses from the LAST one backwards (which is usually where the question is,
    /// e.g. "I guess security, can you explain the concept of exceptions").
    /// </summary>
    private static bool TryDetectInSubClauses(string sentence, out string question)
    {
        question = string.Empty;
        // Splits on a comma, semicolon, em dash, en dash, or a double hyphen with whitespace on
        // both sides; a single hyphen is not a separator, so hyphenated words stay whole.
        var parts = Regex.Split(sentence, @"[,;—–]|\s+--\s+");
        // With no separator there is nothing beyond what the whole-sentence test already saw.
        if (parts.Length <= 1) return false;

        // Last clause first. 'We covered caching, now explain threads' is rejected whole as a 'we
        // ' statement, but its last clause loses 'now' and matches the verb list, giving 'Explain
        // threads?'.
        for (int j = parts.Length - 1; j >= 0; j--)
        {
            var piece = parts[j].Trim();
            // Clauses under six characters, such as 'okay' or 'right', are skipped.
            if (piece.Length < 6) continue;
            if (IsSingleSentenceQuestion(piece, out var pieceQ))
            {
                question = pieceQ;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns true only when the sentence is a complete, standalone question.
    /// </summary>
    public static bool IsSingleSentenceQuestion(string text, out string cleanedQuestion)
    {
        cleanedQuestion = string.Empty;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var trimmed = text.Trim();
        // Splitting with a null separator array splits on any whitespace, so this counts words;
        // single-word input is rejected here, even 'Why?'.
        if (trimmed.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length < 2)
            return false;

        // Explicit question mark — definitive.
        if (trimmed.Contains('?'))
        {
            // A '?' anywhere accepts the sentence before the declarative filter runs, so 'I used
            // Redis, right?' is kept, changed only by filler stripping and capitalisation.
            cleanedQuestion = CleanQuestionText(trimmed);
            // Rechecked because stripping filler can leave one word: 'Okay, why?' cleans to 'Why?'
            // and is rejected.
            return cleanedQuestion.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length >= 2;
        }

        // Strip leading discourse markers for interview-style prompts.
        var stripped = StripLeadingDiscourseMarkers(trimmed);
        // Same two-word floor after filler removal: 'So, caching' strips to 'caching' and fails
        // here.
        if (stripped.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length < 2)
            return false;

        // The tests below run in a fixed order and the first hit returns. Every branch except the
        // short-comparison one returns EnsureQuestionForm(stripped), so which entry of a list
        // matches never changes the output. Matching uses this lowercase copy, while stripped
        // keeps the original case for the result.
        var lowerStripped = stripped.ToLowerInvariant();

        // Reject obviously declarative sentences.
        if (IsDeclarativeStatement(lowerStripped)) return false;

        // Multi-word comparison / compound starters
        foreach (var starter in ComparisonStarters)
        {
            // A raw prefix match with no trailing space required, unlike the concept list below.
            if (lowerStripped.StartsWith(starter, StringComparison.OrdinalIgnoreCase))
            {
                cleanedQuestion = EnsureQuestionForm(stripped);
                return true;
            }
        }

        // Concept request starters (use of, syntax of, benefits of)
        foreach (var start in ConceptAndUsageStarters)
        {
            if (lowerStripped.StartsWith(start + " ", StringComparison.OrdinalIgnoreCase)
                || lowerStripped.Equals(start, StringComparison.OrdinalIgnoreCase))
            {
                cleanedQuestion = EnsureQuestionForm(stripped);
                return true;
            }
        }

        // Trailing punctuation is trimmed so that 'Is,' or 'What.' still matches the word sets
        // below.
        var firstWord = stripped.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)[0]
                                .TrimEnd(',', '.', '!', '?', ';', ':')
                                .ToLowerInvariant();
        // Each verb must be followed by a space, so 'code' does not match 'codebase' and 'list'
        // does not match 'listen'.
        var opensWithImperative = InterviewImperativeVerbs.Any(verb => lowerStripped.StartsWith(verb + " ", StringComparison.OrdinalIgnoreCase));

        // Short comparison like "Recall and Precision"; a sentence that opens with a wh-word, an
        // auxiliary or an imperative verb is already a question and keeps its own words below.
        if (!WhWords.Contains(firstWord) && !AuxiliaryWords.Contains(firstWord)
            && !opensWithImperative
            && IsShortComparison(lowerStripped, stripped.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length))
        {
            // This branch rewrites instead of only punctuating: 'Recall and Precision' becomes
            // 'Difference between Recall and Precision?'. ' and ' or ' or ' needs a word on each
            // side, so three words is the practical minimum.
            cleanedQuestion = EnsureQuestionForm("Difference between " + stripped);
            return true;
        }

        // Context prepositional (X in Y, X with Y)
        if (IsContextPreposition(lowerStripped, stripped.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length))
        {
            // Two to six words with in, inside or with between others: 'Exceptions in Java'
            // becomes 'Exceptions in Java?'.
            cleanedQuestion = EnsureQuestionForm(stripped);
            return true;
        }

        // Short phrases ending in a concept word like "security" or
        // "exceptions", and "X vs Y" / "X versus Y" comparisons.
        if (IsConceptSuffixMatch(stripped.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)))
        {
            // Two to five words whose last word is a listed concept: 'Python decorators' becomes
            // 'Python decorators?'.
            cleanedQuestion = EnsureQuestionForm(stripped);
            return true;
        }

        if (IsVersusComparison(stripped))
        {
            // Needs at least three words, so 'REST vs GraphQL' qualifies.
            cleanedQuestion = EnsureQuestionForm(stripped);
            return true;
        }

        // Request / imperative prefixes: "tell me about X", "give me an example"
        foreach (var prefix in InterviewPromptPrefixes)
        {
            if (lowerStripped.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                cleanedQuestion = EnsureQuestionForm(stripped);
                return true;
            }
        }

        // Imperative verbs at the very start: "explain X", "implement X", "design X".
        if (opensWithImperative)
        {
            cleanedQuestion = EnsureQuestionForm(stripped);
            return true;
        }

        // A leading auxiliary signals a yes/no question.
        if (AuxiliaryWords.Contains(firstWord) && stripped.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length >= 3)
        {
            // Three words are required, so a bare 'Is it' fails while 'Is Redis single-threaded'
            // becomes 'Is Redis single-threaded?'.
            cleanedQuestion = EnsureQuestionForm(stripped);
            return true;
        }

        // A leading wh-word signals a where/when/who/what question.
        if (WhWords.Contains(firstWord)
            && stripped.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length >= 2
            && !IsDeclarativeRelativeClause(lowerStripped))
        {
            // 'What is a deadlock' becomes 'What is a deadlock?', while 'What we did was shard the
            // table' is rejected as a relative clause.
            cleanedQuestion = EnsureQuestionForm(stripped);
            return true;
        }

        // Plain statements with no '?' that match no pattern end here.
        return false;
    }

    /// <summary>
    /// Expects lowercase text with filler already stripped; a listed opening marks first-person or
    /// team narration and rejects the sentence before any question pattern is tried.
    /// </summary>
    private static bool IsDeclarativeStatement(string lower)
    {
        string[] declStarts =
        [
            "i ", "i'm ", "im ", "i've ", "ive ","i'd ", "id ", "i'll ", "ill ",
            "we ", "we're ", "were ", "we've ", "weve ", "we'd ", "wed ", "we'll ",
            "my ", "our ", "in my ", "in our ", "for me", "from my ", "as i ", "as we ",
            "let's ", "lets ", "so basically ", "basically ", "actually ", "like i ", "like we ",
            "you know ", "i think ", "we think ", "i believe ", "we believe ", "i feel ",
            "in our project", "in our team", "in our company", "in this project",
            "we used ", "i used ", "we built ", "i built ", "we have ", "i have ",
            "we had ", "i had ", "we were ", "i was ", "we are ", "i am ",
            "our team ", "our company ", "our system ", "our service ",
            "so in ", "and in ", "and then ", "then we ", "then i ", "so we ", "so i ",
            "yes we ", "yes i ", "yeah we ", "yeah i ", "sure we ", "sure i "
        ];
        foreach (var str in declStarts)
        {
            if (lower.StartsWith(str, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static bool IsShortComparison(string lower, int wordCount)
    {
        // The six-word cap keeps longer sentences that merely contain 'and' or 'or' from being
        // rewritten as comparisons.
        if (wordCount < 2 || wordCount > 6) return false;
        if (!lower.Contains(" and ") && !lower.Contains(" or ")) return false;
        // "here and there" / "back and forth" — not comparisons.
        var blockers = new[] { "here and there", "now and then", "back and forth", "up and down",
            "yes and no", "more and more", "less and less", "sooner or later",
            "true or false", "right or wrong", "day and night" };
        foreach (var blocker in blockers)
        {
            // A blocker must equal the whole phrase, so it stops only input that is exactly that
            // idiom.
            if (lower.Equals(blocker, StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    private static bool IsContextPreposition(string lower, int wordCount)
    {
        // The same two-to-six-word window as IsShortComparison.
        if (wordCount < 2 || wordCount > 6) return false;
        return lower.Contains(" in ") || lower.Contains(" inside ") || lower.Contains(" with ");
    }

    private static bool IsConceptSuffixMatch(string[] cleanWords)
    {
        // Only the last word is compared, after trailing punctuation is removed, so 'Java
        // exceptions.' matches.
        if (cleanWords.Length < 2 || cleanWords.Length > 5) return false;
        var lastWord = cleanWords[cleanWords.Length - 1].TrimEnd('.', ',', '!', '?', ';', ':').ToLowerInvariant();
        foreach (var suffix in ConceptSuffixes)
        {
            if (lastWord.Equals(suffix, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static bool IsVersusComparison(string text)
    {
        var lower = text.ToLowerInvariant();
        // ' vs. ' is listed on its own because ' vs ' needs a space directly after 'vs'.
        return (lower.Contains(" vs ") || lower.Contains(" vs. ") || lower.Contains(" versus "))
            && text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length >= 3;
    }

    private static bool IsDeclarativeRelativeClause(string lower)
    {
        // Input is lowercase; these openings read as narration, such as 'how we scaled it', so the
        // wh-word branch skips them.
        return lower.StartsWith("what i ") || lower.StartsWith("what we ")
            || lower.StartsWith("what they ") || lower.StartsWith("what happened was")
            || lower.StartsWith("what happens is") || lower.StartsWith("what i'm ")
            || lower.StartsWith("what im ") || lower.StartsWith("how i ")
            || lower.StartsWith("how we ") || lower.StartsWith("how they ");
    }

    /// <summary>
    /// Compared with the punctuation-trimmed first word; spellings without apostrophes are listed,
    /// so 'whats' matches as well as 'what's'.
    /// </summary>
    private static readonly HashSet<string> WhWords = new(StringComparer.OrdinalIgnoreCase)
    { "what", "what's", "whats", "whatever", "why", "why's", "whys", "how", "how's", "hows",
      "when", "when's", "whens", "where", "where's", "wheres", "who", "who's", "whos",
      "whom", "whose", "which" };

    /// <summary>
    /// A leading member marks a yes/no question, and it is used only when the text has three or
    /// more words.
    /// </summary>
    private static readonly HashSet<string> AuxiliaryWords = new(StringComparer.OrdinalIgnoreCase)
    { "is", "are", "was", "were", "do", "does", "did", "can", "could", "would", "will",
      "should", "may", "might", "shall", "have", "has", "had", "isn't", "isnt", "aren't",
      "arent", "wasn't", "wasnt", "weren't", "werent", "don't", "dont", "doesn't", "doesnt", "didn't", "didnt",
      "can't", "cant", "couldn't", "couldnt", "won't", "wont",
      "wouldn't", "wouldnt", "shouldn't", "shouldnt", "haven't", "havent", "hasn't", "hasnt" };

    /// <summary>
    /// Removes one leading marker per pass until none applies: 'Okay great, next question is,
    /// explain threads' loses 'okay great', then 'next question is', leaving 'explain threads'.
    /// </summary>
    public static string StripLeadingDiscourseMarkers(string text)
    {
        var trimmed = text.Trim();
        bool changed = true;
        while (changed)
        {
            changed = false;
            var lower = trimmed.ToLowerInvariant();
            foreach (var marker in DiscourseMarkers)
            {
                // A marker counts only when followed by a space, comma, colon or hyphen, so 'so'
                // never strips 'something' and 'and' never strips 'android'. List order decides
                // which marker is tried first, so 'next question is' must come before 'next'.
                if (lower.StartsWith(marker + " ", StringComparison.OrdinalIgnoreCase)
                    || lower.StartsWith(marker + ",", StringComparison.OrdinalIgnoreCase)
                    || lower.StartsWith(marker + ":", StringComparison.OrdinalIgnoreCase)
                    || lower.StartsWith(marker + "-", StringComparison.OrdinalIgnoreCase))
                {
                    // A match found in the lowercase copy is sliced from the original;
                    // ToLowerInvariant keeps the length of these ASCII markers, so the cut lands
                    // right after the marker.
                    trimmed = trimmed[marker.Length..].TrimStart(',', ' ', '-', ':').Trim();
                    changed = true;
                    // Restart from the top of the list after each removal.
                    break;
                }
            }
        }
        // If the markers used up everything, as with 'So, okay,', the original text is returned
        // unchanged instead of an empty string.
        return string.IsNullOrWhiteSpace(trimmed) ? text : trimmed;
    }

    private static string CleanQuestionText(string text)
    {
        // Shared by the '?' path and EnsureQuestionForm, so both get the same filler stripping.
        var cleaned = StripLeadingDiscourseMarkers(text);
        if (cleaned.Length == 0) return text;

        // Only the leading phrase is rewritten: 'different between A and B' becomes 'Difference
        // between A and B'.
        if (cleaned.StartsWith("different between", StringComparison.OrdinalIgnoreCase))
            cleaned = "Difference between" + cleaned["different between".Length..];
        // Only the first character changes; the rest keeps its transcribed case.
        if (char.IsLower(cleaned[0]))
            cleaned = char.ToUpper(cleaned[0]) + cleaned[1..];
        return cleaned;
    }

    public static string EnsureQuestionForm(string text)
    {
        var cleaned = CleanQuestionText(text);
        // 'explain threads.' becomes 'Explain threads?'; text already ending in '?' is returned as
        // cleaned.
        if (!cleaned.EndsWith('?') && !cleaned.EndsWith('.'))
            return cleaned + "?";
        if (cleaned.EndsWith('.'))
            return cleaned[..^1] + "?";
        return cleaned;
    }

    public static List<string> SplitIntoSentences(string text)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return result;

        // The lookbehind keeps each punctuation mark with the sentence it ends, and a split also
        // needs whitespace after the mark, so '3.5' or 'node.js' stay whole; line breaks split
        // with or without punctuation.
        var parts = Regex.Split(text, @"(?<=[.?!])\s+|\r?\n+");

        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            // Fragments under four characters, such as 'Ok.' or 'Hm?', are dropped.
            if (trimmed.Length >= 4)
                result.Add(trimmed);
        }

        // If every fragment was dropped, as in 'Hi. Ok.', the whole trimmed text is kept as a
        // single sentence.
        if (result.Count == 0 && text.Trim().Length > 0)
            result.Add(text.Trim());

        return result;
    }

    public static bool FindLastQuestion(string transcript, out string lastQuestion)
    {
        // The same backward scan as TryDetectQuestion but with no whole-text fallback, so 'Why?
        // Really?' is not found here.
        lastQuestion = string.Empty;
        if (string.IsNullOrWhiteSpace(transcript)) return false;

        var sentences = SplitIntoSentences(transcript);
        for (int i = sentences.Count - 1; i >= 0; i--)
        {
            if (IsSingleSentenceQuestion(sentences[i], out var q))
            { lastQuestion = q; return true; }
            if (TryDetectInSubClauses(sentences[i], out var sq))
            { lastQuestion = sq; return true; }
        }
        return false;
    }
}
