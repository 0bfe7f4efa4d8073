/*
 * Runs an end-to-end check of the engine, writes a PASS/FAIL report to report.txt in outDir, and
 * returns 0 when nothing failed and 1 otherwise. It loads the themes and renders one sample
 * Markdown document with each, inspecting the HTML as text. It then checks CF_HTML offsets, a
 * project save/load round trip, asset collection, LaTeX rendering and ::: directive blocks. Every
 * result goes through the local Check, which appends a line and bumps the pass or fail counter
 * that decides the return value.
 */
using System.Text;
using GzhTypeset.Core;

namespace GzhTypeset.Engine;

/// <summary>
/// 引擎自检
/// 结果写到 outDir 下的 report.txt
/// </summary>
public static class EngineSelfTest
{
    /// <summary>
    /// The sample holds eleven top-level constructs in this order: h1, paragraph, h2, quote, bullet
    /// list, ordered list, fenced code, table, task list, strikethrough paragraph and rule. The
    /// Blocks == 11 check below counts on that.
    /// </summary>
    const string Md =
@"# 标题一

段落含**加粗**、`行内代码`、==高亮==，以及[链接](https://a.b)。

## 小节

> 引用第一行
> 引用第二行

- 无序甲
- 无序乙

1. 有序甲
2. 有序乙

```js
const a = 1 < 2 && ""x"";
```

| 列一 | 列二 |
|:---|:---:|
| 甲 | 乙 |

- [x] 已完成
- [ ] 未完成

~~划掉这句~~

---";

    public static int Run(string outDir)
    {
        Directory.CreateDirectory(outDir);
        var lines = new List<string>();
        int pass = 0, fail = 0;

        // 1. 主题加载
        var themes = Theme.LoadAll(Path.Combine(AppContext.BaseDirectory, "Themes"));
        lines.Add($"[0] 主题加载：{themes.Count} 个  ({string.Join(" / ", themes.Select(t => t.Id))})");
        Check("至少 3 套主题（免费版承诺 3 套）", themes.Count >= 3, $"实际 {themes.Count}");
        // With no themes, the report is written here and 1 is returned; the check above has
        // already logged a FAIL, so the report explains the exit. One or two themes only log that
        // failure and carry on.
        if (themes.Count == 0) { File.WriteAllText(Path.Combine(outDir, "report.txt"), string.Join("\n", lines)); return 1; }

        var r = new ThemeRenderer();
        foreach (var th in themes)
        {
            lines.Add($"\n[{th.Id}] {th.Name}");
            RenderResult res;
            // A render exception logs one failure and moves on to the next theme, so that theme's
            // remaining checks produce no lines at all.
            try { res = r.Render(Md, th); }
            catch (Exception ex) { Check("渲染不抛异常", false, ex.Message); continue; }
            // The fragment is saved before any check, so the HTML of a failing theme can be
            // inspected in outDir.
            File.WriteAllText(Path.Combine(outDir, $"selftest-{th.Id}.fragment.html"), res.Html);

            var html = res.Html;
            Check("没有未替换的槽位", !html.Contains("{{"), "找到了 {{ }}");
            Check("不含 class 属性", !html.Contains("class="));
            Check("不含 <div>", !html.Contains("<div"));
            Check("不含 <script>", !html.Contains("<script"));
            Check("不含 <style>", !html.Contains("<style"));
            Check("结构块数量 = 11", res.Blocks == 11, $"实际 {res.Blocks}");
            Check("没有模板缺失警告", res.Warnings.Count == 0, string.Join("; ", res.Warnings));

            Check("h1 已输出", html.Contains("标题一"));
            Check("h2 带两位编号 01", html.Contains(">01<"));
            Check("引用多行用 <br> 连接", html.Contains("引用第一行<br>引用第二行"));
            Check("无序列表用重点号", html.Contains("&middot;"));
            Check("有序列表用数字 1.", html.Contains(">1.&nbsp;"));
            // 行内代码的槽位和块级代码不能混：行内代码只能吐到原生 <code>，
            // 否则会拿整套块级样式把代码框在这一行正中间。
            var iStart = html.IndexOf("段落含", StringComparison.Ordinal);
            // codeRun is cut from 段落含 through the first 。 after it. If either marker is missing,
            // codeRun stays empty and the check below fails instead of passing on nothing.
            var iEnd = iStart < 0 ? -1 : html.IndexOf("。", iStart, StringComparison.Ordinal);
            var codeRun = iEnd > iStart ? html[iStart..(iEnd + 1)] : "";
            Check("行内代码没有套用块级模板", codeRun.Length > 0 && !codeRun.Contains("<section"));
            Check("块级代码块已输出", html.Contains("&lt; 2") && html.Contains("monospace"));
            Check("代码块里的 < 被转义", html.Contains("&lt; 2") && !html.Contains("a = 1 < 2"));
            Check("代码里的双引号被转义", html.Contains("&quot;x&quot;"));
            Check("表格已输出 <table>", html.Contains("<table"));
            Check("表头带底色", html.Contains("<th") && html.Contains("background:"));
            Check("单元格带内联边框", html.Contains("<td") && html.Contains("border-bottom:"));
            Check("居中对齐生效", html.Contains("text-align:center"));
            Check("表格没塌成纯文本", !html.Contains("| 列一"));
            Check("任务列表输出 ☑/☐", html.Contains("☑") && html.Contains("☐"));
            // This searches for one exact markup string, inline style included, so it detects the
            // doubled bullet only when the renderer emits exactly that style.
            Check("任务项前面不重复加圆点", !html.Contains("&middot;&nbsp;&nbsp;</span><span leaf=\"\" style=\"font-size:16px;line-height:1.9;color:#3F3F46;\"><span"));
            Check("删除线是 line-through 而不是加粗", html.Contains("line-through"));

            // 槽位必须和主题对得上
            foreach (var key in new[] { "h1", "h2", "h3", "p", "quote", "ul", "code", "hr", "table" })
                if (!th.Blocks.ContainsKey(key))
                    Check($"模板 {key} 已配置", false, "theme.json 里缺这个 blocks 项");
        }

        // 2. ClipboardHelper 输出的 CF_HTML 偏移量必须自洽
        lines.Add("\n[clipboard] CF_HTML 偏移");
        // The fragment mixes Chinese and ASCII, so its character and byte counts differ: 40
        // characters but 48 UTF-8 bytes (15 + 12 + 4 + 17). The checks compare against bytes
        // because CF_HTML offsets are byte offsets.
        var cf = ClipboardHelper.BuildCfHtml("<section><span>中文内容 abc</span></section>");
        var bytes = Encoding.UTF8.GetBytes(cf);
        var frag = Encoding.UTF8.GetByteCount("<section><span>中文内容 abc</span></section>");
        // Hdr reads the decimal value after Key: up to the next CRLF, and returns -1 only when the
        // key itself is absent.
        int Hdr(string k)
        {
            var at = cf.IndexOf(k + ":", StringComparison.Ordinal);
            if (at < 0) return -1;
            at += k.Length + 1;
            var end = cf.IndexOf("\r\n", at, StringComparison.Ordinal);
            return int.Parse(cf[at..end]);
        }
        var startHtml = Hdr("StartHTML");
        var startFrag = Hdr("StartFragment");
        var endFrag = Hdr("EndFragment");
        var endHtml = Hdr("EndHTML");
        Check("头部以 Version:0.9 开头", cf.StartsWith("Version:0.9\r\n"));
        // The offsets are verified by decoding 6 bytes at StartHTML and 5 at StartFragment and
        // comparing the text found there.
        Check("StartHTML 指向 <html>", startHtml < bytes.Length && Encoding.UTF8.GetString(bytes, startHtml, 6) == "<html>");
        Check("StartFragment 指向片段起点", startFrag < bytes.Length && Encoding.UTF8.GetString(bytes, startFrag, 5) == "<sect");
        Check("EndFragment - StartFragment = 片段字节数", endFrag - startFrag == frag, $"实际 {endFrag - startFrag}，应为 {frag}");
        Check("EndHTML = 总字节数", endHtml == bytes.Length, $"实际 {endHtml}，应为 {bytes.Length}");

        // 3. .gzhproj 往返：存了再开，正文和主题一个字都不能丢
        lines.Add("\n[project] .gzhproj 往返");
        try
        {
            var p = Path.Combine(Path.GetTempPath(), "gzh-selftest-" + Guid.NewGuid().ToString("N") + ".gzhproj");
            ProjectFile.Save(p, new ProjectFile.Project
            {
                Title = "自检工程",
                ThemeId = "moyu-green",
                Markdown = "# 工程测试\n\n正文一段，用来验证往返。\n"
            }, null);
            Check("工程文件已写出", File.Exists(p));

            // 确实是 zip（PK 开头）
            var head = File.ReadAllBytes(p).AsSpan(0, 2);
            // 0x50 0x4B are the ASCII letters PK that begin a zip local file header. Taking two
            // bytes from a shorter file throws, and the catch below reports it.
            Check("确实是 zip（PK 开头）", head.SequenceEqual(new byte[] { 0x50, 0x4B }));

            var back = ProjectFile.Load(p);
            Check("正文往返一致", back.Markdown == "# 工程测试\n\n正文一段，用来验证往返。\n", $"读回 {back.Markdown.Length} 字");
            Check("主题往返一致", back.ThemeId == "moyu-green", back.ThemeId);
            Check("标题往返一致", back.Title == "自检工程", back.Title);

            File.Delete(p);
        }
        catch (Exception ex) { Check("工程往返不抛异常", false, ex.Message); }

        // 4. 素材收集：没有图片时返回空列表
        lines.Add("\n[project] 素材收集");
        try
        {
            var empty = ProjectFile.CollectAssets("# 标题\n\n正文。");
            Check("没有图片时返回空列表", empty.Count == 0, $"实际 {empty.Count}");

            // 不存在的 assets 引用应该被跳过，不报错
            var missing = ProjectFile.CollectAssets("![x](assets://20260101-000000-aaaaaa.png)");
            Check("assets:// 引用会被跳过（不在素材目录里就不打包）", missing.Count == 0, $"实际 {missing.Count}");
        }
        catch (Exception ex) { Check("素材收集不抛异常", false, ex.Message); }

        // 5. 公式：渲染出来的 SVG 必须合法，且行内公式能被替换
        lines.Add("\n[math] LaTeX → SVG");
        try
        {
            // The arguments are LaTeX source, colour and a size of 18. The >m<, >c< and >2< checks
            // pass only when each glyph appears as element text on its own.
            var svg = MathRenderer.ToSvg("E=mc^2", "#1f2328", 18);
            Check("以 <svg 开头", svg.StartsWith("<svg"));
            Check("包含 m", svg.Contains(">m<"));
            Check("上标 c 后跟 2", svg.Contains(">c<") && svg.Contains(">2<"));

            var frac = MathRenderer.ToSvg(@"\frac{1}{2}", "#1f2328", 18);
            Check("分式画出了分数线", frac.Contains("<line"));

            var greek = MathRenderer.ToSvg(@"\alpha+\beta", "#1f2328", 18);
            Check("希腊字母已替换", greek.Contains("α") && greek.Contains("β"));

            // The input has two inline formulas outside code and a $ inside a fenced block. The
            // output must contain an SVG data URI and leave p = $5 untouched.
            var md = "已知 $x^2$ 与 $y$。\n\n```\np = $5\n```\n";
            var conv = MathRenderer.ConvertMarkdown(md, "#1f2328");
            Check("行内公式转成图片", conv.Contains("data:image/svg+xml"));
            Check("代码块里的 $ 不动", conv.Contains("p = $5"));
        }
        catch (Exception ex) { Check("公式渲染不抛异常", false, ex.Message); }

        // 6. ::: 指令：主题支持 cover/tip/warn 这些组件
        lines.Add("\n[directive] ::: 组件块");
        try
        {
            // The directive checks need a theme that reports cover; with none, a SKIP line is
            // logged and neither counter changes.
            var th = themes.FirstOrDefault(t => t.Has("cover"));
            if (th == null)
            {
                lines.Add("    SKIP  没有主题支持 ::: 组件（可选能力）");
            }
            else
            {
                var md =
@":::cover
label: 洞见
title: 主标题在这里
sub: 副标题说明
badge: 标签一 | 标签二
:::

:::tip 关键前提
提示内容**加粗**
:::

:::warn 注意
警告内容
:::

:::card 一句话
卡片正文
:::

:::steps
1. 第一步 | 说明一
2. 第二步 | 说明二
:::

:::timeline
- 2026-08 | 立项 | 从零开始
- 2026-10 | 上线 | 全链路打通
:::

:::divider 金句分割
:::

:::footer
文末引导
:::";
                // One document exercises eight directives. Besides the content checks, it must add
                // no warnings, since directive blocks are not meant to count as missing templates.
                var rr = r.Render(md, th);
                var h = rr.Html;
                Check("指令块没有未替换槽位", !h.Contains("{{"), "还有 {{ }}");
                Check("封面卡片已输出", h.Contains("主标题在这里") && h.Contains("洞见"));
                Check("提示框带上自定义标题", h.Contains("关键前提") && h.Contains("提示内容"));
                Check("警告框用独立配色", h.Contains("警告内容"));
                Check("金句卡已输出", h.Contains("卡片正文"));
                Check("步骤卡带 STEP 编号", h.Contains("STEP 01") && h.Contains("STEP 02"));
                Check("步骤说明分开渲染", h.Contains("第一步") && h.Contains("说明一"));
                Check("时间线节点已输出", h.Contains("立项") && h.Contains("从零开始"));
                Check("金句分隔已输出", h.Contains("金句分割"));
                Check("文末引导已输出", h.Contains("文末引导"));
                Check("指令块不计入模板缺失警告", rr.Warnings.Count == 0, string.Join("; ", rr.Warnings));

                // 未知指令不能把内容吞了，且要给出警告
                var unk = r.Render(":::whatever\n这段不能丢\n:::", th);
                Check("未知指令不吞内容", unk.Html.Contains("这段不能丢"));
                Check("未知指令给出警告", unk.Warnings.Count > 0);

                // 直通 HTML：Markdown 里的 HTML 块应该被原样带进成品
                var mixed = "<section style=\"padding:10px;background:#ECFDF5\"><p>外部 HTML 原样</p></section>\n\n普通段落。";
                var hr = r.Render(mixed, th);
                Check("直通 HTML 原样保留", hr.Html.Contains("外部 HTML 原样") && hr.Html.Contains("padding:10px"));
                Check("直通 HTML 与 Markdown 混排", hr.Html.Contains("普通段落"));

                // 危险属性要被清掉
                var dirty = "<section style=\"padding:10px\"><p onclick=\"x()\">带事件</p></section>\n\n正文";
                var dr = r.Render(dirty, th);
                Check("直通 HTML 的事件属性被清掉", !dr.Html.Contains("onclick"));

                // ::: html 块：整块当 HTML 输出，不套成品样式
                var rawBlock = "前文\n\n:::html\n<section style=\"padding:8px\"><p>原样块</p></section>\n:::\n\n后文";
                var rb = r.Render(rawBlock, th);
                Check(":::html 原样输出", rb.Html.Contains("原样块") && rb.Html.Contains("padding:8px"));
                // The raw block must reach the output as tags, so finding &lt;section means it was
                // escaped like code.
                Check(":::html 不把标签当代码", !rb.Html.Contains("&lt;section"));
                Check(":::html 前后 Markdown 正常", rb.Html.Contains("前文") && rb.Html.Contains("后文"));

                // 没定义组件模板的主题要退化为正文，不能报错
                var plain = themes.FirstOrDefault(t => !t.Has("cover"));
                if (plain != null)
                {
                    var fb = r.Render(":::tip 标题\n退化内容\n:::", plain);
                    Check("旧主题缺组件时退化为正文", fb.Html.Contains("退化内容"));
                    Check("旧主题缺组件时给出警告", fb.Warnings.Count > 0);
                }
            }
        }
        catch (Exception ex) { Check("指令组件不抛异常", false, ex.Message); }

        // A local function declared after its uses; it captures lines, pass and fail, so every
        // section shares one tally.
        void Check(string name, bool ok, string detail = "")
        {
            if (ok) { pass++; lines.Add($"    PASS  {name}"); }
            else { fail++; lines.Add($"    FAIL  {name}  {detail}"); }
        }
        lines.Add($"\n通过 {pass} 项，失败 {fail} 项");
        File.WriteAllText(Path.Combine(outDir, "report.txt"), string.Join("\n", lines));
        // The report is written whether or not checks failed; only the exit code tells callers
        // whether any failed.
        return fail == 0 ? 0 : 1;
    }
}
