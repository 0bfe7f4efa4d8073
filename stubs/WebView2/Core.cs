// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.Core) on non-Windows builds:
// the same type names, backed by PuppeteerSharp driving Debian's /usr/bin/chromium.
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using PuppeteerSharp;
using PuppeteerSharp.Media;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
    public string WebMessageAsJson { get; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool ok) => IsSuccess = ok;
    public bool IsSuccess { get; }
}

public class CoreWebView2PrintSettings
{
    public double PageWidth { get; set; } = 8.5;
    public double PageHeight { get; set; } = 11;
    public double MarginTop { get; set; } = 0.4;
    public double MarginBottom { get; set; } = 0.4;
    public double MarginLeft { get; set; } = 0.4;
    public double MarginRight { get; set; } = 0.4;
    public bool ShouldPrintBackgrounds { get; set; }
}

public class CoreWebView2Environment
{
    internal const string Chromium = "/usr/bin/chromium";

    /// <summary>
    /// Both arguments are ignored in this stub, and each call gives a new environment. WebView2
    /// itself uses userDataFolder as the user data folder and browserExecutableFolder as a fixed
    /// runtime location.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        => Task.FromResult(new CoreWebView2Environment());

    /// <summary>
    /// This stub reports the version of /usr/bin/chromium and throws FileNotFoundException when
    /// that file is missing. WebView2 reports its own runtime version and throws
    /// WebView2RuntimeNotFoundException when no runtime is found.
    /// </summary>
    public static string GetAvailableBrowserVersionString(string? browserExecutableFolder = null)
    {
        if (!File.Exists(Chromium)) throw new FileNotFoundException("找不到 " + Chromium);
        using var p = Process.Start(new ProcessStartInfo(Chromium, "--version") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        var m = Regex.Match(text, @"\d+(\.\d+)+");
        return m.Success ? m.Value : throw new InvalidOperationException("读不出 chromium 版本");
    }

    public CoreWebView2PrintSettings CreatePrintSettings() => new();

    // Every launched browser, so that none outlives this process.
    static readonly List<IBrowser> Running = new();

    static CoreWebView2Environment() => AppDomain.CurrentDomain.ProcessExit += (_, _) =>
    {
        lock (Running) foreach (var b in Running) Kill(b);
    };

    // Each control gets its own browser with a fresh profile (userDataFolder is not used):
    // chromium runs one browser per profile, a second one would hand over to the first and quit.
    internal async Task<IBrowser> LaunchAsync(string? windowClass)
    {
        var args = new List<string> { "--no-sandbox", "--test-type", "--disable-gpu", "--no-first-run", "--disable-background-networking", "--disable-component-update", "--disable-sync" };
        // about:blank is not accepted as an app URL (it opens a tabbed window)
        if (windowClass != null) { args.Add("--app=data:text/html,"); args.Add("--class=" + windowClass); }
        var b = await Puppeteer.LaunchAsync(new LaunchOptions
        {
            ExecutablePath = Chromium,
            Headless = windowClass == null,
            DefaultViewport = windowClass == null ? new ViewPortOptions { Width = 800, Height = 600 } : null,
            Args = args.ToArray(),
            // no extra tabbed window and no automation info bar
            IgnoredDefaultArgs = new[] { "about:blank", "--enable-automation" },
        }).ConfigureAwait(false);
        lock (Running) Running.Add(b);
        return b;
    }

    internal static void Close(IBrowser b)
    {
        lock (Running) Running.Remove(b);
        try { b.CloseAsync().Wait(5000); } catch { }
        Kill(b);
    }

    static void Kill(IBrowser b)
    {
        try { if (b.Process is { HasExited: false } p) p.Kill(); } catch { }
    }
}

public class CoreWebView2
{
    readonly IPage _page;
    readonly Action<Action> _raise;
    readonly Dictionary<string, string> _folders = new(StringComparer.OrdinalIgnoreCase);

