/*
 * Checks where RemoteReportClient sends its requests and with which headers, depending on the
 * local options and the activation state, and how it turns a claimed JSON job into a job with
 * defaults. The handler records each request's URI and headers for the assertions.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TalneLor.Contracts;
using TalneLor.Runtime;

namespace VelsaNia.Tests;

public sealed class RemoteReportClientTests
{
    [Fact]
    public async Task ConfigureTakesTheActivationsAddressTheLocalVersionAndTheFirstKeyOrRefusesWhenBlank()
    {
        var service = new FakeReportService([]);
        var client = new RemoteReportClient(new HttpClient(service), NullLogger<RemoteReportClient>.Instance);
        var options = new EngineOptions { RemoteEngine = { Url = "http://local.test", ApiVersion = "/v2/", ApiKey = "local-key" } };

        // The activation's url is used with its trailing slash dropped. The local ApiVersion
        // "/v2/" overrides its v9, and since its key is blank the EngineToken is sent as the key.
        Assert.True(client.Configure(options, new EngineActivationState { EngineToken = "token", RemoteEngine = new("http://remote.test/", "v9", " ") }));
        await client.ClaimAsync("12.345.678/0001-90", "worker", CancellationToken.None);
        // An empty activation state falls back to the local url and key.
        Assert.True(client.Configure(options, new EngineActivationState()));
        await client.ClaimAsync("12.345.678/0001-90", "worker", CancellationToken.None);

        Assert.Equal(["http://remote.test/api/v2/gestores/reports/service/claim", "http://local.test/api/v2/gestores/reports/service/claim"],
            service.Requests.Select(request => request.RequestUri!.ToString()));
        Assert.Equal(["token", "local-key"], service.Requests.Select(request => request.Headers.GetValues("X-API-Key").Single()));
        // The tenant header carries the CNPJ's digits only: 12.345.678/0001-90 becomes
        // 12345678000190.
        Assert.All(service.Requests, request => Assert.Equal("12345678000190", request.Headers.GetValues("X-Tenant-ID").Single()));

        // With no key in the options or the activation state, Configure returns false, and the
        // next claim throws instead of using the earlier settings.
        Assert.False(client.Configure(new EngineOptions(), new EngineActivationState { RemoteEngine = new("http://remote.test", "v1", "") }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.ClaimAsync("1", "worker", CancellationToken.None));
    }

    [Fact]
    public async Task ClaimReadsFiltersGivenAsTextAndFillsTheDefaults()
    {
        // The id comes as a number, cod_filial as a string and filters_json as JSON text inside a
        // string. request_kind and format are absent.
        var service = new FakeReportService([new { id = 7, cod_filial = "1", report_code = 101, filters_json = """{"datai":"2026-11-01"}""" }]);
        var client = new RemoteReportClient(new HttpClient(service), NullLogger<RemoteReportClient>.Instance);
        client.Configure(new EngineOptions(), new EngineActivationState { RemoteEngine = new(FakeReportService.Url, "v1", FakeReportService.ApiKey) });

        var job = await client.ClaimAsync("12345678000190", "worker", CancellationToken.None);

        Assert.NotNull(job);
        // The id number 7 becomes "7", the tenant comes from the claim's argument, and the missing
        // kind and format default to generate and pdf.
        Assert.Equal(("7", "12345678000190", "generate", "pdf"), (job.Id, job.TenantCnpj, job.RequestKind, job.Format));
        // A code that is not a JSON number gives null.
        Assert.Null(job.CodFilial);
        Assert.Equal(101, job.ReportCode);
        Assert.Equal("2026-11-01", job.Filters!.Value.GetProperty("datai").GetString());
        // The queue holds a single job, so the second claim gets data null and returns null.
        Assert.Null(await client.ClaimAsync("12345678000190", "worker", CancellationToken.None));
    }
}
