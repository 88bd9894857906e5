// Stand-in for the QuestPDF library (not served by any package source here), with only the members the
// HEIC Converter's audit report calls. It is not QuestPDF's layout engine: it keeps the report's text in
// document order, places a row's items side by side by their widths and a column's items one under the
// other, repeats the header and footer on every page, and writes the pages with PdfPig's builder.
using System.IO;
using QuestPDF.Infrastructure;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    /// <summary>A slot in the report that receives exactly one piece of content.</summary>
    public interface IContainer
    {
        internal Fluent.Node Node { get; }
    }
}

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>
        /// This stub only stores the licence and never reads it, whereas QuestPDF refuses to
        /// generate a document until a licence is set.
        /// </summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Helpers
{
    public readonly record struct PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static PageSize A4 { get; } = new(595.4f, 842f);
    }

    public static class Colors
    {
        public static class Grey { public const string Medium = "#9E9E9E", Darken3 = "#424242", Lighten2 = "#E0E0E0", Lighten3 = "#EEEEEE"; }
        public static class Blue { public const string Medium = "#2196F3"; }
        public static class Green { public const string Medium = "#4CAF50", Lighten2 = "#A5D6A7"; }
        public static class Red { public const string Medium = "#F44336", Lighten2 = "#EF9A9A", Lighten4 = "#FFCDD2"; }
        public static class Orange { public const string Medium = "#FF9800", Lighten2 = "#FFCC80"; }
    }
}

namespace QuestPDF.Fluent
{
    /// <summary>One element of the report tree: text, a column, a row, a table, or a slot that wraps one child.</summary>
    internal sealed class Node : IContainer
    {
        public Node? Child;
        public List<Node> Items = new();
        public List<float> Widths = new();
        public List<TextSpanDescriptor> Spans = new();
        public bool IsRow, IsTable;
        public int TableColumns, ColumnSpan = 1;
        Node IContainer.Node => this;

        public Node Wrap()
        {
            Child = new Node();
            return Child;
        }
    }

    public sealed class TextStyle
    {
        internal float Size = 12;
        public TextStyle FontSize(float size) { Size = size; return this; }
        /// <summary>
        /// The colour is ignored in this stub, so all text comes out in one colour; QuestPDF draws
        /// the text in the colour given.
        /// </summary>
        public TextStyle FontColor(string color) => this;
    }

    public sealed class TextSpanDescriptor
    {
        internal string Text = "";
        internal float? Size;
        internal bool IsBold;
        internal int PageField; // 1: current page number, 2: total pages
        public TextSpanDescriptor FontSize(float size) { Size = size; return this; }
        public TextSpanDescriptor Bold() { IsBold = true; return this; }
        /// <summary>
        /// Italic and FontColor return the span unchanged in this stub, while QuestPDF renders the
        /// span in italics and in the given colour.
        /// </summary>
        public TextSpanDescriptor Italic() => this;
        public TextSpanDescriptor FontColor(string color) => this;
    }

    public sealed class TextDescriptor
    {
        internal readonly Node Node;
        internal TextDescriptor(Node node) => Node = node;
        private TextSpanDescriptor Add(string text, int field)
        {
            var span = new TextSpanDescriptor { Text = text, PageField = field };
            Node.Spans.Add(span);
            return span;
        }
        public TextSpanDescriptor Span(string text) => Add(text, 0);
        public TextSpanDescriptor CurrentPageNumber() => Add("", 1);
        public TextSpanDescriptor TotalPages() => Add("", 2);
    }

    public sealed class ColumnDescriptor
    {
        internal readonly Node Node;
        internal ColumnDescriptor(Node node) => Node = node;
        /// <summary>
        /// Spacing is ignored in this stub, so column items follow each other with no gap, while
        /// QuestPDF puts this space between consecutive items.
        /// </summary>
        public void Spacing(float value) { }
        public IContainer Item()
        {
            var item = new Node();
            Node.Items.Add(item);
            return item;
        }
    }

    public sealed class RowDescriptor
    {
        internal readonly Node Node;
        internal RowDescriptor(Node node) => Node = node;
        private IContainer Add(float width)
        {
            var item = new Node();
            Node.Items.Add(item);
            Node.Widths.Add(width);
            return item;
        }
        /// <summary>Relative widths are stored negative, constant widths (in points) positive.</summary>
        public IContainer RelativeItem(float size = 1) => Add(-size);
        public IContainer ConstantItem(float size) => Add(size);
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal readonly Node Node;
        internal TableColumnsDefinitionDescriptor(Node node) => Node = node;
        public void RelativeColumn(float size = 1) { Node.Widths.Add(-size); Node.TableColumns++; }
    }

