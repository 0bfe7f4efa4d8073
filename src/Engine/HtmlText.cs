namespace GzhTypeset.Engine;

/// <summary>与 .NET 的 WebUtility.HtmlEncode 一样转义 HTML 语法字符，中文等字符原样保留（Mono 会转成数字实体）。</summary>
static class HtmlText
{
    public static string HtmlEncode(string? s) => (s ?? "")
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
}
