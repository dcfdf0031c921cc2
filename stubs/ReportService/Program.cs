// Stand-in for the remote engine's report service: the routes that RemoteReportClient calls, with
// their X-API-Key and X-Tenant-ID checks, and /requests, where a user places a report request and
// reads back its statuses, error, catalogue and the stored PDF's path. Everything is kept in memory.
using System.Collections.Concurrent;
using System.Text.Json;

// Requests posted to /requests get a sequential id, the status waiting and a creation time. A
// claim, taken under a lock, marks as claimed the oldest waiting request whose CNPJ digits equal
// X-Tenant-ID. The routes that carry an id then set its status to the posted one, to completed or
// to failed. JSON uses snake_case names, so a body field such as filters_json binds to
// FiltersJson.
var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();
var apiKey = app.Configuration["ApiKey"] ?? "stub-report-key";
var filesDir = app.Configuration["FilesDir"] ?? Path.Combine(Path.GetTempPath(), "velsania-report-service");
var requests = new ConcurrentDictionary<string, ReportRequest>();
var nextId = 0;

app.MapPost("/requests", (ReportRequest request) =>
{
    request.Id = Interlocked.Increment(ref nextId).ToString(System.Globalization.CultureInfo.InvariantCulture);
    request.Status = "waiting";
    request.CreatedAt = DateTimeOffset.UtcNow;
    requests[request.Id] = request;
    return Results.Created($"/requests/{request.Id}", request);
});
app.MapGet("/requests/{id}", (string id) => requests.TryGetValue(id, out var request) ? Results.Ok(request) : Results.NotFound());

var service = app.MapGroup("/api/{version}/gestores/reports/service");
service.AddEndpointFilter(async (context, next) =>
{
    var headers = context.HttpContext.Request.Headers;
    if (headers["X-API-Key"] != apiKey || string.IsNullOrEmpty(headers["X-Tenant-ID"]))
    {
        return Results.Unauthorized();
    }

    // A request of another tenant is not found.
    return context.HttpContext.GetRouteValue("id") is string id
        && (!requests.TryGetValue(id, out var request) || Digits(request.TenantCnpj) != headers["X-Tenant-ID"])
        ? Results.NotFound()
        : await next(context);
});
service.MapPost("/claim", (HttpRequest http) =>
{
    lock (requests)
    {
        var request = requests.Values
            .Where(candidate => candidate.Status == "waiting" && Digits(candidate.TenantCnpj) == http.Headers["X-Tenant-ID"])
            .OrderBy(candidate => candidate.CreatedAt)
            .FirstOrDefault();
        if (request is not null)
        {
            request.Status = "claimed";
        }

        return Results.Ok(new { success = true, data = request });
    }
});
service.MapPost("/{id}/status", (string id, JsonElement body) =>
{
    var request = requests[id];
    request.Status = body.GetProperty("status").GetString() ?? "";
    request.Statuses.Add(body);
    return Results.Ok(new { success = true });
});
service.MapPost("/{id}/catalog/complete", (string id, JsonElement body) =>
{
    var request = requests[id];
    request.Catalog = body.GetProperty("catalog");
    request.Status = "completed";
    return Results.Ok(new { success = true });
});
service.MapPost("/{id}/complete", async (string id, HttpRequest http) =>
{
    var request = requests[id];
    var form = await http.ReadFormAsync();
    var file = form.Files["file"] ?? throw new InvalidOperationException("Pedido concluido sem arquivo.");
    Directory.CreateDirectory(filesDir);
    request.FilePath = Path.Combine(filesDir, $"request-{id}.pdf");
    await using (var stream = File.Create(request.FilePath))
    {
        await file.CopyToAsync(stream);
    }

    request.RowCount = int.Parse(form["rowCount"].ToString(), System.Globalization.CultureInfo.InvariantCulture);
    request.Status = "completed";
    return Results.Ok(new { success = true });
}).DisableAntiforgery();
service.MapPost("/{id}/fail", (string id, JsonElement body) =>
{
    var request = requests[id];
    request.Error = body.GetProperty("error_message").GetString();
    request.Status = "failed";
    return Results.Ok(new { success = true });
});

app.Run();

static string Digits(string? value) => new((value ?? "").Where(char.IsDigit).ToArray());

sealed class ReportRequest
{
    public string Id { get; set; } = "";
    public string? TenantCnpj { get; set; }
    public string? RequestKind { get; set; }
    public int? CodFilial { get; set; }
    public string? StoreCnpj { get; set; }
    public string? ReportId { get; set; }
    public int? ReportCode { get; set; }
    public string? ReportTitle { get; set; }
    public string? Format { get; set; }
    public JsonElement? FiltersJson { get; set; }
    public string Status { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public List<JsonElement> Statuses { get; } = [];
    public string? Error { get; set; }
    public JsonElement? Catalog { get; set; }
    public string? FilePath { get; set; }
    public int? RowCount { get; set; }
}
