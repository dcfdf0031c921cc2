/*
 * Renders a table of string rows into a multi-page PDF written by hand. WriteReport splits the
 * columns into bands that fit the page width and lays out each band on its own run of pages: title
 * block, notes and filters, header row, wrapped cells and total banners. It stamps footers once
 * the page count is known. Page records drawing operators using top-down coordinates and flips
 * them into PDF's bottom-up space. WritePdf then serializes the catalog, page tree, content
 * streams and two Helvetica fonts, tracking byte offsets for the cross-reference table.
 */
using System.Globalization;
using System.Text;

namespace VelsaNia;

public static class SimplePdfWriter
{
    /// <summary>
    /// Windows-1252 matches the fonts' /WinAnsiEncoding, and both Measure and Escape use it, so
    /// measured widths refer to the same bytes that get drawn.
    /// </summary>
    private static readonly Encoding WinAnsi = CreateEncoding();

    /// <summary>
    /// On .NET Core, code page 1252 is only available after the code-pages provider is registered.
    /// </summary>
    private static Encoding CreateEncoding()
    { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); return Encoding.GetEncoding(1252); }

    public static void WriteReport(string path, string title, int codFilial, IReadOnlyDictionary<string, string> filters, IReadOnlyList<string> columns, IReadOnlyList<IReadOnlyDictionary<string, string>> rows, IReadOnlySet<string>? numericColumns = null, Fr3Table? layout = null)
    {
        const int PageMargin = 28; const double FontSize = 8.5; const int LineHeight = 11;
        // Landscape is used when the layout asks for it or when the summed column widths exceed
        // the portrait usable width of 595 - 56 = 539 points.
        var format = new ReportFormatting(numericColumns, layout?.Formats); var landscape = layout?.Landscape == true || columns.Sum(RequiredColumnWidth) > 595 - (PageMargin * 2);
        int width = landscape ? 842 : 595, height = landscape ? 595 : 842; var usableWidth = width - PageMargin * 2;
        var bands = new List<List<int>>(); var band = new List<int>(); double bandWidth = 0;
        for (var col = 0; col < columns.Count; col++)
        {
            var needed = RequiredColumnWidth(columns[col]);
            // Every band after the first starts with column 0 so rows stay identifiable. Because
            // of the Count > 1 test, a too-wide column is still added to a band that has one
            // member. Example with 200-point columns and 539 usable: the bands are {0,1}, {0,2},
            // {0,3}.
            if (bandWidth + needed > usableWidth && band.Count > 1) { bands.Add(band); band = new List<int> { 0 }; bandWidth = RequiredColumnWidth(columns[0]); }
            band.Add(col); bandWidth += needed;
        }
        if (band.Count > 0) bands.Add(band);
        // With no columns, one empty band still produces a page.
        if (bands.Count == 0) bands.Add([]);
        var pages = new List<Page>();
        var generated = DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

        for (var bandIndex = 0; bandIndex < bands.Count; bandIndex++)
        {
            var indexes = bands[bandIndex];
            var totalWidth = indexes.Sum(i => RequiredColumnWidth(columns[i]));
            // Scales the band's preferred widths so they fill the usable width exactly. For
            // example, 100 and 300 in 539 become 134.75 and 404.25.
            var widths = indexes.Select(i => usableWidth * RequiredColumnWidth(columns[i]) / totalWidth).ToArray();
            // The 12 points removed cover the 6-point padding on each side of a cell.
            var headings = indexes.Select((i, j) => Wrap(columns[i], widths[j] - 12, FontSize, true)).ToArray();
            var overflowNotes = new List<string>();
            // A heading that wraps past 10 lines is replaced by its 1-based "Coluna n" label, and
            // its full name is moved into the notes above the table.
            for (var h = 0; h < headings.Length; h++) if (headings[h].Count > 10) { overflowNotes.Add($"Coluna {indexes[h]+1}: {columns[indexes[h]]}"); headings[h] = Wrap($"Coluna {indexes[h]+1}", widths[h] - 12, FontSize, true); }
            // EndPage draws at most two title lines, so a longer title is repeated in full as a
            // note.
            var titleLines = Wrap(title, usableWidth - 16, 15, true); if (titleLines.Count > 2) overflowNotes.Insert(0, "Título completo: " + title);
            // The height is the tallest heading's line count times 11, plus 12, with a minimum of
            // 26. Three heading lines give 45.
            double headerHeight = Math.Max(26, Math.Max(1, headings.Length == 0 ? 1 : headings.Max(h => h.Count)) * LineHeight + 12);
            // EndPage and HeaderRow are local functions that reassign page and y. This first call
            // opens the band's first page without a table header.
            Page page = null!; double y = 0; EndPage(false);

            foreach (var note in overflowNotes.Concat(filters.Select(f => f.Key + ": " + f.Value)).SelectMany(note => Wrap(note, usableWidth, 8, false)))
            {
                if (y + 14 > height - 45) EndPage(false);
                page.Text(PageMargin, y, note, 8, false, "0.35 0.40 0.46"); y += LineHeight;
            }
            y += 10; HeaderRow();
            if (rows.Count == 0) page.Text(36, y + 12, "Nenhum registro retornado para os filtros informados.", 9, false, "0.15 0.18 0.22");

            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                // Totals and GroupBreaks are keyed by row index, and their banners are drawn
                // before that row. A Totals entry keyed by rows.Count is drawn after the last row.
                if (layout is not null && layout.Totals.TryGetValue(rowIndex, out var totalColumn)) TotalBanner(totalColumn);
                if (layout is not null && layout.GroupBreaks.TryGetValue(rowIndex, out var breakColumn)) TotalBanner(breakColumn);
                var row = rows[rowIndex];
                var lines = indexes.Select((columnIndex, position) =>
                {
                    var column = columns[columnIndex]; row.TryGetValue(column, out var value); var display = format.Display(column, value ?? "");
                    return Wrap(display, widths[position] - 12, FontSize, false);
                }).ToArray();
                int totalRows = lines.Length == 0 ? 1 : lines.Max(c => c.Count), rendered = 0; bool continuedAfterHeader = false;
                while (rendered < totalRows)
                {
                    // Counts the 11-point lines that fit between y and the bottom limit. That
                    // limit leaves 42 points for the footer and 10 for the row's padding.
                    int available = (int)Math.Floor((height - 42 - y - 10) / LineHeight);
                    if (available < 1) { EndPage(true); continue; }
                    // A row that does not fit in the remaining space but would fit whole on a
                    // fresh page is moved there once instead of being split. The flag prevents
                    // moving it again, so a row taller than any page is split.
                    if (rendered == 0 && !continuedAfterHeader && totalRows > available && totalRows * LineHeight + headerHeight + 110 < height) { EndPage(true); continuedAfterHeader = true; continue; }
                    int lineCount = Math.Min(available, totalRows - rendered);
                    var rowHeight = lineCount * LineHeight + 10;
                    // Shading is chosen by row index, so every piece of a split row keeps the same
                    // fill.
                    page.Rect(PageMargin, y, usableWidth, rowHeight, rowIndex % 2 == 0 ? "0.95 0.97 0.98" : "1 1 1", true);
                    double x = PageMargin;
                    for (var position = 0; position < indexes.Count; position++)
                    {
                        if (position > 0) page.Line(x, y, x, y + rowHeight);
                        // Shorter cells stop drawing once their own lines run out.
                        for (var visibleLine = 0; visibleLine < lineCount && rendered + visibleLine < lines[position].Count; visibleLine++)
                        { var line = lines[position][rendered + visibleLine]; var textX = format.IsNumeric(columns[indexes[position]]) ? x + widths[position] - 6 - Measure(line, FontSize, false) : x + 6; page.Text(textX, y + 5 + visibleLine * LineHeight, line, FontSize, false, "0.15 0.18 0.22"); }
                        x += widths[position];
                    }
                    y += rowHeight; rendered += lineCount;
                    // The rest of a split row continues on a new page under a repeated header.
                    if (rendered < totalRows) EndPage(true);
                }
            }
            if (layout is not null && layout.Totals.TryGetValue(rows.Count, out var finalTotalColumn)) TotalBanner(finalTotalColumn);

            // Starts a new page and draws the title, the branch and timestamp line, and the band
            // label. It redraws the column header only when asked.
            void EndPage(bool tableHeader)
            {
                page = new Page(width, height); pages.Add(page); y = PageMargin;
                page.Rect(PageMargin, y, 4, 20, "0.12 0.39 0.48");
                foreach (var line in titleLines.Take(2)) { page.Text(PageMargin + 12, y, line, 15, true, "0.12 0.20 0.30"); y += 19; }
                y += 8; page.Text(PageMargin, y, $"Filial Gestores: {codFilial}   |   Gerado em: {generated}   |   {rows.Count} registros", 8, false, "0.35 0.40 0.46"); y += 17;
                if (bands.Count > 1) { page.Text(PageMargin, y, $"Grupo de colunas {bandIndex + 1}/{bands.Count} — primeira coluna repetida para referência", 8, false, "0.15 0.18 0.22"); y += 16; }
                if (tableHeader) HeaderRow();
            }
            void HeaderRow()
            {
                // Starts a new page if the header plus the 35 points of a one-line row would not
                // fit, so a header never sits alone at the page bottom.
                if (y + headerHeight + 35 > height - PageMargin) EndPage(tableHeader: false);
                // With an empty band the page-break check still runs, but no header is drawn.
                if (indexes.Count == 0) return;
                page.Rect(PageMargin, y, usableWidth, headerHeight, "0.12 0.25 0.35"); double x = PageMargin;
                for (int c = 0; c < indexes.Count; c++)
                { for (int l = 0; l < headings[c].Count; l++) page.Text(x + 6, y + 6 + l * LineHeight, headings[c][l], FontSize, true, "1 1 1"); x += widths[c]; }
                y += headerHeight;
            }
            // Each wrapped banner line takes 20 points. A page break here repeats the column
            // header.
            void TotalBanner(string message) { foreach (var line in Wrap(message, usableWidth - 16, 9, true)) { if (y + 24 > height - 42) EndPage(tableHeader: true); page.Rect(PageMargin, y, usableWidth, 20, "0.88 0.93 0.95"); page.Text(PageMargin + 8, y + 5, line, 9, true, "0.15 0.18 0.22"); y += 20; } }
        }
        // Footers are added after all bands because "Página i de n" needs the final count.
        // Numbering runs across all bands.
        for (int i = 0; i < pages.Count; i++)
        {
            pages[i].Line(PageMargin, height - 31, width - PageMargin, height - 31);
            pages[i].Text(PageMargin, height - 24, "Garrobex • Relatórios Gestores", 7, false, "0.4 0.45 0.5");
            pages[i].Text(width - 110, height - 24, $"Página {i + 1} de {pages.Count}", 7, false, "0.15 0.18 0.22");
        }
        WritePdf(path, pages);

        // Widths fixed by the layout are clamped to 45–240 points; otherwise the formatter's
        // preferred width is used.
        double RequiredColumnWidth(string column) => layout?.Widths.TryGetValue(column, out var fixedWidth) == true ? Math.Clamp(fixedWidth, 45, 240) : format.PreferredWidth(column);
    }

    /// <summary>
    /// Greedy word wrap done per paragraph. A word wider than the limit is cut into the longest
    /// prefixes that fit. An empty paragraph produces an empty line, so blank lines are kept.
    /// </summary>
    private static List<string> Wrap(string text, double width, double size, bool bold)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Replace("\r", "").Split('\n'))
        {
            var current = "";
            foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (current.Length > 0 && Measure($"{current} {word}", size, bold) > width) { lines.Add(current); current = ""; }
                var chunk = word;
                while (Measure(chunk, size, bold) > width)
                {
                    // n starts at 1, so each cut removes at least one character even when a single
                    // glyph is wider than the limit; this keeps the loop from running forever.
                    var n = 1; while (n < chunk.Length && Measure(chunk[..(n + 1)], size, bold) <= width) n++;
                    if (current.Length > 0) { lines.Add(current); current = ""; }
                    lines.Add(chunk[..n]); chunk = chunk[n..];
                }
                if (chunk.Length > 0) current = current.Length == 0 ? chunk : current + " " + chunk;
            }
            lines.Add(current);
        }
        return lines.Count == 0 ? [""] : lines;
    }

    /// <summary>
    /// The width tables hold thousandths of an em per byte, so the sum is scaled by size/1000.
    /// </summary>
    private static double Measure(string text, double size, bool bold) => WinAnsi.GetBytes(text).Sum(b => bold ? PdfTextMetrics.Bold[b] : PdfTextMetrics.Regular[b]) * size / 1000.0;

    /// <summary>
    /// Bytes outside printable ASCII become three-digit octal escapes, such as é (byte 233)
    /// becoming \351. Parentheses and backslash get a backslash prefix. This keeps the literal
    /// string ASCII and its parentheses balanced.
    /// </summary>
    private static string Escape(string text) => string.Concat(WinAnsi.GetBytes(text).Select(b => b < 32 || b > 126 ? "\\" + Convert.ToString(b, 8).PadLeft(3, '0') : b is 40 or 41 or 92 ? "\\" + (char)b : ((char)b).ToString()));

    /// <summary>
    /// The invariant culture forces a dot as the decimal separator, with at most three decimals.
    /// </summary>
    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Objects are numbered as follows: 1 is the catalog, 2 the page tree, page i is 3+2i with its
    /// content at 4+2i, then the two fonts. Two pages give pages 3 and 5, contents 4 and 6, and
    /// fonts 7 and 8.
    /// </summary>
    private static void WritePdf(string path, IReadOnlyList<Page> pages)
    {
        // The leading 0 stands for object 0, so offsets[id] matches the object number. This only
        // holds because Obj is called in ascending id order.
        using var stream = File.Create(path); var offsets = new List<long> { 0 };
        void Write(string text) => stream.Write(Encoding.ASCII.GetBytes(text));
        void Obj(int id, string content) { offsets.Add(stream.Position); Write($"{id} 0 obj\n{content}\nendobj\n"); }
        Write("%PDF-1.4\n"); Obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
        Obj(2, $"<< /Type /Pages /Count {pages.Count} /Kids [{string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => $"{3 + i * 2} 0 R"))}] >>");
        int regular = 3 + pages.Count * 2;
        for (var i = 0; i < pages.Count; i++)
        {
            var page = pages[i]; var id = 3 + i * 2;
            Obj(id, $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(page.Width)} {N(page.Height)}] /Resources << /Font << /F1 {regular} 0 R /F2 {regular + 1} 0 R >> >> /Contents {4 + i * 2} 0 R >>");
            var pageContent = page.Content.ToString();
            // The content is ASCII because Escape octal-encodes everything else, so /Length equals
            // the number of bytes written.
            Obj(4 + i * 2, $"<< /Length {Encoding.ASCII.GetByteCount(pageContent)} >>\nstream\n{pageContent}endstream");
        }
        Obj(regular, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        Obj(regular + 1, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
        // Each cross-reference entry is formatted to exactly 20 bytes, including its trailing
        // space and newline.
        var xref = stream.Position; Write($"xref\n0 {offsets.Count}\n0000000000 65535 f \n");
        foreach (var offset in offsets.Skip(1)) Write($"{offset:0000000000} 00000 n \n");
        Write($"trailer\n<< /Size {offsets.Count} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
    }

    private sealed class Page(double width, double height)
    {
        public double Width => width; public double Height => height; public StringBuilder Content { get; } = new();
        /// <summary>
        /// y counts down from the top. Subtracting size puts the baseline one font size below y, so
        /// y acts as the top of the text.
        /// </summary>
        public void Text(double x, double y, string text, double size, bool bold = false, string color = "0.15 0.18 0.22") => Content.AppendLine($"BT {color} rg /{(bold ? "F2" : "F1")} {N(size)} Tf 1 0 0 1 {N(x)} {N(Height - y - size)} Tm ({Escape(text)}) Tj ET");
        /// <summary>
        /// "B" fills and strokes the gray border; "f" only fills.
        /// </summary>
        public void Rect(double x, double y, double w, double h, string color, bool border = false) => Content.AppendLine($"{color} rg 0.82 0.85 0.88 RG 0.4 w {N(x)} {N(Height - y - h)} {N(w)} {N(h)} re {(border ? "B" : "f")}");
        public void Line(double x, double y, double x2, double y2) => Content.AppendLine($"0.82 0.85 0.88 RG 0.4 w {N(x)} {N(Height - y)} m {N(x2)} {N(Height - y2)} l S");
    }
}
