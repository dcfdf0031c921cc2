/*
 * Builds a per-branch catalog of active reports with their filters and filter options from
 * PostgreSQL, then groups it for output. LoadReportCatalogAsync resolves the branch code, loads
 * reports into a dictionary keyed by report id, and attaches filters from a second query with the
 * same report conditions. It then fills each filter's options, using options stored for that
 * filter first and lookup-table options second. The per-filter and per-kind queries reuse one
 * command and run one query per key, and LookupSourceFor builds the SQL for a lookup kind from
 * LookupSources.
 */
using System.Globalization;
using Npgsql;

namespace VelsaNia;

public sealed partial class ReportWorker : BackgroundService
{
    private async Task<object> LoadReportCatalogAsync(
        ReportJob request,
        CancellationToken cancellationToken)
    {
        await using var connection = new NpgsqlConnection(BuildGestoresConnectionString());
        await connection.OpenAsync(cancellationToken);

        // A null, zero or negative CodFilial falls back to resolving the branch from the store
        // CNPJ, so callers may send either value.
        var codFilial = request.CodFilial is > 0
            ? request.CodFilial.Value
            : await ResolveCodFilialByStoreCnpjAsync(connection, request.StoreCnpj, cancellationToken);

        // Keyed by id_rel so the filter query can attach rows to their report; the indexer write
        // means a repeated id keeps the last row.
        var reports = new Dictionary<int, ReportCatalogItem>();

        // Takes active reports ('A') that have a report file and either belong to the branch or
        // are shared ('S'); has_detail is true when any detail row exists for the report.
        await using (var command = new NpgsqlCommand(
                         """
select r.id_rel, r.cod_rel, r.cod_filial, r.desc_rel, r.report_nome, r.tela,
       r.favorito, r.compartilha_dados, r.mestre_detalhe,
       coalesce(r.data_al, r.data_in) as updated_at,
       exists(select 1 from tab_relatorio_detalhe d where d.id_rel = r.id_rel) as has_detail
from tab_relatorio r
where r.sit = 'A'
  and r.report_arquivo is not null
  and (r.cod_filial = @cod_filial or coalesce(r.compartilha_dados, 'N') = 'S')
order by coalesce(nullif(trim(r.tela), ''), 'GERAL'), r.desc_rel, r.cod_rel
""",
                         connection))
        {
            command.Parameters.AddWithValue("cod_filial", codFilial);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var id = Convert.ToInt32(reader["id_rel"], CultureInfo.InvariantCulture);
                var tela = ReadString(reader, "tela");
                // Uses the same blank-to-GERAL rule as the SQL ordering, so the grouping matches
                // the order in which rows were read.
                var groupCode = string.IsNullOrWhiteSpace(tela) ? "GERAL" : tela;
                // Filters starts empty and is filled by the second query.
                reports[id] = new ReportCatalogItem(
                    id.ToString(CultureInfo.InvariantCulture),
                    Convert.ToInt32(reader["cod_rel"], CultureInfo.InvariantCulture),
                    Convert.ToInt32(reader["cod_filial"], CultureInfo.InvariantCulture),
                    ReadString(reader, "desc_rel"),
                    ReadString(reader, "report_nome"),
                    groupCode,
                    FriendlyGroupName(tela),
                    IsYes(ReadString(reader, "favorito")),
                    IsYes(ReadString(reader, "compartilha_dados")),
                    IsYes(ReadString(reader, "mestre_detalhe")),
                    reader["updated_at"],
                    reader["has_detail"] is bool hasDetail && hasDetail,
                    []);
            }
        }

