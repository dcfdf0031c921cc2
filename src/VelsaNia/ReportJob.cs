using System.Text.Json;

namespace VelsaNia;

/// <summary>
/// One report request claimed from the remote engine; Filters holds the values chosen by the user.
/// </summary>
public sealed record ReportJob(
    string Id,
    string TenantCnpj,
    string RequestKind,
    int? CodFilial,
    string? StoreCnpj,
    string? ReportId,
    int? ReportCode,
    string? ReportTitle,
    string Format,
    JsonElement? Filters);
