/*
 * Converts markdown into styled HTML by filling theme templates, or passes a pasted finished page
 * through after cutting out its article part and scrubbing it. Markdown is split into plain
 * segments and ::: directive segments. Plain segments go through a shared Markdig pipeline and are
 * walked block by block (RenderBlocks) and inline by inline (RenderInline). Directives map to
 * named theme components via EmitDirective. Every styled piece comes from Fill. A per-render Ctx
 * carries the output buffer, block count, h2 chapter counter and warnings, and nested fragments
 * merge their child Ctx back into it.
 */
using System.Diagnostics;
// Mono 的 WebUtility.HtmlEncode 把中文也转成 &#nnnn;，这里只转义 HTML 语法字符
using WebUtility = GzhTypeset.Engine.HtmlText;
using System.Text;
using System.Text.RegularExpressions;
using Markdig;
using Markdig.Extensions.TaskLists;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace GzhTypeset.Engine;

/// <summary>
/// Turns markdown into WeChat-bound HTML using the active theme's templates.
///
/// Every styled fragment is a template with {{token}} holes. A missing template degrades
/// that one element to its inner content, or skips it, and records a warning.
/// </summary>
public sealed class ThemeRenderer
{
    /// <summary>
    /// Captures the key of a {{key}} hole; \w+ admits only letters, digits and underscores, so "{{
    /// key }}" with spaces is left as text.
    /// </summary>
    private static readonly Regex Var = new(@"\{\{(\w+)\}\}", RegexOptions.Compiled);
    /// <summary>
    /// Used by StripTags to reduce finished HTML to text for the plain-text result.
    /// </summary>
    private static readonly Regex Tag = new(@"<[^>]+>", RegexOptions.Compiled);