        // The WHERE clause repeats the report conditions so that only filters of loaded reports
        // come back. Within a report, numeric ordem sorts as a number and blank or non-numeric
        // ordem sorts last, so '2', '10', 'x' come out as 2, 10, x.
        await using (var command = new NpgsqlCommand(
                         """
select f.id_rel, f.id_rel_fil, f.cod_rel_fil, f.desc_filtro, f.nome, f.origin,
       f.tipo, f.valor_padrao, f.obrigatorio, f.imprimir, f.ordem
from tab_relatorio_filtro f
join tab_relatorio r on r.id_rel = f.id_rel
where r.sit = 'A'
  and r.report_arquivo is not null
  and (r.cod_filial = @cod_filial or coalesce(r.compartilha_dados, 'N') = 'S')
order by f.id_rel,
         case when nullif(trim(f.ordem), '') ~ '^[0-9]+$' then trim(f.ordem)::integer end nulls last,
         f.cod_rel_fil
""",
                         connection))
        {
            command.Parameters.AddWithValue("cod_filial", codFilial);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var reportId = Convert.ToInt32(reader["id_rel"], CultureInfo.InvariantCulture);
                // Skips a filter whose report is not in the dictionary rather than failing.
                if (!reports.TryGetValue(reportId, out var report))
                {
                    continue;
                }

                report.Filters.Add(new ReportCatalogFilter(
                    Convert.ToInt32(reader["id_rel_fil"], CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
                    ReadString(reader, "desc_filtro"),
                    ReadString(reader, "nome"),
                    ReadString(reader, "origin"),
                    ReadString(reader, "tipo"),
                    ReadString(reader, "valor_padrao"),
                    IsYes(ReadString(reader, "obrigatorio")),
                    IsYes(ReadString(reader, "imprimir")),
                    ReadString(reader, "ordem"),
                    LookupKindFor(ReadString(reader, "nome")),
                    []));
            }
        }

        // One query runs per filter id, so the cost grows with the total number of filters across
        // all reports.
        var storedOptions = await QueryStoredFilterOptionsAsync(
            connection,
            reports.Values.SelectMany(static report => report.Filters).Select(static filter => filter.Id),
            cancellationToken);

        // Lookup kinds are deduplicated case-insensitively, so each kind is loaded once even when
        // many filters share it.
        var lookupOptions = await LoadLookupOptionsAsync(
            reports.Values
                .SelectMany(static report => report.Filters)
                .Select(static filter => filter.LookupKind)
                .Distinct(StringComparer.OrdinalIgnoreCase),
            connection,
            cancellationToken,
            codFilial);

        foreach (var report in reports.Values)
        {
            for (var i = 0; i < report.Filters.Count; i++)
            {
                var filter = report.Filters[i];
                // Stored per-filter options take precedence; the lookup source is consulted only
                // when a filter has no usable stored option.
                if (storedOptions.TryGetValue(filter.Id, out var storedFilterOptions))
                {
                    // The record is copied with `with` and written back by index, which is why the
                    // loop uses an index instead of foreach.
                    report.Filters[i] = filter with { Options = storedFilterOptions };
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(filter.LookupKind)
                    && lookupOptions.TryGetValue(filter.LookupKind, out var options))
                {
                    report.Filters[i] = filter with { Options = options };
                }
            }
        }

        // Custom report items are appended after options are filled, so this method adds no
        // options to them.
        var allReports = reports.Values.Concat(BuildCustomReportItems()).ToArray();

        // Groups are matched on GroupCode regardless of case, take their display name from the
        // first report in the group, and both groups and reports inside them sort by
        // current-culture case-insensitive name.
        var groups = allReports
            .GroupBy(static report => report.GroupCode, StringComparer.OrdinalIgnoreCase)
            .Select(group => new
            {
                code = group.Key,
                name = group.First().GroupName,
                reports = group
                    .OrderBy(static report => report.Title, StringComparer.CurrentCultureIgnoreCase)
                    .ToArray()
            })
            .OrderBy(group => group.name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        // The anonymous object's snake_case property names become the field names if it is
        // serialized.
        return new
        {
            cod_filial = codFilial,
            generated_at = DateTimeOffset.UtcNow,
            group_count = groups.Length,
            report_count = allReports.Length,
            groups
        };
    }

