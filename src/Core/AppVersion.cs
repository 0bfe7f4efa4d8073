/*
 * Holds the application's current version number as a compile-time constant.
 */
namespace GzhTypeset.Core;

/// <summary>当前版本号。</summary>
public static class AppVersion
{
    public const string Current = "0.9.16";
}
