/*
 * Converts themes to and from .gzhtheme zip packages. Export zips a theme folder's contents into a
 * .tmp file and then moves it into place, and ToBase64 reuses Export on a throwaway temp file to
 * produce an upload payload. Import extracts a package into a fresh staging folder, finds the
 * folder holding theme.json, turns its id into a folder name, and copies it into the user themes
 * folder under a name not yet taken. Staging folders and temp files are removed in finally blocks
 * even when a step throws.
 */
using System.IO.Compression;
using GzhTypeset.Engine;

namespace GzhTypeset.Core;

public static class ThemePackage
{
    public const string Ext = ".gzhtheme";

    /// <summary>导出主题包（zip）</summary>
    public static void Export(Theme theme, string outPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
        var tmp = outPath + ".tmp";
        if (File.Exists(tmp)) File.Delete(tmp);
        // Without the base directory, the theme files sit at the archive root, where FindThemeRoot
        // finds them on its first check.
        ZipFile.CreateFromDirectory(theme.Dir, tmp, CompressionLevel.Optimal, includeBaseDirectory: false);
        File.Move(tmp, outPath, overwrite: true);
    }

    /// <summary>导入主题包到用户主题目录，返回新主题的 id（文件夹名）</summary>
    public static string Import(string packagePath)
    {
        // A GUID name gives each import its own staging folder.
        var staging = Path.Combine(Path.GetTempPath(), "gzh-theme-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            ZipFile.ExtractToDirectory(packagePath, staging, overwriteFiles: true);
            // 包里可能直接是文件，也可能包了一层目录；找到含 theme.json 的那层
            var themeRoot = FindThemeRoot(staging);
            // Thrown inside try, so the staging folder is still deleted.
            if (themeRoot == null) throw new InvalidOperationException("这个文件里没有 theme.json，不是有效的主题包");

            var json = File.ReadAllText(Path.Combine(themeRoot, "theme.json"));
            var doc = System.Text.Json.JsonDocument.Parse(json);
            var id = doc.RootElement.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
            // A missing or blank id falls back to "imported".
            if (string.IsNullOrWhiteSpace(id)) id = "imported";
            id = Slug(id);

            Directory.CreateDirectory(Workspace.UserThemesDir);
            var dest = Path.Combine(Workspace.UserThemesDir, id);
            int n = 2;
            // Example: if "my-theme" exists, "my-theme-2" is tried, then "my-theme-3", until a
            // free name is found.
            while (Directory.Exists(dest)) { dest = Path.Combine(Workspace.UserThemesDir, $"{id}-{n++}"); }
            CopyDir(themeRoot, dest);
            // The returned id is the final folder name, which can differ from the id in
            // theme.json.
            return Path.GetFileName(dest);
        }
        finally
        {
            try { Directory.Delete(staging, recursive: true); } catch { }
        }
    }

    /// <summary>把主题打成包的 base64 字符串（供上传到服务器）。</summary>
    public static string ToBase64(Theme theme)
    {
        var tmp = Path.Combine(Path.GetTempPath(), "gzh-pkg-" + Guid.NewGuid().ToString("N") + Ext);
        try
        {
            Export(theme, tmp);
            return Convert.ToBase64String(File.ReadAllBytes(tmp));
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>
    /// Depth-first: the folder itself is checked before its subfolders, and the first folder
    /// containing theme.json wins.
    /// </summary>
    private static string? FindThemeRoot(string dir)
    {
        if (File.Exists(Path.Combine(dir, "theme.json"))) return dir;
        foreach (var sub in Directory.GetDirectories(dir))
        {
            var found = FindThemeRoot(sub);
            if (found != null) return found;
        }
        return null;
    }

    private static void CopyDir(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var f in Directory.GetFiles(src))
            File.Copy(f, Path.Combine(dest, Path.GetFileName(f)), overwrite: true);
        foreach (var d in Directory.GetDirectories(src))
            CopyDir(d, Path.Combine(dest, Path.GetFileName(d)));
    }

    /// <summary>
    /// Example: " My Theme!! " becomes "my-theme--", then "my-theme"; IsLetterOrDigit keeps CJK
    /// characters, so "简约 风" becomes "简约-风".
    /// </summary>
    private static string Slug(string s)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var ch in s.Trim().ToLowerInvariant())
            sb.Append(char.IsLetterOrDigit(ch) ? ch : '-');
        var r = sb.ToString().Trim('-');
        while (r.Contains("--")) r = r.Replace("--", "-");
        return r.Length == 0 ? "imported" : r;
    }
}
