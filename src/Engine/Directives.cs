/*
 * Cuts Markdown into an ordered list of plain-text runs and ::: directive blocks in one forward
 * pass. An opener becomes a block only if a bare ::: line follows somewhere later. Text runs
 * between blocks are joined, and whitespace-only runs are dropped. Only cover blocks turn key:
 * value lines into Attrs; other blocks keep their inner lines as body.
 */
using System.Text.RegularExpressions;

namespace GzhTypeset.Engine;

/// <summary>
/// 公众号专属指令块，采用 ::: 约定：
///
///   ::: cover
///   eyebrow: 养生栏目
///   title: 人一过 50，这 3 件事最养肾
///   summary: 国医大师给出的养肾路线
///   cover: assets/cover.jpg
///   :::
///
/// 单遍自扫描，把指令块与普通文本段切开。
/// </summary>
internal static class Directives
{
    /// <summary>
    /// The name must start with a letter, and the rest of the line is the argument: "::: tip 注意"
    /// gives name tip, arg 注意. A bare ::: never matches here.
    /// </summary>
    static readonly Regex Open = new(@"^\s*:::\s*([A-Za-z][A-Za-z0-9_-]*)\s*(.*?)\s*$", RegexOptions.Compiled);
    static readonly Regex Close = new(@"^\s*:::\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Accepts an ASCII or a full-width colon; the lazy value group followed by \s*$ drops trailing
    /// spaces.
    /// </summary>
    static readonly Regex Attr = new(@"^\s*([A-Za-z_][A-Za-z0-9_]*)\s*[:：]\s*(.*?)\s*$", RegexOptions.Compiled);

    /// <summary>从 Markdown 切出指令块与普通文本段。</summary>
    public static List<Segment> Split(string markdown)
    {
        var result = new List<Segment>();
        if (string.IsNullOrEmpty(markdown)) return result;
        // 统一换行
        var src = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var buffer = new List<string>();
        void FlushText()
        {
            if (buffer.Count == 0) return;
            var text = string.Join("\n", buffer);
            buffer.Clear();
            // 空白段不留
            if (!string.IsNullOrWhiteSpace(text))
                result.Add(new Segment { IsDirective = false, Text = text });
        }

        int i = 0;
        while (i < src.Length)
        {
            var line = src[i];
            var m = Open.Match(line);
            // 未知指令名也收下，交给调用方判断
            if (!m.Success) { buffer.Add(line); i++; continue; }
            // 找闭合；没有闭合的按普通文本处理
            int j = i + 1;
            // The first bare ::: after the opener closes it, so the closer of an inner block ends
            // the outer one.
            for (; j < src.Length; j++)
                if (Close.IsMatch(src[j])) break;
            // Only the opener line becomes text; the lines after it are scanned again and may open
            // their own block.
            if (j >= src.Length) { buffer.Add(line); i++; continue; }

            // Flushing first keeps the pending text ahead of this block in the result.
            FlushText();
            // The name is lowercased, so "Cover" is treated like cover.
            var name = m.Groups[1].Value.ToLowerInvariant();
            var arg = m.Groups[2].Value.Trim();
            var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var bodyLines = new List<string>();
            for (int k = i + 1; k < j; k++)
            {
                // For cover, a repeated key overwrites the earlier value, and keys compare
                // case-insensitively.
                var am = Attr.Match(src[k]);
                // 属性行只在 cover 这类结构化块里提取；其它块的 body 原样透传
                if (name == "cover" && am.Success) attrs[am.Groups[1].Value] = am.Groups[2].Value;
                else bodyLines.Add(src[k]);
            }
            // Trim('\n') removes only blank lines at the edges; spaces inside the body stay.
            result.Add(new Segment {
                IsDirective = true, Name = name, Arg = arg,
                Text = string.Join("\n", bodyLines).Trim('\n'), Attrs = attrs
            });
            // Resume after the closing line, so it is never seen as text.
            i = j + 1;
        }
        FlushText();
        return result;
    }

    internal sealed class Segment
    {
        public bool IsDirective { get; init; }
        public string Name { get; init; } = "";
        public string Arg { get; init; } = "";
        public string Text { get; init; } = "";
        public Dictionary<string, string> Attrs { get; init; } =
            new(StringComparer.OrdinalIgnoreCase);
    }
}
