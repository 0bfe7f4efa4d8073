/*
 * Puts one piece of HTML on the Windows clipboard as CF_HTML, whose header carries byte offsets,
 * together with a plain-text copy.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace GzhTypeset;

/// <summary>复制到公众号编辑器：剪贴板里同时放 CF_HTML 和纯文本。</summary>
public static class ClipboardHelper
{
    const string Head = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
    const string Pre = "<html><body><!--StartFragment-->";
    const string Post = "<!--EndFragment--></body></html>";

    /// <summary>CF_HTML：偏移量按 UTF-8 字节数算。</summary>
    public static string BuildCfHtml(string fragment)
    {
        // D10 pads every offset to ten digits, so formatting with zeros already gives the final
        // header length, 105 bytes. Pre then adds 32 bytes, so a fragment of 10 UTF-8 bytes ends
        // at 147 and Post ends at 179.
        var head = string.Format(Head, 0, 0, 0, 0).Length; // 头部全是 ASCII，字符数即字节数
        var startFrag = head + Encoding.UTF8.GetByteCount(Pre);
        var endFrag = startFrag + Encoding.UTF8.GetByteCount(fragment);
        var endHtml = endFrag + Encoding.UTF8.GetByteCount(Post);
        return string.Format(Head, head, endHtml, startFrag, endFrag) + Pre + fragment + Post;
    }

    /// <summary>剪贴板一直被占用时返回 false。</summary>
    public static bool CopyHtml(string html, string text)
    {
        var data = new DataObject();
        data.SetData(DataFormats.Html, BuildCfHtml(html));
        data.SetData(DataFormats.UnicodeText, text);
        // The data stays on the clipboard after the program exits. Opening the clipboard is tried
        // 5 times, 100 ms apart.
        try { Clipboard.SetDataObject(data, true, 5, 100); return true; }
        catch (ExternalException) { return false; }
    }
}
