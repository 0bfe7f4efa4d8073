/*
 * Keeps per-user data under one folder in the application data directory: a draft file, a
 * preferences file, an assets folder for images and a themes folder. The draft is read from and
 * written to disk on each call, while preferences are loaded once into a cached JsonObject and
 * every setter changes the cache and then writes the whole object back. Both files are written
 * through WriteAtomic, which writes a .tmp file and moves it over the target. Failures while
 * reading or writing these two files are caught and turn into null, defaults or a skipped write.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GzhTypeset.Core;

/// <summary>本地工作区：草稿、用户偏好、资源文件。</summary>
public static class Workspace
{
    /// <summary>
    /// Computed once when the type is first used.
    /// </summary>
    public static string Dir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "GzhTypeset");

    private static string DraftPath => Path.Combine(Dir, "draft.json");
    private static string PrefsPath => Path.Combine(Dir, "prefs.json");

    // ── draft ──

    public static JsonObject? LoadDraft()
    {
        try
        {
            // A missing, blank, malformed or non-object file all yield null.
            if (!File.Exists(DraftPath)) return null;
            var s = File.ReadAllText(DraftPath);
            if (string.IsNullOrWhiteSpace(s)) return null;
            return JsonNode.Parse(s) as JsonObject;
        }
        catch { return null; }
    }

    public static void SaveDraft(JsonObject draft)
    {
        // On failure the previous draft on disk stays as it was.
        try { WriteAtomic(DraftPath, draft.ToJsonString()); }
        catch { /* 草稿写失败不影响主流程 */ }
    }

    public static void ClearDraft()
    {
        try { if (File.Exists(DraftPath)) File.Delete(DraftPath); } catch { }
    }

    // ── prefs ──

    private static JsonObject? _prefs;

    /// <summary>
    /// The first call reads the file; a missing, malformed or non-object file gives an empty
    /// object, which the next save writes over the old file.
    /// </summary>
    private static JsonObject Prefs()
    {
        if (_prefs != null) return _prefs;
        try
        {
            _prefs = File.Exists(PrefsPath)
                ? JsonNode.Parse(File.ReadAllText(PrefsPath)) as JsonObject
                : null;
        }
        catch { _prefs = null; }
        return _prefs ??= new JsonObject();
    }

    /// <summary>取全部偏好键值</summary>
    public static JsonObject AllPrefs() => Prefs();

    public static void SetPref(string key, string value)
    {
        // Values are always stored as JSON strings.
        Prefs()[key] = value;
        SavePrefs();
    }

    /// <summary>
    /// A missing key or a JSON null returns fallback.
    /// </summary>
    public static string GetPref(string key, string fallback = "")
        => Prefs()[key]?.GetValue<string>() ?? fallback;

    public static bool GetPrefBool(string key, bool fallback)
    {
        var n = Prefs()[key];
        if (n == null) return fallback;
        // A JSON string such as "true", as SetPref writes, makes GetValue<bool> throw, so fallback
        // is returned.
        try { return n.GetValue<bool>(); } catch { return fallback; }
    }

    public static int GetPrefInt(string key, int fallback)
    {
        var n = Prefs()[key];
        if (n == null) return fallback;
        // A non-integer, out-of-range or string value returns fallback.
        try { return n.GetValue<int>(); } catch { return fallback; }
    }

    private static void SavePrefs()
    {
        // If writing fails, the cached value still holds for the rest of the session.
        try { WriteAtomic(PrefsPath, Prefs().ToJsonString()); } catch { }
    }

    public static string LastTheme
    {
        get => Prefs()["lastTheme"]?.GetValue<string>() ?? "";
        // A null value is stored as an empty string.
        set { Prefs()["lastTheme"] = value ?? ""; SavePrefs(); }
    }

    // ── 资源（图片等）放在 workspace/assets/，Markdown 里用 assets://文件名 引用 ──

    public static string AssetsDir => Path.Combine(Dir, "assets");

    /// <summary>保存 base64 图片，返回 assets:// 引用字符串</summary>
    public static string SaveAsset(string base64, string ext)
    {
        Directory.CreateDirectory(AssetsDir);
        // A null ext means png; e.g. ".JPG" becomes "jpg", and any unlisted type such as "tiff"
        // becomes "png".
        var e = (ext ?? "png").TrimStart('.').ToLowerInvariant();
        if (e != "png" && e != "jpg" && e != "jpeg" && e != "gif" && e != "webp" && e != "bmp") e = "png";
        // 时间戳 + 随机后缀，避免文件名冲突
        var name = DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Guid.NewGuid().ToString("N").Substring(0, 6) + "." + e;
        // Invalid base64 makes FromBase64String throw before any file is written.
        File.WriteAllBytes(Path.Combine(AssetsDir, name), Convert.FromBase64String(base64));
        return "assets://" + name;
    }

    /// <summary>把 Markdown 里的 assets:// 解析成可显示的 URL</summary>
    public static string ResolveAssets(string markdown)
    {
        if (!markdown.Contains("assets://")) return markdown;
        var dir = AssetsDir.Replace('\\', '/');
        return markdown.Replace("assets://", "file:///" + dir + "/");
    }

    // ── 主题 ──

    public static string UserThemesDir => Path.Combine(Dir, "themes");

    // ── 工具 ──

    private static void WriteAtomic(string path, string content)
    {
        // Both the draft and the prefs file sit directly in Dir, so creating Dir is enough.
        Directory.CreateDirectory(Dir);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, content);
        // The old file is replaced only after the full content is written, so a failed write
        // leaves it intact.
        File.Move(tmp, path, overwrite: true);
    }
}
