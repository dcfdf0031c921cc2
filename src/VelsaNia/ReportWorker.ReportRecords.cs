/*
 * Immutable records that carry a report through the worker: filter definitions, a report's SQL
 * clauses with its filters, the chosen filter values, the SQL plan with its parameters, and the
 * finished result. A selected filter wraps one filter definition with its value and display text.
 */
namespace VelsaNia;

public sealed partial class ReportWorker : BackgroundService
{
    /// <summary>
    /// DefaultValue and LookupKind may be null; Type and Origin are plain strings, not enums.
    /// </summary>
    private sealed record ReportFilterMetadata(
        string Id,
        string Label,
        string Field,
        string Origin,
        string Type,
        string? DefaultValue,
        bool Required,
        string? LookupKind);

    /// <summary>
    /// Value may be null; DisplayValue holds the text shown for it.
    /// </summary>
    private sealed record SelectedReportFilter(
        ReportFilterMetadata Filter,
        object? Value,
        string DisplayValue);

    /// <summary>
    /// A named query parameter whose value may be null.
    /// </summary>
    private sealed record ReportParameter(string Name, object? Value);

    /// <summary>
    /// One report of tab_relatorio: its SQL, the clauses that compose it, and its filters.
    /// </summary>
    private sealed record ReportMetadata(
        int Id,
        int Code,
        string Title,
        string Sql,
        string GroupBy,
        string DefaultCondition,
        string SecondaryOrder,
        IReadOnlyList<ReportFilterMetadata> Filters);

    /// <summary>
    /// Pairs the final SQL text with its parameters and a string-to-string map of filters for
    /// display.
    /// </summary>
    private sealed record ReportSqlPlan(
        string Sql,
        IReadOnlyList<ReportParameter> Parameters,
        IReadOnlyDictionary<string, string> DisplayFilters);

    /// <summary>
    /// Each row maps strings to strings, so every cell is held as text; NumericColumns and
    /// LayoutBytes are null unless given.
    /// </summary>
    private sealed record ReportQueryResult(
        int CodFilial,
        int ReportCode,
        string Title,
        IReadOnlyDictionary<string, string> Filters,
        IReadOnlyList<string> Columns,
        IReadOnlyList<IReadOnlyDictionary<string, string>> Rows,
        IReadOnlySet<string>? NumericColumns = null,
        byte[]? LayoutBytes = null);

    private sealed partial record CustomReportDefinition(
        string Id,
        int Code,
        string Title,
        bool UsesPeriod,
        IReadOnlyList<ReportCatalogFilter> Filters,
        string Sql,
        int? MaxRows = 500);
}
