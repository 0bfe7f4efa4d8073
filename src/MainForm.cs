/*
 * Hosts the whole interface as a web page in a borderless window. The constructor picks the
 * starting theme and sends page messages to HostBridge. OnShown sets up WebView2 with virtual
 * hosts for the UI folder and the asset folder, then navigates, and the page's title-bar actions
 * come back through DoWindowAction. With a report file the form runs a self-check: the first of a
 * page result, an error or the 90-second timeout is written to that file, and the window closes.
 */
using System.IO;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using GzhTypeset.Core;
using GzhTypeset.Engine;

namespace GzhTypeset;

/// <summary>主窗口：无边框（标题栏由网页画），里面一个 WebView2 显示 ui/index.html，消息交给 HostBridge。</summary>
public sealed class MainForm : Form
{
    const string Host = "gzh.app";
    const string AssetsHost = "assets.gzh.app";

    readonly string? _reportFile;
    readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    readonly HostBridge _bridge;
    readonly System.Windows.Forms.Timer _dragTimer = new() { Interval = 15 };
    Point _dragCursor, _dragOrigin;
    Rectangle? _restore; // 「最大化」前的位置；自己铺满工作区（无边框窗口和没有窗口管理器时都可靠）
    bool _closing;

    public string CurrentThemeId { get; set; }

    public MainForm() : this(null) { }

    /// <summary>reportFile 非空即 --uicheck：界面自检后把结果写进去并关窗。</summary>
    public MainForm(string? reportFile)
    {
        // An empty path counts as no report file, so self-check mode starts only with a real path.
        _reportFile = string.IsNullOrEmpty(reportFile) ? null : reportFile;
        Text = "排版助手";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1280, 820);
        MinimumSize = new Size(900, 600);
        _web.DefaultBackgroundColor = Color.FromArgb(243, 244, 246);
        Controls.Add(_web);

        var themes = ReloadThemes();
        var last = Workspace.LastTheme;
        // The last theme is kept only if it is loaded and the plan allows it. Otherwise the first
        // allowed theme is used, or an empty id when none is allowed. A free plan with a saved Pro
        // theme therefore falls back to moyu-green when that folder is loaded.
        CurrentThemeId = themes.Any(t => t.Id == last) && License.Allows(last)
            ? last
            : themes.FirstOrDefault(t => License.Allows(t.Id))?.Id ?? "";

        _bridge = new HostBridge(this, _web, themes);
        _web.WebMessageReceived += (_, e) => _bridge.Handle(e.WebMessageAsJson);
        // Moves the window by the cursor's offset since the drag began. With origin (100, 80) and
        // the cursor going from (500, 20) to (530, 35), the window lands at (130, 95).
        _dragTimer.Tick += (_, _) => Location = new Point(
            _dragOrigin.X + Cursor.Position.X - _dragCursor.X, _dragOrigin.Y + Cursor.Position.Y - _dragCursor.Y);

