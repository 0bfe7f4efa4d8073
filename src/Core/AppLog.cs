/*
 * Appends timestamped lines to a UTF-8 log file under local application data and reads back its
 * last lines. One lock serialises writes and reads, and every I/O failure is swallowed: Write then
 * does nothing and Tail returns an empty string.
 */
using System.Text;

namespace GzhTypeset.Core;

/// <summary>诊断日志：%LOCALAPPDATA%\GzhTypeset\app.log。写日志永远不向调用方抛异常。</summary>
public static class AppLog
{
    private static readonly object Gate = new();

    public static string Dir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GzhTypeset");

    /// <summary>Dir 写不进去时的备用目录。</summary>
    public static string FallbackDir { get; } = Path.Combine(Path.GetTempPath(), "GzhTypeset");

    public static string FilePath => Path.Combine(Dir, "app.log");

    public static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                File.AppendAllText(FilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {line}\n", Encoding.UTF8);
            }
        }
        catch { }
    }

    public static void Crash(Exception? ex, string where) => Write($"!! 异常 @{where}: {ex}");

    /// <summary>日志最后 n 行；没有日志时返回空串。</summary>
    public static string Tail(int n)
    {
        try
        {
            lock (Gate)
            {
                if (!File.Exists(FilePath)) return "";
                var lines = File.ReadAllLines(FilePath, Encoding.UTF8);
                // Keeps the last n lines: with 10 lines and n = 3, Skip drops 7. When n exceeds
                // the line count, Math.Max yields 0 and the whole log comes back.
                return string.Join("\n", lines.Skip(Math.Max(0, lines.Length - n)));
            }
        }
        catch { return ""; }
    }
}
