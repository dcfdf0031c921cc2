using TalneLor.Contracts;

namespace TalneLor.Runtime;

/// <summary>
/// The activation state that the engine writes once the tenant is activated; read as JSON.
/// </summary>
public sealed class EngineActivationState
{
    public string TenantCnpj { get; set; } = string.Empty;

    public string EngineToken { get; set; } = string.Empty;

    public RemoteEngineActivationOptions? RemoteEngine { get; set; }
}
