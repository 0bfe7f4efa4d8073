/*
 * Loads themes from folders, one theme.json each, into flat string maps of tokens, block
 * templates, item templates and inline templates, then answers lookups by key. LoadAll walks the
 * subfolders in ordinal order. It skips and logs any theme whose file cannot be read or parsed,
 * and it returns an empty list when the folder is missing.
 */
using System.Text.Json.Nodes;

namespace GzhTypeset.Engine;

/// <summary>
/// 一套主题：Themes/{id}/theme.json 里的配色 token、块模板（blocks）、条目模板（items）和行内模板（inline）。
/// </summary>
public sealed class Theme
{
    public string Id { get; private init; } = "";
    public string Name { get; private init; } = "";
    public string Version { get; private init; } = "";
    public string Dir { get; private init; } = "";
    public Dictionary<string, string> Tokens { get; private init; } = new();
    public Dictionary<string, string> Blocks { get; private init; } = new();
    private Dictionary<string, string> _items = new();
    private Dictionary<string, string> _inline = new();

    /// <summary>读 dir 下每个子目录的 theme.json，按文件夹名排序；读不出来的跳过。</summary>
    public static List<Theme> LoadAll(string dir)
    {
        var list = new List<Theme>();
        if (!Directory.Exists(dir)) return list;
        // Ordinal order sorts by code point, so "B" comes before "a" and the order does not depend
        // on the machine's culture.
        foreach (var sub in Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal))
        {
            try { list.Add(Load(sub)); }
            catch (Exception ex) { Core.AppLog.Write($"主题 {sub} 读取失败：{ex.Message}"); }
        }
        return list;
    }

    private static Theme Load(string dir)
    {
        // A JSON null or a non-object root throws here, and LoadAll then skips that theme.
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "theme.json")))!.AsObject();
        return new Theme
        {
            Id = Path.GetFileName(dir), // 主题 id 就是文件夹名（导入、另存都按文件夹命名）
            Name = json["name"]?.GetValue<string>() ?? Path.GetFileName(dir),
            Version = json["version"]?.GetValue<string>() ?? "",
            Dir = dir,
            Tokens = Map(json["tokens"]),
            Blocks = Map(json["blocks"]),
            _items = Map(json["items"]),
            _inline = Map(json["inline"]),
        };
    }

    private static Dictionary<string, string> Map(JsonNode? node)
    {
        var map = new Dictionary<string, string>();
        // Only scalar values are kept, as their text: a number 16 becomes "16". Nested objects and
        // arrays are dropped, and a missing section gives an empty map.
        if (node is JsonObject o)
            foreach (var kv in o)
                if (kv.Value is JsonValue v) map[kv.Key] = v.ToString();
        return map;
    }

    public string Token(string key, string fallback) => Tokens.TryGetValue(key, out var v) ? v : fallback;

    /// <summary>块模板或条目模板是否存在。</summary>
    public bool Has(string kind) => Blocks.ContainsKey(kind) || _items.ContainsKey(kind);

    /// <summary>
    /// A block template wins over an item template of the same kind. An unknown kind yields an
    /// empty string rather than throwing.
    /// </summary>
    public string For(string kind) => Blocks.TryGetValue(kind, out var t) ? t : _items.TryGetValue(kind, out t) ? t : "";

    public bool HasInline(string kind) => _inline.ContainsKey(kind);

    public string InlineFor(string kind) => _inline.TryGetValue(kind, out var t) ? t : "";
}
