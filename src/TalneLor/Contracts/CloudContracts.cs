namespace TalneLor.Contracts;

/// <summary>
/// Sent to the back office to activate this instance; InstanceId and MachineId may be null.
/// </summary>
public sealed record ActivationRequest(
    string ActivationToken,
    IReadOnlyList<string> Cnpjs,
    string EngineVersion,
    string? InstanceId,
    string? MachineId);

/// <summary>
/// Data is expected when Success is true; Error carries the reason otherwise.
/// </summary>
public sealed record ActivationResponse(
    bool Success,
    ActivationData? Data,
    string? Error);

public sealed record ActivationRefreshResponse(
    bool Success,
    ActivationRefreshData? Data,
    string? Error);

public sealed record ActivationData(
    int StoreId,
    string TenantCnpj,
    IReadOnlyList<string> TenantCnpjs,
    string EngineToken,
    string OneBackendUrl,
    SyncOptions Sync,
    RemoteEngineActivationOptions? RemoteEngine);

/// <summary>
/// Same as ActivationData but without EngineToken, so a refresh leaves the held token in place.
/// </summary>
public sealed record ActivationRefreshData(
    int StoreId,
    string TenantCnpj,
    IReadOnlyList<string> TenantCnpjs,
    string OneBackendUrl,
    SyncOptions Sync,
    RemoteEngineActivationOptions? RemoteEngine);

/// <summary>
/// Sync settings handed out at activation; nothing in this service reads a member.
/// </summary>
public sealed record SyncOptions;

/// <summary>
/// The remote engine that serves this tenant; any value may be blank when activation left it unset.
/// </summary>
public sealed record RemoteEngineActivationOptions(string Url, string ApiVersion, string ApiKey);
