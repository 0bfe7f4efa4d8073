using System.Text;
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace GzhTypeset.Core;

/// <summary>
/// .gzh 工程文件：一个 zip，里面放 content.md（正文）、meta.json（元数据）、assets/（图片）。
/// 引用图片用 markdown 里的 assets://文件名，打开时再解析到本地资源目录。
/// 同时兼容老的 .json 工程文件（整个文件就是一个 JSON）。
/// </summary>
public static class ProjectFile
{
    private const string ContentEntry = "content.md";
    private const string MetaEntry = "meta.json";
    private const string AssetsPrefix = "assets/";

    /// <summary>
    /// Plain data holder; Save reads Title, ThemeId and Markdown but writes the current time as
    /// savedAt instead of SavedAt.
    /// </summary>
    public sealed class Project
    {
        public string Title = "";
        public string ThemeId = "";
        public string Markdown = "";
        public string SavedAt = "";
        /// <summary>zip 里带了哪些图片（打开时填充）。</summary>
        public List<string> Assets = new();
    }

    public static void Save(string path, Project proj, IEnumerable<string>? assetFiles = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        // A temporary file left by an earlier failed save would make Create mode refuse to open.
        File.Delete(tmp);
        using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            // Entries are written one after another because each AddText closes its entry before
            // the next is created.
            AddText(zip, ContentEntry, proj.Markdown ?? "");
            var meta = new JsonObject
            {
                ["version"] = 1,
                ["app"] = "gzh-typeset",
                ["title"] = proj.Title ?? "",
                ["themeId"] = proj.ThemeId ?? "",
                ["savedAt"] = DateTime.Now.ToString("o"),
            };
            AddText(zip, MetaEntry, meta.ToJsonString());
            // Each asset is stored under its file name alone, so files from different folders land
            // flat under assets/.
            foreach (var f in assetFiles ?? Enumerable.Empty<string>())
            {
                // Missing files and files that fail to copy are skipped, so the archive can hold
                // fewer images than were passed in.
                if (!File.Exists(f)) continue;
                var name = Path.GetFileName(f);
                try { zip.CreateEntryFromFile(f, AssetsPrefix + name, CompressionLevel.Optimal); }
                catch { /* 单个图片拷不进就跳过 */ }
            }
        }
        // Runs after the using block has disposed and finished the zip; if anything above throws,
        // the target file is left untouched.
        File.Move(tmp, path, overwrite: true);
    }

    public static Project Load(string path)
    {
        // 旧版 .json 工程：整个文件是 {title, theme, markdown, savedAt}
        var head = File.ReadAllText(path, Encoding.UTF8);
        // A zip file begins with the bytes "PK", so only the legacy JSON form starts with a brace.
        if (head.TrimStart().StartsWith("{"))
        {
            try
            {
                // The legacy format names the theme key "theme", not "themeId"; a parse failure
                // falls through to opening the file as a zip.
                if (JsonNode.Parse(head) is JsonObject jo)
                {
                    return new Project
                    {
                        Title = jo["title"]?.GetValue<string>() ?? "",
                        ThemeId = jo["theme"]?.GetValue<string>() ?? "",
                        Markdown = jo["markdown"]?.GetValue<string>() ?? "",
                        SavedAt = jo["savedAt"]?.GetValue<string>() ?? "",
                    };
                }
            }
            catch { }
        }

        var proj = new Project();
        // Assets go into the shared workspace folder and overwrite same-named files there.
        Directory.CreateDirectory(Workspace.AssetsDir);
        using (var zip = ZipFile.OpenRead(path))
        {
            var content = zip.GetEntry(ContentEntry);
            if (content != null)
            {
                using var sr = new StreamReader(content.Open(), Encoding.UTF8);
                proj.Markdown = sr.ReadToEnd();
            }
            var meta = zip.GetEntry(MetaEntry);
            if (meta != null)
            {
                try
                {
                    using var sr = new StreamReader(meta.Open(), Encoding.UTF8);
                    var jo = JsonNode.Parse(sr.ReadToEnd()) as JsonObject;
                    proj.Title = jo?["title"]?.GetValue<string>() ?? "";
                    proj.ThemeId = jo?["themeId"]?.GetValue<string>() ?? "";
                    proj.SavedAt = jo?["savedAt"]?.GetValue<string>() ?? "";
                }
                catch { }
            }
            foreach (var e in zip.Entries)
            {
                // An empty Name marks a directory entry; only the last path segment is used, so
                // nested folders flatten.
                if (!e.FullName.StartsWith(AssetsPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrEmpty(e.Name)) continue;
                var dest = Path.Combine(Workspace.AssetsDir, e.Name);
                // A name is recorded only after its extraction succeeds.
                try { e.ExtractToFile(dest, overwrite: true); proj.Assets.Add(e.Name); }
                catch { }
            }
        }
        // Example: a file "notes.gzh" with no stored title gets the title "notes".
        if (string.IsNullOrEmpty(proj.Title)) proj.Title = Path.GetFileNameWithoutExtension(path);
        return proj;
    }

    /// <summary>
    /// The writer uses UTF-8 without a BOM, and disposing it closes the entry stream, which Create
    /// mode needs before another entry can be opened.
    /// </summary>
    private static void AddText(ZipArchive zip, string entry, string text)
    {
        var e = zip.CreateEntry(entry, CompressionLevel.Optimal);
        using var sw = new StreamWriter(e.Open(), new UTF8Encoding(false));
        sw.Write(text ?? "");
    }

    /// <summary>从 markdown 里收集本地图片路径（assets:// 对应 AssetsDir 下的文件，或绝对/相对路径的现有文件）。</summary>
    public static List<string> CollectAssets(string? markdown)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(markdown)) return result;
        // The trailing separator keeps a sibling folder such as "assets2" from passing the prefix
        // test below.
        var assetsRoot = Path.GetFullPath(Workspace.AssetsDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                         + Path.DirectorySeparatorChar;
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                     markdown, @"assets://([^\s\)""']+)"))
        {
            var p = Path.GetFullPath(Path.Combine(Workspace.AssetsDir, m.Groups[1].Value));
            if (!p.StartsWith(assetsRoot, StringComparison.OrdinalIgnoreCase)) continue;
            if (File.Exists(p) && !result.Contains(p)) result.Add(p);
        }
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                     markdown, @"!\[[^\]]*\]\(([^)\s]+)"))
        {
            // The capture stops at whitespace, so a quoted title after the path is not included.
            var p = m.Groups[1].Value;
            if (p.StartsWith("http", StringComparison.OrdinalIgnoreCase) || p.StartsWith("assets://") ||
                p.StartsWith("data:")) continue;
            // Percent escapes are decoded, e.g. "my%20pic.png" becomes "my pic.png"; relative
            // paths are checked against the process's current directory.
            var resolved = Uri.UnescapeDataString(p);
            if (File.Exists(resolved) && !result.Contains(resolved)) result.Add(resolved);
        }
        return result;
    }
}
