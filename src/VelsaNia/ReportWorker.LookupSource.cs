/*
 * Adds a private record naming a table, its code and label expressions, and optional branch and
 * active columns.
 */
namespace VelsaNia;

public sealed partial class ReportWorker : BackgroundService
{
    /// <summary>
    /// BranchColumn and ActiveColumn are nullable.
    /// </summary>
    private sealed record ReportLookupSource(
        string Table,
        string CodeExpression,
        string LabelExpression,
        string? BranchColumn,
        string? ActiveColumn);
}