    public sealed class TableCellDescriptor
    {
        internal readonly Node Node;
        internal TableCellDescriptor(Node node) => Node = node;
        public ITableCellContainer Cell()
        {
            var cell = new TableCell();
            Node.Items.Add(cell.Node);
            return cell;
        }
    }

    public interface ITableCellContainer : IContainer
    {
        ITableCellContainer ColumnSpan(uint span);
    }

    internal sealed class TableCell : ITableCellContainer
    {
        public Node Node { get; } = new();
        Node IContainer.Node => Node;
        public ITableCellContainer ColumnSpan(uint span) { Node.ColumnSpan = (int)span; return this; }
    }

    public sealed class TableDescriptor
    {
        internal readonly Node Node;
        internal TableDescriptor(Node node) => Node = node;
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> define) => define(new TableColumnsDefinitionDescriptor(Node));
        /// <summary>
        /// Header cells go into the same list as body cells in this stub, so they are laid out once
        /// as the table's first rows; QuestPDF repeats a table's header at the top of every page
        /// the table spans.
        /// </summary>
        public void Header(Action<TableCellDescriptor> header) => header(new TableCellDescriptor(Node));
        public ITableCellContainer Cell() => new TableCellDescriptor(Node).Cell();
    }

    public static class ContainerExtensions
    {
        /// <summary>Decorations (padding, borders, colours, alignment, height) pass their content through unchanged.</summary>
        private static IContainer Pass(IContainer container) => container.Node.Wrap();

        public static IContainer Padding(this IContainer c, float value) => Pass(c);
        public static IContainer PaddingTop(this IContainer c, float value) => Pass(c);
        public static IContainer PaddingVertical(this IContainer c, float value) => Pass(c);
        public static IContainer Border(this IContainer c, float value) => Pass(c);
        public static IContainer BorderTop(this IContainer c, float value) => Pass(c);
        public static IContainer BorderBottom(this IContainer c, float value) => Pass(c);
        public static IContainer BorderColor(this IContainer c, string color) => Pass(c);
        public static IContainer Background(this IContainer c, string color) => Pass(c);
        public static IContainer AlignRight(this IContainer c) => Pass(c);
        public static IContainer AlignCenter(this IContainer c) => Pass(c);
        public static IContainer Height(this IContainer c, float value) => Pass(c);

        public static void Element(this IContainer c, Action<IContainer> compose) => compose(Pass(c));

        public static void Column(this IContainer c, Action<ColumnDescriptor> compose) => compose(new ColumnDescriptor(c.Node.Wrap()));

        public static void Row(this IContainer c, Action<RowDescriptor> compose)
        {
            var row = c.Node.Wrap();
            row.IsRow = true;
            compose(new RowDescriptor(row));
        }

        public static void Table(this IContainer c, Action<TableDescriptor> compose)
        {
            var table = c.Node.Wrap();
            table.IsTable = true;
            compose(new TableDescriptor(table));
        }

        public static TextSpanDescriptor Text(this IContainer c, string text) => new TextDescriptor(c.Node.Wrap()).Span(text);

        public static void Text(this IContainer c, Action<TextDescriptor> compose) => compose(new TextDescriptor(c.Node.Wrap()));
    }

    public sealed class PageDescriptor
    {
        internal Helpers.PageSize PageSize = Helpers.PageSizes.A4;
        internal float PageMargin;
        internal readonly TextStyle Style = new();
        internal readonly Node HeaderNode = new(), ContentNode = new(), FooterNode = new();

        public void Size(Helpers.PageSize size) => PageSize = size;
        public void Margin(float value) => PageMargin = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => style(Style);
        public IContainer Header() => HeaderNode;
        public IContainer Content() => ContentNode;
        public IContainer Footer() => FooterNode;
    }

    public sealed class DocumentContainer
    {
        internal readonly List<PageDescriptor> Pages = new();
        public void Page(Action<PageDescriptor> compose)
        {
            var page = new PageDescriptor();
            compose(page);
            Pages.Add(page);
        }
    }

    public sealed class Document
    {
        private readonly DocumentContainer _container = new();

        public static Document Create(Action<DocumentContainer> compose)
        {
            var document = new Document();
            compose(document._container);
            return document;
        }

        public void GeneratePdf(string filePath) => File.WriteAllBytes(filePath, new Renderer().Render(_container.Pages));
    }

    /// <summary>One line of output: pieces of text at x offsets, and the line's height.</summary>
    internal sealed record Line(List<(float X, TextSpanDescriptor Span)> Pieces, float Height);

    internal sealed class Renderer
    {
        private TextStyle _style = new();

        public byte[] Render(List<PageDescriptor> templates)
        {
            var builder = new PdfDocumentBuilder();
            var regular = builder.AddStandard14Font(Standard14Font.Helvetica);
            var bold = builder.AddStandard14Font(Standard14Font.HelveticaBold);
            var pages = new List<(PageDescriptor Template, List<Line> Lines)>();

            foreach (var template in templates)
            {
                _style = template.Style;
                var width = template.PageSize.Width - 2 * template.PageMargin;
                var header = Lay(template.HeaderNode, 0, width);
                var footer = Lay(template.FooterNode, 0, width);
                var room = template.PageSize.Height - 2 * template.PageMargin - header.Sum(l => l.Height) - footer.Sum(l => l.Height);
                var current = new List<Line>();
                float used = 0;
                foreach (var line in Lay(template.ContentNode, 0, width))
                {
                    if (used + line.Height > room && current.Count > 0)
                    {
                        pages.Add((template, [.. header, .. current, .. footer]));
                        current = new List<Line>();
                        used = 0;
                    }
                    current.Add(line);
                    used += line.Height;
                }
                pages.Add((template, [.. header, .. current, .. footer]));
            }

            for (var i = 0; i < pages.Count; i++)
            {
                var (template, lines) = pages[i];
                var page = builder.AddPage(template.PageSize.Width, template.PageSize.Height);
                var y = template.PageSize.Height - template.PageMargin;
                foreach (var line in lines)
                {
                    y -= line.Height;
                    foreach (var (x, span) in line.Pieces)
                    {
                        var text = span.PageField switch { 1 => (i + 1).ToString(), 2 => pages.Count.ToString(), _ => span.Text };
                        // Characters outside printable ASCII are written as '?' in this stub,
                        // while QuestPDF draws them with its fonts.
                        var printable = new string(text.Select(ch => ch is >= ' ' and <= '~' ? ch : '?').ToArray());
                        if (printable.Length > 0)
                            page.AddText(printable, span.Size ?? _style.Size, new PdfPoint(template.PageMargin + x, y), span.IsBold ? bold : regular);
                    }
                }
            }

            return builder.Build();
        }

        /// <summary>Lays a node out into lines within the given horizontal band.</summary>
        private List<Line> Lay(Node node, float x, float width)
        {
            if (node.Spans.Count > 0)
            {
                var pieces = new List<(float, TextSpanDescriptor)>();
                var offset = x;
                foreach (var span in node.Spans)
                {
                    pieces.Add((offset, span));
                    // Width is estimated at half the font size per character, and three characters
                    // for a page-number field; for example, 10 characters at size 12 advance 60
                    // points. Spans are never wrapped here, while QuestPDF measures the glyphs and
                    // wraps text to the available width.
                    offset += (span.PageField == 0 ? span.Text.Length : 3) * (span.Size ?? _style.Size) * 0.5f;
                }
                return [new Line(pieces, node.Spans.Max(s => s.Size ?? _style.Size) * 1.4f)];
            }
            if (node.IsRow)
                return SideBySide(node.Items, node.Widths, x, width);
            if (node.IsTable)
            {
                var lines = new List<Line>();
                for (var start = 0; start < node.Items.Count;)
                {
                    // Cells fill the columns left to right; a cell's span takes several columns.
                    var cells = new List<Node>();
                    var widths = new List<float>();
                    for (var col = 0; col < node.TableColumns && start < node.Items.Count; start++)
                    {
                        var cell = node.Items[start];
                        var span = Math.Min(cell.ColumnSpan, node.TableColumns - col);
                        cells.Add(cell);
                        widths.Add(node.Widths.Skip(col).Take(span).Sum());
                        col += span;
                    }
                    lines.AddRange(SideBySide(cells, widths, x, width));
                }
                return lines;
            }
            if (node.Items.Count > 0)
                return node.Items.SelectMany(item => Lay(item, x, width)).ToList();
            return node.Child != null ? Lay(node.Child, x, width) : [];
        }

        /// <summary>Items share one band: constant widths first, the rest split by relative weight.</summary>
        private List<Line> SideBySide(List<Node> items, List<float> widths, float x, float width)
        {
            var fixedWidth = widths.Where(w => w > 0).Sum();
            var weights = -widths.Where(w => w < 0).Sum();
            var laid = new List<List<Line>>();
            var offset = x;
            for (var i = 0; i < items.Count; i++)
            {
                var w = widths[i] > 0 ? widths[i] : (width - fixedWidth) * -widths[i] / Math.Max(weights, 1e-3f);
                laid.Add(Lay(items[i], offset, w));
                offset += w;
            }
            var lines = new List<Line>();
            for (var row = 0; row < laid.Select(l => l.Count).DefaultIfEmpty().Max(); row++)
            {
                var present = laid.Where(l => row < l.Count).Select(l => l[row]).ToList();
                lines.Add(new Line(present.SelectMany(l => l.Pieces).ToList(), present.Max(l => l.Height)));
            }
            return lines;
        }
    }
}
