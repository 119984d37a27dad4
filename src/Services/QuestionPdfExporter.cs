/*
 * Writes a session's questions to a PDF with PdfPig: a title and the current local date and time,
 * then each question numbered and word-wrapped, with a new page added whenever the vertical cursor
 * nears the bottom. Export lays out lines that Wrap yields lazily, then writes the built bytes to
 * path in a single call.
 */
using System.IO;
using System.Text;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace ScreenAssist.Services;

internal static class QuestionPdfExporter
{
    public static void Export(string path, IReadOnlyList<string> questions)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // 595 by 842 points is A4; y counts down from 800 because the PDF origin is at the
        // bottom-left.
        var page = builder.AddPage(595, 842);
        var y = 800d;
        page.AddText("Torvezo AI - Live Questions", 18, new PdfPoint(40, y), font);
        y -= 28;
        page.AddText(DateTime.Now.ToString("yyyy-MM-dd HH:mm"), 9, new PdfPoint(40, y), font);
        y -= 28;
        if (questions.Count == 0) page.AddText("No questions were detected in this session.", 11, new PdfPoint(40, y), font);
        var n = 1;
        foreach (var q in questions)
        {
            foreach (var line in Wrap($"{n}. {q}", 88))
            {
                // This is checked before every line, so a long question can split across two
                // pages.
                if (y < 45) { page = builder.AddPage(595, 842); y = 800; }
                page.AddText(line, 11, new PdfPoint(40, y), font);
                y -= 17;
            }
            y -= 7; n++;
        }
        File.WriteAllBytes(path, builder.Build());
    }

    private static IEnumerable<string> Wrap(string text, int width)
    {
        var words = text.Replace('\r', ' ').Replace('\n', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var line = new StringBuilder();
        foreach (var word in words)
        {
            // A word longer than width is still placed whole on its own line.
            if (line.Length > 0 && line.Length + word.Length + 1 > width) { yield return line.ToString(); line.Clear(); }
            if (line.Length > 0) line.Append(' ');
            line.Append(word);
        }
        if (line.Length > 0) yield return line.ToString();
    }
}
