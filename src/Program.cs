/*
 * Builds and runs a generic host that can run as a Windows service, binds two configuration
 * sections to options classes, registers two typed HTTP clients and starts two background workers.
 */
using VelsaNia;
using TalneLor.Gestores;
using TalneLor.Runtime;
using Microsoft.Extensions.Options;

var builder = Host.CreateApplicationBuilder(args);
builder.Logging.AddFilter("System.Net.Http.HttpClient", LogLevel.Warning);
builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);

builder.Services.AddWindowsService(options =>
{
    options.ServiceName = "VelsaNia";
});

builder.Services.Configure<EngineOptions>(builder.Configuration.GetSection("GarrobexEngine"));
// Exposes the bound EngineOptions object directly as a singleton, so every consumer gets the same
// instance and sees any in-place changes made to it.
builder.Services.AddSingleton(sp => sp.GetRequiredService<IOptions<EngineOptions>>().Value);
builder.Services.Configure<GestoresXmlServiceOptions>(builder.Configuration.GetSection("VelsaNia"));
// The credential store relies on Windows DPAPI, so it is added to the container only on Windows;
// elsewhere it is absent.
if (OperatingSystem.IsWindows())
{
    builder.Services.AddSingleton<GestoresCredentialStore>();
}
builder.Services.AddHttpClient<RemoteXmlExportClient>();
builder.Services.AddHttpClient<RemoteReportClient>();
builder.Services.AddHostedService<Worker>();
builder.Services.AddHostedService<ReportWorker>();

var host = builder.Build();
await host.RunAsync();
