/*
 * Routes messages from the WebView2 page to native handlers and posts JSON answers back. Handle
 * parses each incoming string. Objects with an "event" key are one-way notifications passed to
 * MainForm with no answer. The rest are requests carrying id, method and params, which
 * DispatchAsync maps to a handler by method name. A request is answered through Reply with either
 * result or error plus the same id, so the page can pair answers with calls. Handlers share the
 * current theme list, one renderer and the last rendered HTML and text; plan, AI, wx.* and
 * cloud-theme calls go through License and ServerClient.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.WinForms;
using GzhTypeset.Engine;
using GzhTypeset.Core;

namespace GzhTypeset;

/// <summary>JS 与原生之间的消息通道。浏览器引擎从 WebMessageReceived 收到的是双引号 JSON，这里统一解析。</summary>
public sealed class HostBridge
{
    private readonly MainForm _form;
    private readonly WebView2 _web;
    /// <summary>
    /// Replaced with _form.ReloadThemes() after a theme import, fetch or custom save, so id lookups
    /// in later calls see the new theme.
    /// </summary>
    private IReadOnlyList<Theme> _themes;
    /// <summary>
    /// Used only by RenderPayload; BatchRunAsync builds its own renderer.
    /// </summary>
    private readonly ThemeRenderer _renderer = new();
    /// <summary>
    /// Set by each successful RenderPayload together with _lastText; CopyPayload falls back to them
    /// when the page sends no html or text.
    /// </summary>
    private string _lastHtml = "";
    private string _lastText = "";

    public HostBridge(MainForm form, WebView2 web, IReadOnlyList<Theme> themes)
    {
        _form = form;
        _web = web;
        _themes = themes;
    }

    /// <summary>
    /// Because this is async void, the caller does not wait and concurrent calls can finish out of
    /// order, which is why answers carry the request id. Bad JSON, an unknown method, or a handler
    /// failure before or after its await all land in the catch and become an error answer; if
    /// parsing itself failed, id is still null there.
    /// </summary>
    public async void Handle(string json)
    {
        string? id = null;
        try
        {
            var msg = JsonNode.Parse(json)?.AsObject();

            // Any non-null event key makes this a notification: known names go to the form,
            // unknown ones are ignored, and neither gets an answer.
            if (msg?["event"] is { } evt)
            {
                switch (evt.GetValue<string>())
                {
                    case "ready":
                        _form.MarkUiReady();
                        break;
                    case "boot-error":
                        // A missing data or message falls back to a fixed text, so ShowBootError
                        // and the log receive a non-null string.
                        var m = msg["data"]?["message"]?.GetValue<string>() ?? "未知错误";
                        AppLog.Write("!! 前端启动失败: " + m);
                        _form.ShowBootError(m);
                        break;
                    case "uicheck":
                        _form.OnUiCheck(msg["data"]?["text"]?.GetValue<string>() ?? "");
                        break;
                }
                return;
            }

            // Missing params become an empty object, so handlers can index p without null checks;
            // a missing method becomes "" and ends in the unknown-method error.
            id = msg?["id"]?.GetValue<string>();
            var method = msg?["method"]?.GetValue<string>() ?? "";
            var p = msg?["params"] as JsonObject ?? new JsonObject();

            var result = await DispatchAsync(method, p);
            Reply(new JsonObject { ["id"] = id, ["result"] = result });
        }
        catch (Exception ex)
        {
            Reply(new JsonObject { ["id"] = id, ["error"] = ex.Message });
        }
    }

    /// <summary>
    /// Synchronous handlers run while the switch is evaluated and are wrapped in completed tasks,
    /// so their exceptions are thrown from this call itself rather than from a task; Handle catches
    /// both kinds the same way. Async handlers return their own task.
    /// </summary>
    private Task<JsonNode?> DispatchAsync(string method, JsonObject p) => method switch
    {
        "themes" => Task.FromResult<JsonNode?>(ThemesPayload()),
        "render" => Task.FromResult<JsonNode?>(RenderPayload(p)),
        "copy" => Task.FromResult<JsonNode?>(CopyPayload(p)),
        "openFile" => OpenFileAsync(),
        "saveFile" => SaveFileAsync(p),
        "draft.save" => Task.FromResult<JsonNode?>(SaveDraft(p)),
        "draft.load" => Task.FromResult<JsonNode?>(Workspace.LoadDraft()),
        "draft.clear" => Task.FromResult<JsonNode?>(ClearDraft()),
        "theme.set" => Task.FromResult<JsonNode?>(SetTheme(p)),
        "window" => Task.FromResult<JsonNode?>(WindowPayload(p)),
        "plan" => Task.FromResult<JsonNode?>(PlanPayload()),
        "license.status" => Task.FromResult<JsonNode?>(LicensePayload()),
        "license.activate" => ActivateAsync(p),
        "license.refresh" => RefreshLicenseAsync(),
        "license.signout" => Task.FromResult<JsonNode?>(SignOut()),
        "shop.products" => ShopProductsAsync(),
        "shop.buy" => ShopBuyAsync(p),
        "shop.order" => ShopOrderAsync(p),
        "shop.redeem" => RedeemAsync(p),
        "ai.tasks" => AiTasksAsync(),
        "ai.enhance" => AiEnhanceAsync(p),
        "wx.list" => WxListAsync(),
        "wx.bind" => WxBindAsync(p),
        "wx.unbind" => WxUnbindAsync(p),
        "wx.publish" => WxPublishAsync(p),
        "wx.draftDelete" => WxDraftDeleteAsync(p),
        "prefs.get" => Task.FromResult<JsonNode?>(Workspace.AllPrefs().DeepClone()),
        "prefs.set" => Task.FromResult<JsonNode?>(SetPrefs(p)),
        "saveAsset" => Task.FromResult<JsonNode?>(SaveAsset(p)),
        "assets.list" => Task.FromResult<JsonNode?>(ListAssets()),
        "assets.delete" => Task.FromResult<JsonNode?>(DeleteAsset(p)),
        "pick.folder" => Task.FromResult<JsonNode?>(PickFolder()),
        "pick.file" => Task.FromResult<JsonNode?>(PickFile(p)),
        "import.docx" => Task.FromResult<JsonNode?>(ImportDocx(p)),
        "import.pdf" => Task.FromResult<JsonNode?>(ImportPdf(p)),
        "project.save" => Task.FromResult<JsonNode?>(SaveProject(p)),
        "batch.run" => BatchRunAsync(p),
        "theme.save" => Task.FromResult<JsonNode?>(SaveUserTheme(p)),
        "theme.export" => Task.FromResult<JsonNode?>(ExportTheme(p)),
        "theme.import" => Task.FromResult<JsonNode?>(ImportTheme()),
        // 主题云同步：作者分享 / 列我的 / 订阅下载 / 取消分享
        "theme.share" => ShareThemeAsync(p),
        "theme.shared" => SharedThemesAsync(),
        "theme.fetch" => FetchSharedThemeAsync(p),
        "theme.unshare" => UnshareThemeAsync(p),
        "export.image" => ExportImageAsync(p),
        "export.pdf" => ExportPdfAsync(p),
        "app.update" => CheckUpdateAsync(),
        "app.open" => Task.FromResult<JsonNode?>(OpenExternal(p)),
        "paste.html" => Task.FromResult<JsonNode?>(PasteHtml()),
        _ => throw new InvalidOperationException("未知方法 " + method),
    };

    /// <summary>
    /// locked is computed on every call from License.Allows, so a plan change shows up the next
    /// time the page asks for themes.
    /// </summary>
    private JsonObject ThemesPayload() => new()
    {
        ["themes"] = new JsonArray(_themes.Select(t => (JsonNode)new JsonObject
        {
            ["id"] = t.Id,
            ["name"] = t.Name,
            ["version"] = t.Version,
            ["color"] = t.Token("primary", "#6b7280"),
            ["locked"] = !License.Allows(t.Id),
        }).ToArray()),
        ["current"] = _form.CurrentThemeId,
        ["plan"] = PlanPayload(),
    };

    /// <summary>主题锁 + 当前计划。计划可能在线刷新，所以不依赖启动时的快照。</summary>
    private static JsonObject PlanPayload() => new()
    {
        ["label"] = License.Label,
        ["pro"] = License.Pro,
        ["code"] = License.PlanCode,
    };

    /// <summary>授权管理页用的快照。</summary>
    private static JsonObject LicensePayload()
    {
        // State is read once, so every field taken from s describes the same snapshot; label and
        // machineId are read from License directly.
        var s = License.State;
        return new JsonObject
        {
            ["plan"] = s.Plan,
            ["label"] = License.Label,
            ["pro"] = s.IsPro,
            ["code"] = s.MaskedCode,
            ["balance"] = s.Balance,
            ["maxAccounts"] = s.MaxAccounts,
            ["machineId"] = License.MachineId,
            ["proThemeCount"] = 3,
            ["freeTheme"] = License.FreeTheme,
        };
    }

    private async Task<JsonNode?> ActivateAsync(JsonObject p)
    {
        // Trimmed before the length check: " ab12 " becomes "ab12", 4 characters, and is rejected
        // before License is called.
        var code = (p["code"]?.GetValue<string>() ?? "").Trim();
        if (code.Length < 6) throw new InvalidOperationException("授权码看起来不完整");
        var result = await License.ActivateAsync(code);
        // Reached only when activation returned; if ActivateAsync throws, the form is not notified
        // and the exception becomes the error answer.
        _form.NotifyPlanChanged();
        return new JsonObject
        {
            ["ok"] = true,
            ["plan"] = result.Plan,
            ["label"] = License.Label,
            ["gift"] = result.GiftTokens,
            ["balance"] = result.Balance,
        };
    }

    private async Task<JsonNode?> RefreshLicenseAsync()
    {
        // The snapshot is built after NotifyPlanChanged, so it shows whatever the refresh stored;
        // RefreshAsync's own return value is passed on as online.
        var online = await License.RefreshAsync();
        _form.NotifyPlanChanged();
        var payload = LicensePayload();
        payload["online"] = online;
        return payload;
    }

    private static JsonNode? SignOut()
    {
        License.SignOut();
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>AI 任务菜单（服务器维护，客户端不缓存）。</summary>
    private static async Task<JsonNode?> AiTasksAsync()
    {
        if (!License.Pro) throw new InvalidOperationException("AI 功能需要单账号版或更高版本");
        return await new ServerClient().AiTasksAsync();
    }

    /// <summary>把编辑区的正文交给服务器 AI 处理。返回 {markdown, cost, balance}。</summary>
    private async Task<JsonNode?> AiEnhanceAsync(JsonObject p)
    {
        // Checks run in order (plan, token, task, length), so a free plan gets the plan message
        // even when the input is empty.
        if (!License.Pro) throw new InvalidOperationException("AI 功能需要单账号版或更高版本");
        var token = License.State.Token;
        if (string.IsNullOrEmpty(token)) throw new InvalidOperationException("授权状态已失效，请在「版本与授权」里刷新一下");

        var task = p["task"]?.GetValue<string>() ?? "";
        var markdown = p["markdown"]?.GetValue<string>() ?? "";
        if (string.IsNullOrEmpty(task)) throw new InvalidOperationException("没选要做什么");
        // Length is measured after trimming: "  hello  " counts as 5 and is rejected for any task
        // other than "draft" or "theme".
        if (markdown.Trim().Length < 10 && task != "draft" && task != "theme")
            throw new InvalidOperationException("正文太短了，AI 没法处理");

        var result = await new ServerClient().AiEnhanceAsync(
            task, markdown,
            p["topic"]?.GetValue<string>() ?? "",
            p["tone"]?.GetValue<string>() ?? "",
            token);

        // 服务器会回最新余额，顺手刷新本地
        if (result["balance"] is { } bal)
        {
            // Runs only when the server's result holds balance; the value is read as a long and
            // stored in License before the form redraws its plan display.
            License.ApplyBalance(bal.GetValue<long>());
            _form.NotifyPlanChanged();
        }
        return result;
    }

    /// <summary>公众号发布要 Pro + 在线态。</summary>
    private static string RequireToken()
    {
        // Shared by the wx.* and cloud-theme handlers; Pro is checked first, so a free plan never
        // reaches the token check.
        if (!License.Pro) throw new InvalidOperationException("草稿箱推送需要单账号版或更高版本");
        var token = License.State.Token;
        if (string.IsNullOrEmpty(token))
            throw new InvalidOperationException("授权状态已失效，请在「版本与授权」里刷新一下");
        return token;
    }

    private static async Task<JsonNode?> WxListAsync()
        => await new ServerClient().WxAccountsAsync(RequireToken());

    private static async Task<JsonNode?> WxBindAsync(JsonObject p)
    {
        var appId = (p["appid"]?.GetValue<string>() ?? "").Trim();
        var secret = (p["secret"]?.GetValue<string>() ?? "").Trim();
        // Both fields are validated on trimmed values before RequireToken is evaluated among the
        // call's arguments, so malformed input is reported ahead of plan or token problems.
        if (appId.Length < 10) throw new InvalidOperationException("AppID 看起来不对");
        if (secret.Length < 16) throw new InvalidOperationException("AppSecret 看起来不对");
        var force = p["force"]?.GetValue<bool>() ?? false;
        return await new ServerClient().WxBindAsync(appId, secret, p["alias"]?.GetValue<string>() ?? "", RequireToken(), force);
    }

    private static async Task<JsonNode?> WxUnbindAsync(JsonObject p)
    {
        var appId = p["appid"]?.GetValue<string>() ?? "";
        if (string.IsNullOrEmpty(appId)) throw new InvalidOperationException("没选公众号");
        return await new ServerClient().WxUnbindAsync(appId, RequireToken());
    }

    private static async Task<JsonNode?> WxPublishAsync(JsonObject p)
    {
        var appId = p["appid"]?.GetValue<string>() ?? "";
        var title = (p["title"]?.GetValue<string>() ?? "").Trim();
        var html = p["html"]?.GetValue<string>() ?? "";
        if (string.IsNullOrEmpty(appId)) throw new InvalidOperationException("先选一个公众号");
        if (title.Length == 0) throw new InvalidOperationException("标题不能为空");
        // Truncation counts string characters: a 40-character title keeps its first 32. The empty
        // check runs before truncation, the html check after.
        if (title.Length > 32) title = title[..32]; // 公众号标题上限 32 字
        if (string.IsNullOrEmpty(html)) throw new InvalidOperationException("还没有排版内容，先点「排版」");

        return await new ServerClient().WxPublishAsync(
            appId, title, html,
            p["author"]?.GetValue<string>() ?? "",
            p["digest"]?.GetValue<string>() ?? "",
            p["coverUrl"]?.GetValue<string>() ?? "",
            RequireToken());
    }

    private static async Task<JsonNode?> WxDraftDeleteAsync(JsonObject p)
    {
        var appId = p["appid"]?.GetValue<string>() ?? "";
        var media = p["mediaId"]?.GetValue<string>() ?? "";
        if (string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(media))
            throw new InvalidOperationException("缺少公众号或草稿 ID");
        return await new ServerClient().WxDraftDeleteAsync(appId, media, RequireToken());
    }

    private JsonNode? SetPrefs(JsonObject p)
    {
        // Each non-null value is read as a string. Null values are skipped. A non-string value
        // throws from GetValue, which leaves keys already written in place and skips ApplyPrefs.
        foreach (var kv in p)
            if (kv.Value != null) Workspace.SetPref(kv.Key, kv.Value.GetValue<string>());
        // Called once, after every key is stored, so the form applies the whole batch together.
        _form.ApplyPrefs();
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>把编辑器传来的 data:URI 存成素材，返回 assets://。</summary>
    private static JsonNode SaveAsset(JsonObject p)
    {
        var data = p["data"]?.GetValue<string>() ?? "";
        if (string.IsNullOrEmpty(data)) throw new InvalidOperationException("没有图片数据");
        // Everything up to the first comma is dropped, turning "data:image/png;base64,iVBOR..."
        // into "iVBOR..."; input with no comma is passed on whole.
        var comma = data.IndexOf(',');
        if (comma >= 0) data = data[(comma + 1)..];
        try
        {
            // ext defaults to png. Only a FormatException is reported as bad image data; other
            // exceptions pass through unchanged.
            var url = Workspace.SaveAsset(data, p["ext"]?.GetValue<string>() ?? "png");
            return new JsonObject { ["url"] = url, ["ok"] = true };
        }
        catch (FormatException)
        {
            throw new InvalidOperationException("图片数据格式不对");
        }
    }

    /// <summary>选一个目录，返回路径。拿系统文件夹选择器。</summary>
    private JsonNode? PickFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "选择目录",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
        };
        if (dialog.ShowDialog(_form) != DialogResult.OK)
            return new JsonObject { ["cancelled"] = true };
        return new JsonObject { ["cancelled"] = false, ["path"] = dialog.SelectedPath };
    }

    /// <summary>通用文件选择，返回路径。filter 是 | 分隔的 "描述|*.ext|..." 对。</summary>
    private JsonNode? PickFile(JsonObject p)
    {
        // Filter is handed to OpenFileDialog as sent, and the dialog throws ArgumentException for
        // a malformed filter such as an odd number of |-separated parts.
        using var dialog = new OpenFileDialog
        {
            Title = p["title"]?.GetValue<string>() ?? "选择文件",
            Filter = p["filter"]?.GetValue<string>() ?? "所有文件|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(_form) != DialogResult.OK)
            return new JsonObject { ["cancelled"] = true };
        return new JsonObject { ["cancelled"] = false, ["path"] = dialog.FileName, ["name"] = Path.GetFileName(dialog.FileName) };
    }

    /// <summary>Word 转 Markdown。路径可以直接给，也可以由对话框选。</summary>
    private JsonNode? ImportDocx(JsonObject p)
    {
        // An empty path opens a dialog and a supplied one skips it; both routes then pass the same
        // existence check before conversion.
        var path = p["path"]?.GetValue<string>() ?? "";
        if (string.IsNullOrEmpty(path))
        {
            using var dialog = new OpenFileDialog
            {
                Title = "导入 Word 文档",
                Filter = "Word 文档|*.docx|所有文件|*.*",
                CheckFileExists = true,
            };
            if (dialog.ShowDialog(_form) != DialogResult.OK)
                return new JsonObject { ["cancelled"] = true };
            path = dialog.FileName;
        }

        if (!File.Exists(path)) throw new InvalidOperationException("文件不存在");

        // Counts and notes from the converter are copied into the answer; each note becomes one
        // array element.
        var r = DocxImporter.Convert(path);
        return new JsonObject
        {
            ["cancelled"] = false,
            ["name"] = Path.GetFileName(path),
            ["markdown"] = r.Markdown,
            ["headings"] = r.Headings,
            ["paragraphs"] = r.Paragraphs,
            ["tables"] = r.Tables,
            ["images"] = r.Images,
            ["notes"] = new JsonArray(r.Notes.Select(n => (JsonNode)n).ToArray()),
        };
    }

    /// <summary>列出 assets/ 里的素材。</summary>
    private static JsonNode? ListAssets()
    {
        var dir = Workspace.AssetsDir;
        // A missing assets folder gives an empty list rather than an error.
        if (!Directory.Exists(dir)) return new JsonArray();
        // The extension match ignores case, so PHOTO.JPG is listed; files with any other extension
        // are left out.
        var exts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp" };
        var arr = new JsonArray();
        // Newest files come first; time holds month, day, hour and minute with no year.
        foreach (var f in new DirectoryInfo(dir).GetFiles().Where(f => exts.Contains(f.Extension)).OrderByDescending(f => f.LastWriteTime))
        {
            arr.Add(new JsonObject
            {
                ["name"] = f.Name,
                ["url"] = "assets://" + f.Name,
                ["size"] = f.Length,
                ["time"] = f.LastWriteTime.ToString("MM-dd HH:mm"),
            });
        }
        return arr;
    }

    /// <summary>从 assets/ 删除指定文件。只删本地素材目录里的，不许 ../ 跳出去。</summary>
    private static JsonNode? DeleteAsset(JsonObject p)
    {
        var name = p["name"]?.GetValue<string>() ?? "";
        // Refusing "..", "/" and "\\" keeps the name a single entry inside AssetsDir: "a.png"
        // passes, "../a.png" and "sub/a.png" are refused.
        if (string.IsNullOrEmpty(name) || name.Contains("..") || name.Contains('/') || name.Contains('\\'))
            throw new InvalidOperationException("文件名不合法");
        var path = Path.Combine(Workspace.AssetsDir, name);
        if (!File.Exists(path)) throw new InvalidOperationException("素材不存在");
        // A failed delete is rewrapped so the page sees the system reason after a fixed prefix.
        try { File.Delete(path); }
        catch (Exception ex) { throw new InvalidOperationException("删不掉：" + ex.Message); }
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>PDF 转 Markdown。路径可以直接给，也可以由对话框选。</summary>
    private JsonNode? ImportPdf(JsonObject p)
    {
        // Same path-or-dialog flow as ImportDocx; the answer adds page and character counts.
        var path = p["path"]?.GetValue<string>() ?? "";
        if (string.IsNullOrEmpty(path))
        {
            using var dialog = new OpenFileDialog
            {
                Title = "导入 PDF",
                Filter = "PDF 文档|*.pdf|所有文件|*.*",
                CheckFileExists = true,
            };
            if (dialog.ShowDialog(_form) != DialogResult.OK)
                return new JsonObject { ["cancelled"] = true };
            path = dialog.FileName;
        }
        if (!File.Exists(path)) throw new InvalidOperationException("文件不存在");

        var r = PdfImporter.Convert(path);
        return new JsonObject
        {
            ["cancelled"] = false,
            ["name"] = Path.GetFileName(path),
            ["markdown"] = r.Markdown,
            ["pages"] = r.Pages,
            ["chars"] = r.Chars,
            ["headings"] = r.Headings,
            ["paragraphs"] = r.Paragraphs,
            ["notes"] = new JsonArray(r.Notes.Select(n => (JsonNode)n).ToArray()),
        };
    }

    /// <summary>保存排版工程：正文 + 主题 + 素材，打成一个文件。</summary>
    private JsonNode? SaveProject(JsonObject p)
    {
        var markdown = p["markdown"]?.GetValue<string>() ?? "";
        var title = p["title"]?.GetValue<string>() ?? "";
        var theme = p["theme"]?.GetValue<string>() ?? "";
        var path = p["path"]?.GetValue<string>() ?? "";

        // The default title is used both as the stored project title and as the name suggested in
        // the dialog.
        if (string.IsNullOrEmpty(title)) title = "未命名";

        // 没有关联路径才弹对话框，有了就直接覆盖（跟文件的行为一致）
        if (string.IsNullOrEmpty(path))
        {
            using var dialog = new SaveFileDialog
            {
                Title = "保存排版工程",
                Filter = "排版工程|*.gzhproj|所有文件|*.*",
                FileName = title + ".gzhproj",
                DefaultExt = ".gzhproj",
            };
            if (dialog.ShowDialog(_form) != DialogResult.OK)
                return new JsonObject { ["cancelled"] = true };
            path = dialog.FileName;
        }

        // Assets are collected from the markdown text itself, and the answer reports how many
        // CollectAssets returned.
        var assets = ProjectFile.CollectAssets(markdown);
        var project = new ProjectFile.Project { Title = title, ThemeId = theme, Markdown = markdown };
        ProjectFile.Save(path, project, assets);

        return new JsonObject
        {
            ["cancelled"] = false,
            ["path"] = path,
            ["name"] = Path.GetFileName(path),
            ["assets"] = assets.Count,
        };
    }

    /// <summary>导出主题包到文件。</summary>
    private JsonNode? ExportTheme(JsonObject p)
    {
        var id = p["id"]?.GetValue<string>() ?? "";
        // Only themes in the current _themes list can be exported; an unknown id fails before any
        // dialog opens.
        var theme = _themes.FirstOrDefault(t => t.Id == id) ?? throw new InvalidOperationException("找不到这套主题");

        using var dialog = new SaveFileDialog
        {
            Title = "导出主题包",
            Filter = "主题包|*.gzhtheme|所有文件|*.*",
            FileName = theme.Id + ".gzhtheme",
            DefaultExt = ".gzhtheme",
        };
        if (dialog.ShowDialog(_form) != DialogResult.OK)
            return new JsonObject { ["cancelled"] = true };

        ThemePackage.Export(theme, dialog.FileName);
        return new JsonObject { ["cancelled"] = false, ["name"] = Path.GetFileName(dialog.FileName) };
    }

    /// <summary>从文件导入主题包。</summary>
    private JsonNode? ImportTheme()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "导入主题包",
            Filter = "主题包|*.gzhtheme|所有文件|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(_form) != DialogResult.OK)
            return new JsonObject { ["cancelled"] = true };

        // _themes must be refreshed before ThemesPayload runs, or the answer would list the old
        // themes. The array is deep-cloned because a JsonNode can have only one parent and the
        // original still belongs to the object ThemesPayload built.
        var id = ThemePackage.Import(dialog.FileName);
        _themes = _form.ReloadThemes();
        return new JsonObject { ["cancelled"] = false, ["id"] = id, ["themes"] = ThemesPayload()["themes"]!.DeepClone() };
    }

    /// <summary>把当前主题上传到云空间（Pro）。先导出成临时包再发，和导出包是同一格式。</summary>
    private async Task<JsonNode?> ShareThemeAsync(JsonObject p)
    {
        // RequireToken runs first, so plan and token are checked before the theme lookup and
        // before any temp file exists.
        var token = RequireToken();
        var id = p["id"]?.GetValue<string>() ?? "";
        var theme = _themes.FirstOrDefault(t => t.Id == id) ?? throw new InvalidOperationException("找不到这套主题");

        // A fresh Guid per call keeps concurrent shares from landing on the same temp path.
        var tmp = Path.Combine(Path.GetTempPath(), "gzh-share-" + Guid.NewGuid().ToString("N") + ".gzhtheme");
        try
        {
            ThemePackage.Export(theme, tmp);
            var bytes = await File.ReadAllBytesAsync(tmp);
            return await new ServerClient().ThemeShareAsync(theme.Name, theme.Id,
                p["public"]?.GetValue<bool>() ?? false,
                Convert.ToBase64String(bytes), token);
        }
        finally
        {
            // Delete failures are swallowed so cleanup cannot replace the real result or
            // exception.
            try { File.Delete(tmp); } catch { /* ignore */ }
        }
    }

    /// <summary>我的云空间主题列表。</summary>
    private async Task<JsonNode?> SharedThemesAsync()
        => await new ServerClient().ThemeSharedAsync(RequireToken());

    /// <summary>订阅一套云空间主题：下载包、本地装上、刷新主题列表。</summary>
    private async Task<JsonNode?> FetchSharedThemeAsync(JsonObject p)
    {
        var token = RequireToken();
        var id = p["id"]?.GetValue<string>() ?? "";
        var info = await new ServerClient().ThemeFetchAsync(id, token);
        // An empty or missing data field stops here, before any file is written; invalid base64
        // makes FromBase64String throw FormatException, which reaches the page as an error.
        var b64 = info["data"]?.GetValue<string>() ?? "";
        if (string.IsNullOrEmpty(b64)) throw new InvalidOperationException("主题包是空的");

        var tmp = Path.Combine(Path.GetTempPath(), "gzh-fetch-" + Guid.NewGuid().ToString("N") + ".gzhtheme");
        try
        {
            await File.WriteAllBytesAsync(tmp, Convert.FromBase64String(b64));
            // Import takes a file path, so the downloaded bytes are written to a temp file first;
            // _themes is then reloaded so the answer includes the new theme.
            var themeId = ThemePackage.Import(tmp);
            _themes = _form.ReloadThemes();
            return new JsonObject { ["ok"] = true, ["id"] = themeId, ["themes"] = ThemesPayload()["themes"]!.DeepClone() };
        }
        finally
        {
            try { File.Delete(tmp); } catch { /* ignore */ }
        }
    }

    /// <summary>取消分享（云空间保留备份）。</summary>
    private async Task<JsonNode?> UnshareThemeAsync(JsonObject p)
    {
        var id = p["id"]?.GetValue<string>() ?? "";
        return await new ServerClient().ThemeUnshareAsync(id, RequireToken());
    }

    /// <summary>批量排版。输入目录里的 .md/.markdown/.txt 逐个排版出图/HTML，存到输出目录。</summary>
    private async Task<JsonNode?> BatchRunAsync(JsonObject p)
    {
        var inDir = p["inDir"]?.GetValue<string>() ?? "";
        var outDir = p["outDir"]?.GetValue<string>() ?? "";
        var themeId = p["themeId"]?.GetValue<string>() ?? "";
        // Any value other than "html" or "pdf" gets a .png name and is passed to Offscreen.Capture
        // as given.
        var format = p["format"]?.GetValue<string>() ?? "html"; // html | png | pdf

        if (!Directory.Exists(inDir)) throw new InvalidOperationException("输入目录不存在");
        // The output folder is created before theme and file checks, so it exists even when the
        // run then fails.
        Directory.CreateDirectory(outDir);

        // The requested theme is used if License allows it, else the first allowed one; unlike
        // RenderPayload, there is no fallback to a locked theme.
        var theme = _themes.FirstOrDefault(t => t.Id == themeId && License.Allows(t.Id))
                    ?? _themes.FirstOrDefault(t => License.Allows(t.Id))
                    ?? throw new InvalidOperationException("没有可用主题");

        // Only the top level is scanned; the three pattern results are merged and sorted by full
        // path, so files are processed in a stable order.
        var files = Directory.GetFiles(inDir, "*.md", SearchOption.TopDirectoryOnly)
            .Concat(Directory.GetFiles(inDir, "*.markdown", SearchOption.TopDirectoryOnly))
            .Concat(Directory.GetFiles(inDir, "*.txt", SearchOption.TopDirectoryOnly))
            .OrderBy(x => x).ToList();
        if (files.Count == 0) throw new InvalidOperationException("目录里没有 .md 文件");

        var renderer = new ThemeRenderer();
        int done = 0; var failed = new JsonArray();
        // Each file has its own try, so a failure is recorded and the loop goes on: 5 inputs with
        // 1 bad file give total 5, done 4 and one failed entry.
        foreach (var f in files)
        {
            try
            {
                var md = File.ReadAllText(f);
                // Same pipeline as RenderPayload: math preprocessing, asset resolution, then
                // rendering with the chosen theme.
                var r = renderer.Render(Workspace.ResolveAssets(Preprocess(md, theme)), theme);
                var baseName = Path.GetFileNameWithoutExtension(f);
                // The output keeps the input's base name: post.md with format "pdf" becomes
                // post.pdf in outDir.
                var outFile = Path.Combine(outDir, baseName + (format == "html" ? ".html" : format == "pdf" ? ".pdf" : ".png"));

                if (format == "html")
                {
                    // HTML output wraps the rendered fragment in a minimal standalone page with a
                    // UTF-8 charset and a 680px column; png and pdf go through Offscreen.Capture
                    // at width 750 instead.
                    File.WriteAllText(outFile, "<!doctype html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><style>body{max-width:680px;margin:0 auto;padding:32px 20px 60px;font-family:-apple-system,'PingFang SC','Microsoft YaHei',sans-serif;font-size:16px;line-height:1.75;color:#2b2b2b}img{max-width:100%}</style></head><body>" + r.Html + "</body></html>");
                }
                else
                {
                    await Offscreen.Capture(r.Html, outFile, format, 750);
                }
                done++;
            }
            catch (Exception ex)
            {
                failed.Add(new JsonObject { ["file"] = Path.GetFileName(f), ["error"] = ex.Message });
            }
        }
        return new JsonObject { ["total"] = files.Count, ["done"] = done, ["failed"] = failed, ["outDir"] = outDir };
    }

    /// <summary>保存用户自定义主题（基于现有主题改配色/字号等）。写到 Workspace.UserThemesDir/{id}/。</summary>
    private JsonNode? SaveUserTheme(JsonObject p)
    {
        var id = (p["id"]?.GetValue<string>() ?? "").Trim();
        var name = (p["name"]?.GetValue<string>() ?? "").Trim();
        if (string.IsNullOrEmpty(id)) throw new InvalidOperationException("主题 id 不能为空");
        // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII: "my-theme_2"
        // passes and "my theme" fails on the space. With no separators allowed, id stays a single
        // folder name under UserThemesDir.
        if (!id.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_')) throw new InvalidOperationException("主题 id 只能用字母、数字、- 和 _");
        if (string.IsNullOrEmpty(name)) name = id;
        var tokens = p["tokens"] as JsonObject ?? new JsonObject();

        var dir = Path.Combine(Workspace.UserThemesDir, id);
        Directory.CreateDirectory(Path.Combine(dir, "blocks"));
        Directory.CreateDirectory(Path.Combine(dir, "inline"));

        // 来源：内置主题，复制一份全部素材和块过来
        var baseId = p["base"]?.GetValue<string>() ?? "moyu-green";
        // An unknown or missing base id falls back to moyu-green; if that folder is missing too,
        // nothing is copied and the skeleton JSON below is used.
        var baseDir = Path.Combine(AppContext.BaseDirectory, "Themes", baseId);
        if (!Directory.Exists(baseDir)) baseDir = Path.Combine(AppContext.BaseDirectory, "Themes", "moyu-green");
        if (Directory.Exists(baseDir))
        {
            // Copy overwrites existing files, so saving the same id again resets every copied
            // file, theme.json included, to the base's version before tokens are applied.
            foreach (var f in Directory.GetFiles(baseDir, "*.*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(baseDir, f);
                var target = Path.Combine(dir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(f, target, true);
            }
        }

        // 覆盖 theme.json
        var jsonPath = Path.Combine(dir, "theme.json");
        // theme.json normally comes from the base copy; the skeleton with empty blocks, items and
        // inline is used only when none was copied.
        var baseJson = File.Exists(jsonPath) ? JsonNode.Parse(File.ReadAllText(jsonPath))!.AsObject() : new JsonObject { ["blocks"] = new JsonObject(), ["items"] = new JsonObject(), ["inline"] = new JsonObject() };
        baseJson["id"] = id;
        baseJson["name"] = name;
        baseJson["version"] = "1.0.0";
        baseJson["custom"] = true;
        var oldTokens = baseJson["tokens"] as JsonObject ?? new JsonObject();
        // Only keys sent in tokens are replaced and the rest keep the base's values: sending only
        // primary changes primary alone. Values are deep-cloned because they still belong to p.
        foreach (var kv in tokens) oldTokens[kv.Key] = kv.Value?.DeepClone();
        baseJson["tokens"] = oldTokens;

        File.WriteAllText(jsonPath, baseJson.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // Reloaded after the file is written so the new theme is visible to later render and
        // export calls.
        _themes = _form.ReloadThemes();
        return new JsonObject { ["ok"] = true, ["id"] = id, ["fullId"] = "custom." + id, ["dir"] = dir };
    }

    private async Task<JsonNode?> ExportImageAsync(JsonObject p) => await OffscreenExportAsync(p, "png");
    private async Task<JsonNode?> ExportPdfAsync(JsonObject p) => await OffscreenExportAsync(p, "pdf");

    /// <summary>离屏导出。拿当前编辑区已渲染的 HTML 离屏渲染，写到指定路径。</summary>
    private async Task<JsonNode?> OffscreenExportAsync(JsonObject p, string kind)
    {
        var html = p["html"]?.GetValue<string>() ?? "";
        if (string.IsNullOrEmpty(html))
            throw new InvalidOperationException("还没有可导出的内容，先点「排版」");

        var path = p["path"]?.GetValue<string>() ?? "";
        if (string.IsNullOrEmpty(path))
            throw new InvalidOperationException("没有指定保存位置");

        // Both html and path must be non-empty before capture; width defaults to 750 when the page
        // sends none.
        await Offscreen.Capture(html, path, kind, p["width"]?.GetValue<double>() ?? 750);
        return new JsonObject { ["ok"] = true, ["path"] = path };
    }

    /// <summary>查工具版最新版本（自家服务器）。前端拿去和本地版本号比较。</summary>
    private static async Task<JsonNode?> CheckUpdateAsync()
    {
        try
        {
            var r = await new ServerClient().LatestVersionAsync();
            var latest = r["version"]?.GetValue<string>() ?? "";
            // hasUpdate is a plain string inequality, not a version ordering: any non-empty latest
            // that differs from AppVersion.Current counts, and an empty latest never does.
            return new JsonObject
            {
                ["current"] = AppVersion.Current,
                ["latest"] = latest,
                ["hasUpdate"] = !string.IsNullOrEmpty(latest) && !string.Equals(latest, AppVersion.Current),
                ["url"] = r["url"]?.GetValue<string>() ?? "",
                ["notes"] = r["notes"]?.GetValue<string>() ?? "",
            };
        }
        catch (Exception ex)
        {
            // Any exception from the server call or from reading its fields is rewrapped with a
            // fixed prefix.
            throw new InvalidOperationException("检查更新失败：" + ex.Message);
        }
    }

    /// <summary>让系统默认浏览器打开一个 https 链接（公众号文章预览用）。</summary>
    private static JsonNode? OpenExternal(JsonObject p)
    {
        var url = p["url"]?.GetValue<string>() ?? "";
        // 只放行 https，别的不碰
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("只允许打开 https 链接");
        OpenUrl(url);
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>系统默认浏览器打开链接。Mono 的 ShellExecute 找不到 xdg-open，Linux 上直接调用它。</summary>
    private static void OpenUrl(string url) => Process.Start(OperatingSystem.IsWindows()
        ? new ProcessStartInfo(url) { UseShellExecute = true }
        : new ProcessStartInfo("xdg-open", url) { UseShellExecute = false });

    /// <summary>从整页 HTML 里抠出文章正文那一段。
    /// 剪贴板里一般是公众号编辑器取出来的整页 outerHTML，带着 head / 脚本 / 配置，
    /// 只取中间那段最干净，否则 h1 这类全局样式会刷到页面其他地方。
    /// 匹配不到就原样返回（纯片段本来就是正文）。</summary>
    private static string ExtractArticleHtml(string html)
    {
        // Markers are tried in this order and the first that yields a body wins; a marker with no
        // </section> after it falls through to the next marker.
        foreach (var marker in new[] { "<div id=\"gzh-content\">", "<div id=\"content\">", "<div id=\"app\">" })
        {
            var s = html.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (s < 0) continue;
            var start = s + marker.Length;

            // 找到正文结束位置：最后一个 <script 之前的最后一个 </section>
            var end = html.LastIndexOf("<script", StringComparison.OrdinalIgnoreCase);
            // With no <script, or one before the marker, the search runs from the end of the
            // string.
            if (end <= start) end = html.Length;
            // LastIndexOf searches backward from end, so close is the last </section> before that
            // script; one at or before start means no body for this marker.
            var close = html.LastIndexOf("</section>", end, StringComparison.OrdinalIgnoreCase);
            if (close <= start) continue;

            // Example: <div id="app"><section>A</section></div><script> gives
            // <section>A</section>, dropping the marker and the wrapper's closing </div>.
            return html[start..(close + "</section>".Length)].Trim();
        }
        // No marker matched, so the input is returned unchanged.
        return html;
    }

    /// <summary>剪贴板里的富文本（HTML 格式）→ 干净 HTML。
    /// 从浏览器 / 微信 / 飞书复制过来的内容全走这条，不经过 Markdown，保持原汁原味。
    /// 剪贴板可能装的是整页（含 head / script / 公众号数据），
    /// 取中间那段最干净，避免把 body 里的布局 CSS 当正文塞进去。</summary>
    private static JsonNode? PasteHtml()
    {
        if (!Clipboard.ContainsData(DataFormats.Html))
            throw new InvalidOperationException("剪贴板里没有富文本：先在浏览器或公众号编辑器里选中内容复制");

        // The CF_HTML header is stripped first, then the article body is cut out of the page; a
        // null clipboard value becomes "" and ends in the parse-failed error.
        var raw = ExtractHtmlFragment((string)Clipboard.GetData(DataFormats.Html) ?? "");
        var html = ExtractArticleHtml(raw);
        if (string.IsNullOrWhiteSpace(html))
            throw new InvalidOperationException("剪贴板 HTML 解析失败，换一段内容再试");
        return new JsonObject { ["html"] = html };
    }

    /// <summary>CF_HTML 剪贴板格式是一段带偏移量的头 + HTML，取出 StartFragment / EndFragment 之间的部分。
    /// 没有这两个标记就原样返回（偏移量是 UTF-8 字节数，必须按字节取）。</summary>
    private static string ExtractHtmlFragment(string raw)
    {
        // Finds key, skips spaces and tabs, then parses the digits that follow; a missing key, no
        // digits, or a number too big for int gives fallback. "StartFragment:000150" yields 150.
        int At(string key, int fallback)
        {
            var i = raw.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) return fallback;
            var n = i + key.Length;
            while (n < raw.Length && (raw[n] == ' ' || raw[n] == '\t')) n++;
            var s = n;
            while (n < raw.Length && char.IsDigit(raw[n])) n++;
            return int.TryParse(raw[s..n], out var v) ? v : fallback;
        }

        // Offsets count UTF-8 bytes of the whole text, so slicing is done on the encoded bytes:
        // with 20 Chinese characters (3 bytes each) before the fragment, the byte offset is 40
        // higher than the char index.
        var bytes = Encoding.UTF8.GetBytes(raw);
        var start = At("StartFragment:", 0);
        var end = At("EndFragment:", 0);
        // An inconsistent pair returns the raw text: start missing or 0, end not after start, or
        // end past the byte length.
        if (start <= 0 || end <= start || end > bytes.Length) return raw;
        return Encoding.UTF8.GetString(bytes, start, end - start);
    }

    /// <summary>在线商店商品列表。</summary>
    private async Task<JsonNode?> ShopProductsAsync()
    {
        var r = await new ServerClient().ProductsAsync();
        // Either items or products is accepted as the array key, and neither gives an empty list;
        // DeepClone detaches the array from r.
        var arr = r["items"] as JsonArray ?? r["products"] as JsonArray ?? new JsonArray();
        return new JsonObject { ["products"] = arr.DeepClone() };
    }

    /// <summary>下单买商品：用系统浏览器打开支付链接，并把订单信息返回给 UI。</summary>
    private async Task<JsonNode?> ShopBuyAsync(JsonObject p)
    {
        var product = p["product"]?.GetValue<string>() ?? "";
        if (string.IsNullOrEmpty(product)) throw new InvalidOperationException("没选商品");
        // The same License.MachineId is sent again by ShopOrderAsync when checking this order.
        var r = await new ServerClient().CreateOrderAsync(product, License.MachineId);
        var payUrl = r["pay_url"]?.GetValue<string>() ?? "";
        if (string.IsNullOrEmpty(payUrl)) throw new InvalidOperationException("下单成功但没拿到支付链接");
        // The payment page is opened before answering; orderNo in the answer is the value
        // shop.order expects.
        OpenUrl(payUrl);
        return new JsonObject
        {
            ["orderNo"] = r["order_no"]?.GetValue<string>() ?? "",
            ["price"] = r["price"]?.GetValue<string>() ?? "",
            ["subject"] = r["subject"]?.GetValue<string>() ?? "",
            ["payUrl"] = payUrl,
        };
    }

    /// <summary>查订单是否已支付（UI 轮询）。paid 时拉 license 刷新本地额度。</summary>
    private async Task<JsonNode?> ShopOrderAsync(JsonObject p)
    {
        var orderNo = p["orderNo"]?.GetValue<string>() ?? "";
        if (string.IsNullOrEmpty(orderNo)) throw new InvalidOperationException("缺少订单号");
        var r = await new ServerClient().OrderStatusAsync(orderNo, License.MachineId);
        var status = r["status"]?.GetValue<string>() ?? "";
        // paid is true only for the exact status "paid"; any other status, including an empty one,
        // reports false.
        var result = new JsonObject { ["status"] = status, ["paid"] = status == "paid" };
        var code = r["license_code"];
        // licenseCode is added only when the node exists and its text is non-empty.
        if (code != null && !string.IsNullOrEmpty(code.ToString())) result["licenseCode"] = code.GetValue<string>();
        if (status == "paid")
        {
            // 支付成功后直接刷新 license，返回的计划直接可用，不用等 UI 再调一次
            await License.RefreshAsync();
            _form.NotifyPlanChanged();
        }
        return result;
    }

    /// <summary>兑换额度卡（需已激活：用当前订阅 token 做凭证）。成功后刷新余额。</summary>
    private async Task<JsonNode?> RedeemAsync(JsonObject p)
    {
        var cardKey = (p["key"]?.GetValue<string>() ?? "").Trim();
        if (string.IsNullOrEmpty(cardKey)) throw new InvalidOperationException("请输入卡密");
        if (!License.Pro || string.IsNullOrEmpty(License.State.Token))
            throw new InvalidOperationException("请先激活授权码，再兑换额度卡");
        var r = await new ServerClient().RedeemCardAsync(cardKey, License.State.Token!);
        // Refresh is awaited before answering, but added and balance come from the redeem
        // response, each 0 when absent.
        await License.RefreshAsync(); // 兑换后拉最新余额/计划
        return new JsonObject { ["ok"] = true, ["added"] = r["added"]?.GetValue<long>() ?? 0, ["balance"] = r["balance"]?.GetValue<long>() ?? 0 };
    }

    /// <summary>公式预处理：在 Markdown 阶段就把 $...$ $$...$$ 交给公式渲染器转换。</summary>
    private static string Preprocess(string markdown, Theme theme)
    {
        // Fast path: empty text, or text with no $, skips math conversion.
        if (string.IsNullOrEmpty(markdown) || !markdown.Contains('$')) return markdown;
        // 公式用主题的正文色着色
        var text = theme.Token("text", "#1f2328");
        return MathRenderer.ConvertMarkdown(markdown, text);
    }

    private JsonNode? RenderPayload(JsonObject p)
    {
        var md = p["markdown"]?.GetValue<string>() ?? "";
        var themeId = p["themeId"]?.GetValue<string>();
        // Fallback order: requested and allowed, then first allowed, then the first theme even if
        // locked; only an empty theme list throws.
        var theme = _themes.FirstOrDefault(t => t.Id == themeId);
        // 某次授权可能收回了对某个主题的授权，这里最后一道兜底
        if (theme == null || !License.Allows(theme.Id))
            theme = _themes.FirstOrDefault(t => License.Allows(t.Id)) ?? _themes.FirstOrDefault();
        if (theme == null) throw new InvalidOperationException("没有可用主题，检查 Themes 目录");

        var r = _renderer.Render(Workspace.ResolveAssets(Preprocess(md, theme)), theme);
        // Kept so a later copy call without html or text can reuse this render.
        _lastHtml = r.Html;
        _lastText = r.PlainText;
        // The form records the theme actually used, which can differ from the one requested after
        // a fallback.
        _form.CurrentThemeId = theme.Id;
        Workspace.LastTheme = theme.Id; // 立刻落盘，关闭程序也不丢之前选的主题

        // ms is rounded to three decimals: 12.34567 becomes 12.346.
        return new JsonObject
        {
            ["html"] = r.Html,
            ["text"] = r.PlainText,
            ["blocks"] = r.Blocks,
            ["ms"] = Math.Round(r.Ms, 3),
            ["chars"] = r.Chars,
            ["theme"] = theme.Id,
            ["warnings"] = new JsonArray(r.Warnings.Select(w => (JsonNode)w).ToArray()),
        };
    }

    private JsonNode? CopyPayload(JsonObject p)
    {
        var html = p["html"]?.GetValue<string>();
        var text = p["text"]?.GetValue<string>();
        // Each field falls back on its own: html sent with an empty text uses the page's html with
        // the last render's text.
        if (string.IsNullOrEmpty(html)) html = _lastHtml;
        if (string.IsNullOrEmpty(text)) text = _lastText;
        if (string.IsNullOrEmpty(html)) throw new InvalidOperationException("还没有可复制的内容");

        if (!ClipboardHelper.CopyHtml(html, text ?? ""))
            throw new InvalidOperationException("剪贴板被其他程序占用，稍后再试");

        return new JsonObject { ["ok"] = true, ["bytes"] = html.Length };
    }

    /// <summary>
    /// Completes synchronously: the dialog is modal on the calling thread and the result is wrapped
    /// in a completed task.
    /// </summary>
    private Task<JsonNode?> OpenFileAsync()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "打开",
            Filter = "排版文件|*.gzhproj;*.md;*.markdown;*.txt;*.html;*.htm|排版工程 (*.gzhproj)|*.gzhproj|Markdown 文件|*.md;*.markdown;*.txt|已排版的 HTML（原样导入）|*.html;*.htm|所有文件|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(_form) != DialogResult.OK)
            return Task.FromResult<JsonNode?>(new JsonObject { ["cancelled"] = true });

        var path = dialog.FileName;
        var name = Path.GetFileName(path);
        // Content is read for every type; .html/.htm is then wrapped in a :::html block, and for
        // .gzhproj the answer uses what ProjectFile.Load returns instead.
        var content = File.ReadAllText(path);

        // 已排版的 HTML：原样放进 :::html 保留段，编辑区立刻显示排版后的效果
        if (path.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith(".htm", StringComparison.OrdinalIgnoreCase))
            content = ":::html\n" + ExtractArticleHtml(content) + "\n:::\n";

        // 工程文件：还原正文、主题和素材的关联路径
        if (path.EndsWith(".gzhproj", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Any load failure is rewrapped with a prefix so the page shows one error message.
                var proj = ProjectFile.Load(path);
                return Task.FromResult<JsonNode?>(new JsonObject
                {
                    ["cancelled"] = false,
                    ["kind"] = "project",
                    ["path"] = path,
                    ["name"] = name,
                    ["title"] = proj.Title,
                    ["theme"] = proj.ThemeId,
                    ["content"] = proj.Markdown,
                    ["assets"] = proj.Assets.Count,
                });
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("工程文件读不出来：" + ex.Message);
            }
        }

        // HTML files also report kind markdown, since their content is now a markdown block.
        return Task.FromResult<JsonNode?>(new JsonObject
        {
            ["cancelled"] = false,
            ["kind"] = "markdown",
            ["path"] = path,
            ["name"] = name,
            ["content"] = content,
        });
    }

    private Task<JsonNode?> SaveFileAsync(JsonObject p)
    {
        var fileName = p["name"]?.GetValue<string>() ?? "未命名";
        var content = p["content"]?.GetValue<string>() ?? "";
        var kind = p["kind"]?.GetValue<string>() ?? "md";

        // 改动型工具的核心体验：有关联路径就直接覆盖，不弹对话框。
        var existingPath = p["path"]?.GetValue<string>();
        // A silent overwrite needs both a path and an existing file; a path whose file has been
        // removed falls through to the Save dialog.
        if (!string.IsNullOrEmpty(existingPath) && File.Exists(existingPath))
        {
            try { File.WriteAllText(existingPath, content); }
            catch (Exception ex) { throw new InvalidOperationException("写不进去：" + ex.Message + "（文件可能在别处被占用，或没有写入权限）"); }

            return Task.FromResult<JsonNode?>(new JsonObject
            {
                ["cancelled"] = false,
                ["path"] = existingPath,
                ["name"] = Path.GetFileName(existingPath),
                ["overwritten"] = true,
            });
        }

        // kind picks the dialog filter and extension; an unknown or missing kind is treated as
        // markdown.
        var (filter, ext) = kind switch
        {
            "html" => ("网页文件|*.html|所有文件|*.*", ".html"),
            "project" => ("排版工程|*.gzhproj|所有文件|*.*", ".gzhproj"),
            "png" => ("PNG 图片|*.png|所有文件|*.*", ".png"),
            "pdf" => ("PDF 文档|*.pdf|所有文件|*.*", ".pdf"),
            _ => ("Markdown 文件|*.md|所有文件|*.*", ".md"),
        };

        // The suggested name swaps the extension: name "notes.txt" with kind "html" suggests
        // notes.html.
        using var dialog = new SaveFileDialog
        {
            Title = "保存",
            Filter = filter,
            DefaultExt = ext,
            FileName = Path.GetFileNameWithoutExtension(fileName) + ext,
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(_form) != DialogResult.OK)
            return Task.FromResult<JsonNode?>(new JsonObject { ["cancelled"] = true });

        // Write errors are rewrapped so the page sees the system reason after a fixed prefix.
        try { File.WriteAllText(dialog.FileName, content); }
        catch (Exception ex) { throw new InvalidOperationException("写不进去：" + ex.Message); }

        return Task.FromResult<JsonNode?>(new JsonObject
        {
            ["cancelled"] = false,
            ["path"] = dialog.FileName,
            ["name"] = Path.GetFileName(dialog.FileName),
        });
    }

    private static JsonNode SaveDraft(JsonObject p)
    {
        Workspace.SaveDraft(p);
        return new JsonObject { ["ok"] = true };
    }

    private static JsonNode ClearDraft()
    {
        Workspace.ClearDraft();
        return new JsonObject { ["ok"] = true };
    }

    private static JsonNode? SetTheme(JsonObject p)
    {
        var id = p["id"]?.GetValue<string>() ?? "";
        // 锁着的主题不记成「上次选择」，免费版下次启动照样从自己能用的里拣
        if (License.Allows(id)) Workspace.LastTheme = id;
        // Answers ok whether or not the id was stored, so the page cannot tell the two cases
        // apart.
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>标题栏相关的窗口操作。整个应用不画原生标题栏，
    /// 标题栏按钮都走这里。</summary>
    private JsonNode? WindowPayload(JsonObject p)
    {
        var action = p["action"]?.GetValue<string>() ?? "";
        // title is handled here; any other action, including an empty one, is passed to
        // DoWindowAction as is.
        if (action == "title")
        {
            _form.SetWindowTitle(p["title"]?.GetValue<string>() ?? "");
            return new JsonObject { ["ok"] = true };
        }
        _form.DoWindowAction(action);
        return new JsonObject { ["ok"] = true };
    }

    /// <summary>结果必须回到 WebView2 所在的 UI 线程，回包一律走 PostWebMessageAsJson。</summary>
    internal void Reply(JsonObject payload)
    {
        // CoreWebView2 is null until the control has initialized, and in that case the answer is
        // dropped.
        var core = _web.CoreWebView2;
        if (core is null) return;
        // Serialized on the calling thread, so only the finished string is handed to the UI
        // thread.
        var json = payload.ToJsonString();
        // BeginInvoke queues the post without waiting; when already on the UI thread, the message
        // is posted directly.
        if (_form.InvokeRequired)
            _form.BeginInvoke(() => core.PostWebMessageAsJson(json));
        else
            core.PostWebMessageAsJson(json);
    }
}
