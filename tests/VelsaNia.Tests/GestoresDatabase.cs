/*
 * The constructor recreates a database of its own through the maintenance database gestores, runs
 * schema.sql and then sample-data.sql in it, and writes a conexao.xml and an activation.json into
 * a temp directory. RunWorkerAsync connects a FakeReportService to a RemoteReportClient and a
 * ReportWorker using those files, and returns once every job has ended. PdfText pulls each shown
 * string out of a PDF: a three-digit octal escape becomes one Windows-1252 character (\351 gives
 * é), and any other escape keeps the character after the backslash. Dispose removes the temp
 * directory only; the database stays until the next run drops it.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Npgsql;
using TalneLor.Runtime;
using VelsaNia;

namespace VelsaNia.Tests;

/// <summary>
/// A database of its own on the stand-in Gestores server (stubs/gestores/start-db.sh), loaded with
/// the stand-in's schema and sample rows, and the conexao.xml and activation state that point the
/// worker at it and at the test's report service.
/// </summary>
public sealed class GestoresDatabase : IDisposable
{
    private const string Database = "velsania_tests";
    /// <summary>
    /// The GESTORES_PORT environment variable overrides 55432 for both the direct connections and
    /// the conexao.xml.
    /// </summary>
    private static readonly string Port = Environment.GetEnvironmentVariable("GESTORES_PORT") ?? "55432";
    private readonly string _directory = Directory.CreateTempSubdirectory("velsania-tests-").FullName;

    public GestoresDatabase()
    {
        var stubs = Path.Combine(RepositoryRoot(), "stubs", "gestores");
        using (var connection = Open("gestores"))
        {
            // The database is dropped while connected to gestores, because PostgreSQL cannot drop
            // the database a connection is using. WITH (FORCE) ends any sessions left open by an
            // earlier run.
            Execute(connection, $"drop database if exists {Database} with (force)");
            Execute(connection, $"create database {Database}");
        }

        using (var connection = Open(Database))
        {
            // Each file is sent as a single command text, so the schema must exist before the
            // sample rows are loaded.
            Execute(connection, File.ReadAllText(Path.Combine(stubs, "schema.sql")));
            Execute(connection, File.ReadAllText(Path.Combine(stubs, "sample-data.sql")));
        }

        ConnectionXmlPath = Path.Combine(_directory, "conexao.xml");
        // The server is written as host:port, the form that ApplyTo splits into Host and Port.
        File.WriteAllText(ConnectionXmlPath, $"""<DATAPACKET><ROWDATA><ROW NOM_SVR="127.0.0.1:{Port}" NOM_DB="{Database}" FLG_DEF="S"/></ROWDATA></DATAPACKET>""");
        ActivationStatePath = Path.Combine(_directory, "activation.json");
        // The remote engine's url and key are those of FakeReportService, so the worker's requests
        // pass its checks. The punctuated CNPJ reaches the service as digits only.
        File.WriteAllText(ActivationStatePath, JsonSerializer.Serialize(new
        {
            tenantCnpj = "12.345.678/0001-90",
            remoteEngine = new { url = FakeReportService.Url, apiVersion = "v1", apiKey = FakeReportService.ApiKey }
        }));
    }

    public string ConnectionXmlPath { get; }

    public string ActivationStatePath { get; }

    /// <summary>
    /// Runs ReportWorker, as the host does, until the test's report service has answered every job.
    /// </summary>
    public async Task<FakeReportService> RunWorkerAsync(params object[] jobs)
    {
        // A new handler is created for each call, so recorded results never carry over between
        // tests.
        var service = new FakeReportService(jobs);
        var client = new RemoteReportClient(new HttpClient(service), NullLogger<RemoteReportClient>.Instance);
        var engine = new EngineOptions();
        engine.Gestores.ConnectionXmlPath = ConnectionXmlPath;
        engine.Gestores.Username = "gestores";
        engine.Gestores.Password = "gestores";
        var settings = new GestoresXmlServiceOptions
        {
            ActivationStatePath = ActivationStatePath,
            WorkDir = _directory,
            PollIntervalSeconds = 0,
            EmptyPollIntervalSeconds = 0
        };
        using var worker = new ReportWorker(NullLogger<ReportWorker>.Instance, engine, Options.Create(settings), client);
        await worker.StartAsync(CancellationToken.None);
        // If some job never ends, WaitAsync throws TimeoutException after 60 seconds and StopAsync
        // is skipped; the using still disposes the worker.
        await service.Finished.Task.WaitAsync(TimeSpan.FromSeconds(60));
        await worker.StopAsync(CancellationToken.None);
        return service;
    }

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    /// <summary>
    /// The text that the PDF draws, one entry a Tj, with its escapes undone.
    /// </summary>
    public static List<string> PdfText(byte[] pdf) =>
        System.Text.RegularExpressions.Regex.Matches(Encoding.Latin1.GetString(pdf), @"Tm \((.*)\) Tj ET")
            .Select(match => System.Text.RegularExpressions.Regex.Replace(match.Groups[1].Value, @"\\([0-7]{3}|.)", escape =>
                escape.Groups[1].Value.Length == 3
                    ? Encoding.GetEncoding(1252).GetString([Convert.ToByte(escape.Groups[1].Value, 8)])
                    : escape.Groups[1].Value))
            .ToList();

    private static NpgsqlConnection Open(string database)
    {
        var connection = new NpgsqlConnection($"Host=127.0.0.1;Port={Port};Database={database};Username=gestores;Password=gestores");
        connection.Open();
        return connection;
    }

    private static void Execute(NpgsqlConnection connection, string sql)
    {
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    private static string RepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries until it finds a directory that holds stubs; past the
        // filesystem root it throws.
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
        {
            directory = directory.Parent ?? throw new DirectoryNotFoundException("stubs/ not found above the test binaries.");
        }

        return directory.FullName;
    }
}

/// <summary>
/// xUnit creates one GestoresDatabase for every class in the "gestores" collection and disposes it
/// after the last of them.
/// </summary>
[CollectionDefinition("gestores")]
public sealed class GestoresCollection : ICollectionFixture<GestoresDatabase>;
