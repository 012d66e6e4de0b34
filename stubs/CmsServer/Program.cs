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

JsonObject? ReadJson(string path) => File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() : null;

string JobsDir() => Path.Combine(data, "jobs");

// この端末宛てのジョブ（job_id 昇順）
List<(int Id, JsonObject Job)> JobsOf(string deviceId) =>
    (Directory.Exists(JobsDir()) ? Directory.GetFiles(JobsDir(), "*.json") : Array.Empty<string>())
        .Select(f => (Id: int.TryParse(Path.GetFileNameWithoutExtension(f), out var n) ? n : 0, Job: ReadJson(f)!))
        .Where(j => j.Id > 0 && j.Job != null && Str(j.Job, "device_id") == deviceId)
        .OrderBy(j => j.Id).ToList();

HashSet<int> CompletedJobs(string deviceId)
{
    var p = Path.Combine(data, "received", "deploy_progress_notify.jsonl");
    if (!File.Exists(p)) return new();
    return File.ReadAllLines(p).Select(l => JsonNode.Parse(l)!.AsObject())
        .Where(o => Str(o, "device_id") == deviceId && Str(o, "status") == "completed")
        .Select(o => o["job_id"]!.GetValue<int>()).ToHashSet();
}

// 登録: 会社認証キーが company_keys.txt にあれば端末を登録し、新しいトークンを渡す
app.MapPost("/prisanex/device_api/approve.php", async (HttpRequest req) =>
{
    var body = await Body(req);
    var keysPath = Path.Combine(data, "company_keys.txt");
    var keys = File.Exists(keysPath) ? File.ReadAllLines(keysPath).Select(k => k.Trim()).Where(k => k != "").ToHashSet() : new();
    if (!keys.Contains(Str(body, "company_auth_key") ?? ""))
        return Results.Json(new { status = "error", error = "invalid_company_auth_key" }, statusCode: 403);
    var deviceId = Str(body, "device_id");
    if (string.IsNullOrWhiteSpace(deviceId)) deviceId = "dev-" + Guid.NewGuid().ToString("N")[..8];
    var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    lock (gate)
    {
        var devices = Devices();
        devices[deviceId] = token;
        File.WriteAllText(Path.Combine(data, "devices.json"), JsonSerializer.Serialize(devices));
    }
    Record("approve", body);
    return Ok(new { device_id = deviceId, auth_token = token });
});

app.MapGet("/prisanex/device_api/deploy_jobs_list.php", (string? device_id, string? auth_token) =>
{
    if (!Authorized(device_id, auth_token)) return Unauthorized();
    var done = CompletedJobs(device_id!);
    return Ok(new { jobs = JobsOf(device_id!).Where(j => !done.Contains(j.Id)).Select(j => new { job_id = j.Id }) });
});

app.MapGet("/prisanex/device_api/deploy_job_detail.php", (int job_id, string? device_id, string? auth_token) =>
{
    if (!Authorized(device_id, auth_token)) return Unauthorized();
    var job = JobsOf(device_id!).FirstOrDefault(j => j.Id == job_id).Job;
    if (job == null) return Results.Json(new { status = "error", error = "job_not_found" }, statusCode: 404);
    foreach (var m in job["media_files"]?.AsArray() ?? new JsonArray())
    {
        var name = Path.GetFileName(Str(m!.AsObject(), "file_name") ?? "");
        m["download_url"] = "/prisanex/media/" + Uri.EscapeDataString(name);
        var file = new FileInfo(Path.Combine(data, "media", name));
        if (file.Exists) m["file_size"] = file.Length;
    }
    return Ok(job);
});

app.MapGet("/prisanex/media/{name}", (string name) =>
{
    var path = Path.Combine(data, "media", Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.MapPost("/prisanex/device_api/deploy_progress_notify.php", async (HttpRequest req) =>
{
    var body = await Body(req);
    var deviceId = Str(body, "device_id");
    if (!Authorized(deviceId, Str(body, "auth_token"))) return Unauthorized();
    Record("deploy_progress_notify", body);
    var jobId = body["job_id"]?.GetValue<int>() ?? 0;
    return Ok(new { superseded = JobsOf(deviceId!).Any(j => j.Id > jobId) });
});

// 遠隔操作: commands/<device_id>/<command_id>.json を渡し、渡したものは done/ へ移す
app.MapGet("/prisanex/device_api/screen_commands.php", (string? device_id, string? auth_token) =>
{
    if (!Authorized(device_id, auth_token)) return Unauthorized();
    var dir = Path.Combine(data, "commands", Path.GetFileName(device_id!));
    var commands = new JsonArray();
    lock (gate)
    {
        var files = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.json") : Array.Empty<string>();
        foreach (var f in files.OrderBy(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out var n) ? n : 0))
        {
            var cmd = ReadJson(f) ?? new JsonObject();
            cmd["command_id"] ??= int.TryParse(Path.GetFileNameWithoutExtension(f), out var id) ? id : 0;
            commands.Add(cmd);
            Directory.CreateDirectory(Path.Combine(dir, "done"));
            File.Move(f, Path.Combine(dir, "done", Path.GetFileName(f)), true);
        }
    }
    return Ok(new { commands });
});

// ログ送信: gzip + Base64 のファイル群を received/logs/<device_id>/<UTC 時刻>/ へ展開する
app.MapPost("/prisanex/device_api/device_log_upload.php", async (HttpRequest req) =>
{
    var body = await Body(req);
    var deviceId = Str(body, "device_id");
    if (!Authorized(deviceId, Str(body, "company_auth_key"))) return Unauthorized();
    var dir = Path.Combine(data, "received", "logs", Path.GetFileName(deviceId!), DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'"));
    using (var gz = new System.IO.Compression.GZipStream(new MemoryStream(Convert.FromBase64String(Str(body, "logs_b64") ?? "")),
               System.IO.Compression.CompressionMode.Decompress))
    {
        var files = JsonNode.Parse(gz)?["files"]?.AsObject() ?? new JsonObject();
        foreach (var (name, content) in files)
        {
            var path = Path.Combine(dir, name.Replace("..", "_"));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, content?.GetValue<string>() ?? "");
        }
    }
    body.Remove("logs_b64");
    body["unpacked_to"] = dir;
    Record("device_log_upload", body);
    return Ok();
});

// 受け取って記録するだけの POST
foreach (var path in new[]
         {
             "/prisanex/stb_management/stb_status_update.php", "/prisanex/device_api/plan_pull_request.php",
             "/prisanex/device_api/screen_alerts_resolve.php", "/prisanex/device_api/screen_command_result.php",
             "/prisanex/device_api/heartbeat.php",
         })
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
