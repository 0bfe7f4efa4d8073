using System.Diagnostics;
using System.Text;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GzhTypeset.Tests;

/// <summary>Runs the built program the way a user does: mono GzhTypeset.exe ..., under xvfb-run where asked.</summary>
static class Exe
{
    public static string Root { get; } = FindRoot();
    public static string Dir => Path.Combine(Root, "src", "bin", Config, "net48");
    public static string Path_ => Path.Combine(Dir, "GzhTypeset.exe");
    public static string Config => AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";

    static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !Directory.Exists(Path.Combine(d.FullName, "src"))) d = d.Parent;
        return d?.FullName ?? throw new InvalidOperationException("repo root not found");
    }

    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "gzh-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>mono GzhTypeset.exe args (under xvfb-run -a with display) in its own user folders unless env names them.</summary>
    public static ProcessStartInfo StartInfo(IEnumerable<string> args, bool display = false, IDictionary<string, string>? env = null)
    {
        var psi = new ProcessStartInfo(display ? "xvfb-run" : "mono") { UseShellExecute = false, WorkingDirectory = Dir };
        if (display) { psi.ArgumentList.Add("-a"); psi.ArgumentList.Add("mono"); }
        psi.ArgumentList.Add(Path_);
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Each run gets its own user folders (drafts, prefs, licence, log), unless the test names them.
        var home = TempDir();
        psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
        foreach (var kv in env ?? new Dictionary<string, string>()) psi.Environment[kv.Key] = kv.Value;
        return psi;
    }

    /// <summary>Runs mono GzhTypeset.exe with args; returns exit code and the combined output.</summary>
    public static (int Code, string Out) Run(IEnumerable<string> args, bool display = false, IDictionary<string, string>? env = null, int timeoutMs = 120_000)
    {
        var psi = StartInfo(args, display, env);
        psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = psi.StandardErrorEncoding = Encoding.UTF8;
        using var p = Process.Start(psi)!;
        var so = p.StandardOutput.ReadToEndAsync();
        var se = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(timeoutMs)) { p.Kill(true); throw new TimeoutException("GzhTypeset " + string.Join(' ', args)); }
        return (p.ExitCode, so.Result + se.Result);
    }

    public static (int Code, string Out) Run(params string[] args) => Run(args, false);
}