    internal CoreWebView2(CoreWebView2Environment env, IPage page, Action<Action> raise)
    {
        Environment = env;
        _page = page;
        _raise = raise;
    }

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Environment Environment { get; }
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    // window.chrome.webview as the page sees it under WebView2.
    const string Shim = @"(() => {
  const ls = [];
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage: m => window.__wv2post(JSON.stringify(m)),
    addEventListener: (t, f) => { if (t === 'message') ls.push(f); },
    removeEventListener: (t, f) => { const i = ls.indexOf(f); if (i >= 0) ls.splice(i, 1); },
    __dispatch: d => { const e = { data: d, source: window.chrome.webview }; ls.slice().forEach(f => f(e)); }
  };
})();";

    internal async Task InitAsync()
    {
        await _page.ExposeFunctionAsync("__wv2post", (Func<string, bool>)(json =>
        {
            var e = new CoreWebView2WebMessageReceivedEventArgs(json);
            _raise(() => WebMessageReceived?.Invoke(this, e));
            return true;
        })).ConfigureAwait(false);
        await _page.EvaluateExpressionOnNewDocumentAsync(Shim).ConfigureAwait(false);
        await _page.SetRequestInterceptionAsync(true).ConfigureAwait(false);
        _page.Request += async (_, e) =>
        {
            try
            {
                var u = new Uri(e.Request.Url);
                string? dir;
                lock (_folders) _folders.TryGetValue(u.Host, out dir);
                if (dir == null || u.Scheme != "https") { await e.Request.ContinueAsync().ConfigureAwait(false); return; }
                var file = Path.GetFullPath(Path.Combine(dir, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/')));
                if (!File.Exists(file) || !file.StartsWith(Path.GetFullPath(dir), StringComparison.Ordinal))
                    await e.Request.RespondAsync(new ResponseData { Status = System.Net.HttpStatusCode.NotFound, Body = "" }).ConfigureAwait(false);
                else
                    await e.Request.RespondAsync(new ResponseData { Status = System.Net.HttpStatusCode.OK, BodyData = File.ReadAllBytes(file), ContentType = Mime(file), Headers = new Dictionary<string, object> { ["Access-Control-Allow-Origin"] = "*" } }).ConfigureAwait(false);
            }
            catch { }
        };
    }

    static string Mime(string f) => Path.GetExtension(f).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".woff2" => "font/woff2",
        ".woff" => "font/woff",
        ".ttf" => "font/ttf",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// accessKind is ignored here. Every mapped folder is served with Access-Control-Allow-Origin
    /// set to any origin, whereas WebView2 refuses or limits access for Deny and DenyCors.
    /// </summary>
    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
    {
        lock (_folders) _folders[hostName] = folderPath;
    }

    public void Navigate(string uri) => Go(_page.GoToAsync(uri));

    void Go(Task t) => t.ContinueWith(r =>
    {
        var e = new CoreWebView2NavigationCompletedEventArgs(r.Status == TaskStatus.RanToCompletion);
        _raise(() => NavigationCompleted?.Invoke(this, e));
    }, TaskScheduler.Default);

    public void PostWebMessageAsJson(string webMessageAsJson)
        => _page.EvaluateExpressionAsync("window.chrome.webview.__dispatch(" + webMessageAsJson + ")")
            .ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);

    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var js = "(() => { const r = (0, eval)(" + JsonSerializer.Serialize(javaScript) + "); return r === undefined ? 'null' : JSON.stringify(r); })()";
        return await _page.EvaluateExpressionAsync<string>(js).ConfigureAwait(false) ?? "null";
    }

    public async Task<bool> PrintToPdfAsync(string resultFilePath, CoreWebView2PrintSettings? printSettings = null)
    {
        var s = printSettings ?? new CoreWebView2PrintSettings();
        static string In(double v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture) + "in";
        try
        {
            await _page.PdfAsync(resultFilePath, new PdfOptions
            {
                Width = In(s.PageWidth),
                Height = In(s.PageHeight),
                MarginOptions = new MarginOptions { Top = In(s.MarginTop), Bottom = In(s.MarginBottom), Left = In(s.MarginLeft), Right = In(s.MarginRight) },
                PrintBackground = s.ShouldPrintBackgrounds,
            }).ConfigureAwait(false);
            return true;
        }
        catch { return false; }
    }

    public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
    {
        using var p = JsonDocument.Parse(string.IsNullOrWhiteSpace(parametersAsJson) ? "{}" : parametersAsJson);
        var r = await _page.Client.SendAsync(methodName, p.RootElement).ConfigureAwait(false);
        return r?.GetRawText() ?? "{}";
    }
}
