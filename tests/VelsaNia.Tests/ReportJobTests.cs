/*
 * Each test hands anonymous job objects to GestoresDatabase.RunWorkerAsync. The objects go out as
 * the claim's data with their snake_case names as written, so the worker sees them as the remote
 * service would send them. The assertions read back the catalogues, PDFs, statuses and failure
 * messages the handler kept for each job id, and the expected figures come from sample-data.sql.
 */
using System.Text.Json;

namespace VelsaNia.Tests;

/// <summary>
/// The jobs end to end: ReportWorker claims from the test's report service and reads the stand-in
/// Gestores database.
/// </summary>
[Collection("gestores")]
public sealed class ReportJobTests(GestoresDatabase database)
{
    /// <summary>
    /// The period is given in ISO form; the PDF shows it as dd/MM/yyyy, for example "Data inicial:
    /// 01/11/2026".
    /// </summary>
    private static readonly object Period = new { datai = "2026-11-01", dataf = "2026-11-30" };

    [Fact]
    public async Task CatalogueOfTheBranchFoundByCnpjHoldsItsReportsFiltersOptionsAndTheBuiltIns()
    {
        // The branch is found by the store's CNPJ alone; no cod_filial is given, yet the catalogue
        // reports branch 1.
        var service = await database.RunWorkerAsync(new { id = "c1", request_kind = "catalog", store_cnpj = "12345678000190" });

        var catalog = service.Catalogs["c1"];
        Assert.Equal(1, catalog.GetProperty("cod_filial").GetInt32());
        var groups = catalog.GetProperty("groups").EnumerateArray().ToDictionary(group => group.GetProperty("name").GetString()!, group => group.GetProperty("reports"));
        Assert.Equal(["Garrobex", "Geral", "Vendas Diarias"], groups.Keys.Order());
        Assert.Equal(13, groups["Garrobex"].GetArrayLength());
        // The branch's own report and the one shared by branch 2; neither the inactive one nor branch 2's own.
        Assert.Equal("Estoque por Produto", groups["Geral"].EnumerateArray().Single().GetProperty("title").GetString());
        var sales = groups["Vendas Diarias"].EnumerateArray().Single();
        Assert.Equal("Vendas por Operacao", sales.GetProperty("title").GetString());

        var filters = sales.GetProperty("filters").EnumerateArray().ToDictionary(filter => filter.GetProperty("field").GetString()!);
        // The filters keep their stored order, not alphabetical order.
        Assert.Equal(["datai", "dataf", "cod_produto", "modelo"], filters.Keys);
        Assert.Equal([("65", "NFC-e"), ("55", "NF-e")], Options(filters["modelo"]));
        Assert.Equal([("1001", "1001 - Arroz Tipo 1 5kg"), ("1002", "1002 - Feijao Carioca 1kg"), ("1003", "1003 - Oleo de Soja 900ml")], Options(filters["cod_produto"]));
        // Stored options win over the product lookup of the same field.
        var shared = groups["Geral"].EnumerateArray().Single().GetProperty("filters").EnumerateArray().Single();
        Assert.Equal([("2001", "Cafe Torrado 500g")], Options(shared));
    }

    [Fact]
    public async Task StoredReportComesBackAsPdfWithItsLayoutGroupsAndTotal()
    {
        // report_id is given as text, and filters_json as a JSON object rather than as JSON text
        // as in the next test.
        var service = await database.RunWorkerAsync(new { id = "g1", cod_filial = 1, report_id = "10", filters_json = Period });

        var (pdf, rowCount) = service.Files["g1"];
        Assert.Equal(4, rowCount);
        var text = GestoresDatabase.PdfText(pdf);
        Assert.Contains("Vendas por Operacao", text);
        Assert.Contains("Data inicial: 01/11/2026", text);
        Assert.Contains("Operacao: Venda a prazo", text);
        Assert.Contains("Oleo de Soja 900ml", text);
        // Money columns show the R$ prefix and a decimal comma.
        Assert.Contains("R$ 31,60", text);
        Assert.Contains("Subtotal — Total (R$): R$ 56,50", text);
        Assert.Contains("Total geral — Total (R$): R$ 133,00", text);
        // The last status posted carries the branch and the report title, besides the status
        // itself.
        var last = service.Statuses.Last();
        Assert.Equal(1, last.GetProperty("cod_filial").GetInt32());
        Assert.Equal("Vendas por Operacao", last.GetProperty("report_title").GetString());
    }

