/*
 * Pins down QuestionDetector. TryDetectQuestion picks the last question-like sentence of a
 * transcript and normalises it: lead-ins are removed, the first letter is capitalised, the
 * sentence ends in '?', and bare topics are rephrased. Statements and fragments fail with an empty
 * string, not null. Separate tests cover the helpers SplitIntoSentences and
 * StripLeadingDiscourseMarkers, and show that FindLastQuestion lacks TryDetectQuestion's
 * whole-text result.
 */
using ScreenAssist.Services;

namespace ScreenAssist.Tests;

public sealed class QuestionDetectorTests
{
    [Fact]
    public void TryDetectQuestion_FindsTheLatestQuestionBetweenStatements()
    {
        // Only the middle sentence asks anything. "Okay great, so" is removed, "what" is
        // capitalised and the final '.' becomes '?'.
        var transcript = "We use Kafka for our events. Okay great, so what is a deadlock. I built the payment service.";

        Assert.True(QuestionDetector.TryDetectQuestion(transcript, out var question));
        Assert.Equal("What is a deadlock?", question);
    }

    /// <summary>
    /// Each case shows one rewrite. A bare "X and Y" pair and the misspelt "different between" both
    /// become "Difference between …". A preceding "Thank you." is dropped, and "now explain" after
    /// a comma is cut down to the request.
    /// </summary>
    [Theory]
    [InlineData("I used Redis, right?", "I used Redis, right?")]
    [InlineData("Thank you. Explain threads", "Explain threads?")]
    [InlineData("Recall and Precision", "Difference between Recall and Precision?")]
    [InlineData("What are threads and processes", "What are threads and processes?")]
    [InlineData("Is Redis or Memcached faster", "Is Redis or Memcached faster?")]
    [InlineData("Explain threads and processes", "Explain threads and processes?")]
    [InlineData("different between TCP and UDP", "Difference between TCP and UDP?")]
    [InlineData("Exceptions in Java", "Exceptions in Java?")]
    [InlineData("Python decorators.", "Python decorators?")]
    [InlineData("REST vs GraphQL", "REST vs GraphQL?")]
    [InlineData("tell me about your last project", "Tell me about your last project?")]
    [InlineData("Is Redis single-threaded", "Is Redis single-threaded?")]
    [InlineData("We covered caching, now explain threads", "Explain threads?")]
    public void TryDetectQuestion_NormalisesEachKindOfQuestion(string text, string expected)
    {
        Assert.True(QuestionDetector.TryDetectQuestion(text, out var question));
        Assert.Equal(expected, question);
    }

    /// <summary>
    /// A statement opening with "What", a bare topic after "So,", two-word "Is it", short "Okay,
    /// why?" despite its '?', and whitespace-only input all fail.
    /// </summary>
    [Theory]
    [InlineData("I think we should use Postgres")]
    [InlineData("What we did was shard the table")]
    [InlineData("So, caching")]
    [InlineData("Is it")]
    [InlineData("Okay, why?")]
    [InlineData("here and there")]
    [InlineData("   ")]
    public void TryDetectQuestion_RejectsStatementsAndFragments(string text)
    {
        Assert.False(QuestionDetector.TryDetectQuestion(text, out var question));
        Assert.Equal(string.Empty, question);
    }

    [Fact]
    public void OnlyTryDetectQuestion_FallsBackToTheWholeText()
    {
        // TryDetectQuestion returns the whole text unchanged here, even though FindLastQuestion
        // finds no sentence it accepts.
        Assert.True(QuestionDetector.TryDetectQuestion("Why? Really?", out var question));
        Assert.Equal("Why? Really?", question);
        Assert.False(QuestionDetector.FindLastQuestion("Why? Really?", out _));
    }

    [Fact]
    public void SplitIntoSentences_SplitsAtEndPunctuationAndLineBreaksOnly()
    {
        // Dots inside "3.5" and "node.js" do not split. The lone "Ok." in the middle is absent
        // from the result, yet "Hi. Ok." comes back as one item.
        Assert.Equal(["Version 3.5 uses node.js now.", "Why is that?", "Second line"],
            QuestionDetector.SplitIntoSentences("Version 3.5 uses node.js now. Ok. Why is that?\nSecond line"));
        Assert.Equal(["Hi. Ok."], QuestionDetector.SplitIntoSentences("Hi. Ok."));
    }

    [Fact]
    public void StripLeadingDiscourseMarkers_RemovesEveryLeadInButNeverEverything()
    {
        // Stacked lead-ins are removed one after another. Text without one is returned as is, and
        // text made only of lead-ins is returned whole.
        Assert.Equal("explain threads", QuestionDetector.StripLeadingDiscourseMarkers("Okay great, next question is, explain threads"));
        Assert.Equal("something else", QuestionDetector.StripLeadingDiscourseMarkers("something else"));
        Assert.Equal("So, okay,", QuestionDetector.StripLeadingDiscourseMarkers("So, okay,"));
    }
}
