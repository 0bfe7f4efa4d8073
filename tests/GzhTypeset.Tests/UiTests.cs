/*
 * Runs the app with --uicheck and a report path on a display, then checks the exit code and the
 * report's pass line, free theme and rendered sample.
 */
namespace GzhTypeset.Tests;

public class UiTests
{
    /// <summary>--uicheck 打开真实界面，界面自检（主题列表、主题锁、预览渲染）后写报告并退出。</summary>
    [Fact]
    public void UiCheckWritesReportAndExits()
    {
        var report = Path.Combine(Exe.TempDir(), "report.txt");
        var (code, output) = Exe.Run(new[] { "--uicheck", report }, display: true);

        // The process output is the failure message, so a nonzero exit shows what was printed.
        Assert.True(code == 0, output);
        var text = File.ReadAllText(report);
        Assert.Contains("RESULT PASS", text);
        Assert.Contains("moyu-green", text);
        Assert.Contains("样例已渲染进预览", text);
    }
}