    [Fact]
    public async Task ComposedSqlTakesFiltersByIdOrFieldAndTheDefaultCondition()
    {
        // Filter 104 (modelo) by its id, the dates by their fields in dd/MM/yyyy; the default
        // condition leaves out sale 3, which would add 9 units of beans.
        var service = await database.RunWorkerAsync(new
        {
            id = "g2", cod_filial = 1, report_code = 101,
            filters_json = JsonSerializer.Serialize(new Dictionary<string, string> { ["datai"] = "01/11/2026", ["dataf"] = "30/11/2026", ["104"] = "65" })
        });

        var (pdf, rowCount) = service.Files["g2"];
        // Only the two NFC-e (model 65) rows inside the period are left.
        Assert.Equal(2, rowCount);
        var text = GestoresDatabase.PdfText(pdf);
        Assert.Contains("Modelo: 65", text);
        // A quantity of 3 is shown with three decimals.
        Assert.Contains("3,000", text);
        Assert.DoesNotContain("Operacao: Venda a prazo", text);
        Assert.Contains("Total geral — Total (R$): R$ 76,50", text);
    }

    [Fact]
    public async Task UnanswerableRequestsFailWithTheirReasonAndTheLoopGoesOn()
    {
        // Each of the four jobs must fail with its own message, and Finished completes only after
        // the fourth, which shows the loop goes on after each failure.
        var service = await database.RunWorkerAsync(
            new { id = "f1", cod_filial = 1, report_id = "10", filters_json = new { datai = "2026-11-01" } },
            new { id = "f2", cod_filial = 1, report_id = "12" },
            new { id = "f3", cod_filial = 1, report_id = "crk.products.margin", filters_json = new { limite_resultados = "muitos" } },
            new { id = "f4", store_cnpj = "11.111.111/0001-11", request_kind = "catalog" });

        Assert.Equal("Filtro obrigatorio sem valor: Data final.", service.Failures["f1"]);
        Assert.Equal("Relatorio Gestores nao encontrado para a filial selecionada.", service.Failures["f2"]);
        Assert.Contains("muitos", service.Failures["f3"]);
        // The message repeats the CNPJ as it was sent, punctuation included.
        Assert.Equal("Filial Gestores nao encontrada para o CNPJ 11.111.111/0001-11.", service.Failures["f4"]);
    }

    [Fact]
    public async Task BuiltInReportRunsForThePeriodOfTheBranch()
    {
        // 900001 is a report code that no layout stored for the branch gives; the test expects the
        // built-in sales-with-ICMS report.
        var service = await database.RunWorkerAsync(new { id = "b1", cod_filial = 1, report_code = 900001, filters_json = Period });

        var (pdf, rowCount) = service.Files["b1"];
        Assert.Equal(3, rowCount);
        var text = GestoresDatabase.PdfText(pdf);
        Assert.Contains("Relatorio de Vendas com Impostos ICMS", text);
        Assert.Contains("Arroz Tipo 1 5kg", text);
        Assert.Contains("Oleo de Soja 900ml", text);
        Assert.Contains("Data final: 30/11/2026", text);
    }

    /// <summary>
    /// Reads a filter's options as (value, label) pairs, in their order.
    /// </summary>
    private static (string Value, string Label)[] Options(JsonElement filter) =>
        filter.GetProperty("options").EnumerateArray().Select(option => (option.GetProperty("value").GetString()!, option.GetProperty("label").GetString()!)).ToArray();
}
