/*
 * Talks to a remote report endpoint over HTTP. Configure resolves a base URL and an API key from
 * the activation state and local options. ClaimAsync then fetches the next pending job for a
 * tenant, and the catalog, file, status and fail methods report back on that job by its id. Every
 * request goes through CreateRequest, which adds the key, a digits-only tenant header and a fixed
 * engine header. Configure must succeed first; until it does, each call throws
 * InvalidOperationException, and a later Configure call redirects all following requests.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using TalneLor.Contracts;
using TalneLor.Runtime;

namespace VelsaNia;

public sealed class RemoteReportClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<RemoteReportClient> _logger;
    /// <summary>
    /// Both stay null until Configure succeeds, and a failed Configure sets them back to null, so
    /// an earlier working setup is dropped.
    /// </summary>
    private Uri? _baseAddress;
    private string? _apiKey;

    public RemoteReportClient(HttpClient httpClient, ILogger<RemoteReportClient> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Returns false when the resolved URL or key is blank, so a caller can retry after activation
    /// completes.
    /// </summary>
    public bool Configure(EngineOptions options, EngineActivationState activation)
    {
        var remote = ResolveRemoteOptions(options, activation);
        if (string.IsNullOrWhiteSpace(remote.Url) || string.IsNullOrWhiteSpace(remote.ApiKey))
        {
            _baseAddress = null;
            _apiKey = null;
            _logger.LogWarning("RemoteEngine sem URL ou chave; relatorios Gestores aguardarao ativacao completa.");
            return false;
        }
        // The trailing slash makes relative paths append instead of replacing the last segment;
        // e.g. Url "host/" and ApiVersion "/v1/" give host/api/v1/.
        _baseAddress = new Uri(remote.Url.TrimEnd('/') + "/api/" + remote.ApiVersion.Trim('/') + "/");
        _apiKey = remote.ApiKey;
        return true;
    }

    /// <summary>
    /// Returns null on a non-success status, a false or missing success flag, or null data, but
    /// throws when the job has no id.
    /// </summary>
    public async Task<ReportJob?> ClaimAsync(string tenantCnpj, string workerId, CancellationToken cancellationToken)
    {
        using var response = await SendJsonAsync(HttpMethod.Post, "gestores/reports/service/claim", tenantCnpj, new
        {
            tenant_cnpj = tenantCnpj,
            worker_id = workerId
        }, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("RemoteEngine recusou claim de relatorio: {StatusCode}", response.StatusCode);
            return null;
        }
        var payload = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
        // GetBoolean throws if success is present but is not true or false.
        if (!payload.TryGetProperty("success", out var success) || !success.GetBoolean())
            return null;
        if (!payload.TryGetProperty("data", out var data) || data.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return null;

        // Missing fields fall back: tenant to the caller's CNPJ, request kind to "generate" and
        // format to "pdf"; the other fields stay null.
        return new ReportJob(
            ReadString(data, "id") ?? throw new InvalidOperationException("Pedido de relatorio sem id."),
            ReadString(data, "tenant_cnpj") ?? tenantCnpj,
            ReadString(data, "request_kind") ?? "generate",
            ReadInt(data, "cod_filial"),
            ReadString(data, "store_cnpj"),
            ReadString(data, "report_id"),
            ReadInt(data, "report_code"),
            ReadString(data, "report_title"),
            ReadString(data, "format") ?? "pdf",
            ReadJson(data, "filters_json"));
    }

    public async Task CompleteCatalogAsync(ReportJob request, object catalog, CancellationToken cancellationToken)
    {
        using var response = await SendJsonAsync(HttpMethod.Post, $"gestores/reports/service/{Uri.EscapeDataString(request.Id)}/catalog/complete", request.TenantCnpj, new
        {
            catalog,
            message = "Catalogo de relatorios lido em tempo real no Gestores."
        }, cancellationToken);
        // Unlike ClaimAsync, the catalog, file, status and fail calls throw on a non-success
        // status instead of returning a value.
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Sends the file as multipart field "file" with its row count as text; the stream and form are
    /// disposed only when the method ends, after the send.
    /// </summary>
    public async Task CompleteFileAsync(ReportJob request, string filePath, int rowCount, CancellationToken cancellationToken)
    {
        using var form = new MultipartFormDataContent();
        await using var stream = File.OpenRead(filePath);
        form.Add(new StreamContent(stream), "file", Path.GetFileName(filePath));
        form.Add(new StringContent(rowCount.ToString(CultureInfo.InvariantCulture)), "rowCount");
        using var httpRequest = CreateRequest(HttpMethod.Post, $"gestores/reports/service/{Uri.EscapeDataString(request.Id)}/complete", request.TenantCnpj);
        httpRequest.Content = form;
        using var response = await _httpClient.SendAsync(httpRequest, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// When omitted, the optional branch code and title are sent as JSON nulls.
    /// </summary>
    public async Task UpdateStatusAsync(ReportJob request, string status, string message, CancellationToken cancellationToken,
        int? codFilial = null, string? reportTitle = null)
    {
        using var response = await SendJsonAsync(HttpMethod.Post, $"gestores/reports/service/{Uri.EscapeDataString(request.Id)}/status", request.TenantCnpj, new
        {
            status,
            message,
            cod_filial = codFilial,
            report_title = reportTitle
        }, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task FailAsync(ReportJob request, string errorMessage, CancellationToken cancellationToken)
    {
        using var response = await SendJsonAsync(HttpMethod.Post, $"gestores/reports/service/{Uri.EscapeDataString(request.Id)}/fail", request.TenantCnpj, new
        {
            error_message = errorMessage
        }, cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The caller owns the returned response and must dispose it; the request message is disposed
    /// here once the send completes.
    /// </summary>
    private async Task<HttpResponseMessage> SendJsonAsync(HttpMethod method, string relativePath, string tenantCnpj, object payload, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(method, relativePath, tenantCnpj);
        request.Content = JsonContent.Create(payload);
        return await _httpClient.SendAsync(request, cancellationToken);
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string relativePath, string tenantCnpj)
    {
        if (_baseAddress is null || string.IsNullOrWhiteSpace(_apiKey))
            throw new InvalidOperationException("RemoteEngine report client nao configurado.");
        // Relative paths have no leading slash, so they resolve under the versioned base and not
        // the host root.
        var request = new HttpRequestMessage(method, new Uri(_baseAddress, relativePath));
        request.Headers.Add("X-API-Key", _apiKey);
        // Keeps only the digits, e.g. "12.345/67-8" becomes "12345678".
        request.Headers.Add("X-Tenant-ID", OnlyDigits(tenantCnpj));
        request.Headers.Add("X-Engine-ID", "velsania");
        return request;
    }

    /// <summary>
    /// URL and key prefer activation values over local options, while API version prefers the local
    /// value and defaults to "v1". The key falls back from the activation's remote key to its
    /// engine token, then to the local key.
    /// </summary>
    private static RemoteEngineActivationOptions ResolveRemoteOptions(EngineOptions options, EngineActivationState activation)
    {
        var remote = activation.RemoteEngine;
        var local = options.RemoteEngine;
        return new RemoteEngineActivationOptions(
            FirstNonBlank(remote?.Url, local.Url),
            FirstNonBlank(local.ApiVersion, remote?.ApiVersion, "v1"),
            FirstNonBlank(remote?.ApiKey, activation.EngineToken, local.ApiKey));
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when all are null or
    /// whitespace.
    /// </summary>
    private static string FirstNonBlank(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return string.Empty;
    }

    private static string OnlyDigits(string value) => new(value.Where(char.IsDigit).ToArray());

    /// <summary>
    /// Non-string values come back as their raw text; e.g. a numeric id 42 reads as "42".
    /// </summary>
    private static string? ReadString(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : null;
    }

    private static int? ReadInt(JsonElement element, string name)
    {
        // Only JSON numbers that fit in Int32 are returned; numeric strings and fractions give
        // null.
        return element.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.Number &&
               value.TryGetInt32(out var parsed)
            ? parsed
            : null;
    }

    private static JsonElement? ReadJson(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return null;
        // Filters may arrive as a JSON value or as a string holding JSON; the string is parsed,
        // and invalid JSON inside it throws JsonException.
        if (value.ValueKind == JsonValueKind.String)
        {
            using var parsed = JsonDocument.Parse(value.GetString() ?? "{}");
            // Clone detaches the element from the document, which is disposed when this block
            // ends.
            return parsed.RootElement.Clone();
        }
        return value.Clone();
    }
}
