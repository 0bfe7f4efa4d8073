using Xunit;

namespace GzhTypeset.Tests;

/// <summary>The command-line modes of Program.Main, run as a user runs them.</summary>
public class CliTests
{
    const string Article = "# 标题 | Title\n\n正文**加粗**、`代码`。\n\n## 小节\n\n- 甲\n- 乙\n\n| 列一 | 列二 |\n|:---|:---:|\n| 甲 | 乙 |\n\n- [x] 完成\n\n" +
        ":::cover\ntitle: 封面标题\nbadge: 新 | | 热 | 荐\n:::\n\n:::timeline\n- 2023 | 起步 | 小团队 | 试点\n:::\n";

    static string WriteArticle(string dir, string markdown = Article)
    {
        var md = Path.Combine(dir, "in.md");
        File.WriteAllText(md, markdown);
        return md;
    }

    /// <summary>--render of the markdown with the theme; the page, fragment and stats files it writes.</summary>
    static (string Page, string Fragment, string Stats) Render(string theme, string markdown = Article)
    {
        var dir = Exe.TempDir();
        var outHtml = Path.Combine(dir, "out.html");
        var (code, output) = Exe.Run("--render", WriteArticle(dir, markdown), outHtml, theme);
        Assert.True(code == 0, output);
        return (File.ReadAllText(outHtml), File.ReadAllText(outHtml + ".fragment.html"), File.ReadAllText(outHtml + ".stats.txt"));
    }

    [Fact]
    public void Render_writes_page_fragment_and_stats_for_the_chosen_theme()
    {
        var (page, fragment, stats) = Render("moyu-green");
        Assert.Contains(fragment, page);
        Assert.Contains(">01<", fragment);
        Assert.Contains("text-align:center", fragment);
        Assert.DoesNotContain("class=", fragment);
        // Split with TrimEntries: empty badges dropped after trimming, and at most three timeline fields.
        Assert.Contains(">新<", fragment);
        Assert.Contains(">热<", fragment);
        Assert.Contains("小团队 | 试点", fragment);
        Assert.Contains("theme=moyu-green", stats);
        Assert.Contains("warnings=0", stats);
    }

    [Fact]
    public void Render_of_a_theme_without_components_falls_back_with_warnings()
    {
        var (_, fragment, stats) = Render("qingyan-blue");
        // The timeline falls back to its item text; the cover has no fallback and only warns.
        Assert.Contains("2023 | 起步 | 小团队 | 试点", fragment);
        Assert.Contains("theme=qingyan-blue", stats);
        Assert.Contains("主题缺少 cover 组件", stats);
        Assert.Contains("主题缺少 timeline 组件", stats);
    }

    [Fact]
    public void Inline_image_stays_in_its_paragraph_in_every_built_in_theme()
    {
        foreach (var theme in new[] { "moyu-green", "nuanyang-orange", "qingyan-blue", "shuimo-ink" })
            Assert.Matches("<p[^>]*>文字 <img src=\"a.png\"[^<]*> 文字</p>", Render(theme, "文字 ![](a.png) 文字\n").Fragment);
    }

    [Fact]
    public void Render_encodes_the_text_of_directives_and_their_items()
    {
        var (_, fragment, _) = Render("moyu-green",
            ":::cover\ntitle: 1 < 2 的秘密\nsub: 研发 & 产品\n:::\n\n::: divider A & B\n:::\n\n::: tip 用 <b> 加粗\n内容\n:::\n\n:::steps\n- 安装 a<b | 运行 &c\n:::\n");
        foreach (var text in new[] { "1 &lt; 2 的秘密", "研发 &amp; 产品", "A &amp; B", "用 &lt;b&gt; 加粗", "安装 a&lt;b", "运行 &amp;c" })
            Assert.Contains(text, fragment);
    }

    [Fact]
    public void Render_keeps_entities_autolinks_and_the_later_blocks_of_a_list_item()
    {
        var (_, fragment, _) = Render("moyu-green", "版权 &copy; 与 &lt;a&gt;，见 <https://typeset.example>。\n\n- 第一项\n  - 子项\n\n  第二段\n- 第二项\n");
        Assert.Contains("版权 © 与 &lt;a&gt;，见 https://typeset.example。", fragment);
        Assert.Matches("第一项.*子项.*第二段.*第二项", fragment);
    }

