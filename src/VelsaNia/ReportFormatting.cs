using System.Globalization;
using System.Text.RegularExpressions;

namespace VelsaNia;

/// <summary>
/// Shows report values the way a Brazilian reader expects: numbers arrive as invariant text from
/// the query and are shown in pt-BR, with the column's FR3 DisplayFormat.FormatStr when it has one.
/// </summary>
public sealed class ReportFormatting
{
    private static readonly CultureInfo Brazil = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly Regex DelphiFormat = new(@"^%-?\d*(?:\.(\d+))?([dfnm])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    private readonly IReadOnlySet<string>? _numericColumns;
    private readonly IReadOnlyDictionary<string, string>? _formats;

    public ReportFormatting(IReadOnlySet<string>? numericColumns, IReadOnlyDictionary<string, string>? formats)
    {
        _numericColumns = numericColumns;
        _formats = formats;
    }

    /// <summary>
    /// A code or id column ("Cod do Produto", cod_filial, id_rel) holds a number that is no
    /// quantity: it is neither summed nor formatted.
    /// </summary>
    public static bool IsIdentifier(string column) =>
        column.ToLowerInvariant()
            .Split([' ', '_', '-', '.'], StringSplitOptions.RemoveEmptyEntries)
            .Any(static word => word is "id" or "cod" or "codigo" or "código");

    public bool IsNumeric(string column) => _numericColumns?.Contains(column) == true && !IsIdentifier(column);

    /// <summary>
    /// Without a format, a number keeps the query's decimals, at most two. Delphi's %.2n, %.2f,
    /// %.2m and %d and masks such as #,##0.00 are honoured; any other value is shown as it is.
    /// </summary>
    public string Display(string column, string value)
    {
        if (!IsNumeric(column) || !decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            return value;
        }

        var format = _formats is not null && _formats.TryGetValue(column, out var formatText) ? formatText.Trim() : string.Empty;
        var delphi = DelphiFormat.Match(format);
        if (delphi.Success)
        {
            var digits = delphi.Groups[1].Success ? delphi.Groups[1].Value : "2";
            return char.ToLowerInvariant(delphi.Groups[2].Value[0]) switch
            {
                'd' => number.ToString("F0", Brazil),
                'f' => number.ToString("F" + digits, Brazil),
                'm' => number.ToString("C" + digits, Brazil),
                _ => number.ToString("N" + digits, Brazil)
            };
        }

        if (format.Contains('0') || format.Contains('#'))
        {
            return number.ToString(format, Brazil);
        }

        var separator = value.IndexOf('.');
        return number.ToString("N" + (separator < 0 ? 0 : Math.Min(2, value.Length - separator - 1)), Brazil);
    }

    /// <summary>
    /// Widths in points: codes are narrow, numbers medium, and text gets room for words.
    /// </summary>
    public double PreferredWidth(string column) => IsIdentifier(column) ? 60 : IsNumeric(column) ? 80 : 160;
}
