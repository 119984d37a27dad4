// Test-only stand-ins for the few WPF types that SyntaxHighlighter names, since WPF does not run
// on Linux; the app itself compiles against the real WPF.
namespace System.Windows
{
    public static class FontWeights { public static readonly object SemiBold = nameof(SemiBold); }
    public static class FontStyles { public static readonly object Italic = nameof(Italic); }
}

namespace System.Windows.Media
{
    public readonly record struct Color(byte A, byte R, byte G, byte B)
    {
        public static Color FromRgb(byte r, byte g, byte b) => new(255, r, g, b);
    }

    public sealed class SolidColorBrush(Color color)
    {
        public Color Color { get; } = color;
        public void Freeze() { }
    }
}

namespace System.Windows.Documents
{
    public sealed class Run(string text)
    {
        public string Text { get; } = text;
        public object? Foreground { get; set; }
        public object? FontWeight { get; set; }
        public object? FontStyle { get; set; }
    }
}
