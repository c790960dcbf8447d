/*
 * Fills $$Name$$ placeholders in Word (.docx, .dotx) and Excel (.xlsx) templates with supplied
 * values, and lists the placeholder names a template contains. Rendering copies the input into a
 * memory stream, edits that copy with the Open XML SDK and returns its bytes, so the source stream
 * or file is not modified. For Word, the text of each paragraph in the body, headers, footers,
 * footnotes and endnotes is joined, so placeholders split across runs are still found, and
 * ReplaceTextNodes rewrites the affected Text nodes. For Excel, non-formula text cells are read
 * through the shared string table or inline strings, and a cell holding exactly one placeholder
 * can take a typed number, boolean or date.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Globalization;
using System.Text.RegularExpressions;
using SpreadsheetText = DocumentFormat.OpenXml.Spreadsheet.Text;
using WordText = DocumentFormat.OpenXml.Wordprocessing.Text;

namespace Silver.Services;

public static class OfficeTemplateRenderer
{
    /// <summary>
    /// Captures the name between two pairs of dollar signs; the name cannot contain a dollar sign
    /// or line break, so "$$Total$$" yields "Total" while "$$a$b$$" does not match at all.
    /// </summary>
    private static readonly Regex Placeholder = new(@"\$\$([^$\r\n]+)\$\$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Compares case-insensitively; a null extension gives false.
    /// </summary>
    public static bool Supports(string? extension) => extension?.ToLowerInvariant() is ".docx" or ".dotx" or ".xlsx";

    /// <summary>
    /// Both folder and name must be relative. The result must resolve inside
    /// applicationPath/Xml/Templates after normalization, so a name like "..\..\x.docx" that climbs
    /// out throws ArgumentException.
    /// </summary>
    public static string ResolveTemplatePath(string applicationPath, string? folder, string name)
    {
        if (string.IsNullOrWhiteSpace(applicationPath) || string.IsNullOrWhiteSpace(name)
            || Path.IsPathRooted(folder ?? "") || Path.IsPathRooted(name))
            throw new ArgumentException("A relative template folder and filename are required.");
        // The trailing separator makes the prefix test accept only this folder, not a sibling such
        // as "TemplatesOld".
        var templates = Path.GetFullPath(Path.Combine(applicationPath, "Xml", "Templates")) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(templates, folder ?? "", name));
        if (!full.StartsWith(templates, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new ArgumentException("The template must be inside Xml/Templates.");
        return full;
    }

    public static List<string> GetParameterNames(string path)
    {
        using var stream = File.OpenRead(path);
        return GetParameterNames(stream, Path.GetExtension(path));
    }

    /// <summary>
    /// Returns each distinct name in first-seen order using ordinal comparison. Excel formula cells
    /// are skipped. Word text is joined per paragraph, so a name split over runs still matches. Any
    /// extension other than the three supported throws NotSupportedException.
    /// </summary>
    public static List<string> GetParameterNames(Stream input, string extension)
    {
        var names = new List<string>();
        if (extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            using var document = SpreadsheetDocument.Open(input, false);
            foreach (var cell in document.WorkbookPart!.WorksheetParts.SelectMany(p => p.Worksheet.Descendants<Cell>()))
                if (cell.CellFormula is null) Add(CellText(cell, document.WorkbookPart));
        }
        else if (Supports(extension))
        {
            using var document = WordprocessingDocument.Open(input, false);
            foreach (var paragraph in WordParagraphs(document)) Add(string.Concat(ParagraphTexts(paragraph).Select(t => t.Text)));
        }
        else throw new NotSupportedException($"Unsupported Office template extension: {extension}");
        return names.Distinct(StringComparer.Ordinal).ToList();
        // Adds every captured name, duplicates included; duplicates are removed when the list is
        // returned.
        void Add(string text) => names.AddRange(Placeholder.Matches(text).Select(m => m.Groups[1].Value));
    }

    public static byte[] Render(string path, IReadOnlyDictionary<string, object?> values)
    {
        using var stream = File.OpenRead(path);
        return Render(stream, Path.GetExtension(path), values);
    }

    /// <summary>
    /// Each document is disposed at the end of its branch, which writes the edits into output
    /// before ToArray. Placeholders whose name is not a key in values are left as they are.
    /// </summary>
    public static byte[] Render(Stream input, string extension, IReadOnlyDictionary<string, object?> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        using var output = new MemoryStream();
        input.CopyTo(output);
        output.Position = 0;
        if (extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            using var document = SpreadsheetDocument.Open(output, true);
            foreach (var part in document.WorkbookPart!.WorksheetParts)
            {
                foreach (var cell in part.Worksheet.Descendants<Cell>())
                {
                    if (cell.CellFormula is not null) continue;
                    var text = CellText(cell, document.WorkbookPart);
                    var matches = Placeholder.Matches(text);
                    // Cells with no placeholder that has a value keep their original content and
                    // type.
                    if (!matches.Any(m => values.ContainsKey(m.Groups[1].Value))) continue;
                    // For example, text "$$Qty$$" with value 5 becomes a numeric cell 5, while
                    // "Qty: $$Qty$$" stays text "Qty: 5". If SetTypedCell declines the value, for
                    // example a string, the cell falls through to text replacement.
                    var wholeCell = matches.Count == 1 && matches[0].Length == text.Length;
                    if (wholeCell && values.TryGetValue(matches[0].Groups[1].Value, out var typed) && SetTypedCell(cell, typed)) continue;
                    // Inline or shared rich text is cloned so run formatting is kept. The shared
                    // string item itself is never edited, since other cells can refer to the same
                    // entry.
                    var inline = cell.InlineString?.CloneNode(true) as InlineString;
                    if (cell.DataType?.Value == CellValues.SharedString)
                    {
                        var item = document.WorkbookPart.SharedStringTablePart!.SharedStringTable.Elements<SharedStringItem>()
                            .ElementAt(int.Parse(cell.CellValue!.Text, CultureInfo.InvariantCulture));
                        inline = new InlineString(item.ChildElements.Select(c => c.CloneNode(true)));
                    }
                    // Plain String cells have neither form, so their text becomes a single Text
                    // element.
                    inline ??= new InlineString(new SpreadsheetText(text));
                    ReplaceTextNodes(inline.Descendants<SpreadsheetText>().ToList(), t => t.Text!, (t, s) => { t.Text = s; t.Space = SpaceProcessingModeValues.Preserve; }, values);
                    // The cell is converted to an inline string; clearing CellValue drops any
                    // shared-string index.
                    cell.CellValue = null; cell.InlineString = inline; cell.DataType = CellValues.InlineString;
                }
                part.Worksheet.Save();
            }
            // Full recalculation on load makes formulas that depend on replaced cells show updated
            // results when the file is opened.
            var workbook = document.WorkbookPart!.Workbook;
            workbook.CalculationProperties ??= new();
            document.WorkbookPart.Workbook.CalculationProperties.FullCalculationOnLoad = true;
            document.WorkbookPart.Workbook.CalculationProperties.ForceFullCalculation = true;
            document.WorkbookPart.Workbook.Save();
        }
        else if (Supports(extension))
        {
            using var document = WordprocessingDocument.Open(output, true);
            // A .dotx template is saved as a regular document type, so the output is a document
            // rather than a template.
            if (document.DocumentType != WordprocessingDocumentType.Document) document.ChangeDocumentType(WordprocessingDocumentType.Document);
            foreach (var paragraph in WordParagraphs(document))
                ReplaceTextNodes(ParagraphTexts(paragraph), t => t.Text!, (t, s) => { t.Text = s; t.Space = SpaceProcessingModeValues.Preserve; }, values);
        }
        else throw new NotSupportedException($"Unsupported Office template extension: {extension}");
        return output.ToArray();
    }

    /// <summary>
    /// A missing main document part throws InvalidDataException; footnote and endnote parts are
    /// included only when present.
    /// </summary>
    private static IEnumerable<Paragraph> WordParagraphs(WordprocessingDocument document)
    {
        var parts = document.MainDocumentPart ?? throw new InvalidDataException("Missing Word document part.");
        var roots = new List<OpenXmlElement> { parts.Document };
        roots.AddRange(parts.HeaderParts.Select(p => p.Header)); roots.AddRange(parts.FooterParts.Select(p => p.Footer));
        if (parts.FootnotesPart is not null) roots.Add(parts.FootnotesPart.Footnotes);
        if (parts.EndnotesPart is not null) roots.Add(parts.EndnotesPart.Endnotes);
        return roots.SelectMany(r => r.Descendants<Paragraph>());
    }

    /// <summary>
    /// Keeps only Text nodes whose nearest Paragraph ancestor is this paragraph. Text in a nested
    /// paragraph, such as one in a text box, is therefore handled once, with its own paragraph.
    /// </summary>
    private static List<WordText> ParagraphTexts(Paragraph paragraph) => paragraph.Descendants<WordText>()
        .Where(t => t.Ancestors<Paragraph>().First() == paragraph).ToList();

    /// <summary>
    /// Shared strings are read by index into the table, while inline strings and String cells are
    /// read directly. Numbers, booleans and untyped cells give "", so placeholders are only found
    /// in text cells.
    /// </summary>
    private static string CellText(Cell cell, WorkbookPart workbook) => cell.DataType?.Value == CellValues.SharedString
        ? workbook.SharedStringTablePart!.SharedStringTable.Elements<SharedStringItem>().ElementAt(int.Parse(cell.CellValue!.Text, CultureInfo.InvariantCulture)).InnerText
        : cell.DataType?.Value == CellValues.InlineString ? cell.InlineString?.InnerText ?? ""
        : cell.DataType?.Value == CellValues.String ? cell.CellValue?.Text ?? "" : "";

    /// <summary>
    /// Returns false for any type it does not handle, including string and null, so the caller does
    /// text replacement instead. NaN or infinity throws. Booleans are stored as 1 or 0, and numbers
    /// use invariant culture, so 2.5m is written as "2.5" under any current culture.
    /// </summary>
    private static bool SetTypedCell(Cell cell, object value)
    {
        string text; EnumValue<CellValues> type;
        switch (value)
        {
            case double n when !double.IsFinite(n):
                throw new ArgumentException("Excel numeric parameters must be finite numbers.");
            case float n when !float.IsFinite(n):
                throw new ArgumentException("Excel numeric parameters must be finite numbers.");
            case bool b: type = CellValues.Boolean; text = b ? "1" : "0"; break;
            case DateTime date: type = CellValues.Date; text = new CellValue(date).Text; break;
            case double or float or byte or sbyte or short or ushort or int or uint or long or ulong or decimal:
                type = CellValues.Number; text = Convert.ToString(value, CultureInfo.InvariantCulture)!; break;
            default: return false;
        }
        cell.InlineString = null; cell.CellValue = new(text); cell.DataType = type;
        return true;
    }

    /// <summary>
    /// starts[i] is the offset of node i in the joined text. Segments "$$Na" and "me$$ x" give
    /// starts 0 and 4; the match at 0, length 8, has first 0 and last 1. Node 0 becomes the value
    /// and node 1 keeps " x". Matches run from last to first, so earlier offsets stay valid after
    /// each edit.
    /// </summary>
    private static void ReplaceTextNodes<T>(List<T> nodes, Func<T, string> get, Action<T, string> set, IReadOnlyDictionary<string, object?> values)
    {
        var segments = nodes.Select(get).ToArray(); var text = string.Concat(segments);
        var starts = new int[nodes.Count]; for (var i = 1; i < nodes.Count; i++) starts[i] = starts[i - 1] + segments[i - 1].Length;
        foreach (Match match in Placeholder.Matches(text).Cast<Match>().Reverse())
        {
            if (!values.TryGetValue(match.Groups[1].Value, out var value)) continue;
            var first = Array.FindLastIndex(starts, s => s <= match.Index);
            var last = Array.FindLastIndex(starts, s => s < match.Index + match.Length);
            var prefix = get(nodes[first])[..(match.Index - starts[first])];
            var suffix = get(nodes[last])[(match.Index + match.Length - starts[last])..];
            // Uses the current culture, so 2.5 renders as "2,5" under a culture with a decimal
            // comma; null renders as "".
            var replacement = Convert.ToString(value, CultureInfo.CurrentCulture) ?? "";
            if (first == last) set(nodes[first], prefix + replacement + suffix);
            else
            {
                set(nodes[first], prefix + replacement);
                // Nodes lying wholly inside the placeholder are emptied rather than removed, which
                // keeps node indexes stable for later matches.
                for (var i = first + 1; i < last; i++) set(nodes[i], "");
                set(nodes[last], suffix);
            }
        }
    }
}
