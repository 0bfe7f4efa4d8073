// Stand-in for the project's own web service that ServerClient calls. Licence refuses, every
// token endpoint refuses (no token is ever valid), the shop answers unpaid, the latest version
// comes from version.json.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var orders = new ConcurrentDictionary<string, string>(); // order_no → product id
JsonObject Data(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, name)),
    documentOptions: new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip })!.AsObject();
IResult Fail(int status, string detail) => Results.Json(new { detail }, statusCode: status);
IResult NoToken() => Fail(401, "授权已失效，请重新激活");

app.MapPost("/v1/license/activate", () => Fail(400, "授权码无效"));

app.MapGet("/v1/me", NoToken);
app.MapPost("/v1/card/redeem", NoToken);
app.MapGet("/v1/ai/tasks", NoToken);
app.MapPost("/v1/ai/enhance", NoToken);
app.MapGet("/v1/wx/accounts", NoToken);
app.MapPost("/v1/wx/bind", NoToken);
app.MapDelete("/v1/wx/accounts/{appid}", NoToken);
app.MapPost("/v1/wx/publish", NoToken);
app.MapPost("/v1/wx/draft/delete", NoToken);
app.MapPost("/v1/themes/shared", NoToken);
app.MapGet("/v1/themes/shared", NoToken);
app.MapGet("/v1/themes/shared/{id}", NoToken);
app.MapDelete("/v1/themes/shared/{id}", NoToken);

app.MapGet("/v1/products", () => Results.Json(Data("products.json")));

app.MapPost("/v1/order/create", (JsonObject body, HttpRequest req) =>
{
    var id = body["product"]?.ToString() ?? "";
    var product = Data("products.json")["items"]!.AsArray().FirstOrDefault(p => p?["id"]?.ToString() == id);
    if (product == null) return Fail(404, "商品不存在");
    var orderNo = "SO" + DateTime.Now.ToString("yyyyMMddHHmmss") + Random.Shared.Next(1000, 9999);
    orders[orderNo] = id;
    return Results.Json(new
    {
        order_no = orderNo,
        price = product["price"]?.ToString(),
        subject = product["name"]?.ToString(),
        pay_url = $"{req.Scheme}://{req.Host}/pay/{orderNo}",
    });
});

app.MapGet("/v1/order/status", (string? order_no) =>
    order_no != null && orders.ContainsKey(order_no) ? Results.Json(new { status = "unpaid" }) : Fail(404, "订单不存在"));

app.MapGet("/v1/version/latest", () => Results.Json(Data("version.json")));

app.MapGet("/pay/{orderNo}", (string orderNo) => Results.Content("<!doctype html><meta charset=utf-8><title>支付（替身）</title>" +
    $"<p>这是支付页的替身：订单 {System.Net.WebUtility.HtmlEncode(orderNo)} 不会扣款，也不会变成已支付。</p>", "text/html; charset=utf-8"));

app.Map("/v1/{**rest}", () => Fail(404, "接口不存在"));

app.Run();
