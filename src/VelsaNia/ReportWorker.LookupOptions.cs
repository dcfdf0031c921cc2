/*
 * Loads dropdown options for report lookups from PostgreSQL, one list per requested kind that has
 * a registered source. Blank and duplicate kinds are skipped, and each source table is checked for
 * existence before it is queried. The query is narrowed by branch and by active status only when
 * the source names those columns. Kinds with no source, no table or no usable rows are left out of
 * the result.
 */
using Npgsql;

namespace VelsaNia;

public sealed partial class ReportWorker : BackgroundService
{
    private static async Task<Dictionary<string, IReadOnlyList<ReportLookupOption>>> LoadLookupOptionsAsync(
        IEnumerable<string> lookupKinds,
        NpgsqlConnection connection,
        CancellationToken cancellationToken,
        int codFilial)
    {
        // Keys ignore case, matching the case-insensitive Distinct below.
        var result = new Dictionary<string, IReadOnlyList<ReportLookupOption>>(StringComparer.OrdinalIgnoreCase);

        foreach (var kind in lookupKinds
                     .Where(kind => !string.IsNullOrWhiteSpace(kind))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!LookupSources.TryGetValue(kind, out var source))
            {
                continue;
            }

            await using (var existsCommand = new NpgsqlCommand("select to_regclass(@table_name)::text", connection))
            {
                existsCommand.Parameters.AddWithValue("table_name", "public." + source.Table);
                var exists = await existsCommand.ExecuteScalarAsync(cancellationToken);
                // to_regclass yields null for a relation that does not exist, so a missing table
                // skips the kind rather than failing the query.
                if (exists is null || exists is DBNull)
                {
                    continue;
                }
            }

            string branchClause = source.BranchColumn == null
                ? string.Empty
                : "and " + source.BranchColumn + " = @cod_filial";
            // Rows pass when the status is null or upper-cases to 'A', so both 'a' and 'A' count
            // as active.
            string activeClause = source.ActiveColumn == null
                ? string.Empty
                : $"and ({source.ActiveColumn} is null or upper({source.ActiveColumn}::text) = 'A')";
            // Table and column names can't be bound as parameters, so only the branch and the
            // limit are parameters. Rows with a blank label are dropped, and the rest are sorted
            // by label ignoring case.
            string commandText = $"select {source.CodeExpression}::text as value,\r\n       {source.LabelExpression}::text as label\r\nfrom {source.Table}\r\nwhere {source.CodeExpression} is not null\r\n  and nullif(trim({source.LabelExpression}::text), '') is not null\r\n  {branchClause}\r\n  {activeClause}\r\norder by lower({source.LabelExpression}::text)\r\nlimit @limit";

            var options = new List<ReportLookupOption>();
            await using var command = new NpgsqlCommand(commandText, connection);
            if (source.BranchColumn != null)
            {
                command.Parameters.AddWithValue("cod_filial", codFilial);
            }

            command.Parameters.AddWithValue("limit", 250);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                string value = ReadString(reader, "value");
                string label = ReadString(reader, "label");
                if (!string.IsNullOrWhiteSpace(value) && !string.IsNullOrWhiteSpace(label))
                {
                    // The shown label joins code and text, e.g. value "12" and label "Centro" give
                    // "12 - Centro".
                    options.Add(new ReportLookupOption(value, value + " - " + label));
                }
            }

            if (options.Count > 0)
            {
                result[kind] = options;
            }
        }

        return result;
    }
}