        if (_reportFile != null)
        {
            // 自检兜底：界面迟迟不报结果也要收场
            var timeout = new System.Windows.Forms.Timer { Interval = 90_000 };
            // Report ignores every call after the first, so a timeout after a real result writes
            // nothing.
            timeout.Tick += (_, _) => { timeout.Stop(); Report("FAIL 界面自检超时（90 秒内没有收到 uicheck）\nRESULT FAIL"); };
            timeout.Start();
        }
    }

    /// <summary>
    /// Being async void, an escaping exception would reach the UI thread unobserved, so every step
    /// sits inside the try and ends in ShowError.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try
        {
            var ui = Path.Combine(AppContext.BaseDirectory, "ui");
            if (!File.Exists(Path.Combine(ui, "index.html"))) throw new FileNotFoundException("界面文件缺失：" + Path.Combine(ui, "index.html"));
            Directory.CreateDirectory(Workspace.AssetsDir);
            // A null browser folder uses the installed runtime; the browser profile lives under
            // the workspace.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Workspace.Dir, "WebView2"));
            await _web.EnsureCoreWebView2Async(env);
            var core = _web.CoreWebView2!;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.SetVirtualHostNameToFolderMapping(Host, ui, CoreWebView2HostResourceAccessKind.Allow);
            // 预览里的素材图片从这里取（file:/// 在 https 页面里不让加载）
            core.SetVirtualHostNameToFolderMapping(AssetsHost, Workspace.AssetsDir, CoreWebView2HostResourceAccessKind.Allow);
            core.NavigationCompleted += (_, a) => { if (!a.IsSuccess) ShowError("界面加载失败"); };
            core.Navigate($"https://{Host}/index.html" + (_reportFile != null ? "?uicheck=1" : ""));
            AppLog.Write("界面开始加载");
            // 存盘的授权要服务器确认过才算 Pro
            if (await License.RefreshAsync()) NotifyPlanChanged();
        }
        catch (Exception ex)
        {
            AppLog.Crash(ex, "WebView2 启动");
            ShowError("窗口启动失败：" + ex.Message);
        }
    }

    public void MarkUiReady() => AppLog.Write("界面就绪");

    public void ShowBootError(string message) => ShowError("界面启动失败：" + message);

    /// <summary>出错时换回系统边框（用户才能关窗），用一段文字说明原因和日志位置。自检模式直接写 FAIL。</summary>
    void ShowError(string message)
    {
        if (_reportFile != null) { Report("FAIL " + message + "\nRESULT FAIL"); return; }
        FormBorderStyle = FormBorderStyle.Sizable;
        _web.Visible = false;
        Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24),
            Font = new Font(Font.FontFamily, 11f),
            Text = $"{message}\n\n诊断日志：{AppLog.FilePath}\n\n把这份日志发给客服即可定位问题。",
        });
    }

    public void OnUiCheck(string text)
    {
        if (_reportFile != null) Report(text);
    }

    void Report(string text)
    {
        // Only the first report counts; later ones from the page, an error or the timeout stop
        // here.
        if (_closing) return;
        _closing = true;
        try { File.WriteAllText(_reportFile!, text + "\n"); }
        catch (Exception ex) { AppLog.Crash(ex, "uicheck 报告"); }
        AppLog.Write("uicheck：\n" + text);
        // Any text lacking RESULT PASS, including every FAIL message built in this class, sets
        // exit code 1.
        if (!text.Contains("RESULT PASS")) Environment.ExitCode = 1;
        // Close is posted rather than called, so the current handler, a web message or a timer
        // tick, finishes first.
        BeginInvoke((Action)Close);
    }

    /// <summary>授权变了：让界面重新取计划和主题锁。</summary>
    public void NotifyPlanChanged() => _bridge.Reply(new JsonObject { ["event"] = "plan" });

    /// <summary>偏好由界面自己用（编辑区字号、默认作者、导出目录），这里只把新值推过去。</summary>
    public void ApplyPrefs() => _bridge.Reply(new JsonObject { ["event"] = "prefs", ["data"] = Workspace.AllPrefs().DeepClone() });

    /// <summary>内置主题 + 用户主题（Workspace.UserThemesDir）。</summary>
    public IReadOnlyList<Theme> ReloadThemes() =>
        Theme.LoadAll(Path.Combine(AppContext.BaseDirectory, "Themes"))
            .Concat(Theme.LoadAll(Workspace.UserThemesDir))
            .ToList();

    public void SetWindowTitle(string title) => Text = string.IsNullOrEmpty(title) ? "排版助手" : title;

    /// <summary>网页标题栏的按钮和拖动。drag 开始跟随鼠标，dragend 结束。</summary>
    public void DoWindowAction(string action)
    {
        switch (action)
        {
            case "minimize":
                WindowState = FormWindowState.Minimized;
                break;
            case "maximize":
                // The first press saves the bounds and fills the screen's working area. The second
                // press puts the saved bounds back and clears them.
                if (_restore is { } r) { Bounds = r; _restore = null; }
                else { _restore = Bounds; Bounds = Screen.FromControl(this).WorkingArea; }
                break;
            case "close":
                BeginInvoke((Action)Close); // 先让回包发出去
                break;
            case "drag":
                // A window filling the working area is not dragged; _restore is non-null exactly
                // while the toggle is on.
                if (_restore != null) break;
                _dragCursor = Cursor.Position;
                _dragOrigin = Location;
                _dragTimer.Start();
                break;
            case "dragend":
                _dragTimer.Stop();
                break;
            default:
                throw new InvalidOperationException("未知窗口操作 " + action);
        }
    }
}
