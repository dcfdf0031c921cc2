/*
 * Turns an FR3 report layout (XML) into a table description for rows from the main query. Read
 * parses the layout once, in four steps: detail cells become ordered fields with header labels,
 * group header bands become grouping columns and captions, SUM/COUNT memos become aggregates, and
 * anything it cannot reproduce becomes a notice. Apply then matches that layout against the actual
 * columns and rows. It inserts group headings where grouping values change and computes subtotals
 * and a grand total. The resulting Fr3Table is keyed by output labels rather than source column
 * names.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace VelsaNia;

/// <summary>
/// GroupBreaks and Totals are keyed by data row index; a Totals entry at index N sits before row N,
/// and index Rows.Count holds what follows the last row.
/// </summary>
public sealed record Fr3Table(
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyDictionary<string, string>> Rows,
    IReadOnlySet<string> NumericColumns,
    IReadOnlyDictionary<string, double> Widths,
    IReadOnlyDictionary<string, string> Formats,
    IReadOnlyDictionary<int, string> GroupBreaks,
    IReadOnlyDictionary<int, string> Totals,
    bool Landscape,
    IReadOnlyList<string> Notices);

/// <summary>
/// Built only through Read, since every property has a private or implicit init; instances are
/// immutable and Apply can be called repeatedly on different result sets.
/// </summary>
public sealed class Fr3Layout
{
    /// <summary>
    /// Whole-string match for a single main-dataset reference, bracketed, angled or both, e.g.
    /// [fxRelatorioDados1."Valor"] or &lt;fxRelatorioDados1."Valor"&gt; both yield Valor.
    /// </summary>
    private static readonly Regex Reference = new(@"^\[?<?fxRelatorioDados1\.""([^""]+)"">?\]?$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    /// <summary>
    /// Returns every bracketed reference anywhere in the text, in order and with duplicates;
    /// angle-bracket references are not found here.
    /// </summary>
    public static string[] ReferencedFields(string text) => Regex.Matches(text, @"\[fxRelatorioDados1\.""([^""]+)""\]", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)).Select(m => m.Groups[1].Value).ToArray();
    /// <summary>
    /// Accepts only a chain of angle-bracket references joined by + or -, e.g.
    /// &lt;fxRelatorioDados1."A"&gt; - &lt;fxRelatorioDados1."B"&gt; gives [(A,+1),(B,-1)]. Only
    /// the first term may omit its sign, and empty input fails.
    /// </summary>
    private static bool TryTerms(string expression, out List<(string Source, int Sign)> terms)
    {
        terms = [];
        var remaining = expression.Trim();
        while (remaining.Length > 0)
        {
            var sign = 1;
            if (remaining[0] is '+' or '-')
            {
                sign = remaining[0] == '-' ? -1 : 1;
                remaining = remaining[1..].TrimStart();
            }
            else if (terms.Count > 0) return false;
            var match = Regex.Match(remaining, @"^<fxRelatorioDados1\.""([^""]+)"">", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            if (!match.Success) return false;
            terms.Add((match.Groups[1].Value, sign));
            remaining = remaining[match.Length..].TrimStart();
        }
        // Empty or blank input never enters the loop and ends up here as false.
        return terms.Count > 0;
    }
    private static string DirectField(string text)
    {
        var match = Reference.Match(text.Trim());
        return match.Success ? match.Groups[1].Value : "";
    }

    public bool Landscape { get; private init; }
    public IReadOnlyList<Field> Fields { get; private init; } = Array.Empty<Field>();
    public IReadOnlyList<string> Groups { get; private init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, (string Display, string Value)> GroupDisplays { get; private init; } = new Dictionary<string, (string, string)>();
    public IReadOnlyDictionary<string, string> GroupTemplates { get; private init; } = new Dictionary<string, string>();
    public IReadOnlyList<string> Notices { get; private init; } = Array.Empty<string>();
    /// <summary>
    /// Private: aggregates are consumed only by Apply, so callers see their effect only through
    /// Fr3Table.Totals.
    /// </summary>
    IReadOnlyList<Aggregate> Aggregates { get; init; } = Array.Empty<Aggregate>();
    public sealed record Field(string Source, string Label, double Width, string Format);
    /// <summary>
    /// Expression is empty for COUNT; Group marks a memo from a group footer, otherwise it counts
    /// toward the grand total. Record equality lets Read drop exact duplicates.
    /// </summary>
    sealed record Aggregate(string Expression, bool Count, bool Group, string Format);

    public static Fr3Layout Read(byte[] content)
    {
        // The byte cap and the reader's character cap both stop at 8 MiB, and DTDs and external
        // resolution are disabled before any parsing.
        if (content.Length > 8 * 1024 * 1024) throw new InvalidDataException("Leiaute FR3 excede o limite de leitura.");
        using var buffer = new MemoryStream(content);
        using var reader = XmlReader.Create(buffer, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8 * 1024 * 1024 });
        var document = XElement.Load(reader);
        if (document.Name.LocalName != "TfrxReport") throw new InvalidDataException("Formato de leiaute não reconhecido.");
        var notices = new List<string>();
        var pages = document.Elements("TfrxReportPage").ToArray();
        // These main-dataset master bands supply the detail cells and are the only bands an
        // aggregate may name as its source.
        var detailPages = document.Descendants("TfrxMasterData").Where(n => Attr(n, "DataSetName") == "fxRelatorioDados1").ToArray();
        if (pages.Length != 1) notices.Add("Leiaute com múltiplas páginas de modelo: apresentação tabular adaptada.");
        if (document.Descendants().Any(n => n.Name.LocalName == "TfrxDetailData" || n.Name.LocalName == "TfrxMasterData" && Attr(n, "DataSetName").StartsWith("fxDetalhe", StringComparison.Ordinal)))
            notices.Add("O original contém detalhes de outras consultas; este arquivo apresenta somente a consulta principal.");
        var script = Attr(document, "ScriptText.Text");
        if (Regex.IsMatch(script, @"\b(if|for|while|case|repeat)\b|:=", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1)))
            notices.Add("O original contém lógica Pascal; ela não é executada nesta apresentação.");
        // Header candidates are static captions (no '[' and not blank) from page, column and group
        // headers; they only supply labels for detail columns.
        var candidates = document.Descendants("TfrxHeader").Concat(document.Descendants("TfrxPageHeader")).Concat(document.Descendants("TfrxGroupHeader")).SelectMany(n => n.Elements("TfrxMemoView"))
            .Where(n => !Attr(n, "Text").Contains('[') && Attr(n, "Text").Trim().Length > 0).ToArray();
        var fields = new List<Field>();
        // Ordering by Top then Left makes field order follow reading order of the band, top row
        // first.
        foreach (var cell in detailPages.SelectMany(n => n.Elements("TfrxMemoView")).OrderBy(n => Number(n, "Top")).ThenBy(n => Number(n, "Left")))
        {
            var source = Attr(cell, "DataField");
            if (source.Length == 0) source = DirectField(Attr(cell, "Text"));
            if (source.Length == 0) { if (Attr(cell, "Text").Contains('[')) notices.Add("Expressões de células do original não são recalculadas; os campos da consulta são preservados."); continue; }
            // A source already taken, compared case-insensitively, keeps its first position and
            // label.
            if (fields.Any(f => f.Source.Equals(source, StringComparison.OrdinalIgnoreCase))) continue;
            var horizontal = Number(cell, "Left");
            // The caption must start within 8 units horizontally of the cell; among those, the
            // lowest one wins and horizontal distance breaks ties.
            var header = candidates.Where(h => Math.Abs(Number(h, "Left") - horizontal) < 8).OrderByDescending(h => Number(h, "Top")).ThenBy(h => Math.Abs(Number(h, "Left") - horizontal)).FirstOrDefault();
            // Width is scaled by 0.75 with a floor of 35, so Width 100 gives 75 and Width 40 gives
            // 35.
            fields.Add(new(source, header == null ? source : Attr(header, "Text").Trim(), Math.Max(35, Number(cell, "Width") * .75), Attr(cell, "DisplayFormat.FormatStr")));
        }
        var groups = new List<string>();
        var displays = new Dictionary<string, (string Display, string Value)>(StringComparer.OrdinalIgnoreCase);
        var templates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var band in document.Descendants("TfrxGroupHeader").OrderBy(n => Number(n, "Top")))
        {
            // Only a condition that is a single field reference is reproducible; computed
            // conditions are reported and skipped.
            var name = DirectField(Attr(band, "Condition"));
            if (name.Length == 0) { notices.Add("Condição de agrupamento calculada do original não foi reproduzida."); continue; }
            groups.Add(name);
            var bound = band.Elements("TfrxMemoView").FirstOrDefault(n => ReferencedFields(Attr(n, "Text")).Length > 0);
            var label = band.Elements("TfrxMemoView").FirstOrDefault(n => !Attr(n, "Text").Contains('[') && Attr(n, "Text").TrimEnd().EndsWith(':'));
            // With a bound memo containing several references, DirectField returns an empty Value,
            // so Apply relies on the template instead.
            displays[name] = (label == null ? name : Attr(label, "Text").Trim().TrimEnd(':'), bound == null ? name : DirectField(Attr(bound, "Text")));
            if (bound != null) templates[name] = Attr(bound, "Text");
        }
        var aggregates = new List<Aggregate>();
        foreach (var memo in document.Descendants("TfrxSysMemoView"))
        {
            var text = Attr(memo, "Text");
            if (!text.Contains("SUM(", StringComparison.OrdinalIgnoreCase) && !text.Contains("COUNT(", StringComparison.OrdinalIgnoreCase)) continue;
            var match = Regex.Match(text, @"^\[(SUM|COUNT)\((.*)\)\]$", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
            var group = memo.Parent?.Name.LocalName == "TfrxGroupFooter";
            var count = match.Success && match.Groups[1].Value.Equals("COUNT", StringComparison.OrdinalIgnoreCase);
            var body = match.Groups[2].Value;
            var separator = body.LastIndexOf(',');
            // COUNT takes the whole body as the band name; SUM splits on the last comma, so commas
            // inside the expression stay in it.
            var sourceBand = count ? body : separator >= 0 ? body[(separator + 1)..].Trim() : "";
            var expression = count ? "" : separator >= 0 ? body[..separator] : "";
            // Rejected: shapes other than [SUM(...)]/[COUNT(...)], a source other than a main
            // master band, group totals when not exactly one group was read, unexpected parent
            // bands, and SUM expressions TryTerms cannot parse.
            if (!match.Success || !detailPages.Any(m => Attr(m, "Name") == sourceBand) ||
                (group && groups.Count != 1) || (memo.Parent?.Name.LocalName is not ("TfrxGroupFooter" or "TfrxFooter" or "TfrxReportSummary")) ||
                (!count && !TryTerms(expression, out _)))
            { notices.Add("Há totais ou expressões do original que exigem adaptação específica; não são estimados neste arquivo."); continue; }
            aggregates.Add(new(expression, count, group, Attr(memo, "DisplayFormat.FormatStr")));
        }
        return new Fr3Layout { Fields = fields, Groups = groups.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), GroupDisplays = displays, GroupTemplates = templates, Aggregates = aggregates.Distinct().ToArray(),
            Landscape = pages.Any(p => Number(p, "PaperWidth") > Number(p, "PaperHeight")), Notices = notices.Distinct().ToArray() };
    }
    static string Attr(XElement n, string key) => (string?)n.Attribute(key) ?? "";
    /// <summary>
    /// Decimal commas are converted to dots so "12,5" reads as 12.5; missing or unparsable
    /// attributes become 0.
    /// </summary>
    static double Number(XElement n, string key) => double.TryParse(Attr(n, key).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
    public Fr3Table Apply(IReadOnlyList<string> columns, IReadOnlyList<IReadOnlyDictionary<string, string>> rows, IReadOnlySet<string>? numeric, bool preserveExtraColumns = true)
    {
        // Maps each case-insensitive name to the real column name, so layout sources are always
        // resolved to the query's own spelling.
        var available = columns.ToDictionary(c => c, c => c, StringComparer.OrdinalIgnoreCase);
        var fields = Fields.Where(f => available.ContainsKey(f.Source)).ToList();
        // Extra query columns are appended at width 90 with their own name as label; when nothing
        // matches the layout they are added regardless of the flag.
        if (preserveExtraColumns || fields.Count == 0) fields.AddRange(columns.Where(c => !fields.Any(f => f.Source.Equals(c, StringComparison.OrdinalIgnoreCase))).Select(c => new Field(c, c, 90, "")));
        var labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A repeated label gets its source appended, e.g. a second "Valor" from column Preco
        // becomes "Valor (Preco)"; the first keeps the plain label.
        fields = fields.Select(f => f with { Label = labels.Add(f.Label) ? f.Label : f.Label + " (" + f.Source + ")" }).ToList();
        var notices = Notices.ToList();
        if (Fields.Any(f => !available.ContainsKey(f.Source))) notices.Add("Há campos do original ausentes na consulta principal; não foram inventados valores.");
        var groups = Groups.Where(available.ContainsKey).ToArray();
        if (groups.Length != Groups.Count) notices.Add("Parte do agrupamento original depende de campos não retornados pela consulta.");
        var data = new List<IReadOnlyDictionary<string, string>>();
        var groupMarks = new Dictionary<int, string>();
        string[]? previous = null;
        foreach (var record in rows)
        {
            var values = groups.Select(g => record.TryGetValue(available[g], out var value) ? value : "").ToArray();
            // A heading is recorded at the first row and whenever any grouping value differs from
            // the previous row; unsorted input therefore repeats headings.
            if (groups.Length > 0 && (previous == null || !values.SequenceEqual(previous)))
                groupMarks[data.Count] = string.Join(" • ", groups.Select((g, i) => {
                    // The bound column's value is preferred over the grouping value when present;
                    // a complete template below overrides both.
                    var display = GroupDisplays[g]; var displayValue = available.TryGetValue(display.Value, out var column) && record.TryGetValue(column, out var boundValue) ? boundValue : values[i];
                    if (GroupTemplates.TryGetValue(g, out var template))
                    {
                        // Substitution runs only when every referenced field exists; missing
                        // per-row values become empty text.
                        if (ReferencedFields(template).All(available.ContainsKey))
                            displayValue = Regex.Replace(template, @"\[fxRelatorioDados1\.""([^""]+)""\]", m => record.TryGetValue(available[m.Groups[1].Value], out var fieldValue) ? fieldValue : "", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
                        else notices.Add("Descrição de agrupamento depende de campo ausente; exibido o identificador disponível.");
                    }
                    return display.Display + ": " + displayValue;
                }));
            previous = values;
            data.Add(fields.ToDictionary(f => f.Label, f => record.TryGetValue(available[f.Source], out var value) ? value : ""));
        }
        // Numeric status comes from the caller's set keyed by real column name, but fields
        // ReportFormatting.IsIdentifier accepts are excluded.
        var numericLabels = new HashSet<string>(fields.Where(f => numeric?.Contains(available[f.Source]) == true && !ReportFormatting.IsIdentifier(f.Source)).Select(f => f.Label));
        var aggregateMarks = new Dictionary<int, string>();
        // Cuts are heading positions plus the row count, e.g. headings at 0 and 3 over 5 rows give
        // subtotals at 3 (rows 0–2) and at 5 (rows 3–4). With no groups there are no segments.
        var cuts = groupMarks.Keys.Append(rows.Count).ToArray();
        for (var i = 1; i < cuts.Length; i++)
        {
            var segment = Formula(Aggregates.Where(a => a.Group), cuts[i - 1], cuts[i]);
            if (segment.Length > 0) aggregateMarks[cuts[i]] = "Subtotal — " + segment;
        }
        var total = Formula(Aggregates.Where(a => !a.Group), 0, rows.Count);
        // The grand total shares the final slot with the last subtotal, appended on a new line.
        if (total.Length > 0) aggregateMarks[rows.Count] = (aggregateMarks.TryGetValue(rows.Count, out var prior) ? prior + "\n" : "") + "Total geral — " + total;
        return new(fields.Select(f => f.Label).ToArray(), data, numericLabels, fields.ToDictionary(f => f.Label, f => f.Width), fields.ToDictionary(f => f.Label, f => f.Format), groupMarks, aggregateMarks, Landscape, notices.Distinct().ToArray());

        // Local function that captures available, rows, fields and notices; an empty range gives
        // "Registros: 0" or a sum of 0.
        string Formula(IEnumerable<Aggregate> formulas, int start, int end)
        {
            var result = new List<string>();
            foreach (var aggregate in formulas)
            {
                if (aggregate.Count) { result.Add("Registros: " + (end - start)); continue; }
                TryTerms(aggregate.Expression, out var terms);
                decimal total = 0;
                var valid = terms.All(t => available.ContainsKey(t.Source));
                for (var r = start; r < end && valid; r++)
                    foreach (var term in terms)
                    {
                        // Values must parse as invariant decimals, so "1,5" or "1,234" invalidates
                        // the aggregate rather than being skipped.
                        if (!available.TryGetValue(term.Source, out var column) || !rows[r].TryGetValue(column, out var text) || !decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) { valid = false; break; }
                        // Decimal overflow also invalidates the whole aggregate.
                        try { total += value * term.Sign; } catch (OverflowException) { valid = false; break; }
                    }
                if (!valid)
                {
                    notices.Add("Um total não pôde ser calculado com os valores retornados; nenhuma substituição por zero foi feita.");
                    continue;
                }
                // Only the first term omits "+ ", giving labels like "Valor − Desconto"; a term
                // with no field in the output falls back to its source name.
                static string Label(List<(string Source, int Sign)> terms, IReadOnlyList<Field> fields, int i) => (i == 0 ? (terms[i].Sign < 0 ? "− " : "") : (terms[i].Sign < 0 ? "− " : "+ ")) + (fields.FirstOrDefault(f => f.Source.Equals(terms[i].Source, StringComparison.OrdinalIgnoreCase))?.Label ?? terms[i].Source);
                var label = string.Join(" ", terms.Select((term, i) => Label(terms, fields, i)));
                var resultFormat = aggregate.Format.Length > 0 ? aggregate.Format :
                    terms.Count == 1 ? fields.FirstOrDefault(f => f.Source.Equals(terms[0].Source, StringComparison.OrdinalIgnoreCase))?.Format ?? "" : "";
                // Formats the sum through a one-column ReportFormatting whose only column, total,
                // is numeric, using the memo's format, else the single term's field format, else
                // none.
                var presenter = new ReportFormatting(new HashSet<string> { "total" }, new Dictionary<string, string>([new KeyValuePair<string, string>("total", resultFormat)]));
                result.Add(label + ": " + presenter.Display("total", total.ToString(CultureInfo.InvariantCulture)));
            }
            return string.Join(" • ", result);
        }
    }
}
