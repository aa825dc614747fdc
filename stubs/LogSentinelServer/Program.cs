// Stand-in for the LogSentinel API server (the maker's server, which cannot be had here) and for
// the LLM provider's OpenAI-style chat endpoint. Serves the agent's default paths on the address
// given by --urls, keeps its files under --data DIR (default: ./stub-data), expects the agent key
// --api-key (default: dev-agent-key) and the LLM key --llm-key (default: dev-llm-key).
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddRequestDecompression();
var app = builder.Build();
app.UseRequestDecompression();

var dataDir = Path.GetFullPath(app.Configuration["data"] ?? "stub-data");
var apiKey = app.Configuration["api-key"] ?? "dev-agent-key";
var llmKey = app.Configuration["llm-key"] ?? "dev-llm-key";
var sequence = 0;
Directory.CreateDirectory(dataDir);

bool HasKey(HttpRequest request, string key) =>
    string.Equals(request.Headers.Authorization.ToString(), "Bearer " + key, StringComparison.Ordinal);

async Task<string> ReadBodyAsync(HttpRequest request)
{
    using var reader = new StreamReader(request.Body, Encoding.UTF8);
    return await reader.ReadToEndAsync();
}

async Task<string> KeepAsync(HttpRequest request, string endpoint, string? body = null)
{
    body ??= await ReadBodyAsync(request);
    var dir = Path.Combine(dataDir, "received", endpoint);
    Directory.CreateDirectory(dir);
    var name = $"{DateTime.UtcNow:yyyyMMdd_HHmmss_fffffff}_{Interlocked.Increment(ref sequence):D6}";
    await File.WriteAllTextAsync(Path.Combine(dir, name + ".json"), body);
    await File.WriteAllTextAsync(Path.Combine(dir, name + ".query"), request.QueryString.Value ?? "");
    return body;
}

// Every agent endpoint answers 401 to a wrong or missing Bearer key.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/api") && !HasKey(context.Request, apiKey))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    await next();
});

app.MapGet("/api/v1/agent/config", async (HttpRequest request) =>
{
    await KeepAsync(request, "config");
    var path = Path.Combine(dataDir, "config.json");
    return Results.Text(File.Exists(path) ? await File.ReadAllTextAsync(path) : "{}", "application/json");
});

app.MapPost("/api/v2/events/ingest", async (HttpRequest request) =>
{
    var body = await ReadBodyAsync(request);
    string? why;
    try
    {
        var batch = JsonNode.Parse(body) as JsonObject;
        why = batch is null ? "body is not a JSON object"
            : batch["schemaVersion"]?.GetValue<string>() != "2.0" ? "schemaVersion must be \"2.0\""
            : string.IsNullOrWhiteSpace(batch["batchId"]?.GetValue<string>()) ? "batchId is required"
            : batch["events"] is not JsonArray ? "events must be an array"
            : null;
    }
    catch (Exception ex) when (ex is JsonException or InvalidOperationException)
    {
        why = "body is not valid JSON: " + ex.Message;
    }

    if (why is not null)
        return Results.BadRequest(new { error = why });

    await KeepAsync(request, "events-ingest", body);
    return Results.Ok(new { accepted = true });
});

foreach (var (path, endpoint) in new[]
         {
             ("/api/v1/agent/health", "health"),
             ("/api/v1/agent/metrics", "metrics"),
             ("/api/v1/agent/update-status", "update-status"),
             ("/api/v1/unix-reports/ingest", "reports"),
         })
{
    app.MapPost(path, async (HttpRequest request) =>
    {
        await KeepAsync(request, endpoint);
        return Results.Ok(new { ok = true });
    });
}

app.MapGet("/api/v1/agent/installer", () =>
{
    var path = Path.Combine(dataDir, "installer.exe");
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.MapGet("/api/v1/agent/llm-credential", () => Results.Json(new { provider = "deepseek", apiKey = llmKey }));

// The reply describes what arrived: the model, and each section of the user message with its size.
app.MapPost("/chat/completions", async (HttpRequest request) =>
{
    if (!HasKey(request, llmKey))
        return Results.Json(new { error = new { message = "invalid api key" } }, statusCode: StatusCodes.Status401Unauthorized);

    var body = await KeepAsync(request, "chat");
    var chat = JsonNode.Parse(body);
    var lines = new List<string> { $"Модель: {chat?["model"]}." };
    foreach (var message in chat?["messages"]?.AsArray() ?? [])
    {
        var role = message?["role"]?.GetValue<string>() ?? "?";
        var content = message?["content"]?.GetValue<string>() ?? "";
        JsonObject? sections = null;
        try { sections = JsonNode.Parse(content) as JsonObject; }
        catch (JsonException) { }

        lines.Add(sections is null
            ? $"{role}: {content.Length} симв."
            : $"{role}: разделы " + string.Join(", ", sections.Select(s => $"{s.Key} ({s.Value?.ToJsonString().Length ?? 0} симв.)")));
    }

    // A real OpenAI-style chat.completion reply also carries fields such as model, created,
    // finish_reason and usage. This stub returns only id, object and choices, so a client that
    // reads those other fields gets nothing from it.
    return Results.Json(new
    {
        id = "stub-" + Guid.NewGuid().ToString("N"),
        @object = "chat.completion",
        choices = new[] { new { index = 0, message = new { role = "assistant", content = string.Join("\n", lines) } } }
    });
});

app.Run();