    /// <summary>
    /// Returns filter id to option list, and includes only filters that have at least one option
    /// with both a display and a value.
    /// </summary>
    private static async Task<Dictionary<string, IReadOnlyList<ReportLookupOption>>> QueryStoredFilterOptionsAsync(
        NpgsqlConnection connection,
        IEnumerable<string> filterIds,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, IReadOnlyList<ReportLookupOption>>();
        // The list is cleared and reused for each filter; ToArray takes a copy before Clear, so
        // results already stored are unaffected.
        var options = new List<ReportLookupOption>();
        await using var command = new NpgsqlCommand(
            """
select display, value
from tab_relatorio_filtro_opcao
where id_rel_fil = @id_rel_fil
order by ordem nulls last, display
""",
            connection);

        foreach (var filterId in filterIds.Where(static id => !string.IsNullOrWhiteSpace(id)))
        {
            options.Clear();
            command.Parameters.Clear();
            // The ids came from integer id_rel_fil values, so the parse succeeds for them.
            command.Parameters.AddWithValue("id_rel_fil", int.Parse(filterId, CultureInfo.InvariantCulture));

            // The reader is disposed at the end of each iteration, before the next execute,
            // because one connection can have only one open reader at a time.
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var display = ReadString(reader, "display");
                var value = ReadString(reader, "value");
                // Rows missing either display or value are dropped.
                if (string.IsNullOrWhiteSpace(display) || string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                options.Add(new ReportLookupOption(value, display));
            }

            // A filter with no usable options gets no entry, which leaves it free to use a lookup
            // source in the caller.
            if (options.Count > 0)
            {
                result[filterId] = options.ToArray();
            }
        }

        return result;
    }

    /// <summary>
    /// Returns lookup kind to option list, running one query per non-blank kind that has a source
    /// in LookupSources.
    /// </summary>
    private static async Task<Dictionary<string, IReadOnlyList<ReportLookupOption>>> QueryLookupOptionsAsync(
        NpgsqlConnection connection,
        int codFilial,
        IEnumerable<string> lookupKinds,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, IReadOnlyList<ReportLookupOption>>();
        var options = new List<ReportLookupOption>();
        await using var command = new NpgsqlCommand();
        foreach (var kind in lookupKinds.Where(static kind => !string.IsNullOrWhiteSpace(kind)))
        {
            // Kinds without a configured source are skipped silently.
            var source = LookupSourceFor(kind);
            if (source is null)
            {
                continue;
            }

            options.Clear();
            command.CommandText = source.Sql;
            command.Connection = connection;
            command.Parameters.Clear();
            // @cod_filial is bound only when the source SQL contains the branch condition.
            if (source.FilterByCodFilial)
            {
                command.Parameters.AddWithValue("cod_filial", codFilial);
            }

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var value = ReadString(reader, 0);
                var label = ReadString(reader, 1);
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                // A label is shown with its code, e.g. label "Centro" and value "12" give "Centro
                // (12)"; a blank label shows only the value.
                options.Add(new ReportLookupOption(
                    value,
                    string.IsNullOrWhiteSpace(label) ? value : $"{label} ({value})"));
            }

            if (options.Count > 0)
            {
                result[kind] = options.ToArray();
            }
        }

        return result;
    }

    /// <summary>
    /// Builds the statement of one kind of LookupSources: key in column 0, label in column 1.
    /// </summary>
    private static ReportLookupQuery? LookupSourceFor(string kind) =>
        LookupSources.TryGetValue(kind, out var source)
            ? new ReportLookupQuery(source.CodeExpression, source.LabelExpression, source.BranchColumn is not null,
                $"select {source.CodeExpression}::text, {source.LabelExpression}::text from {source.Table}"
                + (source.BranchColumn is null ? "" : $" where {source.BranchColumn} = @cod_filial")
                + $" order by {source.LabelExpression}")
            : null;

    private sealed record ReportLookupQuery(string KeyColumn, string LabelColumn, bool FilterByCodFilial, string Sql);
}
