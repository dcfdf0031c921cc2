/*
 * Finds a stored report for a branch in a PostgreSQL database and reads its rows for output.
 * QueryGestoresReportAsync opens one connection and uses it for every step: it resolves the branch
 * code, hands custom reports to their own query, and otherwise looks up the report row and its
 * filters, composes the SQL and reads up to 500 rows. ReadReportRowsAsync runs that SQL in a
 * read-only, time-limited transaction and returns column names, rows as strings and the names of
 * numeric columns.
 */
using System.Globalization;
using Npgsql;
using NpgsqlTypes;

namespace VelsaNia;

public sealed partial class ReportWorker : BackgroundService
{
    private async Task<ReportQueryResult> QueryGestoresReportAsync(ReportJob request, CancellationToken cancellationToken)
    {
        // Disposed when the method returns, so every helper call below must finish before then.
        await using var connection = new NpgsqlConnection(BuildGestoresConnectionString());
        await connection.OpenAsync(cancellationToken);

        // The pattern is false for null, zero or negative codes, and all three fall back to the
        // lookup by the store's CNPJ.
        var codFilial = request.CodFilial is > 0
            ? request.CodFilial.Value
            : await ResolveCodFilialByStoreCnpjAsync(connection, request.StoreCnpj, cancellationToken);

        // Custom reports return here, so tab_relatorio is never queried for them and its not-found
        // error cannot arise.
        if (TryResolveCustomReport(request, out var customReport))
        {
            return await QueryCustomReportAsync(connection, customReport, request.Filters, codFilial, cancellationToken);
        }

        // A null id or code turns its filter off; other branches' reports pass only when they
        // share data. The boolean sort puts true first, so the branch's own report wins: for
        // branch 3, its own report with cod_rel 7 beats a shared one with cod_rel 2.
        const string reportLookupSql = "select id_rel, cod_rel, cod_filial, desc_rel, sql_rel, tela,\r\n" +
                       "       group_by, condicao_padrao, ordem_secundaria, report_arquivo\r\n" +
                       "from tab_relatorio\r\n" +
                       "where sit = 'A'\r\n" +
                       "  and report_arquivo is not null\r\n" +
                       "  and (@id_rel is null or id_rel::text = @id_rel)\r\n" +
                       "  and (@cod_rel is null or cod_rel = @cod_rel)\r\n" +
                       "  and (cod_filial = @cod_filial or coalesce(compartilha_dados, 'N') = 'S')\r\n" +
                       "order by cod_filial = @cod_filial desc, cod_rel\r\n" +
                       "limit 1";
        byte[]? reportFile;
        ReportMetadata report;
        // The reader is closed at the end of this block, before the filter query runs on the same
        // connection.
        await using (var command = new NpgsqlCommand(reportLookupSql, connection))
        {
            // Typed, so that a null id or code still tells the server the parameter's type.
            command.Parameters.AddWithValue("id_rel", NpgsqlDbType.Text, (object?)request.ReportId ?? DBNull.Value);
            command.Parameters.AddWithValue("cod_rel", NpgsqlDbType.Integer, (object?)request.ReportCode ?? DBNull.Value);
            command.Parameters.AddWithValue("cod_filial", codFilial);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            if (!await reader.ReadAsync(cancellationToken))
            {
                throw new InvalidOperationException("Relatorio Gestores nao encontrado para a filial selecionada.");
            }

            reportFile = reader["report_arquivo"] as byte[];
            report = new ReportMetadata(
                Convert.ToInt32(reader["id_rel"], CultureInfo.InvariantCulture),
                Convert.ToInt32(reader["cod_rel"], CultureInfo.InvariantCulture),
                ReadString(reader, "desc_rel"),
                ReadSql(reader, "sql_rel"),
                ReadString(reader, "group_by"),
                ReadString(reader, "condicao_padrao"),
                ReadString(reader, "ordem_secundaria"),
                Array.Empty<ReportFilterMetadata>());
        }

        // The record copy replaces only Filters, which the lookup above leaves empty.
        report = report with
        {
            Filters = await QueryReportFiltersAsync(connection, report.Id, cancellationToken)
        };

        var plan = ComposeReportSql(report, request.Filters, codFilial);
        // Stored reports are capped at 500 rows.
        var (columnNames, rows, numericColumns) = await ReadReportRowsAsync(connection, plan.Sql, plan.Parameters, 500, cancellationToken);
        return new ReportQueryResult(
            codFilial,
            report.Code,
            report.Title,
            plan.DisplayFilters,
            columnNames,
            rows,
            numericColumns,
            reportFile);
    }

    /// <summary>
    /// Reads every row of the SQL, at most maxRows of them (null reads all), in a read-only,
    /// time-limited transaction; stored and built-in reports share it.
    /// </summary>
    private static async Task<(List<string> Columns, List<IReadOnlyDictionary<string, string>> Rows, HashSet<string> NumericColumns)> ReadReportRowsAsync(
        NpgsqlConnection connection,
        string sql,
        IReadOnlyList<ReportParameter> parameters,
        int? maxRows,
        CancellationToken cancellationToken)
    {
        var rows = new List<IReadOnlyDictionary<string, string>>();
        var columnNames = new List<string>();
        // Matched case-insensitively, as the row dictionaries are.
        var numericColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        // Both settings are local to the transaction, so they end at commit or dispose and do not
        // stay on the connection; any write in the report SQL fails.
        await using (var safetyCommand = new NpgsqlCommand(
            "set transaction read only; set local statement_timeout = '120s';", connection, transaction))
        {
            await safetyCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        // The SQL is wrapped as a subquery so the row limit applies whatever ordering or limit
        // clauses it already has; a null limit is no limit.
        await using (var reportCommand = new NpgsqlCommand(
            $"select * from ({sql}) relatorio_portal limit @__limit", connection, transaction))
        {
            // Above the server's 120 seconds, so the statement timeout normally fires before the
            // client gives up.
            reportCommand.CommandTimeout = 130;
            foreach (var parameter in parameters)
            {
                reportCommand.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
            }
            // A null limit makes the limit clause return all rows.
            reportCommand.Parameters.AddWithValue("__limit", (object?)maxRows ?? DBNull.Value);

            await using var reader = await reportCommand.ExecuteReaderAsync(cancellationToken);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                columnNames.Add(reader.GetName(i));
                // The range covers the integer, floating-point and decimal type codes; Boolean
                // lies below it and DateTime and String above, so those columns are not numeric.
                if (Type.GetTypeCode(reader.GetFieldType(i)) is >= TypeCode.SByte and <= TypeCode.Decimal)
                {
                    numericColumns.Add(reader.GetName(i));
                }
            }

            while (await reader.ReadAsync(cancellationToken))
            {
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var name in columnNames)
                {
                    var ordinal = reader.GetOrdinal(name);
                    // Nulls become empty strings; every other value is turned into text by
                    // FormatReportValue.
                    row[name] = reader.IsDBNull(ordinal) ? string.Empty : FormatReportValue(reader.GetValue(ordinal));
                }

                rows.Add(row);
            }
        }

        // Committing ends the transaction and with it the read-only and timeout settings.
        await transaction.CommitAsync(cancellationToken);
        return (columnNames, rows, numericColumns);
    }
}
