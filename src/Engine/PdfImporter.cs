/*
 * Turns a PDF file into editable Markdown by scanning its raw bytes locally, without a full PDF
 * engine. Convert reads the file as Latin-1 text. PdfDoc.Parse then splits it into numbered
 * objects and inflates their Flate streams. PageObjects finds the pages, and each page's content
 * streams are tokenized by CollectFromStream into Line records that carry a font size, with
 * FontMaps and CMap turning string bytes into Unicode through each font's ToUnicode map. Build
 * then merges the lines into paragraphs and guesses heading levels from font size, and Result
 * returns the Markdown, counts and advice notes.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace GzhTypeset.Engine;

/// <summary>
/// PDF 导入成 Markdown：只在本地解析文件里的文字数据。
///
/// 输出 Markdown，要的是人能改、能对比的东西。转换有损，所以尽量少加工：
/// 同一段的行直接接起来，只有两端都是 ASCII 字母/数字时才补一个空格。
///
/// 只提取文字：图不保留，表格被拆平成文字行（没法重建二维结构，
/// 这点在报告里写明让作者核对）。标题层级来自字号猜测。
/// </summary>
public static class PdfImporter
{
    /// <summary>
    /// Output of Convert; Pages counts every page object found, including pages that yielded no
    /// text, and Chars sums raw line lengths before Clean runs.
    /// </summary>
    public sealed class Result
    {
        public string Markdown { get; init; } = "";
        public int Pages { get; init; }
        public int Chars { get; init; }
        public int Headings { get; init; }
        public int Paragraphs { get; init; }
        public List<string> Notes { get; init; } = new();
    }

    public static Result Convert(string path)
    {
        // Latin-1 maps each byte 0–255 to the char with the same code, so binary stream data
        // survives as a string and Encoding.Latin1.GetBytes in Inflate and Map recovers the exact
        // bytes.
        var raw = File.ReadAllBytes(path);
        var data = Encoding.Latin1.GetString(raw);
        // A plain substring search over the whole raw file, so any occurrence of this name rejects
        // the file before parsing.
        if (data.Contains("/Encrypt")) throw new InvalidOperationException("这个 PDF 加了密，先解除限制再导入");

        var doc = PdfDoc.Parse(data);
        var pages = doc.PageObjects();
        var lines = new List<Line>();

        foreach (int pg in pages)
        {
            var page = doc.Object(pg);
            if (page == null) continue;
            // Font resource names such as /F1 are local to a page, so the code-to-Unicode maps are
            // rebuilt for each page.
            var fontMap = doc.FontMaps(page);
            foreach (int cid in page.ContentIds)
            {
                var obj = doc.Object(cid);
                if (obj == null) continue;
                // Lines from all pages go into one shared list in page order, so a paragraph can
                // run across a page break; objects without stream data contribute nothing.
                CollectFromStream(obj.Data ?? Array.Empty<byte>(), fontMap, lines);
            }
        }

        string md = Build(lines, out int headings, out int paras);
        int chars = lines.Sum(l => l.Text.Length);
        var notes = new List<string>();
        // Fewer than 20 extracted characters is treated as no text, e.g. a scanned file whose only
        // text is a few page numbers.
        if (lines.Count == 0 || chars < 20)
            notes.Add("没提取到文字：多半是扫描件（图片型 PDF），请先做 OCR");
        else
        {
            notes.Add("PDF 只保留文字顺序，表格 / 多栏 / 页眉页脚会串位，请核对结构");
            notes.Add("标题层级是按字号猜的，不对的地方直接改 ## 数量");
        }
        return new Result { Markdown = md, Pages = pages.Count, Chars = chars,
                            Headings = headings, Paragraphs = paras, Notes = notes };
    }

    // ===== 成文：按字号定标题，行按字号和句末标点归并成段 =====
    static string Build(List<Line> lines, out int headings, out int paras)
    {
        // Two passes: first pick the body font size, then stream lines into a pending block that
        // FlushBlocks turns into a heading or paragraph.
        headings = 0; paras = 0;
        var sb = new StringBuilder();

        // 正文字号 = 文字量最多的那个字号
        var sizes = lines.Where(l => l.Text.Length > 0 && l.Size > 0)
            .GroupBy(l => (int)Math.Round(l.Size))
            .OrderByDescending(g => g.Sum(x => x.Text.Length))
            .Select(g => g.Key).ToList();
        // Sizes are rounded to whole points and the group with the most characters wins, e.g. 500
        // chars at 10.4 and 40 chars at 16 give body 10; with no sized text, 12 is used.
        float body = sizes.Count > 0 ? sizes[0] : 12f;

        // 逐行归并成段：同字号连读，字号一变就断开
        var pending = new List<(string text, float size)>();
        foreach (var l in lines)
        {
            string text = Clean(l.Text);
            // A line that cleans to nothing acts as a paragraph break.
            if (text.Length == 0) { FlushBlocks(sb, pending, body, ref headings, ref paras); continue; }

            // The new line is compared only with the last pending line, so a jump of more than 0.4
            // points (e.g. 10 to 16) closes the block before the larger line starts a new one.
            if (pending.Count > 0 && Math.Abs(pending[^1].size - l.Size) > 0.4f)
                FlushBlocks(sb, pending, body, ref headings, ref paras);

            pending.Add((text, l.Size));

            // Only lines of 12 or more characters end a paragraph on sentence punctuation, so
            // short fragments like "1." stay pending and join the following line.
            if (text.Length >= 12 && "。！？.!?；;".Contains(text[^1]))
                FlushBlocks(sb, pending, body, ref headings, ref paras);
        }
        FlushBlocks(sb, pending, body, ref headings, ref paras);

        // Trimming drops the trailing blank line; an empty document yields just "\n".
        return sb.ToString().Trim() + "\n";
    }

    /// <summary>
    /// Joins the pending lines, empties the list and writes one Markdown block; the block counts as
    /// a paragraph even when it becomes a heading.
    /// </summary>
    static void FlushBlocks(StringBuilder sb, List<(string text, float size)> blocks, float body, ref int headings, ref int paras)
    {
        if (blocks.Count == 0) return;
        string joined = "";
        foreach (var (text, _) in blocks)
        {
            if (joined.Length == 0) joined = text;
            else
            {
                // 只有两端都是 ASCII 字母/数字才补空格，中文行之间直接相连
                bool latin = char.IsLetterOrDigit(joined[^1]) && text.Length > 0 && char.IsLetterOrDigit(text[0])
                          && joined[^1] < 128 && text[0] < 128;
                // Spacing example: "PDF" + "import" gives "PDF import", two Chinese lines join
                // directly, and "word," + "next" gets no space because ',' is not a letter or
                // digit.
                joined += (latin ? " " : "") + text;
            }
        }
        // The level is decided by the largest size in the block, so one oversized line promotes
        // the whole block.
        float maxSize = blocks.Max(b => b.size);
        // Cleared before the whitespace check so that a blank block still leaves the list empty
        // for the next caller.
        blocks.Clear();
        if (string.IsNullOrWhiteSpace(joined)) return;

        paras++;
        // Worked example with body 10: max size 16 reaches 15.5 and gives "#", 13 reaches 12.5 and
        // gives "##", and 11.5 reaches 11 and gives "###"; over the length limits (60, 60, 40
        // chars) it stays body text.
        if (body > 0 && maxSize >= body * 1.55f && joined.Length <= 60) { sb.Append("# ").Append(joined).Append("\n\n"); headings++; }
        else if (body > 0 && maxSize >= body * 1.25f && joined.Length <= 60) { sb.Append("## ").Append(joined).Append("\n\n"); headings++; }
        else if (body > 0 && maxSize >= body * 1.10f && joined.Length <= 40) { sb.Append("### ").Append(joined).Append("\n\n"); headings++; }
        else sb.Append(joined).Append("\n\n");
    }

    static string Clean(string s)
    {
        // The non-breaking space is replaced first so that it is trimmed and merged like an
        // ordinary space.
        string t = s.Replace("\u00A0", " ").Trim();
        // 软连字（\u00AD）是排版提示，不是换行符
        t = t.Replace("\u00AD", "").Replace("\u200B", "").Replace("\uFEFF", "");
        // 连续空格压成一个
        while (t.Contains("  ")) t = t.Replace("  ", " ");
        return t;
    }

    // ===== 内容流解码 =====
    static void CollectFromStream(byte[] stream, Dictionary<string, Dictionary<int, string>> fontMap, List<Line> lines)
    {
        // Minimal tokenizer: literal and hex strings are decoded and appended to the current line,
        // "/Name size Tf" sets the font and size, and positioning or showing operators end the
        // line; e.g. "[(A) -20 (B)] TJ" appends "A" and "B", ignores -20 and the brackets, then
        // breaks at TJ.
        var s = Encoding.Latin1.GetString(stream);
        string curFont = "";
        float curSize = 0;
        int i = 0;
        // lineSize is the largest font size used by any string on the line, and it resets to 0 at
        // each break.
        var line = new StringBuilder(); float lineSize = 0;

        void BreakLine()
        {
            var t = line.ToString().Trim();
            // Whitespace-only lines are dropped, so a run of breaks adds nothing.
            if (t.Length > 0) lines.Add(new Line { Text = t, Size = lineSize });
            line.Clear(); lineSize = 0;
        }

        while (i < s.Length)
        {
            char ch = s[i];
            if (ch == '(')
            {
                var (raw, next) = ReadLiteral(s, i);
                i = next;
                line.Append(Map(raw, curFont, fontMap));
                if (curSize > lineSize) lineSize = curSize;
            }
            else if (ch == '<' && i + 1 < s.Length && s[i + 1] != '<')
            {
                // A single '<' starts a hex string; "<<" falls through to the operator branch and
                // is skipped as a dictionary opener.
                var (raw, next) = ReadHex(s, i);
                i = next;
                if (raw.Length > 0)
                {
                    line.Append(Map(raw, curFont, fontMap));
                    if (curSize > lineSize) lineSize = curSize;
                }
            }
            else if (ch == '/')
            {
                // 名字 token；后跟数字 + Tf 视为字号切换
                int j = i + 1;
                while (j < s.Length && !IsDelim(s[j])) j++;
                // Only the name is consumed here; the lookahead below uses a copy of the index.
                string name = s.Substring(i + 1, j - i - 1);
                // 看下一个 token 是不是 Tf
                int save = j;
                SkipSpaces(s, ref save);
                float size = ReadNumber(s, ref save);
                // ReadNumber yields 0 when no number follows, so a name like "/P <<...>> BDC"
                // leaves the font and size unchanged.
                if (size > 0 && PeekToken(s, save) == "Tf")
                { curFont = name; curSize = size; }
                // Resuming right after the name lets the size and "Tf" be read again as plain
                // tokens, and neither of them triggers a break.
                i = j;
            }
            else if (char.IsWhiteSpace(ch))
            {
                i++;
            }
            else
            {
                // 操作符
                int st = i;
                while (i < s.Length && !IsDelim(s[i])) i++;
                // [ ] { } % 这类不起 token 的分隔符：跳过，否则原地打转；<< >> 整个跳过，字典里不出字
                if (i == st) i += i + 1 < s.Length && s[i] is '<' or '>' && s[i + 1] == s[i] ? 2 : 1;
                string op = s.Substring(st, i - st);
                // Numbers and every other operator (BT, Tf, cm and so on) are read and ignored.
                if (op is "Td" or "TD" or "T*" or "Tm" or "ET" or "TJ" or "Tj")
                { BreakLine(); }
            }
        }
        // Flushes text that no operator has ended yet.
        BreakLine();
    }

    static string Map(string raw, string font, Dictionary<string, Dictionary<int, string>> fontMap)
    {
        // PDF 字符串是一串字节；按字体的 ToUnicode 换回去
        var bytes = Encoding.Latin1.GetBytes(raw);
        // An unknown font or one without ToUnicode entries returns the bytes as Latin-1 characters
        // unchanged.
        if (!fontMap.TryGetValue(font, out var map) || map.Count == 0) return raw;
        return CMap.Apply(bytes, map);
    }

    static bool IsDelim(char c) => char.IsWhiteSpace(c) || c is '(' or ')' or '<' or '>' or '[' or ']' or '{' or '}' or '/' or '%';
    static void SkipSpaces(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
    static string PeekToken(string s, int i) { SkipSpaces(s, ref i); int st = i; while (i < s.Length && !IsDelim(s[i])) i++; return s.Substring(st, i - st); }
    static float ReadNumber(string s, ref int i)
    {
        // Accepts digits, signs and '.', parsed with the invariant culture; i moves past whatever
        // was scanned even if parsing fails and 0 is returned.
        SkipSpaces(s, ref i);
        int st = i;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] is '+' or '-' or '.')) i++;
        return float.TryParse(s.Substring(st, i - st), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : 0;
    }

    /// <summary>
    /// Returns the decoded bytes as chars and the index just past the closing parenthesis, or the
    /// end of the stream if none is found.
    /// </summary>
    static (string raw, int next) ReadLiteral(string s, int i)
    {
        var sb = new StringBuilder();
        // Counts unescaped nested parentheses, which stay part of the string; only a ')' at depth
        // 0 ends it.
        int depth = 0;
        i++; // 跳过 (
        while (i < s.Length)
        {
            char c = s[i];
            if (c == '\\' && i + 1 < s.Length && s[i + 1] is >= '0' and <= '7')
            {
                // \ddd：一到三位八进制，一个字节
                int v = 0, k = i + 1;
                // At most three octal digits, e.g. "\101" gives 65 ('A'); "\777" is 511 and is
                // masked to 255.
                for (; k < s.Length && k < i + 4 && s[k] is >= '0' and <= '7'; k++) v = v * 8 + (s[k] - '0');
                sb.Append((char)(v & 0xFF));
                i = k;
            }
            else if (c == '\\' && i + 1 < s.Length)
            {
                char n = s[i + 1];
                // Any other escaped char, including '(' and ')', is kept literally, so escaped
                // parentheses never change the depth.
                sb.Append(n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', 'b' => '\b', 'f' => '\f', _ => n });
                i += 2;
            }
            else if (c == '(') { depth++; sb.Append(c); i++; }
            else if (c == ')') { if (depth == 0) { i++; break; } depth--; sb.Append(c); i++; }
            else { sb.Append(c); i++; }
        }
        return (sb.ToString(), i);
    }

    static (string raw, int next) ReadHex(string s, int i)
    {
        // A missing '>' yields an empty string and moves the scan to the end.
        int end = s.IndexOf('>', i);
        if (end < 0) return ("", s.Length);
        var hex = new StringBuilder();
        // Whitespace and other non-hex chars between the brackets are dropped before pairing.
        foreach (char c in s.Substring(i + 1, end - i - 1))
            if (Uri.IsHexDigit(c)) hex.Append(c);
        var sb = new StringBuilder();
        // Digits are taken in pairs, so an odd trailing digit is ignored, e.g. "<48 65 6>" gives
        // "He".
        for (int k = 0; k + 1 < hex.Length; k += 2)
            sb.Append((char)byte.Parse(hex.ToString().AsSpan(k, 2), System.Globalization.NumberStyles.HexNumber));
        return (sb.ToString(), end + 1);
    }

    // ===== Flate 解压：先按 zlib 跳过 2 字节头，不行再当裸 deflate =====
    static byte[] Inflate(string slice, string dict)
    {
        // Streams whose dictionary does not mention /FlateDecode come back unchanged.
        var bytes = Encoding.Latin1.GetBytes(slice);
        if (!dict.Contains("/FlateDecode")) return bytes;
        // First skip 2 bytes as a zlib header, then try raw deflate; an exception or empty output
        // moves on, and if both fail the original bytes are returned.
        foreach (int skip in new[] { 2, 0 })
        {
            if (bytes.Length <= skip) continue;
            try
            {
                using var ms = new MemoryStream(bytes, skip, bytes.Length - skip);
                using var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress);
                using var outMs = new MemoryStream();
                ds.CopyTo(outMs);
                if (outMs.Length > 0) return outMs.ToArray();
            }
            catch { }
        }
        return bytes;
    }

    /// <summary>
    /// Size stays 0 when text was shown before any Tf.
    /// </summary>
    sealed class Line
    {
        public float Size;
        public string Text = "";
    }

    // ===== 极简 PDF 对象模型 =====
    sealed class PdfObject
    {
        public int Num;
        public string Dict = "";
        /// <summary>
        /// Null for objects without a stream section.
        /// </summary>
        public byte[] Data;
        public List<int> ContentIds { get; } = new List<int>();

        /// <summary>
        /// Reads /Contents as either one reference or an array, e.g. "/Contents [4 0 R 5 0 R]"
        /// gives 4 then 5; the array ends at the first ']'.
        /// </summary>
        public void InitContents()
        {
            ContentIds.Clear();
            var m = Regex.Match(Dict, @"/Contents\s*(\d+\s+\d+\s+R|\[)");
            if (!m.Success) return;
            if (m.Groups[1].Value.Contains('['))
            {
                int start = m.Index + m.Length;
                int end = Dict.IndexOf(']', start);
                if (end < 0) end = Dict.Length;
                foreach (Match r in Regex.Matches(Dict[start..end], @"(\d+)\s+\d+\s+R"))
                    ContentIds.Add(int.Parse(r.Groups[1].Value));
            }
            else
            {
                var r = Regex.Match(m.Groups[1].Value, @"(\d+)\s+\d+\s+R");
                if (r.Success) ContentIds.Add(int.Parse(r.Groups[1].Value));
            }
        }
    }

    // 不是完整的 PDF 引擎：按文件体扫 `N 0 obj ... endobj`，
    // 拿到每个对象的字典和流，再顺页树摸到页面，取每页的内容流和字体。
    // 字体映射只认 ToUnicode cmap。
    // ===== PDF 文件结构（对象 / 页树 / 内容流）=====
    sealed class PdfDoc
    {
        readonly Dictionary<int, PdfObject> _objs = new Dictionary<int, PdfObject>();

        public static PdfDoc Parse(string raw)
        {
            var doc = new PdfDoc();
            // Headers are matched anywhere in the file, and a later object with the same number
            // overwrites an earlier one in _objs.
            foreach (Match m in Regex.Matches(raw, @"(\d+)\s+\d+\s+obj"))
            {
                int num = int.Parse(m.Groups[1].Value);
                int start = m.Index + m.Length;
                // An object's body runs to the next "endobj", or to the end of the file.
                int end = raw.IndexOf("endobj", start, StringComparison.Ordinal);
                if (end < 0) end = raw.Length;
                string body = raw[start..end];
                // Text before the first "stream" is the dictionary; the data ends at the last
                // "endstream" in the body.
                int sIdx = body.IndexOf("stream", StringComparison.Ordinal);
                var obj = new PdfObject { Num = num };
                if (sIdx >= 0)
                {
                    obj.Dict = body[..sIdx];
                    int bs = sIdx + 6;
                    // Skips the CRLF or LF after the keyword so the first data byte is correct,
                    // which the zlib header skip in Inflate depends on.
                    if (body.Length > bs && body[bs] == '\r') bs++;
                    if (body.Length > bs && body[bs] == '\n') bs++;
                    int es = body.LastIndexOf("endstream", StringComparison.Ordinal);
                    if (es < bs) es = body.Length;
                    string slice = body[bs..es];
                    obj.Data = Inflate(slice, obj.Dict);
                }
                else obj.Dict = body;
                obj.InitContents();
                doc._objs[num] = obj;
            }
            return doc;
        }

        public PdfObject Object(int num) => _objs.TryGetValue(num, out var o) ? o : null;

        /// <summary>
        /// Finds the catalog's /Pages reference and walks the page tree in Kids order; if that
        /// yields nothing, it uses every object typed as a page, sorted by object number.
        /// </summary>
        public List<int> PageObjects()
        {
            int rootPages = -1;
            foreach (var o in _objs.Values)
            {
                // Regex.IsMatch allows any spacing between /Type and /Catalog, e.g.
                // "/Type/Catalog".
                if (o.Dict.Contains("/Type") && Regex.IsMatch(o.Dict, @"/Type\s*/Catalog") && !o.Dict.Contains("/Type /Pages"))
                {
                    var m = Regex.Match(o.Dict, @"/Pages\s+(\d+)\s+\d+\s+R");
                    if (m.Success) { rootPages = int.Parse(m.Groups[1].Value); break; }
                }
            }
            var pages = new List<int>();
            if (rootPages > 0) Walk(rootPages, pages, 0);
            // The "[^s]" in the fallback pattern keeps /Pages nodes out but needs one char after
            // "Page", e.g. "/Type /Page/Parent" still matches.
            if (pages.Count == 0)
                pages.AddRange(_objs.Values.Where(o => Regex.IsMatch(o.Dict, @"/Type\s*/Page[^s]"))
                                            .Select(o => o.Num).OrderBy(n => n));
            return pages;
        }

        /// <summary>
        /// Depth-first walk; leaf page objects are added in Kids order and other nodes recurse
        /// through their Kids references.
        /// </summary>
        void Walk(int num, List<int> acc, int depth)
        {
            // Stops past depth 32 or once more than 5000 pages are collected, which also ends
            // reference cycles.
            if (depth > 32 || acc.Count > 5000) return;
            var o = Object(num);
            if (o == null) return;
            if (Regex.IsMatch(o.Dict, @"/Type\s*/Page[^s]"))
            { acc.Add(num); return; }
            // The lazy match takes the text up to the first ']' after /Kids.
            var kids = Regex.Match(o.Dict, @"/Kids\s*\[(.*?)\]", RegexOptions.Singleline);
            if (!kids.Success) return;
            foreach (Match r in Regex.Matches(kids.Groups[1].Value, @"(\d+)\s+\d+\s+R"))
                Walk(int.Parse(r.Groups[1].Value), acc, depth + 1);
        }

        /// <summary>页面 Resources → Font → ToUnicode cmap，成 字体名 → (码 → Unicode)。</summary>
        public Dictionary<string, Dictionary<int, string>> FontMaps(PdfObject page)
        {
            var result = new Dictionary<string, Dictionary<int, string>>();
            // /Resources can be an indirect reference or inline "<<"; when inline, the search goes
            // on in the whole page dictionary.
            var resM = Regex.Match(page.Dict, @"/Resources\s*(\d+\s+\d+\s+R|<<)");
            string resDict = page.Dict;
            if (resM.Success && resM.Groups[1].Value.Contains('R'))
            {
                var r = Regex.Match(resM.Groups[1].Value, @"(\d+)\s+\d+\s+R");
                if (r.Success) { var ro = Object(int.Parse(r.Groups[1].Value)); if (ro != null) resDict = ro.Dict; }
            }
            var fontM = Regex.Match(resDict, @"/Font\s*(\d+\s+\d+\s+R|<<)");
            string fontDict = resDict;
            if (fontM.Success && fontM.Groups[1].Value.Contains('R'))
            {
                var r = Regex.Match(fontM.Groups[1].Value, @"(\d+)\s+\d+\s+R");
                if (r.Success) { var fo = Object(int.Parse(r.Groups[1].Value)); if (fo != null) fontDict = fo.Dict; }
            }

            // Every "/Name N G R" pair in the chosen dictionary counts as a font entry, keyed by
            // the name without its slash.
            foreach (Match m in Regex.Matches(fontDict, @"/([^\s/<>\[\](){}%]+)\s+(\d+)\s+\d+\s+R"))
            {
                var fo = Object(int.Parse(m.Groups[2].Value));
                if (fo == null) continue;
                var tu = Regex.Match(fo.Dict, @"/ToUnicode\s+(\d+)\s+\d+\s+R");
                // A font without /ToUnicode gets an empty map, which makes Map return the raw
                // bytes.
                if (!tu.Success) { result[m.Groups[1].Value] = new Dictionary<int, string>(); continue; }
                var cf = Object(int.Parse(tu.Groups[1].Value));
                result[m.Groups[1].Value] = cf?.Data is { Length: > 0 } data
                    ? CMap.Parse(Encoding.Latin1.GetString(data))
                    : new Dictionary<int, string>();
            }
            return result;
        }
    }

    // ===== ToUnicode cmap 解析 =====
    static class CMap
    {
        /// <summary>
        /// Builds a code-to-string map from the bfchar and bfrange blocks; an entry parsed later
        /// overwrites an earlier one with the same code.
        /// </summary>
        public static Dictionary<int, string> Parse(string text)
        {
            var map = new Dictionary<int, string>();
            // beginbfchar ... endbfchar : <src> <dst>
            foreach (Match blk in Regex.Matches(text, @"beginbfchar(.*?)endbfchar", RegexOptions.Singleline))
                foreach (Match m in Regex.Matches(blk.Groups[1].Value, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]*)>"))
                    Add(map, m.Groups[1].Value, m.Groups[2].Value);
            // beginbfrange ... endbfrange : <src_start> <src_end> <dst_start>
            foreach (Match blk in Regex.Matches(text, @"beginbfrange(.*?)endbfrange", RegexOptions.Singleline))
            {
                string body = blk.Groups[1].Value;
                foreach (Match m in Regex.Matches(body, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>"))
                {
                    int a = System.Convert.ToInt32(m.Groups[1].Value, 16);
                    int z = System.Convert.ToInt32(m.Groups[2].Value, 16);
                    int d = System.Convert.ToInt32(m.Groups[3].Value, 16);
                    // Sequential range, e.g. <0003> <0005> <0041> maps 3, 4 and 5 to "A", "B" and
                    // "C"; at most 0x10000 codes per range.
                    for (int k = a; k <= z && k - a < 0x10000; k++)
                        map[k] = ((char)(d + (k - a))).ToString();
                }
                // 数组形式：<a> <b> [<x1> <x2> ...]
                foreach (Match m in Regex.Matches(body, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>\s*\[(.*?)\]", RegexOptions.Singleline))
                {
                    // Array form: the i-th destination goes to code k+i, which is formatted back
                    // to hex so Add can parse it.
                    int k = System.Convert.ToInt32(m.Groups[1].Value, 16);
                    var dsts = Regex.Matches(m.Groups[3].Value, @"<([0-9A-Fa-f]+)>");
                    for (int i = 0; i < dsts.Count; i++)
                        Add(map, (k + i).ToString("X"), dsts[i].Groups[1].Value);
                }
            }
            return map;
        }

        /// <summary>
        /// Empty destinations are ignored and the source is parsed as hex.
        /// </summary>
        static void Add(Dictionary<int, string> map, string src, string dst)
        {
            if (dst.Length == 0) return;
            int code = System.Convert.ToInt32(src, 16);
            // 目标可能是 UTF-16BE 多单元（emoji / 相邻字符）
            var sb = new StringBuilder();
            // Every 4 hex digits form one UTF-16 unit, e.g. "D83DDE00" gives a surrogate pair (one
            // emoji) and "00410042" gives "AB".
            for (int i = 0; i + 3 < dst.Length; i += 4)
                sb.Append((char)ushort.Parse(dst.AsSpan(i, 4), System.Globalization.NumberStyles.HexNumber));
            // 不足 4 位的短码整体当一个字符
            if (sb.Length == 0 && !string.IsNullOrEmpty(dst)) sb.Append((char)System.Convert.ToInt32(dst, 16));
            // A short destination such as "41" becomes the single char 'A'.
            map[code] = sb.ToString();
        }

        /// <summary>字符串字节 → Unicode。先试单字节码，再试双字节码，都不行就逐字节查。</summary>
        public static string Apply(byte[] bytes, Dictionary<int, string> map)
        {
            // A width wins only if every code in the string maps, e.g. with the map {0x0003: "中"},
            // bytes 00 03 fail width 1 on 0x00 and then succeed at width 2.
            if (TryWidth(bytes, map, 1, out string t1)) return t1;
            if (TryWidth(bytes, map, 2, out string t2)) return t2;
            // 退化：单字节逐个查
            var sb = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
                sb.Append(map.TryGetValue(bytes[i], out var v) ? v : ((char)bytes[i]).ToString());
            return sb.ToString();
        }

        /// <summary>
        /// Fails on empty input or a length not divisible by w; codes are read big-endian, e.g.
        /// bytes 01 02 at width 2 give 0x0102.
        /// </summary>
        static bool TryWidth(byte[] bytes, Dictionary<int, string> map, int w, out string text)
        {
            text = "";
            if (bytes.Length == 0 || bytes.Length % w != 0) return false;
            var sb = new StringBuilder();
            for (int i = 0; i < bytes.Length; i += w)
            {
                int code = 0;
                for (int k = 0; k < w; k++) code = (code << 8) | bytes[i + k];
                // One missing code rejects the whole width, and the caller falls back to the next
                // width or to byte-by-byte lookup.
                if (!map.TryGetValue(code, out string v)) return false;
                sb.Append(v);
            }
            text = sb.ToString();
            return true;
        }
    }
}
