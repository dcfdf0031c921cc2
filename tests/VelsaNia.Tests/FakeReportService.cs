/*
 * Answers the requests of a RemoteReportClient built on it, in place of the remote report service:
 * the handler records every request, refuses any without the test key or outside the service
 * prefix, and hands out its queued jobs one per claim. Status posts are only collected. A
 * catalogue, a file or a failure each ends a job, and these are kept by job id. Once there are as
 * many ended jobs as queued ones, Finished completes, which is what
 * GestoresDatabase.RunWorkerAsync waits on. A job id that is reported twice overwrites its entry
 * and counts once.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace VelsaNia.Tests;

/// <summary>
/// The test's report service: hands out its jobs in order at claim, keeps what the worker sends
/// back, and completes Finished once each job has ended in a catalogue, a file or a failure.
/// </summary>
public sealed class FakeReportService : HttpMessageHandler
{
    public const string Url = "http://reports.test";
    public const string ApiKey = "test-key";
    private const string Prefix = "/api/v1/gestores/reports/service/";
    private readonly Queue<object> _jobs;
    /// <summary>
    /// The queue is empty by the end, so the number of jobs is kept here from the start to know
    /// when every job has ended.
    /// </summary>
    private readonly int _count;

    public FakeReportService(IEnumerable<object> jobs)
    {
        _jobs = new Queue<object>(jobs);
        _count = _jobs.Count;
    }

    /// <summary>
    /// With RunContinuationsAsynchronously, the test code awaiting Finished does not run inline
    /// inside TrySetResult on the thread that is serving the worker's request.
    /// </summary>
    public TaskCompletionSource Finished { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public List<HttpRequestMessage> Requests { get; } = [];

    public List<JsonElement> Statuses { get; } = [];

    public Dictionary<string, JsonElement> Catalogs { get; } = [];

    public Dictionary<string, (byte[] Pdf, int RowCount)> Files { get; } = [];

    public Dictionary<string, string> Failures { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        var path = request.RequestUri!.AbsolutePath;
        // GetValues throws when the header is absent, and Single throws when it is sent more than
        // once, so a request must carry exactly one X-API-Key.
        if (request.Headers.GetValues("X-API-Key").Single() != ApiKey || !path.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        }

        var route = path[Prefix.Length..];
        if (route == "claim")
        {
            // An empty queue still answers success, but with data null, which the client reads as
            // no job (see ClaimReadsFiltersGivenAsTextAndFillsTheDefaults).
            return JsonResponse(new { success = true, data = _jobs.TryDequeue(out var job) ? job : null });
        }

        // Splits the route at its first slash, for example "g1/catalog/complete" into id "g1" and
        // action "catalog/complete"; a route with no slash throws here.
        var id = route[..route.IndexOf('/')];
        switch (route[(id.Length + 1)..])
        {
            case "status":
                Statuses.Add(await request.Content!.ReadFromJsonAsync<JsonElement>(cancellationToken));
                break;
            case "catalog/complete":
                Catalogs[id] = (await request.Content!.ReadFromJsonAsync<JsonElement>(cancellationToken)).GetProperty("catalog");
                break;
            case "complete":
                // Parts are keyed by their Content-Disposition name with its quotes trimmed, so
                // name="file" is found as file.
                var parts = ((MultipartFormDataContent)request.Content!).ToDictionary(part => part.Headers.ContentDisposition!.Name!.Trim('"'));
                Files[id] = (await parts["file"].ReadAsByteArrayAsync(cancellationToken), int.Parse(await parts["rowCount"].ReadAsStringAsync(cancellationToken)));
                break;
            case "fail":
                Failures[id] = (await request.Content!.ReadFromJsonAsync<JsonElement>(cancellationToken)).GetProperty("error_message").GetString()!;
                break;
        }

        // Status posts never add to this sum. With two jobs, one file and one failure make 2 and
        // complete Finished.
        if (Catalogs.Count + Files.Count + Failures.Count == _count)
        {
            Finished.TrySetResult();
        }

        return JsonResponse(new { success = true });
    }

    public static HttpResponseMessage JsonResponse(object body) => new(HttpStatusCode.OK) { Content = JsonContent.Create(body) };
}
