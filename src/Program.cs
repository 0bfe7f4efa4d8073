/*
 * Entry point of a Windows Forms app. It registers crash logging and initializes License before
 * anything else, then checks the command-line switches in order. The first match runs a headless
 * tool and exits with that tool's code. With no matching switch, a named mutex makes sure only one
 * window runs: if another instance holds the mutex, its visible window is brought forward and this
 * process quits. If the holder has no visible window, every other same-named process is killed and
 * this one takes over. The --diag report probes the same mutex and process list to describe that
 * state.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using GzhTypeset.Core;
using GzhTypeset.Engine;

namespace GzhTypeset;

static class Program
{
    /// <summary>
    /// Kept in a static field so the owned mutex stays referenced for the life of the window.
    /// </summary>
    static Mutex? _single;
    /// <summary>
    /// ShowWindow command that restores a minimized window.
    /// </summary>
    const int SW_RESTORE = 9;
    static bool _consoleAttached;

    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint hWnd);
    /// <summary>
    /// Called with -1 to attach to the parent process's console.
    /// </summary>
    [DllImport("kernel32.dll")] static extern bool AttachConsole(int processId);

    [STAThread]
    static void Main(string[] args)
    {
        // 全局兜底：即使某处漏了 try/catch，也落到磁盘，再决定是否退出
        AppDomain.CurrentDomain.UnhandledException += (_, e) => AppLog.Crash(e.ExceptionObject as Exception, "AppDomain");
        Application.ThreadException += (_, e) => AppLog.Crash(e.Exception, "ThreadException");
        // CatchException sends UI-thread exceptions to the ThreadException handler above instead
        // of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        AppLog.Write($"==== 启动 v{AppVersion.Current} ====");
        AppLog.Write($"程序目录 {AppContext.BaseDirectory}");
        AppLog.Write($"系统 {Environment.OSVersion} · .NET {Environment.Version} · {Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")}");
        // Every mode depends on License, including the CLI ones; if initialization fails, a dialog
        // is shown and the process stops before any switch is read.
        try { License.Initialize(); }
        catch (Exception ex)
        {
            AppLog.Crash(ex, "License.Initialize");
            MessageBox.Show($"启动时初始化失败：\n{ex.Message}\n\n诊断日志：{AppLog.FilePath}", "排版助手", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Each switch needs a minimum argument count; with too few arguments it falls through to
        // the normal window. For example, "--render in.md" alone opens the GUI.
        if (args.Length >= 3 && args[0] == "--render")
        {
            // 无界面渲染，示意图自证与自动化验收
            Environment.Exit(RenderToFile(args[1], args[2], args.Length > 3 ? args[3] : null));
            return;
        }
        if (args.Length >= 2 && args[0] == "--bench")
        {
            // The iteration count defaults to 200 when omitted.
            Environment.Exit(Bench(args[1], args.Length > 2 ? int.Parse(args[2]) : 200));
            return;
        }
        if (args.Length >= 2 && args[0] == "--selftest")
        {
            Environment.Exit(EngineSelfTest.Run(args[1]));
            return;
        }
        if (args.Length >= 3 && args[0] == "--import")
        {
            Environment.Exit(ImportDocx(args[1], args[2]));
            return;
        }
        if (args.Length >= 3 && args[0] == "--importpdf")
        {
            Environment.Exit(ImportPdf(args[1], args[2]));
            return;
        }
        if (args.Length >= 3 && args[0] == "--math")
        {
            Environment.Exit(MathCli(args[1], args[2]));
            return;
        }
        if (args.Length >= 3 && args[0] == "--export")
        {
            Environment.Exit(ExportFile(args[1], args[2], args.Length > 3 ? args[3] : "750"));
            return;
        }
        if (args.Length >= 1 && args[0] == "--license")
        {
            Environment.Exit(LicenseCli(args.Length > 1 ? args[1] : null));
            return;
        }
        if (args.Length >= 1 && args[0] == "--diag")
        {
            // 不需要界面、能用嘴说：给用户发一句话就能拿到的完整体检
            Environment.Exit(Diag());
            return;
        }
        if (args.Length >= 2 && args[0] == "--uicheck")
        {
            // 加载真实界面（验收）
            ApplicationConfiguration.Initialize();
            // UI check passes its argument to MainForm and skips the single-instance gate.
            Application.Run(new MainForm(args[1]));
            return;
        }

        // ---- 单实例 ----
        // 发现旧实例就把它的窗口叫到最前后退出；如果它已经没有可见窗口，
        // 就判定为僵尸、清掉它、自己顶上。
        if (!SingleInstanceGateOpen()) return;
        try
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
        catch (Exception ex)
        {
            // 任何异常都要可见：落盘并弹窗
            AppLog.Crash(ex, "Application.Run");
            MessageBox.Show($"启动失败：\n{ex.Message}\n\n诊断日志：{AppLog.FilePath}\n" + "把这份日志发给客服（support@typeset.example）即可定位。",
                "排版助手", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>单实例闸门。能打开窗就返回 true；已有实例被叫到前台时返回 false 退出。</summary>
    static bool SingleInstanceGateOpen()
    {
        try
        {
            // initiallyOwned is true: fresh means this process created the mutex and now owns it.
            // Otherwise the mutex exists, and this process does not own it yet.
            _single = new Mutex(true, @"Local\GzhTypeset-SingleInstance", out bool fresh);
            if (fresh) return true;
        }
        catch
        {   // 桌面会话隔离、服务会话等极端环境下 Local\ 前缀会抛异常：不能因此打不开
            // Failing to create the mutex opens the gate rather than blocking startup.
            return true;
        }
        // 锁在，但持有者也许已经没有能看见的窗口（僵尸）
        if (ActivateExisting())
        {
            AppLog.Write("已有实例在运行，已把它的窗口叫到前台");
            return false;
        }
        AppLog.Write("锁被占用但对方没有可见窗口，判定为残留进程，清理后由本进程接管");
        // Only reached when no other instance showed a visible window within ActivateExisting's
        // wait.
        KillZombies();
        Thread.Sleep(400);    // 给内核一点时间释放句柄
        try
        {
            // A holder that was killed leaves the mutex abandoned, and WaitOne then throws
            // AbandonedMutexException, which the catch below treats as open. Every path from here
            // returns true.
            if (_single!.WaitOne(TimeSpan.FromSeconds(5)))
                return true;
            AppLog.Write("等待旧实例释放锁超时；仍然继续启动，宁可多开也不能打不开");
            return true;
        }
        catch { return true; }   // 前一个进程死得急，锁被遗弃等情况——照样启动
    }

    /// <summary>别的同名进程；需要激活窗口时先取到 MainWindowHandle 再说。</summary>
    static IEnumerable<Process> OtherInstances()
    {
        // Matching is by process name only, and the current process is excluded by id. Enumeration
        // is lazy, so each call queries the process list again.
        var me = Process.GetCurrentProcess();
        foreach (var p in Process.GetProcessesByName(me.ProcessName))
            if (p.Id != me.Id) yield return p;
    }

    /// <summary>把已有实例的窗口恢复到最前。找到可见窗口后立刻返回，不多等。</summary>
    static bool ActivateExisting(int waitMs = 3000)
    {
        // Polls every 150 ms, restoring and foregrounding the first visible main window it finds.
        // It returns false at once if no other same-named process exists, and after waitMs (3000
        // by default) if none of them has a visible window.
        var sw = Stopwatch.StartNew();
        while (true)
        {
            bool anyOther = false;
            try
            {
                foreach (var p in OtherInstances())
                {
                    anyOther = true;
                    nint h = IntPtr.Zero;
                    // A handle that cannot be read counts as no window.
                    try { h = p.MainWindowHandle; } catch { }
                    if (h == IntPtr.Zero || !IsWindowVisible(h)) continue;
                    ShowWindow(h, SW_RESTORE);
                    SetForegroundWindow(h);
                    return true;
                }
            }
            catch { }
            if (!anyOther || sw.ElapsedMilliseconds >= waitMs) return false;       // 没有别的实例或已超时，无需再等
            Thread.Sleep(150);                // 找到但还没出窗口：稍等
        }
    }

    /// <summary>没有可见窗口却还在持锁的僵尸，强制结束。只杀同名进程，不会误伤别的软件。</summary>
    static void KillZombies()
    {
        // Kills every other same-named process, waiting up to 3 s for each; a failure is logged
        // and the next one is tried.
        foreach (var p in OtherInstances())
        {
            try { AppLog.Write($"清理残留进程 pid={p.Id} {p.ProcessName}"); p.Kill(); p.WaitForExit(3000); }
            catch (Exception ex) { AppLog.Write($"清理失败 pid={p.Id}：{ex.Message}"); }
        }
    }

    static int ImportDocx(string input, string output)
    {
        try
        {
            // Exit code 0 on success, 1 on any exception; converter notes go to stdout after the
            // counts.
            var r = DocxImporter.Convert(input);
            File.WriteAllText(output, r.Markdown);
            Console.WriteLine($"标题 {r.Headings} · 段落 {r.Paragraphs} · 表格 {r.Tables} → {output}");
            foreach (var n in r.Notes) Console.WriteLine("提醒：" + n);
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine("导入失败：" + ex.Message); return 1; }
    }

    static int ImportPdf(string input, string output)
    {
        try
        {
            // Same contract as ImportDocx: 0 on success, 1 on any exception.
            var r = PdfImporter.Convert(input);
            File.WriteAllText(output, r.Markdown);
            Console.WriteLine($"页数 {r.Pages} · 标题 {r.Headings} · 段落 {r.Paragraphs} · 字数 {r.Chars} → {output}");
            foreach (var n in r.Notes) Console.WriteLine("提醒：" + n);
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine("导入失败：" + ex.Message); return 1; }
    }

    static int MathCli(string tex, string output)
    {
        try
        {
            // Renders the TeX with fixed colour and size arguments; exit code 1 on any exception.
            var svg = MathRenderer.ToSvg(tex, "#1f2328", 18);
            File.WriteAllText(output, svg);
            Console.WriteLine($"svg 已生成：{svg.Length:N0} 字节 → {output}");
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine("公式渲染失败：" + ex.Message); return 1; }
    }

    /// <summary>
    /// 真引擎出 PDF（交付的印刷物）或 PNG 长截图。
    /// </summary>
    static int ExportFile(string input, string output, string widthArg)
    {
        try
        {
            // Exit codes: 2 when no theme loads, 4 when the output is 100 bytes or less, 5 on an
            // exception, 0 otherwise. The first loaded theme is used.
            var themes = Theme.LoadAll(Path.Combine(AppContext.BaseDirectory, "Themes"));
            if (themes.Count == 0) { Console.Error.WriteLine("没有主题"); return 2; }
            var md = Workspace.ResolveAssets(File.ReadAllText(input));
            var html = new ThemeRenderer().Render(md, themes[0]).Html;
            var ext = Path.GetExtension(output).ToLowerInvariant();
            // The format comes from the extension, compared case-insensitively: "out.PDF" gives
            // pdf, and any other extension, such as ".jpg", gives png.
            var fmt = ext == ".pdf" ? "pdf" : "png";
            // A width that does not parse falls back to 750.
            double w = double.TryParse(widthArg, out var dw) ? dw : 750;
            // The asynchronous capture is awaited synchronously, so the CLI returns only after the
            // file is written.
            Offscreen.Capture(html, output, fmt, w).GetAwaiter().GetResult();
            var fi = new FileInfo(output);
            Console.WriteLine($"{fmt} 已生成：{fi.Length:N0} 字节 → {output}");
            return fi.Exists && fi.Length > 100 ? 0 : 4;
        }
        catch (Exception ex) { Console.Error.WriteLine("导出失败：" + ex.Message); return 5; }
    }

    /// <summary>主 exe 是 WinExe：不 AttachConsole 就向 stdout 写的话 Windows 会真扔进黑洞。
    /// 这里先把自己接到父进程控制台、把 Out 换到本进程句柄；没有父控制台（双击运行）才落盘。</summary>
    static int LicenseCli(string? code)
    {
        // Linux/Mono 上控制台本来就连着，kernel32 也不存在
        bool hasConsole = !OperatingSystem.IsWindows() || AttachConsole(-1);
        // A fresh auto-flushing writer over standard output replaces Console.Out, so writes after
        // AttachConsole reach the parent console.
        if (hasConsole) Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
        var lines = new List<string>();
        // Every line is recorded; the list is written to license.txt only when no console was
        // attached.
        void Out(string s) { lines.Add(s); if (hasConsole) Console.WriteLine(s); }
        var s = License.State;
        Out("设备码      " + License.MachineId);
        Out($"当前版本    {License.Label}（{s.Plan}）");
        if (!string.IsNullOrEmpty(code))
        {
            Out("正在激活    " + code);
            try
            {
                // A failed activation prints the error, writes the report when there is no
                // console, and exits with 3.
                var ns = License.ActivateAsync(code).GetAwaiter().GetResult();
                Out($"激活成功    {License.Label}，公众号 {ns.MaxAccounts} 个，额度 {ns.Balance:N0}");
                if (ns.GiftTokens > 0) Out($"赠送额度    {ns.GiftTokens:N0}");
                // State is reread so the section below shows the values after activation.
                s = License.State;
            }
            catch (Exception ex) { Out("激活失败    " + ex.Message); if (!hasConsole) WriteLicenseReport(lines); return 3; }
        }
        if (s.IsPro)
        {
            Out("授权码      " + s.MaskedCode);
            Out($"剩余额度    {s.Balance:N0}");
            Out($"公众号上限  {s.MaxAccounts}");
            Out("离线有效期  " + (s.TokenExpired ? "已过期（需联网刷新）" : "token 未过期"));
        }
        Out("主题权限    " + (s.IsPro ? "全部解锁" : "仅 moyu-green"));
        if (!hasConsole) WriteLicenseReport(lines);
        return 0;
    }

    /// <summary>WinExe 不打开控制台窗口；把命令输出顺手写一份，客服能直接读。多路径兜底是为"写文件本身失败"这件事。</summary>
    static void WriteLicenseReport(List<string> lines)
    {
        // Tries the log directory, then the fallback directory, and stops at the first successful
        // write; if both fail, nothing is reported.
        foreach (var dir in new[] { AppLog.Dir, AppLog.FallbackDir })
        {
            try { Directory.CreateDirectory(dir); File.WriteAllLines(Path.Combine(dir, "license.txt"), lines); return; }
            catch { }
        }
    }

    static bool DirWritable(string dir)
    {
        try
        {
            // Probes by creating and deleting a tick-count-named temp file; any exception,
            // including a failed delete, gives false.
            var p = Path.Combine(dir, $".w{Environment.TickCount64}.tmp");
            File.WriteAllText(p, "x");
            File.Delete(p);
            return true;
        }
        catch { return false; }
    }

    static int Diag()
    {
        var lines = new List<string>
        {
            $"排版助手 启动体检  {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            $"版本        v{AppVersion.Current}",
            $"程序目录    {AppContext.BaseDirectory}",
            $"系统        {Environment.OSVersion}  {(Environment.Is64BitOperatingSystem ? "x64" : "x86")}系统 / "
            + $"{(Environment.Is64BitProcess ? "x64" : "x86")}进程",
            $".NET 运行时 {Environment.Version}",
            $"当前用户    {Environment.UserDomainName}\\{Environment.UserName}",
            "",
        };
        // Checks that index.html and the three companion files exist under ui; the files are not
        // read.
        var ui = Path.Combine(AppContext.BaseDirectory, "ui");
        var html = Path.Combine(ui, "index.html");
        lines.Add("[界面文件] " + (File.Exists(html) ? "OK" : "缺失！") + "  " + html);
        foreach (var f in new[] { "app.js", "styles.css", "i18n.js" })
            lines.Add("           " + (File.Exists(Path.Combine(ui, f)) ? "OK" : "缺失！") + "  ui\\" + f);
        try
        {
            var themes = Theme.LoadAll(Path.Combine(AppContext.BaseDirectory, "Themes"));
            lines.Add("[主题]      " + (themes.Count > 0 ? $"OK  {themes.Count} 套" : "缺失！"));
        }
        catch (Exception ex) { lines.Add("[主题]      读取失败 " + ex.Message); }
        bool writable = DirWritable(AppContext.BaseDirectory);
        lines.Add("[安装目录]  " + (writable ? "可写" : "不可写（正常：Program Files 下应当不可写，日志已改写到 %LOCALAPPDATA%）"));
        lines.Add("[日志目录]  " + AppLog.Dir + "  " + (DirWritable(AppLog.Dir) ? "可写" : "不可写！诊断线索会丢"));
        try
        {
            var v = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
            lines.Add("[WebView2]  OK  运行时版本 " + v);
        }
        catch (Exception ex)
        {
            lines.Add("[WebView2]  **缺失**：" + ex.Message);
            lines.Add("            下载 https://developer.microsoft.com/microsoft-edge/webview2/ 安装后重启软件");
        }
        // 单实例：不必再开第二个窗口，探锁就够；但要同时报"可见窗口/无窗口残留"——后者正是用户反复双击起不来的元凶
        bool held = true;
        // held starts true, so if creating the mutex throws, the report still counts other
        // instances. When this probe creates the mutex fresh, no other instance holds it.
        try { using var m = new Mutex(true, @"Local\GzhTypeset-SingleInstance", out bool fresh); held = !fresh; } catch { }
        if (held)
        {
            int vis = 0, bad = 0;
            foreach (var p in OtherInstances())
            {
                nint h = IntPtr.Zero; try { h = p.MainWindowHandle; } catch { }
                // Windows are counted per process: one visible instance and two windowless ones
                // give "可见窗口 1 个，无窗口残留 2 个", and the visible-window note below.
                if (h != IntPtr.Zero && IsWindowVisible(h)) vis++; else bad++;
            }
            lines.Add($"[单实例]    锁被占用：可见窗口 {vis} 个，无窗口残留 {bad} 个");
            if (vis > 0) lines.Add("            可见窗口存在 → 新启动会被叫到前台后退出，属正常行为");
            else lines.Add("            **没有任何可见窗口** → 这是僵尸进程，新版会自动清理它；若仍有残留请手动结束所有 排版助手.exe 进程后重试");
        }
        else lines.Add("[单实例]    没有其它实例");
        try
        {
            var s = License.State;
            lines.Add($"[授权]      {License.Label}  plan={s.Plan}  pro={s.IsPro}  额度={s.Balance:N0}");
            lines.Add("[机器码]    " + License.MachineId);
        }
        catch (Exception ex) { lines.Add("[授权]      读取失败 " + ex.Message); }
        lines.Add("");
        lines.Add("---- 最近日志 ----");
        lines.Add(AppLog.Tail(40));
        var report = string.Join("\n", lines);
        // The report also goes into the main log, so it survives when diag.txt cannot be written.
        AppLog.Write("--diag 输出：\n" + report);
        var rp = Path.Combine(AppLog.Dir, "diag.txt");
        var saved = true;
        try { File.WriteAllText(rp, report, System.Text.Encoding.UTF8); } catch { saved = false; }
        // WinExe 没有控制台，把输出顺手写窗口，至少用户粘进聊天也能读
        try
        {
            // Console output is best effort: errors are swallowed, and Diag always returns 0.
            if (OperatingSystem.IsWindows()) AttachConsole(-1);
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Console.WriteLine(report);
            Console.WriteLine((saved ? "\n已保存到 " : "\n未能保存到 ") + rp);
        }
        catch { }
        return 0;
    }

    static int Bench(string input, int times)
    {
        var themes = Theme.LoadAll(Path.Combine(AppContext.BaseDirectory, "Themes"));
        // Returns 2 when no theme loads.
        if (themes.Count == 0) return 2;
        var md = File.ReadAllText(input);
        var renderer = new ThemeRenderer();
        // A warm-up render runs before the stopwatch starts and is not timed.
        renderer.Render(md, themes[0]);
        var sw = Stopwatch.StartNew();
        RenderResult last = null!;
        for (int i = 0; i < times; i++) last = renderer.Render(md, themes[0]);
        sw.Stop();
        // bench.txt goes next to the input. With 200 runs taking 500 ms in total, avg_ms is 2.500;
        // blocks and chars come from the last render.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(input) ?? ".", "bench.txt"),
            $"times={times}\ntotal_ms={sw.Elapsed.TotalMilliseconds:F1}\n" +
            $"avg_ms={sw.Elapsed.TotalMilliseconds / times:F3}\n" +
            $"blocks={last!.Blocks}\nchars={last.Chars}\n");
        return 0;
    }

    static int RenderToFile(string input, string output, string? themeId)
    {
        try
        {
            var themes = Theme.LoadAll(Path.Combine(AppContext.BaseDirectory, "Themes"));
            if (themes.Count == 0) return 2;
            // An unknown theme id falls back to the first theme without a warning.
            var theme = themeId != null ? (themes.FirstOrDefault(t => t.Id == themeId) ?? themes[0]) : themes[0];
            var md = File.ReadAllText(input);
            var renderer = new ThemeRenderer();
            var r = renderer.Render(md, theme);
            // 包一层接近手机版心的宽度 + 背景，便于人工看效果
            var html = "<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\">" +
                $"<style>body{{margin:0;background:#EDEDED;padding:24px;font-family:-apple-system,'Microsoft YaHei',sans-serif;}}" +
                ".card{max-width:414px;margin:0 auto;background:#fff;border-radius:12px;padding:26px 20px 34px;}" +
                "</style></head><body><div class=\"card\">" + r.Html + "</div></body></html>";
            File.WriteAllText(output, html);
            // Companion files reuse the full output name: "out.html" yields
            // "out.html.fragment.html" and "out.html.stats.txt".
            File.WriteAllText(output + ".fragment.html", r.Html);
            File.WriteAllText(output + ".stats.txt", $"theme={theme.Id}\nblocks={r.Blocks}\nms={r.Ms:F2}\n" +
                $"chars={r.Chars}\nwarnings={r.Warnings.Count}\n" + string.Join("\n", r.Warnings));
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception is written in full to "<output>.error.txt", and the exit code is 1.
            File.WriteAllText(output + ".error.txt", ex.ToString());
            return 1;
        }
    }
}