    [Fact]
    public void Bench_writes_bench_txt_beside_the_input()
    {
        var dir = Exe.TempDir();
        var (code, output) = Exe.Run("--bench", WriteArticle(dir), "3");
        Assert.True(code == 0, output);
        var bench = File.ReadAllText(Path.Combine(dir, "bench.txt"));
        Assert.Contains("times=3", bench);
        Assert.Matches(@"blocks=\d+", bench);
    }

    [Fact]
    public void Selftest_passes_every_check_for_every_theme()
    {
        var dir = Exe.TempDir();
        var (code, output) = Exe.Run("--selftest", dir);
        var report = File.ReadAllText(Path.Combine(dir, "report.txt"));
        Assert.True(code == 0, output + report);
        Assert.DoesNotContain("FAIL", report);
        Assert.DoesNotContain("SKIP", report);
        Assert.Contains("主题加载：4 个", report);
    }

    [Fact]
    public void Math_writes_an_svg()
    {
        var svg = Path.Combine(Exe.TempDir(), "e.svg");
        var (code, output) = Exe.Run("--math", @"\frac{E}{m}=c^2", svg);
        Assert.True(code == 0, output);
        var text = File.ReadAllText(svg);
        Assert.StartsWith("<svg", text);
        Assert.Contains("<line", text);
        // Each glyph is drawn at the size it was laid out at: fraction parts 0.92em, the superscript 0.72em of 18.
        Assert.Contains("font-size=\"16.56\" font-style=\"italic\">E<", text);
        Assert.Contains("font-size=\"12.96\">2<", text);

        // A root's index is drawn small, and \le is ≤ like \leq.
        (code, output) = Exe.Run("--math", @"\sqrt[3]{x}\le y", svg);
        Assert.True(code == 0, output);
        text = File.ReadAllText(svg);
        Assert.Contains("font-size=\"10.8\">3<", text);
        Assert.Contains(">≤<", text);
    }

    [Fact]
    public void License_shows_the_free_plan()
    {
        var (code, output) = Exe.Run("--license");
        Assert.Equal(0, code);
        Assert.Matches(@"设备码\s+\w{4}-\w{4}-\w{4}-\w{4}", output);
        Assert.Contains("免费版（free）", output);
        Assert.Contains("仅 moyu-green", output);
    }

    [Fact]
    public void License_saved_on_disk_alone_does_not_make_pro()
    {
        var config = Exe.TempDir();
        Directory.CreateDirectory(Path.Combine(config, "GzhTypeset"));
        File.WriteAllText(Path.Combine(config, "GzhTypeset", "license.json"),
            "{\"plan\":\"pro\",\"token\":\"t\",\"balance\":9,\"token_expires\":\"2099-01-01T00:00:00Z\"}");
        var (code, output) = Exe.Run(new[] { "--license" }, env: new Dictionary<string, string> { ["XDG_CONFIG_HOME"] = config });
        Assert.Equal(0, code);
        Assert.Contains("免费版（pro）", output);
        Assert.Contains("仅 moyu-green", output);
    }

    [Fact]
    public void License_activation_without_a_server_gives_the_network_reason()
    {
        var (code, output) = Exe.Run(new[] { "--license", "GZH-TEST-0000" }, env: new Dictionary<string, string> { ["GZH_API_BASE"] = "http://127.0.0.1:9" });
        Assert.Equal(3, code);
        Assert.Contains("激活失败    连不上服务器", output);
    }

    [Fact]
    public void Diag_prints_the_whole_report_and_writes_diag_txt()
    {
        var data = Exe.TempDir();
        var (code, output) = Exe.Run(new[] { "--diag" }, env: new Dictionary<string, string> { ["XDG_DATA_HOME"] = data });
        Assert.Equal(0, code);
        foreach (var part in new[] { "[界面文件] OK", "[主题]      OK  4 套", "[日志目录]", "[WebView2]", "[单实例]", "[授权]      免费版", "---- 最近日志 ----", "已保存到" })
            Assert.Contains(part, output);
        Assert.Contains("[主题]", File.ReadAllText(Path.Combine(data, "GzhTypeset", "diag.txt")));
    }
}

[Collection("api")]
public class LicenseServerTests(ApiServerFixture api)
{
    [Fact]
    public void License_activation_is_refused_by_the_server_with_its_reason()
    {
        var (code, output) = Exe.Run(new[] { "--license", "GZH-TEST-0000" }, env: new Dictionary<string, string> { ["GZH_API_BASE"] = api.BaseUrl });
        Assert.Equal(3, code);
        Assert.Contains("激活失败    授权码无效", output);
        Assert.DoesNotContain("激活成功", output);
    }
}
