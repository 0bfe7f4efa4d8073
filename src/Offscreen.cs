/*
 * Renders an HTML fragment off screen into a paged PDF or a full-length PNG with a hidden
 * WebView2. Capture chooses the thread. On a thread already pumping messages it renders directly.
 * Otherwise it runs the render inside a new STA thread's message loop and returns a task that
 * completes with the render's outcome.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.WinForms;

namespace GzhTypeset;

/// <summary>离屏渲染文章：一个不显示的 WebView2 出 PDF（分页、印背景）或整篇长图 PNG。</summary>
public static class Offscreen
{
    public static Task Capture(string html, string path, string kind, double width)
    {
        // UI 线程上（有消息循环）直接做；否则（--export 的 Main、线程池）开一个自带消息循环的 STA 线程，
        // WebView2 的回调要回到创建它的线程，没有循环就会卡死。
        if (Application.MessageLoop) return RenderAsync(html, path, kind, width);
        // Continuations run asynchronously, so the caller's awaiting code does not resume on the
        // STA thread inside its message loop.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var t = new Thread(() =>
        {
            var ctx = new ApplicationContext();
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            SynchronizationContext.Current!.Post(async _ =>
            {
                try { await RenderAsync(html, path, kind, width); done.TrySetResult(true); }
                catch (Exception ex) { done.TrySetException(ex); }
                finally { ctx.ExitThread(); }
            }, null);
            // Pumps messages until ExitThread in the finally above ends the loop, whether
            // rendering succeeded or failed.
            Application.Run(ctx);
        });
        t.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the process alive at exit.
        t.IsBackground = true;
        t.Start();
        return done.Task;
    }

    static async Task RenderAsync(string html, string path, string kind, double width)
    {
        var w = (int)Math.Round(width);
        var file = Path.Combine(Path.GetTempPath(), "gzh-offscreen-" + Guid.NewGuid().ToString("N") + ".html");
        // The body is exactly w pixels wide with border-box, so the content column is w − 40 after
        // the 20px padding: 375 leaves 335.
        File.WriteAllText(file, "<!doctype html><html><head><meta charset=\"utf-8\"><style>html,body{margin:0;background:#fff}"
            + $"body{{width:{w}px;box-sizing:border-box;padding:20px}}</style></head><body>{html}</body></html>");
        using var web = new WebView2();
        try
        {
            await web.EnsureCoreWebView2Async();
            var core = web.CoreWebView2!;
            var nav = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            core.NavigationCompleted += (_, e) => nav.TrySetResult(e.IsSuccess);
            core.Navigate(new Uri(file).AbsoluteUri);
            if (!await nav.Task) throw new InvalidOperationException("离屏页面加载失败");

            if (kind == "pdf")
            {
                var ps = core.Environment.CreatePrintSettings();
                // The page width adds the two 0.3-inch margins to w at 96 pixels per inch, and the
                // height keeps the 210:297 A4 ratio. For w = 375 the page is 4.51 by 6.37 inches.
                ps.PageWidth = w / 96.0 + 0.6;
                ps.PageHeight = ps.PageWidth * 297 / 210;
                ps.MarginTop = ps.MarginBottom = ps.MarginLeft = ps.MarginRight = 0.3;
                ps.ShouldPrintBackgrounds = true;
                if (!await core.PrintToPdfAsync(path, ps)) throw new InvalidOperationException("PDF 生成失败");
                return;
            }
            await core.CallDevToolsProtocolMethodAsync("Emulation.setDeviceMetricsOverride",
                $"{{\"width\":{w},\"height\":600,\"deviceScaleFactor\":1,\"mobile\":false}}");
            // The viewport is only 600 px high, so the body height is measured and rounded up:
            // 1234.5 becomes 1235. The script result is JSON number text, parsed with the
            // invariant culture.
            var h = (int)Math.Ceiling(double.Parse(await core.ExecuteScriptAsync("document.body.getBoundingClientRect().height"), CultureInfo.InvariantCulture));
            // captureBeyondViewport lets the clip extend past the viewport and cover the whole
            // body.
            var shot = await core.CallDevToolsProtocolMethodAsync("Page.captureScreenshot",
                $"{{\"format\":\"png\",\"captureBeyondViewport\":true,\"clip\":{{\"x\":0,\"y\":0,\"width\":{w},\"height\":{h},\"scale\":1}}}}");
            File.WriteAllBytes(path, Convert.FromBase64String(JsonNode.Parse(shot)!["data"]!.GetValue<string>()));
        }
        finally { File.Delete(file); }
    }
}
