/*
 * Calls the server's JSON HTTP API, where each public method maps to one endpoint and builds a
 * GET, POST or DELETE request on BaseUrl. A Bearer header is added when a non-empty token is
 * passed; the DELETE methods always attach the given token. Every request goes through SendAsync
 * on a single static HttpClient with a 12-second timeout and a JSON Accept header. SendAsync turns
 * network failures, timeouts and non-success status codes into ServerException with a short
 * message for display, and returns the response body as a JsonObject otherwise. Callers get raw
 * JsonObject results and read fields from them themselves.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace GzhTypeset.Core;

/// <summary>卡密服务端客户端；默认指向生产环境。</summary>
public sealed class ServerClient
{
    /// <summary>
    /// Fallback base address used when neither a constructor argument nor the GZH_API_BASE
    /// environment variable is given.
    /// </summary>
    public const string DefaultBase = "https://api.typeset.example";

    /// <summary>
    /// Shared by all instances, so the timeout and Accept header apply everywhere; tokens are set
    /// per request message, never on the shared default headers, so calls with different tokens
    /// don't interfere.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(12),
        DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
    };

    public string BaseUrl { get; }

    public ServerClient(string? baseUrl = null)
    {
        // Precedence is the argument, then the environment variable, then DefaultBase; trailing
        // slashes are trimmed so a base ending in "/" plus "/v1/me" still yields one slash between
        // them.
        BaseUrl = (baseUrl
                   ?? Environment.GetEnvironmentVariable("GZH_API_BASE")
                   ?? DefaultBase).TrimEnd('/');
    }

    /// <summary>POST /v1/license/activate —— 激活/续期卡密。</summary>
    public async Task<JsonObject> ActivateAsync(string code, string machineId, CancellationToken ct = default)
        => await PostAsync("/v1/license/activate",
            new JsonObject { ["code"] = code, ["machine_id"] = machineId }, null, ct);

    /// <summary>GET /v1/me —— 当前订阅状态。</summary>
    public async Task<JsonObject> MeAsync(string token, CancellationToken ct = default)
        => await GetAsync("/v1/me", token, ct);

    /// <summary>POST /v1/card/redeem —— 兑换普通卡密。</summary>
    public async Task<JsonObject> RedeemCardAsync(string cardKey, string token, CancellationToken ct = default)
        => await PostAsync("/v1/card/redeem",
            new JsonObject { ["card_key"] = cardKey }, token, ct);

    /// <summary>GET /v1/products —— 可购买商品列表。</summary>
    public async Task<JsonObject> ProductsAsync(CancellationToken ct = default)
        => await GetAsync("/v1/products", null, ct);

    /// <summary>POST /v1/order/create —— 创建订单。</summary>
    public async Task<JsonObject> CreateOrderAsync(string product, string machineId, CancellationToken ct = default)
        => await PostAsync("/v1/order/create",
            new JsonObject { ["product"] = product, ["machine_id"] = machineId }, null, ct);

    /// <summary>GET /v1/order/status —— 查询订单。</summary>
    public async Task<JsonObject> OrderStatusAsync(string orderNo, string machineId, CancellationToken ct = default)
        => await GetAsync($"/v1/order/status?order_no={Uri.EscapeDataString(orderNo)}&machine_id={Uri.EscapeDataString(machineId)}",
            null, ct);

    /// <summary>GET /v1/version/latest —— 最新版本信息（不需要激活）。</summary>
    public async Task<JsonObject> LatestVersionAsync(CancellationToken ct = default)
        => await GetAsync("/v1/version/latest", null, ct);

    /// <summary>GET /v1/ai/tasks —— 可用的 AI 任务列表。</summary>
    public async Task<JsonObject> AiTasksAsync(CancellationToken ct = default)
        => await GetAsync("/v1/ai/tasks", null, ct);

    /// <summary>POST /v1/ai/enhance —— 让 AI 处理一篇文章。</summary>
    public async Task<JsonObject> AiEnhanceAsync(string task, string markdown, string topic, string tone, string token, CancellationToken ct = default)
    {
        // task and markdown are always sent; topic and tone are left out of the body entirely when
        // null or empty.
        var body = new JsonObject { ["task"] = task, ["markdown"] = markdown };
        if (!string.IsNullOrEmpty(topic)) body["topic"] = topic;
        if (!string.IsNullOrEmpty(tone)) body["tone"] = tone;
        return await PostAsync("/v1/ai/enhance", body, token, ct);
    }

    /// <summary>GET /v1/wx/accounts —— 已绑定的公众号列表。</summary>
    public async Task<JsonObject> WxAccountsAsync(string token, CancellationToken ct = default)
        => await GetAsync("/v1/wx/accounts", token, ct);

    /// <summary>POST /v1/wx/bind —— 绑定公众号。</summary>
    public async Task<JsonObject> WxBindAsync(string appid, string secret, string? alias, string token, bool force = false, CancellationToken ct = default)
        => await PostAsync("/v1/wx/bind", new JsonObject
        {
            ["appid"] = appid, ["secret"] = secret, ["alias"] = alias, ["force"] = force,
        }, token, ct);

    /// <summary>DELETE /v1/wx/accounts/{appid} —— 解除绑定。</summary>
    public async Task<JsonObject> WxUnbindAsync(string appid, string token, CancellationToken ct = default)
    {
        // Built by hand because GetAsync and PostAsync only issue GET and POST; escaping the appid
        // keeps characters like '/' inside one path segment.
        using var req = new HttpRequestMessage(HttpMethod.Delete, BaseUrl + "/v1/wx/accounts/" + Uri.EscapeDataString(appid));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await SendAsync(req, ct);
    }

    /// <summary>POST /v1/wx/publish —— 推送到草稿箱。</summary>
    public async Task<JsonObject> WxPublishAsync(string appid, string title, string html, string author,
        string digest, string? coverUrl, string token, CancellationToken ct = default)
        => await PostAsync("/v1/wx/publish", new JsonObject
        {
            ["appid"] = appid, ["title"] = title, ["html"] = html,
            ["author"] = author, ["digest"] = digest, ["cover_url"] = coverUrl,
        }, token, ct);

    /// <summary>POST /v1/wx/draft/delete —— 删除远端草稿。</summary>
    public async Task<JsonObject> WxDraftDeleteAsync(string appid, string mediaId, string token, CancellationToken ct = default)
        => await PostAsync("/v1/wx/draft/delete", new JsonObject
        {
            ["appid"] = appid, ["media_id"] = mediaId,
        }, token, ct);

    /// <summary>POST /v1/themes/shared —— 上传主题包（dataBase64 是 .gzhtheme 的 base64）。</summary>
    public async Task<JsonObject> ThemeShareAsync(string name, string themeId, bool isPublic, string dataBase64,
        string token, CancellationToken ct = default)
        => await PostAsync("/v1/themes/shared", new JsonObject
        {
            ["name"] = name, ["theme_id"] = themeId, ["public"] = isPublic, ["data"] = dataBase64,
        }, token, ct);

    /// <summary>GET /v1/themes/shared —— 共享主题列表。</summary>
    public async Task<JsonObject> ThemeSharedAsync(string token, CancellationToken ct = default)
        => await GetAsync("/v1/themes/shared", token, ct);

    /// <summary>GET /v1/themes/shared/{id} —— 取单个主题包数据。</summary>
    public async Task<JsonObject> ThemeFetchAsync(string id, string token, CancellationToken ct = default)
        => await GetAsync("/v1/themes/shared/" + Uri.EscapeDataString(id), token, ct);

    /// <summary>DELETE /v1/themes/shared/{id} —— 取消共享。</summary>
    public async Task<JsonObject> ThemeUnshareAsync(string id, string token, CancellationToken ct = default)
    {
        // Same shape as WxUnbindAsync, with the theme id escaped into a single path segment.
        using var req = new HttpRequestMessage(HttpMethod.Delete, BaseUrl + "/v1/themes/shared/" + Uri.EscapeDataString(id));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await SendAsync(req, ct);
    }

    // ── internal ──

    private async Task<JsonObject> GetAsync(string path, string? token, CancellationToken ct)
    {
        // Query strings come already escaped inside path from callers such as OrderStatusAsync.
        using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path);
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await SendAsync(req, ct);
    }

    private async Task<JsonObject> PostAsync(string path, JsonObject body, string? token, CancellationToken ct)
    {
        // The body is serialized once here and sent as UTF-8 with an application/json content
        // type.
        using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await SendAsync(req, ct);
    }

    private static async Task<JsonObject> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        HttpResponseMessage resp;
        // TaskCanceledException covers both the 12-second HttpClient timeout and cancellation
        // through ct; both become the timeout message.
        try { resp = await Http.SendAsync(req, ct); }
        catch (TaskCanceledException) { throw new ServerException("网络超时，检查一下网络连接"); }
        catch (HttpRequestException e) { throw new ServerException("连不上服务器：" + e.Message); }

        // The response is disposed after its body is read, on both the error and the success path.
        using (resp)
        {
            // The body is read before the status check so error responses can supply their own
            // message.
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                // Starts as the raw body; a non-JSON body makes the parse below throw, which is
                // swallowed, leaving this raw text.
                var msg = text;
                try
                {
                    var node = JsonNode.Parse(text);
                    // 标准：{"detail": "..."}
                    if (node?["detail"] is JsonValue dv && dv.TryGetValue<string>(out var dt))
                        msg = dt;
                    // FastAPI 422 校验错误：detail 是对象数组，每条有 loc/msg
                    else if (node?["detail"] is JsonArray arr && arr.Count > 0)
                    {
                        // Only the first validation error is used. Example: detail
                        // [{"loc":["body","code"],"msg":"field required"}] gives
                        // "请求参数有误（code），请更新到最新版本后重试：field required".
                        var first = arr[0];
                        var m = first?["msg"]?.GetValue<string>();
                        // 取 loc 最后一项当字段名
                        string loc = "";
                        if (first?["loc"] is JsonArray la && la.Count > 0)
                            loc = la[la.Count - 1]?.ToString() ?? "";
                        msg = "请求参数有误" + (string.IsNullOrEmpty(loc) ? "" : "（" + loc + "）")
                            + "，请更新到最新版本后重试";
                        if (!string.IsNullOrEmpty(m)) msg += "：" + m;
                    }
                }
                catch { }
                // 避免把整段后端 traceback 直接打到界面上
                msg = (msg ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                // Line breaks are flattened first, then anything past 200 characters is cut; a
                // 500-character body keeps its first 200 plus "…".
                if (msg.Length > 200) msg = msg.Substring(0, 200) + "…";
                // An empty or whitespace body falls back to the status code, e.g. "服务端返回 502".
                throw new ServerException(string.IsNullOrWhiteSpace(msg) ? $"服务端返回 {(int)resp.StatusCode}" : msg);
            }
            try
            {
                // A body of JSON null yields an empty object; an empty or malformed body throws
                // JsonException and becomes the message below.
                return JsonNode.Parse(text)?.AsObject() ?? new JsonObject();
            }
            catch (System.Text.Json.JsonException)
            {
                throw new ServerException("服务端返回了无法解析的内容");
            }
        }
    }
}

/// <summary>
/// Carries a message already shaped for display, as built in SendAsync.
/// </summary>
public sealed class ServerException : Exception
{
    public ServerException(string message) : base(message) { }
}
