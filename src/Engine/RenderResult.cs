/*
 * Carries one typesetting run's output: HTML and plain-text forms, block and character counts, and
 * a list of warnings.
 */
namespace GzhTypeset.Engine;

/// <summary>一次排版的结果。</summary>
public sealed class RenderResult
{
    public string Html { get; init; } = "";
    public string PlainText { get; init; } = "";
    public int Blocks { get; init; }
    public double Ms { get; init; }
    public int Chars { get; init; }
    public List<string> Warnings { get; init; } = new();
}
