using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace GzhTypeset.Tests;

/// <summary>
/// Starts the main window (xvfb-run -a mono GzhTypeset.exe, API stand-in behind GZH_API_BASE) and reaches its page
/// through chromium's DevTools port, calling HostBridge the way the UI's own controls do: call(method, params).
/// </summary>
public sealed class MainWindow : IDisposable
{
    readonly ApiServerFixture _api = new();
    readonly Process _p;
    readonly ClientWebSocket _ws = new();
    int _seq;
    Dictionary<string, string> _display = new();

    public MainWindow()
    {
        var psi = Exe.StartInfo([], display: true, env: new Dictionary<string, string>
        {
            ["GZH_API_BASE"] = _api.BaseUrl,
            ["BROWSER"] = "true", // pay links open nowhere
        });
        _p = Process.Start(psi)!;
        var page = FindPage();
        _ws.ConnectAsync(new Uri(page), CancellationToken.None).Wait(10_000);
        for (var i = 0; i < 120 && Eval("typeof call === 'function' && themes.length > 0")?.GetValue<bool>() != true; i++) Thread.Sleep(500);
    }

    /// <summary>The page of the chromium that this window started: its DevToolsActivePort, then /json/list.</summary>
    string FindPage()
    {
        using var http = new HttpClient();
        for (var i = 0; i < 120; i++, Thread.Sleep(500))
        {
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out var pid) || !DescendsFrom(pid)) continue;
                string[] args;
                try { args = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0'); } catch { continue; }
                var profile = args.FirstOrDefault(a => a.StartsWith("--user-data-dir="))?.Split('=', 2)[1];
                if (profile == null || !args.Any(a => a.StartsWith("--class=")) || !File.Exists(Path.Combine(profile, "DevToolsActivePort"))) continue;
                var port = File.ReadAllLines(Path.Combine(profile, "DevToolsActivePort"))[0];
                _display = File.ReadAllText(Path.Combine(dir, "environ")).Split('\0').Where(e => e.StartsWith("DISPLAY=") || e.StartsWith("XAUTHORITY="))
                    .ToDictionary(e => e.Split('=', 2)[0], e => e.Split('=', 2)[1]);
                try
                {
                    var list = JsonNode.Parse(http.GetStringAsync($"http://127.0.0.1:{port}/json/list").Result)!.AsArray();
                    var url = list.FirstOrDefault(t => t?["url"]?.ToString().StartsWith("https://gzh.app/") == true)?["webSocketDebuggerUrl"];
                    if (url != null) return url.ToString();
                }
                catch { }
            }
        }
        throw new TimeoutException("main window page not found");
    }

    bool DescendsFrom(int pid)
    {
        for (var i = 0; i < 20 && pid > 1; i++)
        {
            if (pid == _p.Id) return true;
            try { pid = int.Parse(File.ReadAllText($"/proc/{pid}/stat").Split(')')[1].Split(' ')[2]); } catch { return false; }
        }
        return false;
    }

    /// <summary>Evaluates JS in the page (promises awaited) and returns its value.</summary>
    public JsonNode? Eval(string expression)
    {
        var id = ++_seq;
        var msg = new JsonObject { ["id"] = id, ["method"] = "Runtime.evaluate",
            ["params"] = new JsonObject { ["expression"] = expression, ["awaitPromise"] = true, ["returnByValue"] = true } };
        _ws.SendAsync(Encoding.UTF8.GetBytes(msg.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        var buf = new byte[1 << 20];
        while (true)
        {
            var sb = new StringBuilder();
            WebSocketReceiveResult r;
            do { r = _ws.ReceiveAsync(buf, new CancellationTokenSource(120_000).Token).Result; sb.Append(Encoding.UTF8.GetString(buf, 0, r.Count)); }
            while (!r.EndOfMessage);
            var reply = JsonNode.Parse(sb.ToString())!;
            if (reply["id"]?.GetValue<int>() == id) return reply["result"]?["result"]?["value"];
        }
    }

    /// <summary>call(method, params) in the page: the result, or throws with HostBridge's error text.</summary>
    public JsonNode? Call(string method, JsonObject? args = null)
    {
        var r = Eval($"call({JsonValue.Create(method).ToJsonString()}, {(args ?? new JsonObject()).ToJsonString()})"
            + ".then(r => ({ ok: r === undefined ? null : r }), e => ({ error: e.message }))")!;
        if (r["error"] is { } e) throw new InvalidOperationException(e.ToString());
        return r["ok"];
    }

    /// <summary>Types text and Enter into a file dialog (centred, so under the pointer at the screen's centre), as a user does.</summary>
    public void Type(string text)
    {
        Thread.Sleep(2000);
        foreach (var args in new[] { new[] { "mousemove", "--polar", "0", "0", "type", "--delay", "30", text }, ["key", "Return"] })
        {
            var psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false };
            foreach (var kv in _display) psi.Environment[kv.Key] = kv.Value;
            Process.Start(psi)!.WaitForExit(30_000);
        }
    }

    public string Error(string method, JsonObject? args = null) => Assert.Throws<InvalidOperationException>(() => Call(method, args)).Message;

    public void Dispose()
    {
        try { Call("window", new JsonObject { ["action"] = "close" }); } catch { }
        if (!_p.WaitForExit(15_000)) _p.Kill(true);
        _ws.Dispose();
        _api.Dispose();
    }
}
