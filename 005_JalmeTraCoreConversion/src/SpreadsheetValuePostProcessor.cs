/*
 * Reopens a finished .xlsx package, rewrites worksheet formulas, trims trailing empty cells and
 * rows, and turns sheets wider than the portrait print area to landscape. Apply loads every zip
 * entry into memory and reads the shared-string table once. It then passes each worksheet through
 * RewriteSheet, which calls TryRewriteFormula per cell, prunes cells judged by HasContent,
 * refreshes the dimension and checks print width. Formula text goes through a character scanner in
 * RewriteForExcel that copies string literals untouched, then through regex substitutions. Entries
 * are written back only when a sheet changed, through a temporary file copied over the original.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace JalmeTra.Core.Conversion;

/// <summary>
/// Rescues spreadsheets whose cached formula values collapsed.
///
/// DATEVALUE and TIMEVALUE calls whose argument is not a string literal are
/// replaced by their argument in parentheses, so the rest of the expression is
/// evaluated from the value itself.
///
/// Bare =IF(D8,x,y) becomes =IF(N(D8),x,y), and a chain of added cell references
/// such as =I241+J241 becomes =SUM(I241,J241), so blank or text cells count as zero.
///
/// Where a rewritten cell has a value cached as an error it is dropped rather than
/// kept: an absent value is recalculated on open.
/// </summary>
public static class SpreadsheetValuePostProcessor
{
    /// <summary>
    /// Every element lookup below is qualified by this namespace, so elements in any other
    /// namespace are not found.
    /// </summary>
    private static readonly XNamespace SpreadsheetNs =
        "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// <summary>
    /// TryMatchNumericTextFunction matches these names case-insensitively, and only where no letter
    /// comes right before them.
    /// </summary>
    private static readonly string[] NumericTextFunctions =
    [
        "TIMEVALUE",
        "DATEVALUE",
    ];

    /// <summary>
    /// Captures a single cell reference, with optional $ anchors, directly followed by a comma. A
    /// condition such as D8&gt;0 does not match. After the rewrite, IF(N(D8), no longer matches
    /// because N( follows the parenthesis, so a second pass changes nothing here.
    /// </summary>
    private static readonly Regex BareIfCondition = new(
        @"\bIF\s*\(\s*(\$?[A-Z]{1,3}\$?\d+)\s*,",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // A run of cell references joined by + that is not part of a longer expression
    // on its left or right, nor tied to a sheet name or range; it is rewritten as a
    // SUM over the same cells.
    private static readonly Regex CellAddition = new(
        @"(?<![\w)!:*/^$-]\s*)\+?\s*((?:\$?[A-Z]{1,3}\$?\d+)(?:\s*\+\s*\$?[A-Z]{1,3}\$?\d+)+)(?!\s*[\w(:!*/^%])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Pulls each reference out of the text that CellAddition captured.
    /// </summary>
    private static readonly Regex CellReferencePattern = new(
        @"\$?[A-Z]{1,3}\$?\d+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Character width for columns without a usable col entry; ColumnWidthInches turns it into 59
    /// pixels, about 0.615 inch.
    /// </summary>
    private const double DefaultColumnWidth = 8.43;
    /// <summary>
    /// Left or right margin used when pageMargins or that attribute is missing or unparsable.
    /// </summary>
    private const double DefaultMarginInches = 0.75;

    /// <summary>
    /// True only for spreadsheet output written to a path ending in .xlsx, compared
    /// case-insensitively.
    /// </summary>
    public static bool ShouldApply(ProductConfiguration product, string outputPath)
    {
        if (product.OutputFamily != OutputFamily.Spreadsheet)
        {
            return false;
        }

        return outputPath.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase);
    }

    /// <returns><see langword="true" /> when any cell was rewritten</returns>
    public static bool Apply(string xlsxPath)
    {
        // A blank or nonexistent path returns false without touching the disk.
        if (string.IsNullOrWhiteSpace(xlsxPath) || !File.Exists(xlsxPath))
        {
            return false;
        }

        // Entries are held as bytes; only worksheets that change are re-serialized, and all other
        // entries are written back unchanged.
        Dictionary<string, byte[]> entries = ReadAllEntries(xlsxPath);
        List<string> sharedStrings = LoadSharedStrings(entries);
        bool changed = false;

        // The keys are copied to a list first because the loop stores rewritten bytes back into
        // the same dictionary.
        foreach (string name in entries.Keys.Where(IsWorksheetPart).ToList())
        {
            XDocument document = XDocument.Parse(Encoding.UTF8.GetString(entries[name]));
            if (RewriteSheet(document, sharedStrings))
            {
                entries[name] = SaveXml(document);
                changed = true;
            }
        }

        // An unchanged workbook is never rewritten, so its file stays as it was.
        if (!changed)
        {
            return false;
        }

        WriteEntries(xlsxPath, entries);
        return true;
    }

    /// <summary>
    /// Accepts part names such as xl/worksheets/sheet1.xml, case-insensitively.
    /// </summary>
    private static bool IsWorksheetPart(string name)
    {
        return name.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase)
               && name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
               && !name.Contains("/_rels/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rewrites the sheet's formulas, then removes cells without content.
    ///
    /// Only empty cells to the right of a row's last filled cell are removed, and a
    /// row left without any cell is removed as well. An empty cell between filled
    /// ones is an alignment position and stays, as does any cell carrying a formula
    /// or a shared string.
    /// </summary>
    private static bool RewriteSheet(XDocument sheet, IReadOnlyList<string> sharedStrings)
    {
        bool changed = false;

        // The cells are snapshotted because TryRewriteFormula can remove child elements during the
        // walk.
        foreach (XElement formulaCell in sheet.Descendants(SpreadsheetNs + "c").ToList())
        {
            if (TryRewriteFormula(formulaCell))
            {
                changed = true;
            }
        }

        // Rows are snapshotted because cells and rows are removed inside this loop.
        foreach (XElement row in sheet.Descendants(SpreadsheetNs + "row").ToList())
        {
            List<XElement> cells = row.Elements(SpreadsheetNs + "c").ToList();
            // Column index of the rightmost cell with content. A value of 0 means the row has
            // none, so every cell in it is removable.
            int last = 0;
            foreach (XElement cell in cells)
            {
                if (HasContent(cell, sharedStrings))
                {
                    last = Math.Max(last, ColumnIndex(CellReference(cell)));
                }
            }

            foreach (XElement cell in cells)
            {
                // Example: A1 holds a value, B1 is empty, C1 holds a value, D1 is empty; last is
                // 3, so D1 (column 4) is removed and B1 stays.
                if (!HasContent(cell, sharedStrings) && (last == 0 || ColumnIndex(CellReference(cell)) > last))
                {
                    cell.Remove();
                    changed = true;
                }
            }

            if (!row.Elements(SpreadsheetNs + "c").Any())
            {
                row.Remove();
                changed = true;
            }
        }

        // The dimension is recomputed only after a cell or row change. The landscape check below
        // runs either way and can report its own change.
        if (changed)
        {
            UpdateDimension(sheet);
        }

        changed |= UseLandscapeWhenWiderThanPortrait(sheet, sharedStrings);
        return changed;
    }

    internal static string RewriteForExcel(string formula)
    {
        // Null or empty text is returned unchanged.
        if (string.IsNullOrEmpty(formula))
        {
            return formula;
        }

        // Scanner over the formula: string literals are copied whole, DATEVALUE and TIMEVALUE
        // calls are folded, and every other character is copied as is.
        StringBuilder result = new(formula.Length);
        int i = 0;
        while (i < formula.Length)
        {
            if (formula[i] == '"')
            {
                int stringEnd = EndOfString(formula, i);
                result.Append(formula, i, stringEnd - i);
                i = stringEnd;
                continue;
            }

            if (TryMatchNumericTextFunction(formula, i, out int argumentStart, out int close))
            {
                // Example: =DATEVALUE(A1)+1 gives inner A1 and the output =(A1)+1, whereas
                // DATEVALUE("x") is copied unchanged.
                string inner = formula.Substring(argumentStart, close - argumentStart);

                // A call whose argument holds a string literal is kept as written;
                // otherwise the function name is folded out and the argument rewritten.
                if (inner.Contains('"'))
                {
                    result.Append(formula, i, close - i + 1);
                }
                else
                {
                    result.Append('(');
                    // The argument is rewritten recursively, so nested calls inside it are folded
                    // too.
                    result.Append(RewriteForExcel(inner));
                    result.Append(')');
                }

                i = close + 1;
                continue;
            }

            result.Append(formula[i]);
            i++;
        }

        // The blank-arithmetic substitutions run once over the whole scanned result.
        return RepairBlankArithmetic(result.ToString());
    }

    private static string RepairBlankArithmetic(string formula)
    {
        // Example: =IF(D8,1,0) becomes =IF(N(D8),1,0); N turns a blank or text cell into 0.
        formula = BareIfCondition.Replace(formula, "IF(N($1),");
        // Example: in =I241+J241 group 1 is I241+J241; its references I241 and J241 are joined
        // into SUM(I241,J241).
        return CellAddition.Replace(formula, match =>
        {
            IEnumerable<string> cells = CellReferencePattern.Matches(match.Groups[1].Value)
                .Select(cell => cell.Value);
            return "SUM(" + string.Join(",", cells) + ")";
        });
    }

    /// <returns>
    /// <see langword="true" /> when <c>cell</c> was rewritten, so the caller knows the sheet
    /// needs saving. A cell whose formula is already clean is left alone.
    /// </returns>
    private static bool TryRewriteFormula(XElement cell)
    {
        XElement? formulaElement = cell.Element(SpreadsheetNs + "f");
        string? formula = formulaElement?.Value;
        // Cells without an f element, or with an empty one, are skipped.
        if (string.IsNullOrEmpty(formula))
        {
            return false;
        }

        string rewritten = RewriteForExcel(formula);
        // The ordinal comparison counts a cell as rewritten only when its text actually differs.
        if (string.Equals(rewritten, formula, StringComparison.Ordinal))
        {
            return false;
        }

        formulaElement!.Value = rewritten;
        // Only a cached error is dropped; a cached number or text stays until recalculation
        // replaces it.
        DropCachedError(cell);
        return true;
    }

    private static void DropCachedError(XElement cell)
    {
        XElement? value = cell.Element(SpreadsheetNs + "v");
        if (value == null || !IsCachedError(value.Value))
        {
            return;
        }

        value.Remove();
        // The error type goes with its value, so the cell is not left typed as an error with
        // nothing cached.
        if (string.Equals(cell.Attribute("t")?.Value, "e", StringComparison.Ordinal))
        {
            cell.Attribute("t")?.Remove();
        }
    }

    private static bool IsCachedError(string value) =>
        value.StartsWith('#') && value is "#VALUE!" or "#DIV/0!" or "#N/A" or "#REF!" or "#NUM!" or "#NAME?" or "#NULL!";

    private static bool TryMatchNumericTextFunction(
        string formula,
        int start,
        out int argumentStart,
        out int close)
    {
        argumentStart = 0;
        close = 0;

        // Whole-identifier match only: SMALLDATEVALUE must not be mistaken for DATEVALUE.
        if (start > 0 && char.IsLetter(formula[start - 1]))
        {
            return false;
        }

        foreach (string name in NumericTextFunctions)
        {
            // The length check keeps the span in range and requires at least one character after
            // the name. The case-insensitive compare also accepts datevalue(.
            if (start + name.Length >= formula.Length
                || !formula.AsSpan(start, name.Length).Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            int open = start + name.Length;
            // Whitespace is allowed between the name and its opening parenthesis.
            while (open < formula.Length && char.IsWhiteSpace(formula[open]))
            {
                open++;
            }

            // A name not followed by '(', or whose parenthesis never closes, is not a call, and
            // the scanner copies it character by character.
            if (open >= formula.Length || formula[open] != '(' || !TryFindClose(formula, open, out close))
            {
                continue;
            }

            // The argument starts just past '(' and ends before the ')' that TryFindClose stored
            // in close.
            argumentStart = open + 1;
            return true;
        }

        return false;
    }

    /// <returns>the index of the parenthesis that closes the one at <c>openParen</c></returns>
    private static bool TryFindClose(string formula, int openParen, out int close)
    {
        // Depth starts at 0 and the first character read is the '(' at openParen, so depth returns
        // to 0 exactly at its partner.
        int depth = 0;
        for (int i = openParen; i < formula.Length; i++)
        {
            if (formula[i] == '"')
            {
                // EndOfString returns the index past the closing quote; subtracting 1 lets the
                // loop increment land on it.
                i = EndOfString(formula, i) - 1;
                continue;
            }

            if (formula[i] == '(')
            {
                depth++;
            }
            else if (formula[i] == ')')
            {
                depth--;
                if (depth == 0)
                {
                    close = i;
                    return true;
                }
            }
        }

        // Unbalanced parentheses report failure with -1.
        close = -1;
        return false;
    }

    /// <summary>
    /// Past the closing quote of the string opening at <c>openQuote</c>, where a doubled "" is
    /// an escaped quote inside and the formula's length is the fallback for an
    /// unterminated one. A text token is skipped whole so a parenthesis inside it cannot close
    /// the function around it.
    /// </summary>
    private static int EndOfString(string formula, int openQuote)
    {
        for (int i = openQuote + 1; i < formula.Length; i++)
        {
            if (formula[i] != '"')
            {
                continue;
            }

            // Example: for text "a""b") starting at index 0, the pair at indexes 2 and 3 is
            // skipped and 6, just past the quote at 5, is returned.
            if (i + 1 < formula.Length && formula[i + 1] == '"')
            {
                i++;
                continue;
            }

            return i + 1;
        }

        return formula.Length;
    }

    private static bool HasContent(XElement cell, IReadOnlyList<string> sharedStrings)
    {
        // A formula makes a cell count as content whatever its cached value.
        if (cell.Element(SpreadsheetNs + "f") != null)
        {
            return true;
        }

        string? type = cell.Attribute("t")?.Value;
        if (string.Equals(type, "inlineStr", StringComparison.Ordinal))
        {
            return CellText(cell).Length > 0;
        }

        if (string.Equals(type, "s", StringComparison.Ordinal))
        {
            // An unparsable or out-of-range index, or an empty shared string, means no content.
            if (!int.TryParse(
                    cell.Element(SpreadsheetNs + "v")?.Value,
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out int index))
            {
                return false;
            }

            return index >= 0 && index < sharedStrings.Count && sharedStrings[index].Length > 0;
        }

        if (string.Equals(type, "str", StringComparison.Ordinal))
        {
            return (cell.Element(SpreadsheetNs + "v")?.Value ?? "").Length > 0;
        }

        // Any other or missing type counts when its cached value is non-empty.
        XElement? value = cell.Element(SpreadsheetNs + "v");
        return value != null && value.Value.Length > 0;
    }

    private static string CellText(XElement cell)
    {
        // Joins every t element under the cell, so rich-text runs are read as one text.
        return string.Concat(cell.Descendants(SpreadsheetNs + "t").Select(t => t.Value));
    }

    private static void UpdateDimension(XDocument sheet)
    {
        // Cells without an r attribute give an empty reference and are left out of the range.
        List<string> references = sheet.Descendants(SpreadsheetNs + "c")
            .Select(CellReference)
            .Where(r => r.Length > 0)
            .ToList();
        XElement? dimension = sheet.Descendants(SpreadsheetNs + "dimension").FirstOrDefault();
        if (dimension == null || references.Count == 0)
        {
            return;
        }

        int left = references.Min(ColumnIndex);
        int right = references.Max(ColumnIndex);
        int top = references.Min(RowIndex);
        int bottom = references.Max(RowIndex);
        string first = ColumnName(left) + top.ToString(System.Globalization.CultureInfo.InvariantCulture);
        string last = ColumnName(right) + bottom.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Example: cells spanning columns 1 to 4 and rows 1 to 5 give A1:D5, while a single cell
        // at B2 gives just B2.
        dimension.SetAttributeValue("ref", first == last ? first : first + ":" + last);
    }

    /// <summary>
    /// Switches a sheet to landscape, fitted to one page wide, when its used width is
    /// more than a quarter inch wider than the portrait print area.
    ///
    /// The used width is measured in column widths up to the widest column with
    /// content, and the print area is the paper's short side minus the left and right
    /// margins.
    /// </summary>
    private static bool UseLandscapeWhenWiderThanPortrait(
        XDocument sheet,
        IReadOnlyList<string> sharedStrings)
    {
        XElement? root = sheet.Root;
        if (root == null)
        {
            return false;
        }

        double used = UsedWidthInches(root, sharedStrings);
        // A sheet with no content measures 0 and keeps its page setup.
        if (used <= 0)
        {
            return false;
        }

        (double short_, double long_) = PaperSizeInches(root);
        XElement? margins = root.Element(SpreadsheetNs + "pageMargins");
        double left = ReadInches(margins?.Attribute("left")?.Value, DefaultMarginInches);
        double right = ReadInches(margins?.Attribute("right")?.Value, DefaultMarginInches);
        // The shorter paper side is always used, whatever orientation is stored. With 8.5 by 11
        // paper and 0.75-inch margins the area is 7.0 and the threshold 7.25. Twelve default
        // columns measure 12 × 59 / 96 = 7.375 and switch; eleven measure about 6.76 and do not.
        double portraitArea = Math.Min(short_, long_) - left - right;

        if (used <= portraitArea + 0.25)
        {
            return false;
        }

        XElement? setup = root.Element(SpreadsheetNs + "pageSetup");
        if (setup == null)
        {
            setup = new XElement(SpreadsheetNs + "pageSetup");
            // A new pageSetup goes right after pageMargins, the order the worksheet schema gives
            // them; without pageMargins it is appended at the end.
            XElement? margin = root.Element(SpreadsheetNs + "pageMargins");
            if (margin != null)
            {
                margin.AddAfterSelf(setup);
            }
            else
            {
                root.Add(setup);
            }
        }

        bool alreadyLandscape = string.Equals(
                                    setup.Attribute("orientation")?.Value,
                                    "landscape",
                                    StringComparison.OrdinalIgnoreCase)
                                && setup.Attribute("fitToWidth")?.Value == "1"
                                && setup.Attribute("fitToHeight")?.Value == "0";
        // When orientation, fit values and fitToPage are already set, nothing is written and no
        // change is reported.
        if (alreadyLandscape && HasFitToPage(root))
        {
            return false;
        }

        setup.SetAttributeValue("orientation", "landscape");
        setup.SetAttributeValue("fitToWidth", "1");
        setup.SetAttributeValue("fitToHeight", "0");

        // An existing paper size is kept; the value written when it is absent falls into the same
        // default branch that PaperSizeInches measured with.
        if (setup.Attribute("paperSize") == null)
        {
            setup.SetAttributeValue("paperSize", "1");
        }

        EnsureFitToPage(root);
        return true;
    }

    private static bool HasFitToPage(XElement root)
    {
        XElement? pageProperties = root.Element(SpreadsheetNs + "sheetPr")
            ?.Element(SpreadsheetNs + "pageSetUpPr");
        return pageProperties?.Attribute("fitToPage")?.Value == "1";
    }

    /// <summary>
    /// Sets fitToPage on the sheet properties, creating them where missing, so the
    /// fitToWidth/fitToHeight values of the page setup take effect.
    /// </summary>
    private static void EnsureFitToPage(XElement root)
    {
        XElement? properties = root.Element(SpreadsheetNs + "sheetPr");
        if (properties == null)
        {
            properties = new XElement(SpreadsheetNs + "sheetPr");
            // sheetPr is inserted as the first child, where the worksheet schema places it.
            root.AddFirst(properties);
        }

        XElement? pageProperties = properties.Element(SpreadsheetNs + "pageSetUpPr");
        if (pageProperties == null)
        {
            pageProperties = new XElement(SpreadsheetNs + "pageSetUpPr");
            properties.Add(pageProperties);
        }

        pageProperties.SetAttributeValue("fitToPage", "1");
    }

    private static double UsedWidthInches(XElement root, IReadOnlyList<string> sharedStrings)
    {
        int widest = 0;
        foreach (XElement cell in root.Descendants(SpreadsheetNs + "c"))
        {
            if (HasContent(cell, sharedStrings))
            {
                widest = Math.Max(widest, ColumnIndex(CellReference(cell)));
            }
        }

        if (widest == 0)
        {
            return 0;
        }

        // Columns without a <col> entry take the default width.
        Dictionary<int, double> widths = new();
        XElement? cols = root.Element(SpreadsheetNs + "cols");
        if (cols != null)
        {
            // An entry with an unparsable width or min is ignored, and a missing or unparsable max
            // makes it cover the min column alone.
            foreach (XElement col in cols.Elements(SpreadsheetNs + "col"))
            {
                if (!double.TryParse(
                        col.Attribute("width")?.Value,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out double width))
                {
                    continue;
                }

                if (!int.TryParse(col.Attribute("min")?.Value,
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out int first))
                {
                    continue;
                }

                if (!int.TryParse(col.Attribute("max")?.Value,
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out int last))
                {
                    last = first;
                }

                // Ranges are clipped at the widest used column, and a later col entry overwrites
                // an earlier one for the same column.
                for (int column = first; column <= last && column <= widest; column++)
                {
                    widths[column] = width;
                }
            }
        }

        double inches = 0;
        for (int column = 1; column <= widest; column++)
        {
            inches += ColumnWidthInches(widths.TryGetValue(column, out double w) ? w : DefaultColumnWidth);
        }

        return inches;
    }

    /// <summary>
    /// Converts a stored column width in characters to inches: whole pixels for a
    /// Maximum Digit Width of 7, at 96 pixels per inch.
    /// </summary>
    private static double ColumnWidthInches(double width)
    {
        // Example: 8.43 gives (2158.08 + 18) / 256 × 7 ≈ 59.50, truncated to 59 pixels, about
        // 0.615 inch.
        return Math.Truncate((256.0 * width + Math.Truncate(128.0 / 7.0)) / 256.0 * 7.0) / 96.0;
    }

    private static (double Short, double Long) PaperSizeInches(XElement root)
    {
        string? paperSize = root.Element(SpreadsheetNs + "pageSetup")?.Attribute("paperSize")?.Value;
        // Only these four codes map to short and long sides in inches; any other value, or no
        // pageSetup, gives 8.5 by 11.
        return paperSize switch
        {
            "3" => (11.0, 17.0),
            "5" => (8.5, 14.0),
            "8" => (11.69, 16.54),
            "9" => (8.27, 11.69),
            _ => (8.5, 11.0),
        };
    }

    private static double ReadInches(string? text, double fallback) =>
        double.TryParse(
            text,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out double value)
            ? value
            : fallback;

    private static List<string> LoadSharedStrings(Dictionary<string, byte[]> entries)
    {
        // A workbook without a shared-string part gets an empty table, so every cell typed s reads
        // as empty.
        if (!entries.TryGetValue("xl/sharedStrings.xml", out byte[]? data))
        {
            return new List<string>();
        }

        XDocument document = XDocument.Parse(Encoding.UTF8.GetString(data));
        // The list position equals the index that s cells store in v; each entry joins its t text.
        return document.Descendants(SpreadsheetNs + "si")
            .Select(si => string.Concat(si.Descendants(SpreadsheetNs + "t").Select(t => t.Value)))
            .ToList();
    }

    /// <summary>
    /// A missing r gives an empty string, which ColumnIndex and RowIndex turn into 0.
    /// </summary>
    private static string CellReference(XElement cell) => cell.Attribute("r")?.Value ?? "";

    private static int ColumnIndex(string cellReference)
    {
        int index = 0;
        foreach (char c in cellReference)
        {
            if (!char.IsLetter(c))
            {
                break;
            }

            // Letters before the first non-letter are read in base 26 with A as 1: AB12 gives 1 ×
            // 26 + 2 = 28. A leading $ stops the loop at once and yields 0.
            index = index * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
        }

        return index;
    }

    private static int RowIndex(string cellReference)
    {
        // Leading non-digits are skipped and the first digit run is read, so AB12 gives 12.
        int index = 0;
        bool seen = false;
        foreach (char c in cellReference)
        {
            if (!char.IsDigit(c))
            {
                if (seen)
                {
                    break;
                }

                continue;
            }

            seen = true;
            index = index * 10 + (c - '0');
        }

        return index;
    }

    private static string ColumnName(int column)
    {
        string name = "";
        while (column > 0)
        {
            // The inverse of ColumnIndex. Decrementing first makes 26 map to Z rather than a zero
            // digit. For 28: 27 gives B, quotient 1 gives A, producing AB.
            column--;
            name = (char)('A' + column % 26) + name;
            column /= 26;
        }

        return name;
    }

    private static Dictionary<string, byte[]> ReadAllEntries(string path)
    {
        Dictionary<string, byte[]> entries = new(StringComparer.Ordinal);
        using (System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(path))
        {
            foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries)
            {
                // Directory entries, with an empty name and a trailing slash, are skipped and so
                // are not recreated.
                if (string.IsNullOrEmpty(entry.Name) && entry.FullName.EndsWith('/'))
                {
                    continue;
                }

                using Stream stream = entry.Open();
                using MemoryStream memory = new();
                stream.CopyTo(memory);
                // Keys are full entry paths compared ordinally, so the sharedStrings lookup is
                // case-sensitive.
                entries[entry.FullName] = memory.ToArray();
            }
        }

        return entries;
    }

    private static void WriteEntries(string path, Dictionary<string, byte[]> entries)
    {
        // The new archive is built in a sibling .tmp file, deleting any leftover one first, and
        // replaces the original only once complete.
        string temporary = path + ".tmp";
        if (File.Exists(temporary))
        {
            File.Delete(temporary);
        }

        using (System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.Open(
                   temporary,
                   System.IO.Compression.ZipArchiveMode.Create))
        {
            foreach (KeyValuePair<string, byte[]> item in entries)
            {
                using Stream stream = archive
                    .CreateEntry(item.Key, System.IO.Compression.CompressionLevel.Optimal)
                    .Open();
                stream.Write(item.Value, 0, item.Value.Length);
            }
        }

        // The temporary file is copied over the original, then deleted.
        File.Copy(temporary, path, true);
        File.Delete(temporary);
    }

    private static byte[] SaveXml(XDocument document)
    {
        using MemoryStream stream = new();
        // UTF-8 without a byte-order mark, keeping the XML declaration and adding no indentation.
        XmlWriterSettings settings = new()
        {
            Encoding = new UTF8Encoding(false),
            OmitXmlDeclaration = false,
            Indent = false,
        };

        using (XmlWriter writer = XmlWriter.Create(stream, settings))
        {
            document.Save(writer);
        }

        return stream.ToArray();
    }
}
