/*
 * Declares the records the report worker uses to describe catalog entries, their filters with
 * lookup options, and custom SQL-backed report definitions. Each catalog item and each definition
 * holds a list of filter records, and each filter holds its own list of lookup options.
 */
namespace VelsaNia;

public sealed partial class ReportWorker : BackgroundService
{
    private sealed partial record CustomReportDefinition
    {
        /// <summary>
        /// Starts from the same-named primary constructor parameter, but the init accessor still
        /// lets an object initializer or a with-expression replace it.
        /// </summary>
        public IReadOnlyList<ReportCatalogFilter> Filters { get; init; } = Filters;

        public string Sql { get; init; } = Sql;

        public int? MaxRows { get; init; } = MaxRows;

        /// <summary>
        /// Positional deconstruction yields the seven members in this fixed order, so every
        /// tuple-style deconstruction depends on it and adding or reordering outputs changes each
        /// such call.
        /// </summary>
        public void Deconstruct(
            out string Id,
            out int Code,
            out string Title,
            out bool UsesPeriod,
            out IReadOnlyList<ReportCatalogFilter> Filters,
            out string Sql,
            out int? MaxRows)
        {
            Id = this.Id;
            Code = this.Code;
            Title = this.Title;
            UsesPeriod = this.UsesPeriod;
            Filters = this.Filters;
            Sql = this.Sql;
            MaxRows = this.MaxRows;
        }
    }

    private sealed record CustomReportFilterPlan(
        IReadOnlyList<ReportParameter> Parameters,
        IReadOnlyDictionary<string, string> DisplayFilters);

    private sealed record ReportCatalogItem(
        string Id,
        int Code,
        int CodFilial,
        string Title,
        string FileName,
        string GroupCode,
        string GroupName,
        bool Favorite,
        bool SharedAcrossBranches,
        bool MasterDetail,
        object? UpdatedAt,
        bool HasDetail,
        List<ReportCatalogFilter> Filters);

    private sealed record ReportCatalogFilter(
        string Id,
        string Label,
        string Field,
        string Origin,
        string Type,
        string DefaultValue,
        bool Required,
        bool Print,
        string Order,
        string LookupKind,
        IReadOnlyList<ReportLookupOption> Options);

    private sealed partial record ReportLookupOption(string Value, string Label);
}
