/*
 * Distinguishes plain terminal-style text blocks from code blocks in a response.
 */
namespace ScreenAssist.Services;

public enum ResponseBlockType
{
    TerminalText,
    CodeBlock
}
