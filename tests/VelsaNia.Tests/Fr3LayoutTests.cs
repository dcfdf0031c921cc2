/*
 * Reads the inline layout with Fr3Layout.Read and applies it to three or two rows. The page
 * header's labels rename the master band's fields, and its positions set the column order and
 * widths. The group condition becomes the group breaks, the footer's SUM becomes the subtotals and
 * the summary's COUNT becomes the grand total. Totals and GroupBreaks are keyed by row index, and
 * the last index is one past the final row.
 */
using System.Text;

namespace VelsaNia.Tests;

public sealed class Fr3LayoutTests
{
    /// <summary>
    /// Both header labels read Valor, at Left 100 and 200, over the fields Valor and Desconto at
    /// the same positions; the tests expect the second one as "Valor (Desconto)". The third master
    /// cell is an expression and yields the notice on cell expressions. PaperWidth 297 over
    /// PaperHeight 210 is expected to give Landscape.
    /// </summary>
    private const string Layout = """
        <TfrxReport>
          <TfrxReportPage PaperWidth="297" PaperHeight="210">
            <TfrxPageHeader>
              <TfrxMemoView Left="100" Top="0" Text="Valor"/>
              <TfrxMemoView Left="200" Top="0" Text="Valor"/>
            </TfrxPageHeader>
            <TfrxGroupHeader Condition="fxRelatorioDados1.&quot;Grupo&quot;">
              <TfrxMemoView Left="0" Text="Grupo:"/>
              <TfrxMemoView Left="60" Text="[fxRelatorioDados1.&quot;Grupo&quot;]"/>
            </TfrxGroupHeader>
            <TfrxMasterData Name="MasterData1" DataSetName="fxRelatorioDados1">
              <TfrxMemoView Left="100" Top="0" Width="80" DataField="Valor" DisplayFormat.FormatStr="%2.2n"/>
              <TfrxMemoView Left="200" Top="0" Width="20" DataField="Desconto"/>
              <TfrxMemoView Left="300" Top="0" Width="80" Text="[fxRelatorioDados1.&quot;Valor&quot; * 2]"/>
            </TfrxMasterData>
            <TfrxGroupFooter>
              <TfrxSysMemoView Text="[SUM(&lt;fxRelatorioDados1.&quot;Valor&quot;&gt; - &lt;fxRelatorioDados1.&quot;Desconto&quot;&gt;,MasterData1)]"/>
            </TfrxGroupFooter>
            <TfrxReportSummary>
              <TfrxSysMemoView Text="[COUNT(MasterData1)]"/>
            </TfrxReportSummary>
          </TfrxReportPage>
        </TfrxReport>
        """;

    /// <summary>
    /// Grupo and Extra are not fields of the master band, so they are expected after the layout's
    /// columns, in this order, with width 90.
    /// </summary>
    private static readonly string[] Columns = ["Grupo", "Valor", "Desconto", "Extra"];
    private static readonly HashSet<string> Numeric = ["Valor", "Desconto"];

    [Fact]
    public void LayoutGivesLabelsWidthsGroupHeadersSubtotalsAndTheGrandTotal()
    {
        var table = Fr3Layout.Read(Encoding.UTF8.GetBytes(Layout)).Apply(Columns, [Row("A", "10.00", "1.00"), Row("A", "5.00", "0.00"), Row("B", "2.50", "0.50")], Numeric);

        // Layout columns come first, in the order of their Left positions (100, then 200); the
        // rest follow in the order they are given.
        Assert.Equal(["Valor", "Valor (Desconto)", "Grupo", "Extra"], table.Columns);
        Assert.Equal([60, 35, 90, 90], table.Columns.Select(column => table.Widths[column]));
        Assert.Equal("%2.2n", table.Formats["Valor"]);
        Assert.Equal(new HashSet<string> { "Valor", "Valor (Desconto)" }, table.NumericColumns);
        Assert.True(table.Landscape);
        // A group header comes before the first row of each group: row 0 for A and row 2 for B.
        Assert.Equal(new Dictionary<int, string> { [0] = "Grupo: A", [2] = "Grupo: B" }, table.GroupBreaks);
        // Group A's subtotal is (10.00 − 1.00) + (5.00 − 0.00) = 14, shown with a decimal comma
        // before row 2, where group B starts.
        Assert.Equal("Subtotal — Valor − Valor (Desconto): 14,00", table.Totals[2]);
        // After the last row, B's subtotal 2.50 − 0.50 = 2 and the count of 3 rows share one
        // entry, separated by a newline.
        Assert.Equal("Subtotal — Valor − Valor (Desconto): 2,00\nTotal geral — Registros: 3", table.Totals[3]);
        Assert.Contains(table.Notices, notice => notice.StartsWith("Expressões de células do original", StringComparison.Ordinal));
    }

    [Fact]
    public void TotalWithAValueThatIsNoNumberIsLeftOutWithANotice()
    {
        // Row B has an empty Desconto, so its subtotal cannot be computed: A's 10 − 1 = 9 stays at
        // index 1, and index 2 keeps only the count of 2, plus a notice.
        var table = Fr3Layout.Read(Encoding.UTF8.GetBytes(Layout)).Apply(Columns, [Row("A", "10.00", "1.00"), Row("B", "5.00", "")], Numeric);

        Assert.Equal("Subtotal — Valor − Valor (Desconto): 9,00", table.Totals[1]);
        Assert.Equal("Total geral — Registros: 2", table.Totals[2]);
        Assert.Contains(table.Notices, notice => notice.StartsWith("Um total não pôde ser calculado", StringComparison.Ordinal));
    }

    /// <summary>
    /// Every row gets Extra = "x", so the column is always present and never numeric.
    /// </summary>
    private static Dictionary<string, string> Row(string group, string value, string discount) =>
        new() { ["Grupo"] = group, ["Valor"] = value, ["Desconto"] = discount, ["Extra"] = "x" };
}
