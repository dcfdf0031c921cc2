/*
 * Checks that ReportFormatting shows numeric columns with a decimal comma and a dot between
 * thousands, following each column's layout format, and that it tells code and id columns apart
 * from numeric ones.
 */
namespace VelsaNia.Tests;

public sealed class ReportFormattingTests
{
    [Fact]
    public void NumbersShowInBrazilianFormWithTheLayoutsFormat()
    {
        // Margem is numeric but has no format, and Cod do Produto is in the numeric set even
        // though it is an identifier.
        var formatting = new ReportFormatting(
            new HashSet<string> { "Total", "Preco", "Quantidade", "Peso", "Inteiro", "Margem", "Cod do Produto" },
            new Dictionary<string, string> { ["Total"] = "%2.2n", ["Preco"] = "%2.2m", ["Quantidade"] = "%2.3f", ["Peso"] = "#,##0.000", ["Inteiro"] = "%d" });

        Assert.Equal("1.234,50", formatting.Display("Total", "1234.5"));
        // The currency format puts a non-breaking space after R$, which is replaced here so the
        // text can be compared.
        Assert.Equal("R$ 1.234,50", formatting.Display("Preco", "1234.5").Replace('\u00A0', ' '));
        // %2.3f gives three decimals and no thousands separator.
        Assert.Equal("1234,500", formatting.Display("Quantidade", "1234.5"));
        Assert.Equal("12.345,600", formatting.Display("Peso", "12345.6"));
        // %d rounds 1234.5 up to 1235, not to the even 1234.
        Assert.Equal("1235", formatting.Display("Inteiro", "1234.5"));
        // With no format, a value gets thousands grouping and at most two decimals, without
        // trailing zeros: −1234.5678 gives −1.234,57, 17 stays 17 and 1.5 gives 1,5.
        Assert.Equal("-1.234,57", formatting.Display("Margem", "-1234.5678"));
        Assert.Equal("17", formatting.Display("Margem", "17"));
        Assert.Equal("1,5", formatting.Display("Margem", "1.5"));
        // Codes, text, columns that are not numeric and values that are no number stay as they are.
        Assert.Equal("1234", formatting.Display("Cod do Produto", "1234"));
        Assert.Equal("1234.5", formatting.Display("Outra", "1234.5"));
        Assert.Equal("n/d", formatting.Display("Total", "n/d"));
        Assert.False(formatting.IsNumeric("Cod do Produto"));
        Assert.True(formatting.IsNumeric("Margem"));
    }

    [Fact]
    public void IdentifiersAreCodeAndIdColumnsOnly()
    {
        // Only certain whole words mark an identifier (Cod, Codigo, id, in any case); Idade and
        // Codificacao merely start with one and do not count.
        Assert.All(["Cod do Produto", "cod_filial", "id_rel", "Codigo"], column => Assert.True(ReportFormatting.IsIdentifier(column)));
        Assert.All(["Quant vendida", "Valor de ICMS", "Idade", "Codificacao"], column => Assert.False(ReportFormatting.IsIdentifier(column)));
    }
}
