/*
 * Keeps the licence state: a per-user machine id hashed from machine name, user name and OS
 * platform, plus plan, token and balance fields loaded from license.json or taken from server
 * replies. A state read from disk starts with Verified false, so it counts as Pro only after
 * RefreshAsync or ActivateAsync gets a server answer. Both of those then rewrite the file through
 * Save.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GzhTypeset.Core;

/// <summary>授权状态。只有服务器的应答能把它变成 Pro。</summary>
public sealed class LicenseState
{
    public string Plan { get; set; } = "free";
    /// <summary>本次运行里服务器答过。存盘的状态本身不算数，改文件成不了 Pro。</summary>
    public bool Verified { get; set; }
    /// <summary>
    /// Token expiry is not part of this test; TokenExpired reports it separately.
    /// </summary>
    public bool IsPro => Verified && Plan != "free" && !string.IsNullOrEmpty(Token);
    public string MaskedCode { get; set; } = "";
    public long Balance { get; set; }
    public int MaxAccounts { get; set; }
    public string? Token { get; set; }
    public DateTime TokenExpires { get; set; }
    /// <summary>
    /// The default DateTime value counts as expired.
    /// </summary>
    public bool TokenExpired => TokenExpires < DateTime.UtcNow;
}

/// <summary>激活结果。</summary>
public sealed record Activation(string Plan, int MaxAccounts, long Balance, long GiftTokens);

/// <summary>授权：本机设备码 + 服务器签发的订阅状态，存在工作区 license.json。</summary>
public static class License
{
    public const string FreeTheme = "moyu-green";

    private static string FilePath => Path.Combine(Workspace.Dir, "license.json");

    public static string MachineId { get; private set; } = "";
    public static LicenseState State { get; private set; } = new();

    public static bool Pro => State.IsPro;
    public static string Label => State.IsPro ? "专业版" : "免费版";
    public static string PlanCode => State.Plan;

    /// <summary>免费版只能用 moyu-green；Pro 全部主题。</summary>
    public static bool Allows(string themeId) => Pro || themeId == FreeTheme;

    public static void Initialize()
    {
        // 机器名 + 用户名的散列：同一台机器同一个用户始终一样
        var raw = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.OSVersion.Platform;
        using var sha = SHA256.Create();
        // The first 8 bytes of the SHA-256 hash give 16 hex digits.
        var hex = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)).Take(8).Select(b => b.ToString("X2")));
        // The 16 digits are split into four groups of four and joined by dashes, as in
        // ABCD-EF01-2345-6789.
        MachineId = string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
        State = new LicenseState();
        if (!File.Exists(FilePath)) return;
        // A file that is not valid JSON throws out of Initialize. A JSON null leaves the fresh
        // free state.
        var json = JsonNode.Parse(File.ReadAllText(FilePath))?.AsObject();
        if (json != null) Apply(State, json);
    }

    public static async Task<Activation> ActivateAsync(string code)
    {
        var r = await new ServerClient().ActivateAsync(code, MachineId);
        // Reached only after the server call succeeds. A refusal throws out of this method before
        // State or the file change.
        var s = new LicenseState { MaskedCode = Mask(code), Verified = true };
        Apply(s, r);
        State = s;
        Save();
        // gift_tokens is read straight from the reply and is not kept in the state.
        return new Activation(s.Plan, s.MaxAccounts, s.Balance, r["gift_tokens"]?.GetValue<long>() ?? 0);
    }

    /// <summary>用 token 向服务器拉最新状态；服务器答了返回 true。</summary>
    public static async Task<bool> RefreshAsync()
    {
        // Without a token there is nothing to ask the server, so a state loaded from disk stays
        // unverified.
        if (string.IsNullOrEmpty(State.Token)) return false;
        try
        {
            // Apply overwrites only the fields present in the reply. Only ServerException is
            // caught below; any other exception leaves this method.
            Apply(State, await new ServerClient().MeAsync(State.Token!));
            State.Verified = true;
            Save();
            return true;
        }
        catch (ServerException ex)
        {
            AppLog.Write("授权刷新失败：" + ex.Message);
            return false;
        }
    }

    public static void SignOut()
    {
        State = new LicenseState();
        // Deleting the file keeps a later Initialize from reading the old plan and token back. A
        // failed delete is ignored.
        try { File.Delete(FilePath); } catch { }
    }

    public static void ApplyBalance(long balance)
    {
        State.Balance = balance;
        Save();
    }

    /// <summary>
    /// Copies only keys that are present and hold a plain value, so a reply without balance keeps
    /// the old balance.
    /// </summary>
    private static void Apply(LicenseState s, JsonObject j)
    {
        if (j["plan"] is JsonValue plan) s.Plan = plan.GetValue<string>();
        if (j["token"] is JsonValue token) s.Token = token.GetValue<string>();
        if (j["balance"] is JsonValue bal) s.Balance = bal.GetValue<long>();
        if (j["max_accounts"] is JsonValue max) s.MaxAccounts = max.GetValue<int>();
        // Converted to UTC so that TokenExpired can compare it with UtcNow.
        if (j["token_expires"] is JsonValue exp) s.TokenExpires = DateTime.Parse(exp.GetValue<string>()).ToUniversalTime();
        if (j["masked_code"] is JsonValue code) s.MaskedCode = code.GetValue<string>();
    }

    private static void Save()
    {
        var s = State;
        // Verified is not written, so a reloaded file always starts unverified.
        var json = new JsonObject
        {
            ["plan"] = s.Plan, ["token"] = s.Token, ["balance"] = s.Balance, ["max_accounts"] = s.MaxAccounts,
            ["token_expires"] = s.TokenExpires.ToString("o"), ["masked_code"] = s.MaskedCode,
        };
        // A failed write is only logged; the in-memory state has already changed.
        try
        {
            Directory.CreateDirectory(Workspace.Dir);
            File.WriteAllText(FilePath, json.ToJsonString());
        }
        catch (Exception ex) { AppLog.Write("授权保存失败：" + ex.Message); }
    }

    /// <summary>
    /// Codes of up to 8 characters are starred out completely. Longer ones keep 4 characters at
    /// each end, so ABCD1234WXYZ becomes ABCD****WXYZ.
    /// </summary>
    private static string Mask(string code) => code.Length <= 8 ? new string('*', code.Length) : code[..4] + new string('*', code.Length - 8) + code[^4..];
}
