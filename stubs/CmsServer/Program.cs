// CMS サーバー（PHP の /prisanex/...）のスタンドイン。
// 本物の CMS は端末を指揮するサーバーで入手できないため、端末側のプログラムが呼ぶ API だけに
// ループバックで答える。状態はすべて --data DIR のファイル（DESIGN.md「The CMS server stand-in」）。
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var data = Path.GetFullPath(app.Configuration["data"] ?? "cms-data");
Directory.CreateDirectory(Path.Combine(data, "received"));
var gate = new object();

Dictionary<string, string> Devices()
{
    var p = Path.Combine(data, "devices.json");
    return File.Exists(p) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(p)) ?? new() : new();
}

bool Authorized(string? deviceId, string? token) =>
    !string.IsNullOrEmpty(deviceId) && Devices().TryGetValue(deviceId, out var t) && t == token;

void Record(string name, JsonNode body)
{
    lock (gate) File.AppendAllText(Path.Combine(data, "received", name + ".jsonl"), body.ToJsonString() + "\n");
}

IResult Ok(object? extra = null)
{
    var o = extra == null ? new JsonObject() : JsonSerializer.SerializeToNode(extra)!.AsObject();
    o["status"] = "ok";
    return Results.Text(o.ToJsonString(), "application/json");
}

IResult Unauthorized() =>
    Results.Json(new { status = "error", error = "unauthorized" }, statusCode: 401);

async Task<JsonObject> Body(HttpRequest req) =>
    (await JsonNode.ParseAsync(req.Body))?.AsObject() ?? new JsonObject();

string? Str(JsonObject o, string key) => o[key]?.GetValue<string>();

// 受け取って記録するだけの POST
foreach (var path in new[] { "/prisanex/stb_management/stb_status_update.php" })
{
    app.MapPost(path, async (HttpRequest req) =>
    {
        var body = await Body(req);
        if (!Authorized(Str(body, "device_id"), Str(body, "auth_token"))) return Unauthorized();
        Record(Path.GetFileNameWithoutExtension(path), body);
        return Ok();
    });
}

app.Run();
