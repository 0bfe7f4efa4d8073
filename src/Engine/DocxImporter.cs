/*
 * Converts the body of a .docx package into Markdown, along with counts and notes for the user.
 * Convert loads word/document.xml and walks only the direct children of w:body. Each paragraph
 * gets its inline text from ReadParagraph, then HeadingLevel and IsListItem choose between a #
 * heading, a - list line and a plain paragraph. Each table goes to AppendTable. All output goes
 * into one StringBuilder, so the branches look at its last characters to keep a blank line between
 * blocks, and body children other than paragraphs and tables produce nothing.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace GzhTypeset.Engine;

/// <summary>
/// 从 .docx 导入正文（免费版能力）
///
/// 走读 word/document.xml：标题（按样式或大纲级别）→ # ~ ######
/// 列表 → -，加粗整段 → **x**，表格 → GFM 表格，图片不解析，只计数并提示手动补。
/// 复杂合并单元格、浮动文本框这类东西解析不出来，导完务必回编辑区核对。
/// </summary>
public static class DocxImporter
{
    /// <summary>
    /// Namespace in XName's {uri} form, so W + "p" gives the qualified name of w:p that every
    /// lookup below uses.
    /// </summary>
    const string W = "{http://schemas.openxmlformats.org/wordprocessingml/2006/main}";

    public static Result Convert(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var entry = zip.GetEntry("word/document.xml")
            ?? throw new InvalidOperationException("这不是一个正常的 .docx 文件");
        using var stream = entry.Open();
        var doc = XDocument.Load(stream);
        var body = doc.Root?.Element(W + "body")
            ?? throw new InvalidOperationException("文档结构异常");

        var sb = new System.Text.StringBuilder();
        var notes = new List<string>();
        int headings = 0, paragraphs = 0, tables = 0, images = 0;

        foreach (var node in body.Elements())
        {
            if (node.Name == W + "p")
            {
                var (text, boldAll) = ReadParagraph(node);
                // This counts paragraphs that contain a drawing, not drawings: two pictures in one
                // paragraph count once. A picture alone in its paragraph counts too.
                if (node.Descendants(W + "drawing").Any() || node.Descendants(W + "pict").Any())
                    images++;
                if (text.Length == 0) continue;

                // Heading detection comes before the list check, so a numbered heading becomes a #
                // line, not a list item.
                int level = HeadingLevel(node);
                if (level > 0)
                {
                    headings++;
                    sb.Append(new string('#', level)).Append(' ').Append(text).Append("\n\n");
                }
                else if (IsListItem(node))
                {
                    paragraphs++;
                    // A single newline keeps consecutive items in one Markdown list; the next
                    // plain paragraph or table adds the blank line that closes it.
                    sb.Append("- ").Append(text).Append('\n');
                }
                else
                {
                    // Worked case for the short-bold rule below: its 40 limit also counts the
                    // per-run ** markers, so bold runs 关键 and 结论 arrive as **关键****结论** (12
                    // characters) and are written as **关键结论**.
                    paragraphs++;
                    // A list line before ends with one newline; the blank line ends the list.
                    if (sb.Length > 1 && sb[^2] != '\n') sb.Append('\n');
                    // 整段加粗且很短的，当小标题处理；每个 run 已自带 **，合成一对
                    if (boldAll && text.Length <= 40)
                        sb.Append("**").Append(text.Replace("**", "")).Append("**");
                    else
                        sb.Append(text);
                    sb.Append("\n\n");
                }
            }
            else if (node.Name == W + "tbl")
            {
                tables++;
                AppendTable(node, sb);
            }
        }

        if (images > 0)
            notes.Add($"原文里有 {images} 处图片，docx 导入不解析图片，请在编辑区手动补");
        if (tables > 0)
            notes.Add($"识别到 {tables} 个表格，复杂合并单元格可能串行，请核对");

        // 连续两个列表之间不要空行，否则语法会断成两段
        var md = sb.ToString().Replace("-\n\n-", "-\n-");
        return new Result
        {
            Markdown = md.Trim() + "\n",
            Headings = headings,
            Paragraphs = paragraphs,
            Tables = tables,
            Images = images,
            Notes = notes
        };
    }

    /// <returns>文字，以及是否整段都是加粗</returns>
    static (string text, bool boldAll) ReadParagraph(XElement p)
    {
        var sb = new System.Text.StringBuilder();
        bool allBold = true, any = false;
        foreach (var run in p.Descendants(W + "r"))
        {
            var t = run.Element(W + "t")?.Value ?? "";
            // An empty run adds a space only if it holds w:tab; other empty runs, w:br included,
            // add nothing and do not affect boldness.
            if (t.Length == 0)
            {
                // 制表符、换行符在 run 里用独立元素表示
                if (run.Element(W + "tab") != null) sb.Append(' ');
                continue;
            }
            any = true;
            bool bold = run.Element(W + "rPr")?.Element(W + "b") != null;
            bool italic = run.Element(W + "rPr")?.Element(W + "i") != null;
            if (!bold) allBold = false;

            if (bold) sb.Append("**").Append(t).Append("**");
            else if (italic) sb.Append('*').Append(t).Append('*');
            else sb.Append(t);
        }
        return (sb.ToString().Trim(), allBold && any);
    }

    static int HeadingLevel(XElement p)
    {
        // The first match wins: HeadingN with N from 1 to 6, then a one-character style id from 1
        // to 6, then any id containing 标题, then the outline level. The 标题 case tests digits with
        // Contains, so 标题 2 gives 2, 标题 5 falls to 3 and 标题 12 gives 1.
        var style = p.Element(W + "pPr")?.Element(W + "pStyle")?.Attribute(W + "val")?.Value ?? "";
        // Word 的内建标题样式叫 Heading1 … Heading6，中文模板常叫"标题 1"
        if (style.StartsWith("Heading", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(style["Heading".Length..], out var n) && n is >= 1 and <= 6)
            return n;
        if (style.Length == 1 && style[0] is >= '1' and <= '6')
            return style[0] - '0';
        if (style.Contains("标题"))
            return style.Contains('1') ? 1 : style.Contains('2') ? 2 : 3;

        var lvl = p.Element(W + "pPr")?.Element(W + "outlineLvl")?.Attribute(W + "val")?.Value;
        // outlineLvl is zero-based: val 0 is level 1. Levels past 6 stay at ######.
        if (lvl != null && int.TryParse(lvl, out var o) && o is >= 0 and <= 8)
            return Math.Min(o + 1, 6);
        return 0;
    }

    static bool IsListItem(XElement p)
    {
        var ppr = p.Element(W + "pPr");
        // Numbering properties alone make a list item, as does a style id containing List in any
        // case, such as ListParagraph; ordered lists also come out as - bullets.
        if (ppr?.Element(W + "numPr") != null) return true;
        var style = ppr?.Element(W + "pStyle")?.Attribute(W + "val")?.Value ?? "";
        return style.Contains("List", StringComparison.OrdinalIgnoreCase);
    }

    static void AppendTable(XElement tbl, System.Text.StringBuilder sb)
    {
        var rows = tbl.Elements(W + "tr").ToList();
        if (rows.Count == 0) return;

        // These two steps leave one blank line before the table: after plain text both append,
        // after a list line ending in one newline only the second does, and after a paragraph's
        // two newlines neither does.
        if (sb.Length > 0 && sb[^1] != '\n') sb.Append('\n');
        if (sb.Length > 0 && sb[^2] != '\n') sb.Append('\n');

        bool firstRow = true;
        foreach (var tr in rows)
        {
            // A cell's paragraphs are joined with spaces, their runs without, which flattens cells
            // with several paragraphs. A literal | would split the cell, so it becomes 丨.
            var cells = tr.Elements(W + "tc").Select(tc =>
                string.Join(" ", tc.Descendants(W + "t").GroupBy(t => t.Ancestors(W + "p").FirstOrDefault()).Select(g => string.Concat(g.Select(t => t.Value))))
                      .Replace("|", "丨").Trim()).ToList();
            if (cells.Count == 0) continue;

            sb.Append('|').Append(string.Join(" | ", cells)).Append("|\n");
            // The first row with cells becomes the header and gets a --- separator matching its
            // own cell count; a leading tr without tc is skipped, and the next row takes the
            // header role.
            if (firstRow)
            {
                sb.Append('|').Append(string.Join(" | ", cells.Select(_ => "---"))).Append("|\n");
                firstRow = false;
            }
        }
        sb.Append('\n');
    }

    public sealed class Result
    {
        public string Markdown { get; init; } = "";
        public int Headings { get; init; }
        public int Paragraphs { get; init; }
        public int Tables { get; init; }
        public int Images { get; init; }
        public List<string> Notes { get; init; } = new();
    }
}
