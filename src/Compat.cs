#if NETFRAMEWORK
using System.Globalization;
using System.IO.Compression;

namespace GzhTypeset;

/// <summary>net48 缺、Polyfill 也没补的几个 .NET 5+ API，行为与新版一致。</summary>
static class Compat
{
    extension(StringSplitOptions)
    {
        /// <summary>net48 的 string.Split 不认识这个值，由下面的 Split 处理。</summary>
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    extension(string s)
    {
        public string[] Split(char separator, StringSplitOptions options) => s.Split(separator, int.MaxValue, options);

        public string[] Split(char separator, int count, StringSplitOptions options)
        {
            var trim = StringSplitOptions.TrimEntries;
            if ((options & trim) == 0) return s.Split(new[] { separator }, count, options);
            var parts = s.Split(new[] { separator }, count, StringSplitOptions.None).Select(p => p.Trim());
            return (options & StringSplitOptions.RemoveEmptyEntries) != 0 ? parts.Where(p => p.Length > 0).ToArray() : parts.ToArray();
        }
    }

    extension(ZipFile)
    {
        public static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, bool overwriteFiles)
        {
            using var zip = ZipFile.OpenRead(sourceArchiveFileName);
            zip.ExtractToDirectory(destinationDirectoryName, overwriteFiles);
        }
    }

    extension(byte)
    {
        public static byte Parse(ReadOnlySpan<char> s, NumberStyles style) => byte.Parse(s.ToString(), style);
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>net48 的目录对话框没有标题栏文字可设，说明文字照样显示在对话框里。</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    extension(Environment)
    {
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }
}

/// <summary>与 byte.Parse(span) 同形，单独一个类以免签名相撞。</summary>
static class CompatUInt16
{
    extension(ushort)
    {
        public static ushort Parse(ReadOnlySpan<char> s, NumberStyles style) => ushort.Parse(s.ToString(), style);
    }
}

/// <summary>.NET 6+ 由模板生成；net48 上的等价初始化。</summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
#endif