    // Raw HTML loses scripts, styles, gzh-toolbar/gzh-toast preview chrome, on* handlers and javascript: URLs.
    private static readonly Regex ScriptTag = new(@"<script[\s\S]*?</script>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Lazy match: each style element is removed up to its nearest closing tag, and the same
    /// applies to scripts above.
    /// </summary>
    private static readonly Regex StyleTag = new(@"<style[\s\S]*?</style>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// The class value must end with gzh-toolbar or gzh-toast right before the closing quote:
    /// class="x gzh-toolbar" matches, class="gzh-toolbar x" does not. Removal runs through the
    /// nearest following &lt;/div&gt;.
    /// </summary>
    private static readonly Regex PreviewChrome = new(@"<div[^>]*class\s*=\s*[""'][^""']*gzh-(toolbar|toast)[""'][^>]*>[\s\S]*?</div>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Removes a whitespace-led on... attribute with its double-quoted, single-quoted or bare
    /// value, e.g. ' onclick="go()"' becomes empty.
    /// </summary>
    private static readonly Regex OnAttr = new(@"\son[a-z]+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Deletes the scheme text itself, allowing spaces before the colon; the rest of the URL is
    /// kept.
    /// </summary>
    private static readonly Regex JsUrl = new(@"javascript\s*:", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Built once and shared by every Markdown.Parse call here, so directive bodies, list items and
    /// the main text parse with the same extensions.
    /// </summary>
    private readonly MarkdownPipeline _pipeline;

    public ThemeRenderer()
    {
        _pipeline = new MarkdownPipelineBuilder()
            .UseEmphasisExtras()   // ~~del~~, ==mark==
            .UsePipeTables()
            .UseTaskLists()        // GFM checklists → TaskList inline.
            .Build();
    }

    /// <summary>
    /// Returns the HTML, plain text, block count, elapsed milliseconds, input length and collected
    /// warnings; null input is treated as empty text.
    /// </summary>
    public RenderResult Render(string markdown, Theme theme)
    {
        var sw = Stopwatch.StartNew();
        markdown ??= "";

        // Input that passes the finished-HTML heuristic bypasses markdown parsing and the theme,
        // and always carries one fixed warning.
        if (LooksLikeFinishedHtml(markdown))
        {
            // Extraction runs first so content after the last script tag is cut off by position
            // before the regex scrub.
            var content = ScrubHtml(ExtractContentHtml(markdown));
            sw.Stop();
            // The block count is the number of <section tags; Math.Max keeps it at least 1 for
            // div-only HTML.
            var blocks = Regex.Matches(content, @"<section\b", RegexOptions.IgnoreCase).Count;
            // Plain text is the tag-stripped content passed through ToPlainText, so #, >, *, `, _,
            // ~ and - characters in the article text are dropped too; Chars counts the whole
            // input, not the extracted part.
            return new RenderResult
            {
                Html = content,
                PlainText = ToPlainText(StripTags(content)),
                Blocks = Math.Max(1, blocks),
                Ms = sw.Elapsed.TotalMilliseconds,
                Chars = markdown.Length,
                Warnings = new List<string> { "整篇为外部 HTML，已按原样输出（不受当前主题影响）" }
            };
        }

        // A fresh context per call, so chapter numbering starts from zero and warnings are not
        // shared between renders.
        var ctx = new Ctx { Theme = theme };
        // After this, ctx.Output holds the concatenated fragments, which are wrapped in one
        // section below.
        RenderBody(markdown, ctx);

        // Single wrapper section carrying the theme's font and body colour.
        var html = $"<section style=\"font-family:{theme.Token("font", "")};" +
                   $"font-size:16px;color:{theme.Token("body", "")};padding:0 4px;\">{ctx.Output}</section>";

        // The stopwatch stops before the initializer calls ToPlainText, so Ms excludes that step.
        sw.Stop();
        return new RenderResult
        {
            Html = html,
            PlainText = ToPlainText(markdown),
            Blocks = ctx.Blocks,
            Ms = sw.Elapsed.TotalMilliseconds,
            Chars = markdown.Length,
            Warnings = ctx.Warnings
        };
    }

    /// <summary>
    /// Segments render in source order into the same ctx, so a ::: block lands between the
    /// paragraphs around it; each plain segment is parsed on its own.
    /// </summary>
    private void RenderBody(string markdown, Ctx ctx)
    {
        foreach (var seg in Directives.Split(markdown))
        {
            if (!seg.IsDirective)
            {
                var doc = Markdown.Parse(seg.Text, _pipeline);
                RenderBlocks(doc, ctx);
                continue;
            }

            RenderDirective(seg, ctx);
        }
    }

    /// <summary>
    /// Named :::directive blocks render as their optional theme component when the active
    /// theme has it; markdown stays the interface and a missing component falls back cleanly.
    /// </summary>
    private void RenderDirective(Directives.Segment d, Ctx ctx)
    {
        // Each case passes EmitDirective a fallback string that is output when the theme lacks the
        // component.
        switch (d.Name)
        {
            // Cover's fallback is empty, so a theme without a cover component drops it and only
            // records the warning.
            case "cover":
            {
                // Entries are trimmed and empties removed, and only the first two are used: "a|
                // |b|c" gives badge1 "a" and badge2 "b". A missing title attribute falls back to
                // the directive argument, a missing label to a fixed default.
                var badges = (d.Attrs.GetValueOrDefault("badge") ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                EmitDirective(ctx, "cover", new Dictionary<string, string>
                {
                    ["label"] = WebUtility.HtmlEncode(d.Attrs.GetValueOrDefault("label") ?? "洞见"),
                    ["title"] = WebUtility.HtmlEncode(d.Attrs.GetValueOrDefault("title") ?? d.Arg),
                    ["sub"] = WebUtility.HtmlEncode(d.Attrs.GetValueOrDefault("sub") ?? ""),
                    ["badge1"] = WebUtility.HtmlEncode(badges.ElementAtOrDefault(0) ?? ""),
                    ["badge2"] = WebUtility.HtmlEncode(badges.ElementAtOrDefault(1) ?? "")
                }, "");
                break;
            }
            // The three callout kinds share the tip template and differ only in which colour
            // tokens are asked for: warn asks for warnColor, warnBg and warnBorder, each with a
            // primary-family token given as the second argument.
            case "tip":
            case "warn":
            case "info":
            {
                // The body is rendered markdown and is inserted unencoded; the same HTML is the
                // fallback.
                var html = RenderFragment(d.Text, ctx);
                EmitDirective(ctx, "tip", new Dictionary<string, string>
                {
                    ["title"] = WebUtility.HtmlEncode(d.Arg),
                    ["body"] = html,
                    ["tipColor"] = ctx.Theme.Token(d.Name + "Color", ctx.Theme.Token("primary", "")),
                    ["tipBg"] = ctx.Theme.Token(d.Name + "Bg", ctx.Theme.Token("primaryBg", "")),
                    ["tipBorder"] = ctx.Theme.Token(d.Name + "Border", ctx.Theme.Token("primaryLight", "")),
                }, html);
                break;
            }
            case "steps":
            {
                var items = ExtractItems(d.Text);
                // Both the wrapper and the per-item template are needed for numbered items. If
                // only the item template is missing, the wrapper is still filled with empty items;
                // if the wrapper is missing, the items appear joined with <br>.
                if (!ctx.Theme.Has("steps") || !ctx.Theme.Has("step"))
                {
                    EmitDirective(ctx, "steps", new() { ["items"] = "" }, string.Join("<br>", items.Select(WebUtility.HtmlEncode)));
                    break;
                }
                var sb = new StringBuilder();
                for (var i = 0; i < items.Count; i++)
                {
                    // Items are encoded first, then split once on '|': "Install | run setup" gives
                    // title "Install" and note "run setup". The second item gets index "02" and no
                    // "2".
                    var (title, note) = SplitPair(WebUtility.HtmlEncode(items[i]));
                    sb.Append(Fill(ctx.Theme.For("step"), ctx.Theme, new() { ["index"] = (i + 1).ToString("00"), ["no"] = (i + 1).ToString(), ["title"] = title, ["note"] = note }));
                }
                EmitDirective(ctx, "steps", new() { ["items"] = sb.ToString() }, sb.ToString());
                break;
            }
            case "timeline":
            {
                var items = ExtractItems(d.Text);
                if (!ctx.Theme.Has("timeline") || !ctx.Theme.Has("timelineItem"))
                {
                    EmitDirective(ctx, "timeline", new() { ["items"] = "" }, string.Join("<br>", items.Select(WebUtility.HtmlEncode)));
                    break;
                }
                var sb = new StringBuilder();
                for (var i = 0; i < items.Count; i++)
                {
                    // At most three parts: "Q1 | Launch | first | more" gives badge "Q1", title
                    // "Launch", note "first | more". A single part "Launch" serves as both badge
                    // and title.
                    var p = WebUtility.HtmlEncode(items[i]).Split('|', 3, StringSplitOptions.TrimEntries);
                    // The final item gets last "1" and lineHeight 0; every other item gets an
                    // empty last and 48px.
                    var last = i == items.Count - 1 ? "1" : "";
                    sb.Append(Fill(ctx.Theme.For("timelineItem"), ctx.Theme, new()
                    {
                        ["badge"] = p.ElementAtOrDefault(0) ?? "",
                        ["title"] = p.Length > 1 ? p[1] : p.ElementAtOrDefault(0) ?? "",
                        ["note"] = p.Length > 2 ? p[2] : "",
                        ["last"] = last,
                        ["lineHeight"] = last == "1" ? "0" : "48px",
                    }));
                }
                EmitDirective(ctx, "timeline", new() { ["items"] = sb.ToString() }, sb.ToString());
                break;
            }
            case "parts":
            {
                var items = ExtractItems(d.Text);
                if (!ctx.Theme.Has("parts") || !ctx.Theme.Has("partsItem"))
                {
                    EmitDirective(ctx, "parts", new() { ["items"] = "" }, string.Join("<br>", items.Select(WebUtility.HtmlEncode)));
                    break;
                }
                var sb = new StringBuilder();
                for (var i = 0; i < items.Count; i++)
                {
                    // num is the item's own first field, while no is its zero-padded position, so
                    // the two can differ.
                    var p = WebUtility.HtmlEncode(items[i]).Split('|', 3, StringSplitOptions.TrimEntries);
                    sb.Append(Fill(ctx.Theme.For("partsItem"), ctx.Theme, new()
                    {
                        ["num"] = p.ElementAtOrDefault(0) ?? "",
                        ["no"] = (i + 1).ToString("00"),
                        ["title"] = p.Length > 1 ? p[1] : p.ElementAtOrDefault(0) ?? "",
                        ["note"] = p.Length > 2 ? p[2] : "",
                    }));
                }
                EmitDirective(ctx, "parts", new() { ["items"] = sb.ToString() }, sb.ToString());
                break;
            }
            case "card": // 文章卡片
            {
                // The rendered body is both the template's body and the fallback; the title
                // argument is encoded.
                var body = RenderFragment(d.Text, ctx);
                EmitDirective(ctx, "card", new() { ["title"] = WebUtility.HtmlEncode(d.Arg), ["body"] = body }, body);
                break;
            }
            case "footer":
            {
                var body = RenderFragment(d.Text, ctx);
                EmitDirective(ctx, "footer", new() { ["body"] = body }, body);
                break;
            }
            // Divider text is the encoded argument, used both in the template and as fallback.
            case "divider":
                EmitDirective(ctx, "divider", new() { ["text"] = WebUtility.HtmlEncode(d.Arg) }, WebUtility.HtmlEncode(d.Arg));
                break;
            // Bypasses templates and the theme check: the body is scrubbed and appended, counting
            // one block only if something non-blank remains.
            case "raw":
            case "html": // raw HTML blocks; allow '::: html' too
            {
                var body = ScrubHtml(d.Text);
                if (!string.IsNullOrWhiteSpace(body))
                {
                    ctx.Output.Append(body);
                    ctx.Blocks++;
                }
                break;
            }
            // The warning is recorded, but the content is still rendered as markdown without a
            // wrapper; its blocks are counted through RenderFragment.
            default:
                // Unknown directive: keep the content, render as plain markdown.
                ctx.Warnings.Add("未知组件 ::: " + d.Name);
                var inner = RenderFragment(d.Text, ctx);
                ctx.Output.Append(inner);
                break;
        }
    }

    /// <summary>
    /// Unlike Emit, a missing component still outputs the non-empty fallback instead of dropping
    /// the element. Fallback output is not counted as a block.
    /// </summary>
    private static void EmitDirective(Ctx ctx, string kind, Dictionary<string, string> data, string fallback)
    {
        if (!ctx.Theme.Has(kind))
        {
            ctx.Warnings.Add("主题缺少 " + kind + " 组件，已退化为纯排版");
            if (!string.IsNullOrEmpty(fallback)) ctx.Output.Append(fallback);
            return;
        }
        ctx.Output.Append(Fill(ctx.Theme.For(kind), ctx.Theme, data));
        ctx.Blocks++;
    }

    /// <summary>Renders a markdown fragment (directive body) with the same pipeline.</summary>
    private string RenderFragment(string md, Ctx ctx) =>
        string.IsNullOrWhiteSpace(md) ? "" : RenderFragment(Markdown.Parse(md, _pipeline), ctx);

    /// <summary>Renders blocks (a parsed fragment, a list item's later blocks) into their own output.</summary>
    private string RenderFragment(IEnumerable<Block> blocks, Ctx ctx)
    {
        // A child Ctx lets the caller place the HTML inside a template. Chapter is passed in and
        // copied back, so h2 headings inside a tip or list item continue the article's numbering.
        // Warnings and block counts merge into the parent.
        var sub = new Ctx { Theme = ctx.Theme, Chapter = ctx.Chapter };
        RenderBlocks(blocks, sub);
        ctx.Warnings.AddRange(sub.Warnings);
        ctx.Blocks += sub.Blocks;
        ctx.Chapter = sub.Chapter;
        return sub.Output.ToString();
    }

    /// <summary>steps/timeline/parts body → the plain text of the first line of each
    /// markdown "- item" list entry.</summary>
    private List<string> ExtractItems(string md)
    {
        // Only top-level list blocks count. Within each item, the first leaf with inlines supplies
        // the text, reduced to plain text and trimmed. Later paragraphs or nested lists in the
        // item are ignored, and an item without such a leaf adds nothing.
        var items = new List<string>();
        if (string.IsNullOrWhiteSpace(md)) return items;
        var doc = Markdown.Parse(md, _pipeline);
        foreach (var block in doc)
        {
            if (block is ListBlock lb)
            {
                foreach (Block item in lb)
                {
                    if (item is not ContainerBlock cb) continue;
                    foreach (Block b in cb)
                    {
                        if (b is LeafBlock leaf && leaf.Inline != null)
                        {
                            items.Add(PlainText(leaf.Inline).Trim());
                            break;
                        }
                    }
                }
            }
        }
        return items;
    }

    private static string PlainText(ContainerInline container)
    {
        var sb = new StringBuilder();
        AppendPlainText(container, sb);
        return sb.ToString();
    }

    /// <summary>
    /// Splits once on '|' and trims: "a|b|c" gives ("a", "b|c"), and text without '|' gives an
    /// empty note.
    /// </summary>
    private static (string, string) SplitPair(string text)
    {
        var parts = text.Split('|', 2, StringSplitOptions.TrimEntries);
        return (parts[0], parts.Length > 1 ? parts[1] : "");
    }

    /// <summary>
    /// After leading whitespace the text must start with '&lt;', contain &lt;section or &lt;div
    /// somewhere, and be either over 2000 characters or hold at least 10 section/div/p/table
    /// opening tags. A 500-character snippet with three divs stays markdown, where its HTML is
    /// handled as an HtmlBlock.
    /// </summary>
    private static bool LooksLikeFinishedHtml(string md)
    {
        var head = md.TrimStart();
        if (head.Length == 0 || head[0] != '<') return false;
        if (head.IndexOf("<section", StringComparison.OrdinalIgnoreCase) < 0 &&
            head.IndexOf("<div", StringComparison.OrdinalIgnoreCase) < 0)
            return false;
        var tags = Regex.Matches(head, @"<(section|div|p|table)\b", RegexOptions.IgnoreCase).Count;
        return head.Length > 2000 || tags >= 10;
    }

    private static string StripTags(string html) => Tag.Replace(html, "");

    /// <summary>
    /// Preview files wrap the article in <c>#gzh-content</c> (or <c>#content</c>); only the part from
    /// that div up to the last closing section before any script is kept. Other HTML is passed through untouched.
    /// </summary>
    private static string ExtractContentHtml(string html)
    {
        // Markers are tried in order and matched literally, ignoring case, so a content div with
        // extra attributes or other quoting is not found. If no closing section follows a marker,
        // the next marker is tried, and if none works the input is returned unchanged.
        foreach (var marker in new[] { "<div id=\"gzh-content\">", "<div id=\"content\">" })
        {
            var at = html.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (at < 0) continue;
            var after = at + marker.Length;
            // Content starts after the marker tag and ends at the last </section> before the last
            // <script, so the marker div's own closing tag is not kept.
            var script = html.LastIndexOf("<script", StringComparison.OrdinalIgnoreCase);
            var limit = script > after ? script : html.Length;
            var close = html.LastIndexOf("</section>", limit, StringComparison.OrdinalIgnoreCase);
            if (close > after)
                return html[after..(close + "</section>".Length)].Trim();
        }
        return html;
    }

    /// <summary>&lt;h1&gt;/h2 carry markdown "原标题 | English" subtitle.</summary>
    private static (string Text, string En) SplitHeading(string html)
    {
        // Only the first " | " splits: "Intro | Background" gives text "Intro" and en
        // "Background". A match at position 0 leaves the heading whole.
        var i = html.IndexOf(" | ", StringComparison.Ordinal);
        return i <= 0 ? (html, "") : (html[..i].Trim(), html[(i + 3)..].Trim());
    }

    /// <summary>Scripts, styles, gzh preview chrome, on* handlers and javascript: URLs never reach the article.</summary>
    private static string ScrubHtml(string html)
    {
        // Blank input returns "". Each recursive call gets a strictly shorter string, so the
        // repetition ends when a full pass removes nothing.
        if (string.IsNullOrWhiteSpace(html)) return "";
        var s = ScriptTag.Replace(html, "");
        s = StyleTag.Replace(s, "");
        s = PreviewChrome.Replace(s, "");
        s = OnAttr.Replace(s, "");
        s = JsUrl.Replace(s, "");
        // A pass that removed anything runs again, so pieces split by a nested copy cannot rejoin.
        return s.Length == html.Length ? s.Trim() : ScrubHtml(s);
    }

    /// <summary>
    /// Case order matters: FencedCodeBlock precedes its base CodeBlock, and the ContainerBlock
    /// catch-all comes after Table, ListBlock and QuoteBlock, which are containers too. Leaf kinds
    /// not listed add nothing and no warning.
    /// </summary>
    private void RenderBlocks(IEnumerable<Block> container, Ctx ctx)
    {
        foreach (var block in container)
        {
            switch (block)
            {
                case HeadingBlock h:
                {
                    // Levels 1 and 2 get their own templates, and every deeper level shares h3,
                    // e.g. an h4 uses "h3".
                    var key = h.Level <= 2 ? "h" + h.Level : "h3";
                    var (text, en) = SplitHeading(RenderInlines(h.Inline!, ctx.Theme));
                    var data = new Dictionary<string, string>
                    {
                        ["text"] = text,
                        ["en"] = en,
                    };
                    // Only h2 advances the chapter: the third h2 gets index "03". h1 gets an empty
                    // index, and h3 and deeper set none, so an {{index}} hole there is filled by
                    // Fill from a theme token or left as written.
                    if (h.Level == 2)
                    {
                        ctx.Chapter++;
                        data["index"] = ctx.Chapter.ToString("00");
                    }
                    else if (h.Level == 1)
                    {
                        data["index"] = "";
                    }
                    Emit(ctx, key, data);
                    break;
                }

                case ParagraphBlock p:
                    // A paragraph holding only one image uses the img template. The alt value is
                    // the image's title, not its bracketed description.
                    if (TryImageOnly(p.Inline, out var src, out var alt))
                        Emit(ctx, "img", new() { ["src"] = WebUtility.HtmlEncode(src), ["alt"] = WebUtility.HtmlEncode(alt) });
                    else
                        Emit(ctx, "p", new() { ["text"] = RenderInlines(p.Inline!, ctx.Theme) });
                    break;

                // Each direct leaf becomes one line joined with <br>. Nested containers render in
                // a throwaway Ctx whose warnings, block count and chapter changes are discarded,
                // unlike RenderFragment.
                case QuoteBlock q:
                {
                    var parts = new List<string>();
                    foreach (var b in q)
                    {
                        if (b is LeafBlock leaf && leaf.Inline != null) parts.Add(RenderInlines(leaf.Inline, ctx.Theme));
                        else if (b is ContainerBlock cb)
                        {
                            var sub = new Ctx { Theme = ctx.Theme };
                            RenderBlocks(cb, sub);
                            if (sub.Output.Length > 0) parts.Add(sub.Output.ToString());
                        }
                    }
                    Emit(ctx, "quote", new() { ["text"] = string.Join("<br>", parts) });
                    break;
                }

                case Table table:
                    RenderTable(table, ctx);
                    break;

                case ListBlock list:
                {
                    var items = new StringBuilder();
                    // The li template is fetched once per list; the whole list, ordered or not, is
                    // emitted as one "ul" block.
                    var tpl = ctx.Theme.For("li");
                    var n = 0;
                    foreach (Block item in list)
                    {
                        // Numbering counts from 1 regardless of the list's start number, so a list
                        // beginning "3." shows "1.".
                        n++;
                        var content = "";
                        var isTask = false;
                        if (item is ContainerBlock cb)
                        {
                            foreach (Block b in cb)
                            {
                                if (b is LeafBlock leaf && leaf.Inline != null)
                                {
                                    // A task item gets no marker; its checkbox comes from the
                                    // TaskList inline inside content.
                                    isTask = leaf.Inline.FirstOrDefault() is TaskList;
                                    content = RenderInlines(leaf.Inline, ctx.Theme);
                                    // The item's later blocks (a nested list, a second paragraph)
                                    // follow its first line as a fragment.
                                    content += RenderFragment(cb.SkipWhile(x => x != b).Skip(1), ctx);
                                    break;
                                }
                            }
                        }
                        // Ordered items show "n." and unordered items a middle dot, both in the
                        // theme's primary token colour.
                        var marker = isTask ? "" : list.IsOrdered ? $"<span leaf=\"\" style=\"color:{ctx.Theme.Token("primary", "")};font-weight:700;\">{n}.&nbsp;&nbsp;</span>" : $"<span leaf=\"\" style=\"color:{ctx.Theme.Token("primary", "")};font-weight:700;\">&middot;&nbsp;&nbsp;</span>";
                        items.Append(Fill(tpl, ctx.Theme, new() { ["text"] = content, ["marker"] = marker }));
                    }
                    Emit(ctx, "ul", new() { ["items"] = items.ToString() });
                    break;
                }

                case FencedCodeBlock code:
                    // The language is the first word of the info string: "csharp title=x" gives
                    // "csharp".
                    Emit(ctx, "code", new() { ["code"] = EscapeCode(code.Lines.ToString()), ["lang"] = (code.Info ?? "").Trim().Split(' ', '\t')[0] });
                    break;

                // Indented code blocks carry no info string, so lang is empty.
                case CodeBlock code:
                    Emit(ctx, "code", new() { ["code"] = EscapeCode(code.Lines.ToString()), ["lang"] = "" });
                    break;

                case ThematicBreakBlock:
                    Emit(ctx, "hr", new());
                    break;

                // Handled like the raw directive: scrubbed, appended without a template, and
                // counted only when non-blank.
                case HtmlBlock html:
                {
                    var raw = ScrubHtml(html.Lines.ToString());
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        ctx.Output.Append(raw);
                        ctx.Blocks++;
                    }
                    break;
                }

                // Other containers are flattened into the same ctx, so their children render as if
                // top-level.
                case ContainerBlock nested:
                    RenderBlocks(nested, ctx);
                    break;
            }
        }
    }

    private void RenderTable(Table table, Ctx ctx)
    {
        // All three templates are required; without any of them the whole table is dropped with a
        // single warning.
        if (!ctx.Theme.Has("table") || !ctx.Theme.Has("th") || !ctx.Theme.Has("td"))
        {
            ctx.Warnings.Add("主题缺少 table/th/td 模板，表格已跳过");
            return;
        }

        var head = new StringBuilder();
        var rows = new StringBuilder();
        var hasHead = false;

        foreach (var blockRow in table)
        {
            if (blockRow is not TableRow row) continue;
            // Header rows go to head and the rest to rows, each wrapped in its own <tr>.
            var target = row.IsHeader ? head : rows;
            if (row.IsHeader) hasHead = true;
            target.Append("<tr>");

            var colIndex = 0;
            foreach (Block cellB in row)
            {
                if (cellB is not TableCell cell) continue;
                var inner = new StringBuilder();
                foreach (Block b in cell)
                    if (b is LeafBlock leaf && leaf.Inline != null) RenderInlineChildren(leaf.Inline, ctx.Theme, inner);
                // Alignment comes from the column definition at the same position; cells beyond
                // the defined columns and columns with no alignment render left.
                var align = colIndex < table.ColumnDefinitions.Count
                    ? table.ColumnDefinitions[colIndex].Alignment
                    : TableColumnAlign.Left;
                target.Append(Fill(ctx.Theme.For(row.IsHeader ? "th" : "td"), ctx.Theme, new()
                {
                    ["text"] = inner.ToString(),
                    ["align"] = align switch { TableColumnAlign.Center => "center", TableColumnAlign.Right => "right", _ => "left" }
                }));
                colIndex++;
            }
            target.Append("</tr>");
        }

        if (!hasHead) head.Clear(); // <thead> only wraps real header rows
        Emit(ctx, "table", new() { ["head"] = head.ToString(), ["rows"] = rows.ToString() });
    }

    /// <summary>
    /// A missing template drops the element entirely and records a warning; only filled templates
    /// count as blocks.
    /// </summary>
    private static void Emit(Ctx ctx, string kind, Dictionary<string, string> data)
    {
        if (!ctx.Theme.Has(kind))
        {
            ctx.Warnings.Add("主题缺少 " + kind + " 模板，已跳过");
            return;
        }
        ctx.Output.Append(Fill(ctx.Theme.For(kind), ctx.Theme, data));
        ctx.Blocks++;
    }

    private string RenderInlines(ContainerInline? container, Theme theme)
    {
        if (container == null) return "";
        var sb = new StringBuilder();
        RenderInlineChildren(container, theme, sb);
        return sb.ToString();
    }

    private void RenderInlineChildren(ContainerInline container, Theme theme, StringBuilder sb)
    {
        foreach (var node in container)
            RenderInline(node, theme, sb);
    }

    /// <summary>
    /// Case order matters: images are matched before other links, and the ContainerInline catch-all
    /// follows emphasis and links, which are containers. Node kinds not listed append nothing.
    /// </summary>
    private void RenderInline(Inline node, Theme theme, StringBuilder sb)
    {
        switch (node)
        {
            case LiteralInline text:
                // Literal text is encoded with the HtmlText encoder named above.
                sb.Append(WebUtility.HtmlEncode(text.Content.ToString()));
                break;
            case CodeInline code:
                sb.Append(Fill(theme.InlineFor("code"), theme, new() { ["text"] = WebUtility.HtmlEncode(code.Content) }));
                break;
            case EmphasisInline em:
            {
                // delimiter: ~~ strike → del, == highlight → kw, anything else → bold.
                // A theme that doesn't define the style degrades to its plain content —
                // never to a foreign theme's style (that would dirty the body).
                var inner = new StringBuilder();
                RenderInlineChildren(em, theme, inner);
                // Only ~ and = are told apart, so *x*, **x**, _x_ and __x__ all map to bold.
                var key = em.DelimiterChar == '~' ? "del" : em.DelimiterChar == '=' ? "kw" : "bold";
                if (theme.HasInline(key))
                    sb.Append(Fill(theme.InlineFor(key), theme, new() { ["text"] = inner.ToString() }));
                else
                    sb.Append(inner); // unstyled content
                break;
            }
            case TaskList task:
                // With a task template the mark is the checked or empty box; without one the box
                // symbol and a space are written directly.
                if (theme.HasInline("task"))
                    sb.Append(Fill(theme.InlineFor("task"), theme, new() { ["mark"] = task.Checked ? "☑" : "☐" }));
                else
                    sb.Append(task.Checked ? "☑ " : "☐ ");
                break;
            case LinkInline link when link.IsImage:
                // An image inside running text reuses the block-level img template.
                sb.Append(Fill(theme.For("img"), theme, new()
                {
                    ["src"] = WebUtility.HtmlEncode(link.Url ?? ""),
                    ["alt"] = WebUtility.HtmlEncode(link.Title ?? "")
                }));
                break;
            case LinkInline link:
                // Links render as their text only; the URL is not carried over.
                RenderInlineChildren(link, theme, sb);
                break;
            case LineBreakInline:
                sb.Append("<br>");
                break;
            case HtmlInline html:
                sb.Append(ScrubHtml(html.Tag));
                break;
            case HtmlEntityInline entity:
                // The entity is decoded by Markdig and re-encoded, so "&amp;" becomes "&" and is
                // written back as "&amp;".
                sb.Append(WebUtility.HtmlEncode(entity.Transcoded.ToString()));
                break;
            case AutolinkInline auto:
                // Like other links, only the text shows, and an autolink's text is its address.
                sb.Append(WebUtility.HtmlEncode(auto.Url));
                break;
            case ContainerInline container:
                RenderInlineChildren(container, theme, sb);
                break;
        }
    }

    /// <summary>
    /// Fills each {{key}} hole from data, else from the theme's own token; an unknown hole
    /// stays as written. Values are inserted literally, so "{{x}}" inside content passes through.
    /// </summary>
    private static string Fill(string template, Theme theme, Dictionary<string, string> data)
    {
        // Lookup order is data, then theme token, then the hole left as written. For "<b
        // style=\"color:{{primary}}\">{{text}}</b>" with text "Hi", Hi comes from data and primary
        // from the theme's tokens.
        return Var.Replace(template, m =>
        {
            var key = m.Groups[1].Value;
            if (data.TryGetValue(key, out var v)) return v;
            return theme.Tokens.TryGetValue(key, out var fallback) ? fallback : m.Value;
        });
    }

    /// <summary>
    /// Trailing newlines are trimmed before encoding, and each remaining \n becomes &lt;br&gt;:
    /// "a\nb\n" gives "a&lt;br&gt;b".
    /// </summary>
    private static string EscapeCode(string code) =>
        WebUtility.HtmlEncode(code.TrimEnd('\n', '\r')).Replace("\n", "<br>");

    /// <summary>A paragraph whose only content is one image becomes a gzh image wrapper.</summary>
    private static bool TryImageOnly(ContainerInline? inline, out string src, out string alt)
    {
        // Accepts exactly one image plus whitespace-only literals and line breaks. A second image,
        // any text or any other inline returns false.
        src = alt = "";
        if (inline == null) return false;
        LinkInline? image = null;
        foreach (var node in inline)
        {
            if (node is LinkInline { IsImage: true } img && image == null)
                image = img;
            else if (node is not (LiteralInline { Content: var c } ) || !string.IsNullOrWhiteSpace(c.ToString()))
            {
                if (node is LineBreakInline) continue;
                return false;
            }
        }
        if (image == null) return false;
        src = image.Url ?? "";
        alt = image.Title ?? "";
        return true;
    }

    private static string ToPlainText(string markdown)
    {
        // Fenced blocks are removed from an opening ``` to the next ``` across lines. Every run of
        // #, >, *, `, _, ~ or - is then deleted, so "## A-B" becomes "AB".
        var s = Regex.Replace(markdown, "```.*?```", "", RegexOptions.Singleline);
        s = Regex.Replace(s, @"[#>*`_~\-]{1,}", "");
        return s.Trim();
    }

    internal static void AppendPlainText(ContainerInline? node, StringBuilder sb)
    {
        // Line breaks become spaces, and containers such as emphasis, links and images recurse
        // into their children. Inline HTML adds nothing.
        if (node == null) return;
        foreach (var child in node)
        {
            switch (child)
            {
                case LiteralInline t:
                    sb.Append(t.Content.ToString());
                    break;
                case CodeInline c:
                    sb.Append(c.Content);
                    break;
                case LineBreakInline:
                    sb.Append(' ');
                    break;
                case HtmlEntityInline e:
                    sb.Append(e.Transcoded.ToString());
                    break;
                case AutolinkInline a:
                    sb.Append(a.Url);
                    break;
                case ContainerInline inner:
                    AppendPlainText(inner, sb);
                    break;
            }
        }
    }

    /// <summary>
    /// Mutable state for one render or one fragment; RenderFragment copies Theme and Chapter into a
    /// child and merges the results back.
    /// </summary>
    private sealed class Ctx
    {
        public required Theme Theme;
        public int Blocks;
        /// <summary>
        /// Number of h2 headings seen so far; drives the zero-padded chapter index.
        /// </summary>
        public int Chapter;
        public StringBuilder Output = new();
        /// <summary>
        /// Warnings collected in order; fragments append theirs after the parent's earlier ones.
        /// </summary>
        public List<string> Warnings = new();
    }
}
