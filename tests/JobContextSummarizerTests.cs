/*
 * Pins down JobContextSummarizer.Summarize through exact expected outputs. It returns null only
 * when every input is blank and puts a trimmed role first. It gathers named technologies into a
 * stack line and keeps technical lines as bullets. When no line scores, it falls back to the
 * filtered text, and it cuts the result to a character budget.
 */
using ScreenAssist.Services;

namespace ScreenAssist.Tests;

public sealed class JobContextSummarizerTests
{
    /// <summary>
    /// Only the Kafka line is expected to survive as a requirement. The company name, the
    /// soft-skill line and the employer and benefits lines are boilerplate the summary must drop.
    /// </summary>
    private const string Posting = """
        Acme Corp
        - Design and build APIs on Kafka for payments.
        - Work closely with product and sales teams daily.
        We are an equal opportunity employer building with Rust.
        Benefits include health insurance and 401(k).
        """;

    [Fact]
    public void Summarize_IsNullOnlyWhenEveryInputIsBlank()
    {
        Assert.Null(JobContextSummarizer.Summarize(" ", null, ""));
        Assert.Equal("TARGET ROLE: Backend Engineer", JobContextSummarizer.Summarize(null, " Backend Engineer ", null));
    }

    [Fact]
    public void Summarize_BuildsSectionsFromTechnicalLinesAndDropsBoilerplate()
    {
        var resume = "jane@example.com\nReduced latency by 40% using Redis and C#\nEnjoys hiking on weekends with friends";

        var summary = JobContextSummarizer.Summarize(Posting, "Backend Engineer", resume);

        // From the resume, only the Redis and C# line survives; the email line and the hobby line
        // are gone. Each bullet loses its trailing period.
        Assert.Equal(
            """
            TARGET ROLE: Backend Engineer

            CORE TECH STACK: C#, Rust, Redis, Kafka

            KEY TECHNICAL REQUIREMENTS & ARCHITECTURE:
            • Design and build APIs on Kafka for payments

            CANDIDATE BACKGROUND & RESUME EXPERIENCE:
            • Reduced latency by 40% using Redis and C#
            """.ReplaceLineEndings(), summary);
    }

    [Fact]
    public void Summarize_ScoresLinesOnlyForWholeTechNames()
    {
        // "Going" must not count as Go, while "C." with its period still counts as C.
        var summary = JobContextSummarizer.Summarize("Services in Go and C.\nWork closely with product and sales daily.", null,
            "Built payment APIs in Go\nGoing to local cafes on weekends");

        Assert.Equal(
            """
            CORE TECH STACK: Go, C

            KEY TECHNICAL REQUIREMENTS & ARCHITECTURE:
            • Services in Go and C

            CANDIDATE BACKGROUND & RESUME EXPERIENCE:
            • Built payment APIs in Go
            """.ReplaceLineEndings(), summary);
    }

    [Fact]
    public void Summarize_FallsBackToFilteredLinesWhenNoneScore()
    {
        // No line names a technology, so the text comes back under one heading. The two-letter
        // line is filtered out and the other lines keep their order.
        var summary = JobContextSummarizer.Summarize("Friendly office near the park\nok\nTeam lunches every Friday", null);

        Assert.Equal("KEY CONTEXT & REQUIREMENTS:" + Environment.NewLine + "Friendly office near the park"
            + Environment.NewLine + "Team lunches every Friday", summary);
    }

    [Fact]
    public void Summarize_CutsTheResultToTheBudget()
    {
        var role = new string('r', 300);

        var summary = JobContextSummarizer.Summarize(null, role, null, maxChars: 100)!;

        // The 300-character role makes "TARGET ROLE: " plus the role, which is cut to the
        // 100-character budget with "…" added, giving 101 characters.
        Assert.Equal(101, summary.Length);
        Assert.EndsWith("r…", summary);
    }
}
