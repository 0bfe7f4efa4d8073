/*
 * Exercises the main window's host methods by name, passing JSON arguments built by O and checking
 * either the JSON that Call returns or the message text that Error returns. xUnit builds one
 * MainWindow for the whole class and gives it to every test, so drafts, prefs, assets, saved
 * themes and licence state carry over between tests. A few tests also use Eval to run script in
 * the page. The theme import test starts its call before using Type, because Type answers the file
 * dialog that call opens.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace GzhTypeset.Tests;

/// <summary>The main window's jobs, each reached through the page's own call() into HostBridge, on the free plan.</summary>
public class MainWindowTests(MainWindow w) : IClassFixture<MainWindow>
{
    /// <summary>
    /// Turns key/value tuples into a JsonObject in the order given, so O(("code", "abc")) yields
    /// {"code":"abc"}; a value may itself be an O(...) result, as the tokens argument of theme.save
    /// is.
    /// </summary>
    static JsonObject O(params (string Key, JsonNode? Value)[] kv) => new(kv.Select(p => KeyValuePair.Create(p.Key, p.Value)));

    [Fact]
    public void Preview_renders_with_the_free_theme_and_locked_themes_fall_back()
    {
        var themes = w.Call("themes")!["themes"]!.AsArray();
        Assert.Equal(4, themes.Count);
        // Each theme must be locked exactly when its id is not moyu-green, so the free theme is
        // the only unlocked one.
        Assert.All(themes, t => Assert.Equal(t!["id"]!.ToString() != "moyu-green", t["locked"]!.GetValue<bool>()));
        // qingyan-blue is locked on the free plan, so the reply's theme must name moyu-green
        // rather than the requested id.
        var r = w.Call("render", O(("markdown", "## 小节\n\n正文"), ("themeId", "qingyan-blue")))!;
        Assert.Equal("moyu-green", r["theme"]!.ToString());
        Assert.Contains(">01<", r["html"]!.ToString());
        // Formulas become SVG images whose lines take the theme's text colour too; code spans stay as written.
        var html = w.Call("render", O(("markdown", "半 $\\frac{1}{2}$，运行 `echo $HOME/$USER`"), ("themeId", "moyu-green")))!["html"]!.ToString();
        // Takes the text after the first "base64," up to the next double quote and decodes it as
        // UTF-8 to get the formula's SVG markup.
        var svg = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(System.Text.RegularExpressions.Regex.Match(html, "base64,([^\"]+)").Groups[1].Value));
        Assert.Contains("fill=\"#1f2328\" color=\"#1f2328\"", svg);
        // The dollar signs inside the backticks must not be read as formula delimiters.
        Assert.Contains("echo $HOME/$USER", html);
        // Typing in the editor updates the preview on screen.
        w.Eval("editor.value = '## 小节\\n\\n刚打的字'; editor.dispatchEvent(new Event('input'))");
        // The preview updates asynchronously, so this polls up to 20 times at 250 ms (about 5 s)
        // before the final assertion reports the text it last saw.
        for (var i = 0; i < 20 && !w.Eval("preview.innerText")!.ToString().Contains("刚打的字"); i++) Thread.Sleep(250);
        Assert.Contains("刚打的字", w.Eval("preview.innerText")!.ToString());
    }

    [Fact]
    public void Licence_panel_shows_free_plan_and_the_server_refuses_activation()
    {
        var s = w.Call("license.status")!;
        Assert.False(s["pro"]!.GetValue<bool>());
        Assert.Equal("moyu-green", s["freeTheme"]!.ToString());
        // A short code gets the incomplete message, while a well-formed code such as GZH-TEST-0000
        // gets as far as being judged invalid.
        Assert.Equal("授权码看起来不完整", w.Error("license.activate", O(("code", "abc"))));
        Assert.Equal("授权码无效", w.Error("license.activate", O(("code", "GZH-TEST-0000"))));
        Assert.False(w.Call("license.refresh")!["online"]!.GetValue<bool>());
        // Signing out succeeds even with no active licence, and the plan afterwards is still not
        // pro.
        Assert.True(w.Call("license.signout")!["ok"]!.GetValue<bool>());
        Assert.False(w.Call("plan")!["pro"]!.GetValue<bool>());
    }

    [Fact]
    public void Shop_lists_products_orders_stay_unpaid_and_redeem_needs_a_licence()
    {
        var products = w.Call("shop.products")!["products"]!.AsArray();
        Assert.NotEmpty(products);
        // Buys the first listed product; the order number must start with SO, and the same number
        // is then used to query that order's status.
        var order = w.Call("shop.buy", O(("product", products[0]!["id"]!.ToString())))!;
        Assert.StartsWith("SO", order["orderNo"]!.ToString());
        var status = w.Call("shop.order", O(("orderNo", order["orderNo"]!.ToString())))!;
        Assert.False(status["paid"]!.GetValue<bool>());
        Assert.Equal("订单不存在", w.Error("shop.order", O(("orderNo", "SO-unknown"))));
        Assert.Equal("请先激活授权码，再兑换额度卡", w.Error("shop.redeem", O(("key", "CARD-1"))));
    }

    [Fact]
    public void Pro_jobs_stop_at_the_licence_check()
    {
        // Every pro method must return the licence refusal, even when given complete arguments as
        // in the publish and share calls below.
        Assert.Contains("需要单账号版", w.Error("ai.tasks"));
        Assert.Contains("需要单账号版", w.Error("ai.enhance", O(("task", "polish"), ("markdown", "正文正文正文正文正文"))));
        // These two methods are called with no arguments at all.
        foreach (var m in new[] { "wx.list", "theme.shared" })
            Assert.Contains("需要单账号版", w.Error(m));
        Assert.Contains("需要单账号版", w.Error("wx.publish", O(("appid", "wx1"), ("title", "t"), ("html", "<p>x</p>"))));
        Assert.Contains("需要单账号版", w.Error("theme.share", O(("id", "moyu-green"))));
    }

    [Fact]
    public void Update_check_compares_with_the_server_and_only_https_links_open()
    {
        var u = w.Call("app.update")!;
        Assert.Equal("0.9.16", u["current"]!.ToString());
        // hasUpdate is true, so the server's version differs from the current 0.9.16, and the
        // returned url is then opened.
        Assert.True(u["hasUpdate"]!.GetValue<bool>());
        Assert.True(w.Call("app.open", O(("url", u["url"]!.ToString())))!["ok"]!.GetValue<bool>()); // 打开下载页
        // Plain http is refused even for a loopback address.
        Assert.Equal("只允许打开 https 链接", w.Error("app.open", O(("url", "http://127.0.0.1/"))));
    }

    [Fact]
    public void Drafts_prefs_and_window_title_are_kept()
    {
        w.Call("draft.save", O(("markdown", "草稿内容")));
        Assert.Equal("草稿内容", w.Call("draft.load")!["markdown"]!.ToString());
        w.Call("draft.clear");
        // After draft.clear, draft.load returns JSON null rather than an empty draft.
        Assert.Null(w.Call("draft.load"));
        w.Call("prefs.set", O(("author", "小编")));
        Assert.Equal("小编", w.Call("prefs.get")!["author"]!.ToString());
        // An unknown method name is echoed back in the error text.
        Assert.Equal("未知方法 nope", w.Error("nope"));
    }

    [Fact]
    public void Pasted_images_become_assets_that_can_be_listed_and_deleted()
    {
        // The payload is a data URL wrapping only the four PNG signature bytes.
        var png = "data:image/png;base64," + Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        var url = w.Call("saveAsset", O(("data", png), ("ext", "png")))!["url"]!.ToString();
        var name = url["assets://".Length..];
        Assert.Contains(w.Call("assets.list")!.AsArray(), a => a!["name"]!.ToString() == name);
        // A name that climbs out of the assets folder is rejected before anything is deleted.
        Assert.Equal("文件名不合法", w.Error("assets.delete", O(("name", "../prefs.json"))));
        w.Call("assets.delete", O(("name", name)));
        Assert.DoesNotContain(w.Call("assets.list")!.AsArray(), a => a!["name"]!.ToString() == name);
        // "@@" is not valid base64, so saving fails with the format message.
        Assert.Equal("图片数据格式不对", w.Error("saveAsset", O(("data", "data:image/png;base64,@@"))));
    }

    [Fact]
    public void Copy_puts_html_on_the_clipboard_and_paste_reads_the_fragment_back()
    {
        Assert.True(w.Call("copy", O(("html", "<section><span>中文 abc</span></section>"), ("text", "中文 abc")))!["ok"]!.GetValue<bool>());
        // The paste must return exactly the fragment that was copied, with no surrounding
        // document.
        Assert.Equal("<section><span>中文 abc</span></section>", w.Call("paste.html")!["html"]!.ToString());
    }

    [Fact]
    public void Project_save_batch_and_export_write_their_files()
    {
        var dir = Exe.TempDir();
        var proj = Path.Combine(dir, "a.gzhproj");
        // The save has to succeed even though this temporary file is already present.
        File.WriteAllText(proj + ".tmp", ""); // left by an earlier save that failed part way
        w.Call("project.save", O(("markdown", "# 工程"), ("title", "工程"), ("theme", "moyu-green"), ("path", proj)));
        using (var zip = ZipFile.OpenRead(proj)) Assert.NotNull(zip.GetEntry("content.md"));

        var inDir = Path.Combine(dir, "in");
        Directory.CreateDirectory(inDir);
        File.WriteAllText(Path.Combine(inDir, "one.md"), "# 一\n\n正文");
        File.WriteAllText(Path.Combine(inDir, "two.md"), "# 二\n\n正文");
        // outDir does not exist beforehand, and each input .md file should produce an output named
        // after its own stem, so two.md gives two.png and done counts 2.
        var b = w.Call("batch.run", O(("inDir", inDir), ("outDir", Path.Combine(dir, "out")), ("themeId", "moyu-green"), ("format", "png")))!;
        Assert.Equal(2, b["done"]!.GetValue<int>());
        Assert.True(File.Exists(Path.Combine(dir, "out", "two.png")));

        var pdf = Path.Combine(dir, "a.pdf");
        w.Call("export.pdf", O(("html", "<p>导出</p>"), ("path", pdf)));
        // Only checks that a non-trivial file was written, at more than 100 bytes.
        Assert.True(new FileInfo(pdf).Length > 100);
        // No html is passed here, so the image export has nothing to render.
        Assert.Equal("还没有可导出的内容，先点「排版」", w.Error("export.image", O(("path", pdf))));
    }

    [Fact]
    public void Custom_theme_is_saved_into_the_user_themes_and_listed_locked()
    {
        var r = w.Call("theme.save", O(("id", "my-red"), ("name", "我的红"), ("tokens", O(("primary", "#DC2626")))))!;
        // The stored id gets a custom. prefix, but the theme list shows the bare id.
        Assert.Equal("custom.my-red", r["fullId"]!.ToString());
        // Single requires exactly one my-red entry; its color comes from the primary token, and it
        // is locked like every non-free theme.
        var mine = w.Call("themes")!["themes"]!.AsArray().Single(t => t!["id"]!.ToString() == "my-red")!;
        Assert.Equal("#DC2626", mine["color"]!.ToString());
        Assert.True(mine["locked"]!.GetValue<bool>());
        Assert.Equal("主题 id 只能用字母、数字、- 和 _", w.Error("theme.save", O(("id", "a b"))));
    }

    [Fact]
    public void Imported_theme_package_is_listed_under_the_id_the_import_gave_it()
    {
        var pkg = Path.Combine(Exe.TempDir(), "sunset.gzhtheme");
        using (var zip = ZipFile.Open(pkg, ZipArchiveMode.Create))
        using (var s = new StreamWriter(zip.CreateEntry("theme.json").Open()))
            s.Write("{\"id\": \"Sunset Theme\", \"name\": \"日落\", \"tokens\": {\"primary\": \"#F97316\"}}");
        // The promise is kept on window and the expression ends in 1, so Eval does not have to
        // return the pending promise.
        w.Eval("window.imported = call('theme.import'); 1");
        w.Type(pkg); // 导入主题包 dialog
        // The package id "Sunset Theme" is lowercased and its space becomes a hyphen, giving
        // sunset-theme.
        Assert.Equal("sunset-theme", w.Eval("imported.then(r => r.id)")!.ToString());
        Assert.Contains(w.Call("themes")!["themes"]!.AsArray(), t => t!["id"]!.ToString() == "sunset-theme");
    }

    [Fact]
    public void Word_and_pdf_import_are_reached_from_the_window()
    {
        var dir = Exe.TempDir();
        var pdf = Path.Combine(dir, "locked.pdf");
        // Only the /Encrypt key in the trailer marks this file as encrypted; there is no real PDF
        // body.
        File.WriteAllText(pdf, "%PDF-1.4\ntrailer << /Encrypt 2 0 R >>\n");
        Assert.Equal("这个 PDF 加了密，先解除限制再导入", w.Error("import.pdf", O(("path", pdf))));
        Assert.Equal("文件不存在", w.Error("import.docx", O(("path", Path.Combine(dir, "none.docx")))));
        var docx = Path.Combine(dir, "a.docx");
        using (var zip = ZipFile.Open(docx, ZipArchiveMode.Create))
        using (var s = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            s.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>正文</w:t></w:r></w:p></w:body></w:document>");
        // The minimal document has one paragraph holding one run, and the paragraph becomes its
        // text followed by a newline.
        Assert.Equal("正文\n", w.Call("import.docx", O(("path", docx)))!["markdown"]!.ToString());
    }
}
