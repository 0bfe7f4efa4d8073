// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms) on non-Windows builds:
// a chromium --app window (PuppeteerSharp) reparented into the control with xdotool.
// A control that is never placed in a form and has no handle runs chromium headless (offscreen use).
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    Task? _init;
    IBrowser? _browser;
    volatile string? _win;   // chromium's X window once found
    long _parent;            // our X window (Control.Handle)

    public CoreWebView2? CoreWebView2 { get; private set; }
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public Color DefaultBackgroundColor { get; set; } = Color.White;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null) => _init ??= InitAsync(environment);

    async Task InitAsync(CoreWebView2Environment? env)
    {
        env ??= await CoreWebView2Environment.CreateAsync().ConfigureAwait(false);
        var cls = IsHandleCreated || Parent != null ? "gzhwv" + Guid.NewGuid().ToString("N").Substring(0, 10) : null;
        _browser = await env.LaunchAsync(cls).ConfigureAwait(false);
        var page = (await _browser.PagesAsync().ConfigureAwait(false))[0];
        var core = new CoreWebView2(env, page, Raise);
        await core.InitAsync().ConfigureAwait(false);
        core.WebMessageReceived += (_, e) => WebMessageReceived?.Invoke(this, e);
        if (cls != null)
        {
            _win = await FindWindowAsync(cls).ConfigureAwait(false);
            if (IsHandleCreated) BeginInvoke(new Action(() => Attach(true)));
        }
        CoreWebView2 = core;
    }

    // Events reach the UI thread when there is one; offscreen they are raised where they happen.
    void Raise(Action a)
    {
        if (IsHandleCreated && !IsDisposed) BeginInvoke(a); else a();
    }

    static async Task<string> FindWindowAsync(string cls)
    {
        for (var i = 0; i < 100; i++)
        {
            var w = Xdo("search", "--onlyvisible", "--class", cls).Split('\n').FirstOrDefault(s => s.Length > 0);
            if (w != null) return w;
            await Task.Delay(100).ConfigureAwait(false);
        }
        throw new InvalidOperationException("找不到 chromium 窗口");
    }

    static string Xdo(params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo("xdotool", string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return o;
    }

    void Attach(bool reparent)
    {
        var w = _win;
        if (w == null || _parent == 0) return;
        if (reparent) Xdo("windowreparent", w, _parent.ToString());
        Xdo("windowmove", w, "0", "0");
        Xdo("windowsize", w, Math.Max(Width, 1).ToString(), Math.Max(Height, 1).ToString());
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        _parent = Handle.ToInt64();
        Attach(true);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Attach(false);
    }

    protected override void Dispose(bool disposing)
    {
        var b = _browser;
        _browser = null;
        if (b != null) Task.Run(() => CoreWebView2Environment.Close(b)).Wait(8000);
        base.Dispose(disposing);
    }
}
