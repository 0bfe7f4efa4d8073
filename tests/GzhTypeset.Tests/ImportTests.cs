using System.IO.Compression;
using System.Text;
using Xunit;

namespace GzhTypeset.Tests;

/// <summary>--import (Word) and --importpdf, with inputs made here.</summary>
public class ImportTests
{
    const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    static string Run(string text, string props = "") => $"<w:r>{props}<w:t>{text}</w:t></w:r>";
    static string Para(string runs, string pPr = "") => $"<w:p>{pPr}{runs}</w:p>";

    static string MakeDocx(string dir, string? body)
    {
        var path = Path.Combine(dir, "in.docx");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var w = new StreamWriter(zip.CreateEntry(body == null ? "word/other.xml" : "word/document.xml").Open());
        w.Write($"<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"{W}\"><w:body>{body}</w:body></w:document>");
        return path;
    }

    [Fact]
    public void Docx_import_gives_headings_lists_bold_tables_and_notes()
    {
        var dir = Exe.TempDir();
        var list = "<w:pPr><w:numPr><w:numId w:val=\"1\"/></w:numPr></w:pPr>";
        var bold = "<w:rPr><w:b/></w:rPr>";
        var cell = (string t) => $"<w:tc>{Para(Run(t))}</w:tc>";
        // Word splits text into runs anywhere, inside a word too; a picture usually has a paragraph of its own.
        var body = Para(Run("第一章"), "<w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr>")
            + Para(Run("列表一"), list) + Para(Run("列表二"), list)
            + Para(Run("普通") + Run("加粗", bold))
            + Para(Run("小", bold) + Run("标题", bold))
            + $"<w:tbl><w:tr>{cell("甲")}{cell("乙")}<w:tc>{Para(Run("合") + Run("计"))}</w:tc></w:tr><w:tr>{cell("1")}{cell("2")}{cell("3")}</w:tr></w:tbl>"
            + Para("<w:r><w:drawing/></w:r>" + Run("图注"))
            + Para("<w:r><w:drawing/></w:r>");
        var md = Path.Combine(dir, "out.md");
        var (code, output) = Exe.Run("--import", MakeDocx(dir, body), md);
        Assert.True(code == 0, output);
        Assert.Equal("# 第一章\n\n- 列表一\n- 列表二\n\n普通**加粗**\n\n**小标题**\n\n|甲 | 乙 | 合计|\n|--- | --- | ---|\n|1 | 2 | 3|\n\n图注\n", File.ReadAllText(md));
        Assert.Contains("标题 1 · 段落 5 · 表格 1", output);
        Assert.Contains("提醒：原文里有 2 处图片", output);
        Assert.Contains("提醒：识别到 1 个表格", output);
    }

    [Fact]
    public void Docx_import_of_a_file_that_is_no_docx_fails_with_its_message()
    {
        var dir = Exe.TempDir();
        var (code, output) = Exe.Run("--import", MakeDocx(dir, null), Path.Combine(dir, "out.md"));
        Assert.Equal(1, code);
        Assert.Contains("导入失败：这不是一个正常的 .docx 文件", output);
    }

    /// <summary>
    /// A one-page tagged PDF, as browsers print it: each line in marked content with a property list,
    /// its text shown with TJ arrays through a two-byte font mapped by a ToUnicode CMap.
    /// </summary>
    static byte[] MakePdf(params (int Size, string Text)[] lines) => MakePdf("F1", false, lines);

    /// <summary>The same page with the font under another name; literal strings write each code byte as an octal escape.</summary>
    static byte[] MakePdf(string font, bool literal, (int Size, string Text)[] lines)
    {
        var chars = lines.SelectMany(l => l.Text).Distinct().ToList();
        string Hex(char c) => (chars.IndexOf(c) + 1).ToString("X4");
        var content = new StringBuilder();
        var y = 760;
        foreach (var (size, text) in lines)
        {
            // Kerning numbers between the strings, as TJ arrays carry them.
            var parts = text.Select(c => literal ? $"(\\000\\{Convert.ToString(chars.IndexOf(c) + 1, 8).PadLeft(3, '0')})" : $"<{Hex(c)}>");
            content.Append($"/P <</MCID {y % 7} >>BDC BT /{font} {size} Tf 72 {y -= size * 2} Td [{string.Join(" -20 ", parts)}] TJ ET EMC\n");
        }
        var cmap = $"/CIDInit /ProcSet findresource begin\nbegincmap\n{chars.Count} beginbfchar\n"
            + string.Concat(chars.Select(c => $"<{Hex(c)}> <{(int)c:X4}>\n")) + "endbfchar\nendcmap\nend\n";
        var objs = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            $"<< /Type /Page /Parent 2 0 R /Resources << /Font << /{font} 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type0 /BaseFont /Song /ToUnicode 6 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{content}endstream",
            $"<< /Length {cmap.Length} >>\nstream\n{cmap}endstream",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        for (var i = 0; i < objs.Length; i++) pdf.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
        pdf.Append("trailer << /Root 1 0 R >>\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    [Fact]
    public void Pdf_import_reads_tj_arrays_through_the_cmap_in_order_with_headings_by_size()
    {
        var dir = Exe.TempDir();
        var pdf = Path.Combine(dir, "in.pdf");
        File.WriteAllBytes(pdf, MakePdf((24, "季度报告"), (16, "收入概况"), (12, "本季度收入增长明显，"), (12, "团队扩大到十人，客户满意度继续提升。")));
        var md = Path.Combine(dir, "out.md");
        var (code, output) = Exe.Run(new[] { "--importpdf", pdf, md }, timeoutMs: 30_000);
        Assert.True(code == 0, output);
        Assert.Equal("# 季度报告\n\n## 收入概况\n\n本季度收入增长明显，团队扩大到十人，客户满意度继续提升。\n", File.ReadAllText(md));
        Assert.Contains("页数 1 · 标题 2", output);
    }

    [Fact]
    public void Pdf_import_reads_octal_escapes_in_literal_strings_of_a_font_named_otherwise()
    {
        var dir = Exe.TempDir();
        var pdf = Path.Combine(dir, "in.pdf");
        File.WriteAllBytes(pdf, MakePdf("TT1", true, [(24, "季度报告"), (12, "本季度收入增长明显，团队扩大到十人，客户满意度继续提升。")]));
        var md = Path.Combine(dir, "out.md");
        var (code, output) = Exe.Run(new[] { "--importpdf", pdf, md }, timeoutMs: 30_000);
        Assert.True(code == 0, output);
        Assert.Equal("# 季度报告\n\n本季度收入增长明显，团队扩大到十人，客户满意度继续提升。\n", File.ReadAllText(md));
    }

    [Fact]
    public void Pdf_import_of_an_encrypted_file_fails_with_its_message()
    {
        var dir = Exe.TempDir();
        var pdf = Path.Combine(dir, "locked.pdf");
        File.WriteAllText(pdf, "%PDF-1.4\n1 0 obj\n<< /Type /Catalog >>\nendobj\ntrailer << /Root 1 0 R /Encrypt 2 0 R >>\n");
        var (code, output) = Exe.Run("--importpdf", pdf, Path.Combine(dir, "out.md"));
        Assert.Equal(1, code);
        Assert.Contains("导入失败：这个 PDF 加了密", output);
    }
}
