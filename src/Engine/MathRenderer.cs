/*
 * Turns a small LaTeX subset into a standalone SVG, and replaces $…$ and $$…$$ in Markdown with
 * image links whose target is a base64 SVG data URI. ConvertMarkdown walks the lines and skips
 * fenced blocks. ConvertLine finds the formulas, and Img calls ToDataUri, ToSvg and then Render.
 * Render runs Parse, which builds a flat list of Node records and recurses only into fraction,
 * radical, script and group arguments. Layout then measures each node with approximate glyph
 * metrics and emits nested translated groups around a baseline at y = 0. If rendering throws, Img
 * leaves the formula as inline code.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GzhTypeset.Engine;

/// <summary>
/// 将 LaTeX 数学表达式渲染为自包含 SVG（无需联网的纯本地方案）。
/// 支持 \frac、\sqrt[]{}、^ _、常用希腊字母/运算符、求和积分等，并带基线对齐的排版。
/// </summary>
public static class MathRenderer
{
    #region 符号表

    /// <summary>
    /// Keys are command names without the backslash, and lookup is case-sensitive, so "Gamma" and
    /// "gamma" differ. Big only makes Layout draw the glyph at 1.25 em. Names not in the table
    /// become upright words that still show the backslash.
    /// </summary>
    private static readonly Dictionary<string, (string Ch, bool Big)> Symbols = new()
    {
        ["alpha"] = ("α", false), ["beta"] = ("β", false), ["gamma"] = ("γ", false),
        ["delta"] = ("δ", false), ["epsilon"] = ("ε", false), ["varepsilon"] = ("ε", false),
        ["zeta"] = ("ζ", false), ["eta"] = ("η", false), ["theta"] = ("θ", false),
        ["vartheta"] = ("ϑ", false), ["iota"] = ("ι", false), ["kappa"] = ("κ", false),
        ["lambda"] = ("λ", false), ["mu"] = ("μ", false), ["nu"] = ("ν", false),
        ["xi"] = ("ξ", false), ["pi"] = ("π", false), ["rho"] = ("ρ", false),
        ["sigma"] = ("σ", false), ["tau"] = ("τ", false), ["upsilon"] = ("υ", false),
        ["phi"] = ("ϕ", false), ["varphi"] = ("φ", false), ["chi"] = ("χ", false),
        ["psi"] = ("ψ", false), ["omega"] = ("ω", false),
        ["Gamma"] = ("Γ", false), ["Delta"] = ("Δ", false), ["Theta"] = ("Θ", false),
        ["Lambda"] = ("Λ", false), ["Xi"] = ("Ξ", false), ["Pi"] = ("Π", false),
        ["Sigma"] = ("Σ", false), ["Phi"] = ("Φ", false), ["Psi"] = ("Ψ", false), ["Omega"] = ("Ω", false),
        ["times"] = ("×", false), ["div"] = ("÷", false), ["cdot"] = ("·", false),
        ["pm"] = ("±", false), ["mp"] = ("∓", false),
        ["le"] = ("≤", false), ["leq"] = ("≤", false), ["ge"] = ("≥", false), ["geq"] = ("≥", false),
        ["ne"] = ("≠", false), ["neq"] = ("≠", false), ["approx"] = ("≈", false),
        ["equiv"] = ("≡", false), ["in"] = ("∈", false), ["notin"] = ("∉", false),
        ["subset"] = ("⊂", false), ["infty"] = ("∞", false), ["partial"] = ("∂", false),
        ["nabla"] = ("∇", false), ["rightarrow"] = ("→", false), ["Rightarrow"] = ("⇒", false),
        ["leftarrow"] = ("←", false), ["leftrightarrow"] = ("↔", false),
        ["sum"] = ("∑", true), ["prod"] = ("∏", true), ["int"] = ("∫", true),
        ["oint"] = ("∮", true), ["iint"] = ("∬", true),
        ["cup"] = ("∪", false), ["cap"] = ("∩", false), ["emptyset"] = ("∅", false),
        ["forall"] = ("∀", false), ["exists"] = ("∃", false),
        ["propto"] = ("∝", false), ["deg"] = ("°", false), ["prime"] = ("′", false),
        ["angle"] = ("∠", false), ["ldots"] = ("…", false), ["dots"] = ("…", false),
        ["cdots"] = ("⋯", false), ["hbar"] = ("ℏ", false), ["ell"] = ("ℓ", false),
    };

    #endregion

    #region 公开接口

    /// <summary>生成完整 SVG 字符串</summary>
    public static string ToSvg(string tex, string color = "#1f2328", double em = 18) =>
        Render(tex, color, em);

    /// <summary>
    /// UTF-8 bytes are base64-encoded so that non-ASCII glyphs such as α survive inside the URI.
    /// </summary>
    public static string ToDataUri(string tex, string color = "#1f2328", double em = 18)
    {
        var svg = ToSvg(tex, color, em);
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(svg));
        return "data:image/svg+xml;base64," + b64;
    }

    /// <summary>
    /// 将 Markdown 中的 $...$ / $$...$$ 内公式替换为内联图片（公众号预览模式使用）。
    /// 代码块与行内代码不替换。
    /// </summary>
    public static string ConvertMarkdown(string md, string color = "#1f2328")
    {
        // The early return gives back the input untouched, CRLF included. Any other input comes
        // back with \n endings and a newline after every split element.
        if (string.IsNullOrEmpty(md) || !md.Contains('$')) return md;

        // If md already ends with \n, Split yields a trailing empty element, so the output ends
        // with one extra newline.
        var lines = md.Replace("\r\n", "\n").Split('\n');
        bool inFence = false;
        var sb = new StringBuilder();

        foreach (var raw in lines)
        {
            var t = raw.TrimStart();
            // Either marker toggles the fence state, whichever one opened it, and the fence lines
            // are copied verbatim.
            if (t.StartsWith("```") || t.StartsWith("~~~"))
            {
                inFence = !inFence;
                sb.Append(raw).Append('\n');
                continue;
            }
            sb.Append(inFence ? raw : ConvertLine(raw, color)).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Both patterns start with an alternative that matches an inline code span: a backtick run,
    /// the content, then the same run again through a backreference. Alternatives are tried left to
    /// right at each position, so a span is consumed whole and returned unchanged, and dollars
    /// inside it are never converted. The $$ pass runs first so display formulas get the larger 22
    /// px size.
    /// </summary>
    private static string ConvertLine(string line, string color)
    {
        // 行内代码 `...` 先整段匹配并原样保留
        const string code = @"(?<code>`+).+?\k<code>|";
        // 块级 $$...$$
        line = Regex.Replace(line, code + @"\$\$\s*(.+?)\s*\$\$",
            m => m.Groups["code"].Success ? m.Value : Img(m.Groups[1].Value, color, 22));

        // 行内 $...$（避免误触货币金额：内容首尾不能为空格，结尾 $ 后不能紧跟数字，且不跨行）
        line = Regex.Replace(line, code + @"(?<!\\)\$(?!\s)([^$\n]{1,160})(?<!\s)\$(?!\d)",
            m =>
            {
                // The content group excludes $ and line breaks and must not start or end with
                // whitespace. In "$5 and $10" the closing $ is followed by 1, so the text is left
                // alone.
                if (m.Groups["code"].Success) return m.Value;
                var tex = m.Groups[1].Value;
                if (tex.Contains('$')) return m.Value;
                return Img(tex, color, 17);
            });
        return line;
    }

    /// <summary>
    /// Display formulas come in at 22 and inline ones at 17. Any exception while rendering falls
    /// back to the raw TeX wrapped in single backticks.
    /// </summary>
    private static string Img(string tex, string color, double em)
    {
        try
        {
            var uri = ToDataUri(tex, color, em);
            return $"![公式]({uri})";
        }
        catch
        {
            return "`" + tex + "`";
        }
    }

    #endregion

    #region 词法 / 语法

    /// <summary>
    /// These records form the parse tree. Child lists are node sequences, Script carries a base
    /// plus an optional superscript and subscript, and Space is a multiple of the font size that
    /// may be negative.
    /// </summary>
    private abstract record Node;
    private sealed record CharNode(char Character) : Node;
    private sealed record Word(string Text, bool Upright) : Node;   // 多字符，如 sin、max
    private sealed record Frac(List<Node> Num, List<Node> Den) : Node;
    private sealed record RadicalNode(List<Node> Body, List<Node>? Index) : Node;
    private sealed record Script(List<Node> Base, List<Node>? Sup, List<Node>? Sub) : Node;
    private sealed record SymbolNode(string Text, bool Big) : Node;
    private sealed record Space(double Em) : Node;

    /// <summary>
    /// Works in one pass over the string. Braces outside command arguments are dropped, so "{ab}c"
    /// parses the same as "abc".
    /// </summary>
    private static List<Node> Parse(string tex)
    {
        var nodes = new List<Node>();
        int i = 0;
        while (i < tex.Length)
        {
            char c = tex[i];
            if (c == '\\') i = ParseCommand(tex, i, nodes);
            else if (c == '{' || c == '}') i++;
            else if (c == '^' || c == '_')
            {
                var (arg, ni) = ReadArg(tex, i + 1);
                var argNodes = Parse(arg);
                // ^ and _ wrap the previously parsed node. If that node is already a Script, its
                // base and other script are kept. "x^2_i" first gives Script([x],[2],null) and
                // then Script([x],[2],[i]). A second ^ replaces the first superscript.
                if (nodes.Count > 0)
                {
                    var prev = nodes[^1];
                    nodes.RemoveAt(nodes.Count - 1);
                    var ps = prev as Script;
                    var bases = ps?.Base ?? new List<Node> { prev };
                    var sup = ps?.Sup;
                    var sub = ps?.Sub;
                    if (c == '^') sup = argNodes; else sub = argNodes;
                    nodes.Add(new Script(bases, sup, sub));
                }
                else nodes.Add(new Script(new List<Node>(), c == '^' ? argNodes : null, c == '^' ? null : argNodes));
                i = ni;
            }
            else if (c == ' ')
            {
                // 连续空格合并为一个中等间距
                int j = i; while (j < tex.Length && tex[j] == ' ') j++;
                // A single space gives 0.28 em, and runs of two or more are capped at 0.5 em.
                nodes.Add(new Space(Math.Min(0.5, 0.28 * (j - i))));
                i = j;
            }
            else if (c == '&') i++; // 对齐符在单式 SVG 中忽略
            else { nodes.Add(new CharNode(c)); i++; }
        }
        return nodes;
    }

    /// <summary>
    /// Returns the index just past the command. The name is a run of letters, or, when there are
    /// none, a single character from ",:&gt;;! ".
    /// </summary>
    private static int ParseCommand(string tex, int i, List<Node> nodes)
    {
        int j = i + 1;
        var sb = new StringBuilder();
        // The double backslash becomes a CharNode holding '\n'. Layout has no special case for it,
        // so it goes through CharFrag like any other character.
        if (j < tex.Length && tex[j] == '\\') { nodes.Add(new CharNode('\n')); return j + 1; } // 换行
        while (j < tex.Length && char.IsLetter(tex[j])) { sb.Append(tex[j]); j++; }
        if (sb.Length == 0 && j < tex.Length && ",:>;! ".Contains(tex[j])) { sb.Append(tex[j]); j++; }
        var name = sb.ToString();

        switch (name)
        {
            case "frac":
            {
                var (num, j2) = ReadArg(tex, j);
                var (den, j3) = ReadArg(tex, j2);
                nodes.Add(new Frac(Parse(num), Parse(den)));
                return j3;
            }
            case "sqrt":
            {
                // With no [ present, idx is null and the body is read from j.
                var (idx, j2) = ReadOptional(tex, j);
                var (body, j3) = ReadArg(tex, idx == null ? j : j2);
                nodes.Add(new RadicalNode(Parse(body), idx == null ? null : Parse(idx)));
                return j3;
            }
            case "text": case "mbox": case "mathrm": case "textrm":
            {
                var (arg, j2) = ReadArg(tex, j);
                // The argument is not parsed. One outer brace pair and every backslash are
                // stripped, so \text{a \% b} becomes the upright word "a % b".
                nodes.Add(new Word(StripBraces(arg), true));
                return j2;
            }
            case "left": case "right": case "big": case "Big": case "bigg": case "Bigg":
                // 忽略尺寸/定界符修饰，直接渲染后续符号
                int k = j;
                while (k < tex.Length && tex[k] == ' ') k++;
                // Only the spaces are skipped, so the delimiter that follows, such as "(", is
                // parsed as an ordinary CharNode at normal size.
                return k;
            case ",": nodes.Add(new Space(0.17)); return j;
            case ":": case ">": nodes.Add(new Space(0.28)); return j;
            case ";": nodes.Add(new Space(0.28)); return j;
            // A negative space pulls the following content 0.17 em to the left.
            case "!": nodes.Add(new Space(-0.17)); return j;
            case "quad": nodes.Add(new Space(1.0)); return j;
            case "qquad": nodes.Add(new Space(2.0)); return j;
            case "thinspace": nodes.Add(new Space(0.17)); return j;
            case " ": nodes.Add(new Space(0.28)); return j;
            default:
                // A command missing from the table, such as \sin, becomes an upright Word with the
                // backslash kept.
                if (Symbols.TryGetValue(name, out var sym))
                    nodes.Add(new SymbolNode(sym.Ch, sym.Big));
                else
                    nodes.Add(new Word($"\\{name}", true)); // 未知命令原样输出
                return j;
        }
    }

    private static string StripBraces(string s)
    {
        s = s.Trim();
        if (s.Length >= 2 && s[0] == '{' && s[^1] == '}') s = s[1..^1];
        return s.Replace("\\", "");
    }

    /// <summary>读取一个参数：花括号组 / 单字符 / 单个命令</summary>
    private static (string Arg, int Next) ReadArg(string s, int i)
    {
        while (i < s.Length && s[i] == ' ') i++;
        // An argument missing at the end of the string is read as empty, so a trailing "^"
        // produces an empty script.
        if (i >= s.Length) return ("", i);
        // The depth counter finds the matching close brace, and the slice drops the outer pair.
        // For "{a{b}c}d" from 0, depth returns to 0 at index 6, giving "a{b}c" and next 7.
        // Math.Max keeps "{}" from producing an inverted range.
        if (s[i] == '{')
        {
            int depth = 0, j = i;
            for (; j < s.Length; j++)
            {
                if (s[j] == '{') depth++;
                else if (s[j] == '}') { depth--; if (depth == 0) { j++; break; } }
            }
            return (s[(i + 1)..Math.Max(i + 1, j - 1)], j);
        }
        // A command argument takes the backslash plus letters only, so "^\alpha" reads "\alpha".
        if (s[i] == '\\')
        {
            int j = i + 1;
            while (j < s.Length && char.IsLetter(s[j])) j++;
            return (s[i..j], j);
        }
        // Otherwise one character is read, so in "x^10" only "1" is raised and "0" follows on the
        // baseline.
        return (s[i].ToString(), i + 1);
    }

    private static (string? Arg, int Next) ReadOptional(string s, int i)
    {
        while (i < s.Length && s[i] == ' ') i++;
        if (i >= s.Length || s[i] != '[') return (null, i);
        // The first ']' ends the index, with no nesting. Without one, the sqrt has no index.
        int end = s.IndexOf(']', i);
        if (end < 0) return (null, i);
        return (s[(i + 1)..end], end + 1);
    }

    #endregion

    #region 排版与 SVG 输出

    /// <summary>
    /// A measured box in pixels, with the baseline at y = 0. SVG y grows downward, so content above
    /// the baseline has negative y. Svg is markup relative to the box's own origin.
    /// </summary>
    private sealed class Frag
    {
        public double Width;          // 宽
        public double Ascent;         // 上缘高度（基线以上）
        public double Descent;        // 下缘高度（基线以下，正值）
        public string Svg = "";
    }

    /// <summary>
    /// The invariant culture keeps '.' as the decimal separator in any locale. Up to three decimals
    /// are kept and trailing zeros dropped, so 2.0 gives "2".
    /// </summary>
    private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// A 2 px pad surrounds the box. An ascent of 10, descent 4 and width 30 give a 34×18 SVG with
    /// the baseline at y = 12. Setting color as well as fill lets lines drawn with currentColor
    /// match the text.
    /// </summary>
    private static string Render(string tex, string color, double em)
    {
        var root = Layout(Parse(tex ?? ""), em);
        double pad = 2;
        double x0 = pad, y = pad + root.Ascent;
        double width = root.Width + pad * 2, height = root.Ascent + root.Descent + pad * 2;

        var body = new StringBuilder();
        body.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{N(width)}\" height=\"{N(height)}\" " +
                    $"viewBox=\"0 0 {N(width)} {N(height)}\" role=\"img\">");
        body.Append($"<g fill=\"{color}\" color=\"{color}\" font-family=\"Times New Roman,STIXGeneral,Cambria,serif\" font-size=\"{N(em)}\" " +
                    $"transform=\"translate({N(x0)},{N(y)})\">");
        body.Append(root.Svg);
        body.Append("</g></svg>");
        return body.ToString();
    }

    private static Frag Layout(List<Node> nodes, double em)
    {
        // The floor of 0.42 em above and 0.16 em below gives even an empty list some height, such
        // as an empty numerator.
        var f = new Frag { Width = 0, Ascent = 0.42 * em, Descent = 0.16 * em };
        var sb = new StringBuilder();

        // Copies a child's markup shifted by the offset, where a positive oy moves it down.
        void Place(Frag on, double ox, double oy)
        {
            sb.Append($"<g transform=\"translate({N(ox)},{N(oy)})\">{on.Svg}</g>");
        }

        double x = 0;
        foreach (var node in nodes)
        {
            switch (node)
            {
                case CharNode c:
                {
                    var g = CharFrag(c.Character, em, upright: false);
                    Place(g, x, 0); x += g.Width;
                    f.Ascent = Math.Max(f.Ascent, g.Ascent); f.Descent = Math.Max(f.Descent, g.Descent);
                    break;
                }
                case Word w:
                {
                    var g = WordFrag(w.Text, em, w.Upright);
                    Place(g, x, 0); x += g.Width;
                    f.Ascent = Math.Max(f.Ascent, g.Ascent); f.Descent = Math.Max(f.Descent, g.Descent);
                    break;
                }
                case SymbolNode s:
                {
                    // Every symbol gets an extra 0.06 em of advance after it.
                    double fs = s.Big ? em * 1.25 : em;
                    var g = WordFrag(s.Text, fs, upright: false);
                    Place(g, x, 0); x += g.Width + em * 0.06;
                    f.Ascent = Math.Max(f.Ascent, g.Ascent); f.Descent = Math.Max(f.Descent, g.Descent);
                    break;
                }
                case Space s:
                    x += s.Em * em;
                    break;
                case Frac fr:
                {
                    // Both parts shrink to 0.92 em, so a fraction nested in a fraction is drawn at
                    // 0.92² ≈ 0.846 of the outer size.
                    var num = Layout(fr.Num, em * 0.92);
                    var den = Layout(fr.Den, em * 0.92);
                    double rule = em * 0.14;
                    double axis = -0.25 * em;           // 分数线高度（x 高中心）
                    double w = Math.Max(num.Width, den.Width) + em * 0.24;
                    double cx = w / 2;
                    // The axis sits 0.25 em above the baseline. The numerator's descent ends one
                    // rule gap above it, and the denominator's ascent starts one gap below. At em
                    // 18 with a lowercase numerator: -4.5 - 2.52 - 2.65 ≈ -9.67.
                    double numBase = axis - rule - num.Descent, denBase = axis + rule + den.Ascent;
                    Place(num, x + cx - num.Width / 2, numBase);
                    Place(den, x + cx - den.Width / 2, denBase);
                    sb.Append($"<line x1=\"{N(x + em * 0.06)}\" y1=\"{N(axis)}\" x2=\"{N(x + w - em * 0.06)}\" y2=\"{N(axis)}\" stroke=\"currentColor\" stroke-width=\"{N(em * 0.055)}\"/>");
                    // fg only supplies extents, because the numerator and denominator were already
                    // placed directly.
                    var fg = new Frag { Width = w, Ascent = -numBase + num.Ascent + rule * 0.4, Descent = denBase + den.Descent + rule * 0.4 };
                    f.Ascent = Math.Max(f.Ascent, fg.Ascent); f.Descent = Math.Max(f.Descent, fg.Descent);
                    x += w;
                    break;
                }
                case RadicalNode sq:
                {
                    // The radicand stays at full size. The √ glyph is drawn as text at 1.35 em,
                    // and the overline runs from just inside the hook to the right edge at height
                    // -top.
                    var body = Layout(sq.Body, em);
                    double radW = em * 0.62;            // 根号钩宽
                    double overhead = em * 0.12;        // 横线上方间隙
                    double top = body.Ascent + overhead;
                    double w = radW + body.Width + em * 0.10;
                    if (sq.Index is not null)
                    {
                        // 根指数：小号，放在根号钩的左上方；太宽时整个根号右移让位
                        var ix = Layout(sq.Index, em * 0.6);
                        // The index, at 0.6 em, sits at 60% of top. The radical shifts right by
                        // however much the index exceeds 45% of the hook width. At em 18 the hook
                        // is 11.16, so a 5.4-wide "3" shifts it by about 0.38.
                        Place(ix, x, -top * 0.6);
                        f.Ascent = Math.Max(f.Ascent, top * 0.6 + ix.Ascent);
                        x += Math.Max(0, ix.Width - radW * 0.45);
                    }
                    // 根号符号
                    sb.Append($"<text x=\"{N(x)}\" y=\"0\" font-size=\"{N(em * 1.35)}\" text-anchor=\"start\">&#8730;</text>");
                    sb.Append($"<line x1=\"{N(x + radW - em * 0.04)}\" y1=\"{N(-top)}\" x2=\"{N(x + w)}\" y2=\"{N(-top)}\" stroke=\"currentColor\" stroke-width=\"{N(em * 0.055)}\"/>");
                    Place(body, x + radW, 0);
                    f.Ascent = Math.Max(f.Ascent, top + em * 0.08);
                    f.Descent = Math.Max(f.Descent, body.Descent);
                    x += w;
                    break;
                }
                // Scripts are set at 0.72 em. The subscript follows the superscript horizontally
                // rather than stacking under it.
                case Script sc:
                {
                    var baseF = Layout(sc.Base, em);
                    Place(baseF, x, 0);
                    double tx = x + baseF.Width + em * 0.02;
                    if (sc.Sup is not null)
                    {
                        var sf = Layout(sc.Sup, em * 0.72);
                        // The superscript baseline rises by 62% of the base ascent plus half the
                        // script's descent. For x with 2 at em 18: 8.46·0.62 + 2.07·0.5 ≈ 6.28.
                        Place(sf, tx, -(baseF.Ascent * 0.62 + sf.Descent * 0.5));
                        f.Ascent = Math.Max(f.Ascent, baseF.Ascent * 0.62 + sf.Descent * 0.5 + sf.Ascent);
                        tx += sf.Width;
                    }
                    if (sc.Sub is not null)
                    {
                        var sf = Layout(sc.Sub, em * 0.72);
                        // The subscript baseline drops 0.16 em plus 35% of the subscript's ascent.
                        Place(sf, tx, em * 0.16 + sf.Ascent * 0.35);
                        f.Descent = Math.Max(f.Descent, em * 0.16 + sf.Ascent * 0.35 + sf.Descent);
                    }
                    f.Ascent = Math.Max(f.Ascent, baseF.Ascent);
                    f.Descent = Math.Max(f.Descent, baseF.Descent);
                    // The advance recomputes each script's width through WidthOf, which lays the
                    // script out again.
                    x += baseF.Width + em * 0.02 + WidthOf(sc.Sup, em * 0.72) + WidthOf(sc.Sub, em * 0.72);
                    break;
                }
            }
        }
        f.Width = x;
        f.Svg = sb.ToString();
        return f;
    }

    /// <summary>
    /// Runs a full layout only for the width and discards the markup.
    /// </summary>
    private static double WidthOf(List<Node>? nodes, double em)
    {
        if (nodes is null) return 0;
        return Layout(nodes, em).Width;
    }

    /// <summary>近似的衬线体字符宽度（Times New Roman 字形 0.5em 左右）</summary>
    private static Frag CharFrag(char c, double em, bool upright)
    {
        // Capitals and digits reach 0.70 em and everything else 0.47 em. Brackets and punctuation
        // descend 0.24 em. Digits stay upright and all other characters are italic unless upright
        // is set.
        double w = CharWidth(c, em);
        var f = new Frag { Width = w };
        f.Ascent = char.IsUpper(c) || char.IsDigit(c) ? 0.70 * em : 0.47 * em;
        f.Descent = "(),;[]/|".Contains(c) ? 0.24 * em : 0.16 * em;
        string italic = upright || char.IsDigit(c) ? "" : " font-style=\"italic\"";
        f.Svg = $"<text x=\"0\" y=\"0\" font-size=\"{N(em)}\"{italic}>{Esc(c.ToString())}</text>";
        return f;
    }

    private static Frag WordFrag(string s, double em, bool upright)
    {
        double w = 0, ascent = 0.47 * em, descent = 0.16 * em;
        // Uses the same per-character metrics as CharFrag, summed across the word, and the word is
        // drawn as a single text element.
        foreach (var c in s) { w += CharWidth(c, em); ascent = Math.Max(ascent, char.IsUpper(c) || char.IsDigit(c) ? 0.7 * em : 0.47 * em); descent = Math.Max(descent, "(),;[]/|".Contains(c) ? 0.24 * em : 0.16 * em); }
        string italic = upright ? "" : " font-style=\"italic\"";
        return new Frag { Width = w, Ascent = ascent, Descent = descent, Svg = $"<text x=\"0\" y=\"0\" font-size=\"{N(em)}\"{italic}>{Esc(s)}</text>" };
    }

    /// <summary>
    /// Order matters here. M and W count as wide before the uppercase rule applies, and characters
    /// matching no rule, Greek letters included, get 0.52 em.
    /// </summary>
    private static double CharWidth(char c, double em)
    {
        if (char.IsWhiteSpace(c)) return em * 0.30;
        if ("fijltr".Contains(c)) return em * 0.32;
        if ("MWmw".Contains(c)) return em * 0.86;
        if (char.IsUpper(c)) return em * 0.66;
        if (char.IsDigit(c)) return em * 0.50;
        if ("+-=<>*/±×÷≤≥≠≈∈→∞".Contains(c)) return em * 0.75;
        if ("()[]{}".Contains(c)) return em * 0.38;
        if (c == ',' || c == '.') return em * 0.26;
        return em * 0.52;
    }

    /// <summary>
    /// &amp; is replaced first so the entities produced afterwards are not escaped again.
    /// </summary>
    private static string Esc(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    #endregion
}
