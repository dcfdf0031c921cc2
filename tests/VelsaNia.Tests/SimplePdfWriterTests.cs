/*
 * Writes a PDF with twelve text columns and one row of long cells, then reads its page size and
 * drawn text through GestoresDatabase.PdfText to check the column groups and the line wrapping.
 */
namespace VelsaNia.Tests;

public sealed class SimplePdfWriterTests
{
    [Fact]
    public void WideTableSplitsIntoColumnGroupsOnALandscapePageAndLongCellsWrapByTheFontsWidths()
    {
        // Twelve text columns are too many for one page width; the test expects four groups, each
        // repeating the first column.
        var columns = Enumerable.Range(1, 12).Select(i => $"Coluna de texto {i}").ToArray();
        var sentence = string.Join(' ', Enumerable.Repeat("palavra", 30));
        var row = columns.ToDictionary(column => column, _ => "curto");
        row[columns[1]] = sentence;
        row[columns[2]] = new string('i', 60);
        row[columns[3]] = new string('W', 60);
        var path = Path.GetTempFileName();

        SimplePdfWriter.WriteReport(path, "Relatorio largo", 1, new Dictionary<string, string>(), columns, [row]);

        var pdf = File.ReadAllBytes(path);
        var text = GestoresDatabase.PdfText(pdf);
        // A MediaBox of 842 by 595 points is an A4 page in landscape.
        Assert.Contains("/MediaBox [0 0 842 595]", System.Text.Encoding.ASCII.GetString(pdf));
        Assert.Contains("Grupo de colunas 1/4 — primeira coluna repetida para referência", text);
        Assert.Contains("Grupo de colunas 4/4 — primeira coluna repetida para referência", text);
        var wrapped = text.Where(line => line.StartsWith("palavra", StringComparison.Ordinal)).ToList();
        Assert.True(wrapped.Count > 1);
        // The sentence may be wrapped over several lines, but all 30 words must appear.
        Assert.Equal(30, wrapped.Sum(line => line.Split(' ').Length));
        // Sixty narrow letters fit one line of the column; sixty wide ones do not.
        Assert.Single(text, line => line == new string('i', 60));
        // The sixty W's must take more than one line.
        Assert.True(text.Count(line => line.Length > 0 && line.Trim('W').Length == 0) > 1);
    }
}
