/*
 * Defines the engine's settings as a tree of mutable classes, with EngineOptions as the root
 * holding one instance of each section class. Every property starts at a fixed default, so any
 * value not assigned elsewhere keeps it.
 */
namespace TalneLor.Runtime;

public sealed class EngineOptions
{
    public string OneBackendUrl { get; set; } = "http://one.backend.example";
    public string ActivationToken { get; set; } = string.Empty;
    public string InstanceIdFile { get; set; } = "instance.id";
    /// <summary>
    /// Intervals and timeouts use mixed units: these are in minutes, while the app-hub immediate
    /// interval, local core timeout and command poll interval, and internet probe timeout are in
    /// seconds, as their names show.
    /// </summary>
    public int SyncIntervalMinutes { get; set; } = 5;
    public int SyncPricesIntervalMinutes { get; set; } = 1;
    public int BatchSize { get; set; } = 1000;
    public int SyncDownFullIntervalMinutes { get; set; } = 5;
    public int SyncUpMaxRoundsPerCycle { get; set; } = 2;
    public bool AppHubInventoryImmediateEnabled { get; set; } = true;
    public int AppHubInventoryImmediateIntervalSeconds { get; set; } = 2;
    /// <summary>
    /// Defaults to false, as do ResetCredentials, AllowPrivateUrl and AllowDowngrade, because bool
    /// properties without an initializer take default(bool).
    /// </summary>
    public bool RunOnce { get; set; }
    public bool SyncDownEnabled { get; set; } = true;
    public bool SyncUpEnabled { get; set; } = true;
    /// <summary>
    /// Each section is created by its initializer, so reading a nested setting needs no null check
    /// unless a caller assigns null.
    /// </summary>
    public GestoresOptions Gestores { get; set; } = new();
    public RemoteEngineOptions RemoteEngine { get; set; } = new();
    public CoreLocalOptions CoreLocal { get; set; } = new();
    public UpdaterMaintenanceOptions UpdaterMaintenance { get; set; } = new();
    public DiagnosticsOptions Diagnostics { get; set; } = new();
}

public sealed class GestoresOptions
{
    /// <summary>
    /// Empty strings are the defaults here, for the database credentials, for the remote engine URL
    /// and key, and for the updater directories, so none of them has a value until set.
    /// </summary>
    public string ConnectionXmlPath { get; set; } = string.Empty;
    public string CredentialStorePath { get; set; } = string.Empty;
    public bool ResetCredentials { get; set; }
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 5432;
    public string Database { get; set; } = "gestores";
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public sealed class RemoteEngineOptions
{
    public string Url { get; set; } = string.Empty;
    public bool AllowPrivateUrl { get; set; }
    public string ApiVersion { get; set; } = "v1";
    public string ApiKey { get; set; } = string.Empty;
}

public sealed class CoreLocalOptions
{
    public string Url { get; set; } = "http://localhost:5158";
    public string ServiceName { get; set; } = "GarrobexCore";
    public int TimeoutSeconds { get; set; } = 120;
    public int CommandPollIntervalSeconds { get; set; } = 3;
}

public sealed class UpdaterMaintenanceOptions
{
    public bool Enabled { get; set; } = true;
    public string ManifestUrl { get; set; } = "https://updates.backend.example/engine/v2/manifest.json";
    public string UpdaterServiceName { get; set; } = "GarrobexEngineUpdater";
    public string UpdaterInstallDir { get; set; } = string.Empty;
    public string CacheDir { get; set; } = string.Empty;
    public string BackupDir { get; set; } = string.Empty;
    public int PollIntervalMinutes { get; set; } = 30;
    public bool RequireHttps { get; set; } = true;
    public bool AllowDowngrade { get; set; }
    public string CurrentVersionFile { get; set; } = ".garrobex-runtime-version";
    /// <summary>
    /// The collection expression builds a fresh one-element array for each instance, so editing one
    /// instance's list leaves the others unchanged.
    /// </summary>
    public string[] PreserveFiles { get; set; } = ["appsettings.json"];
}

public sealed class DiagnosticsOptions
{
    public bool InternetProbeEnabled { get; set; } = true;
    public string InternetProbeUrl { get; set; } = "https://www.gstatic.com/generate_204";
    public int InternetProbeTimeoutSeconds { get; set; } = 3;
    public bool MixFiscalValidationEnabled { get; set; } = true;
    public int MixFiscalValidationMinIntervalMinutes { get; set; } = 30;
}
