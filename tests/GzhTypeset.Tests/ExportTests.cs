using System.Buffers.Binary;
using System.Diagnostics;

namespace GzhTypeset.Tests;

/// <summary>--export renders the article offscreen (WebView2; chromium here) to PDF or one long PNG.</summary>
public class ExportTests
{
    static string LongArticle(string dir)
    {
        var md = Path.Combine(dir, "in.md");
        File.WriteAllText(md, "# 导出标题\n\n" + string.Concat(Enumerable.Range(1, 30).Select(i => $"## 第 {i} 节\n\n这是第 {i} 段正文，用来撑出一篇长文章。\n\n")));
        return md;
    }

    [Fact]
    public void Export_pdf_writes_pages_with_the_article_text()
    {
        var dir = Exe.TempDir();
        var pdf = Path.Combine(dir, "out.pdf");
        var (code, output) = Exe.Run(new[] { "--export", LongArticle(dir), pdf }, display: true);
        Assert.True(code == 0, output);
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
        var psi = new ProcessStartInfo("pdftotext", $"\"{pdf}\" -") { RedirectStandardOutput = true, UseShellExecute = false };
        using var p = Process.Start(psi)!;
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Contains("导出标题", text);
        Assert.Contains("第 30 段正文", text);
    }

    [Fact]
    public void Export_png_is_one_image_of_the_whole_article_at_the_given_width()
    {
        var dir = Exe.TempDir();
        var png = Path.Combine(dir, "out.png");
        var (code, output) = Exe.Run(new[] { "--export", LongArticle(dir), png, "750" }, display: true);
        Assert.True(code == 0, output);
        var b = File.ReadAllBytes(png);
        // PNG IHDR: width and height are big-endian at bytes 16 and 20.
        var w = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16));
        var h = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20));
        Assert.Equal(750, w);
        Assert.True(h > 2 * w, $"{w}x{h}");
    }
}
