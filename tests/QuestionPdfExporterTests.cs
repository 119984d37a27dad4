/*
 * Exports question lists through QuestionPdfExporter to a temporary PDF. It then reads each page's
 * text back with PdfPig and checks the title, numbering, line wrapping, page breaks and the
 * empty-list message. Each test instance owns its own temporary file, which Dispose deletes.
 */
using ScreenAssist.Services;
using UglyToad.PdfPig;

namespace ScreenAssist.Tests;

public sealed class QuestionPdfExporterTests : IDisposable
{
    /// <summary>
    /// GetTempFileName creates an empty file on disk; Export then writes over it.
    /// </summary>
    private readonly string _path = Path.GetTempFileName();

    public void Dispose() => File.Delete(_path);

    private string[] ExportAndReadPages(IReadOnlyList<string> questions)
    {
        QuestionPdfExporter.Export(_path, questions);
        using var pdf = PdfDocument.Open(_path);
        // As the expected strings below show, page Text joins wrapped lines with no space between
        // them.
        return pdf.GetPages().Select(p => p.Text).ToArray();
    }

    [Fact]
    public void Export_WritesTheTitleAndEachQuestionNumberedAndWrapped()
    {
        var longQuestion = string.Join(' ', Enumerable.Repeat("word", 30));

        var pages = ExportAndReadPages(["What is a deadlock?", longQuestion]);

        var page = Assert.Single(pages);
        Assert.Contains("- Live Questions", page);
        Assert.Contains("1. What is a deadlock?", page);
        // 30 words of 4 letters after "2. " fill one 88-character line with 17 words, then wrap.
        Assert.Contains("2. " + string.Join(' ', Enumerable.Repeat("word", 17)) + string.Join(' ', Enumerable.Repeat("word", 13)), page);
    }

    [Fact]
    public void Export_AddsPagesAsTheQuestionsRunPastTheBottom()
    {
        var pages = ExportAndReadPages(Enumerable.Range(1, 63).Select(i => $"Question number {i}?").ToList());

        // The title takes the top of the first page, so it holds 30 questions and the next 32.
        Assert.Equal(3, pages.Length);
        // EndsWith and StartsWith show that no question is split across a page break.
        Assert.EndsWith("30. Question number 30?", pages[0]);
        Assert.StartsWith("31. Question number 31?", pages[1]);
        // The third page holds only question 63, so its text must equal that line exactly.
        Assert.Equal("63. Question number 63?", pages[2]);
    }

    [Fact]
    public void Export_SaysSoWhenThereAreNoQuestions()
    {
        // Even with no questions the export still produces exactly one page.
        Assert.Contains("No questions were detected in this session.", Assert.Single(ExportAndReadPages([])));
    }
}
