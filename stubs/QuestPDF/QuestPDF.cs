// Stand-in for QuestPDF, which is not served here. It holds only the types and members that
// DalviZa.Infrastructure.Printing.PdfComposer calls. The fluent calls build a small element tree;
// GeneratePdf lays it out, breaks pages, numbers them and draws the PDF through MigraDocCore.
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using MDocument = MigraDocCore.DocumentObjectModel.Document;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>Declared by the caller; this stand-in has no licence terms of its own.</summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    public interface IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<Fluent.PageDescriptor> handler);
    }

    public readonly record struct PageSize(float Width, float Height);

    public record TextStyle
    {
        public static TextStyle Default { get; } = new();
        internal string? Family { get; init; }
        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal float? Height { get; init; }
        internal bool? Bold { get; init; }

        public TextStyle FontFamily(string family) => this with { Family = family };
        public TextStyle FontSize(float size) => this with { Size = size };
        public TextStyle FontColor(string color) => this with { Color = color };
        public TextStyle LineHeight(float factor) => this with { Height = factor };

        /// <summary>This style's values over the inherited ones.</summary>
        internal TextStyle Over(TextStyle parent) => new()
        {
            Family = Family ?? parent.Family, Size = Size ?? parent.Size, Color = Color ?? parent.Color,
            Height = Height ?? parent.Height, Bold = Bold ?? parent.Bold,
        };
    }
}

namespace QuestPDF.Helpers
{
    public static class PageSizes
    {
        public static readonly PageSize A4 = new(595.28f, 841.89f);
    }

    public static class Colors
    {
        public const string White = "#FFFFFF";
    }
}

namespace QuestPDF.Drawing
{
    /// <summary>Fonts registered by the caller, found by the family name in their name table;
    /// other families fall back to the system's DejaVu faces.</summary>
    public static class FontManager
    {
        internal static readonly Dictionary<string, byte[]> Registered = new(StringComparer.OrdinalIgnoreCase);

        public static void RegisterFont(Stream stream)
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var bytes = ms.ToArray();
            var (family, bold) = ReadName(bytes);
            // Only a bold flag is kept, so an italic or light face of a family is stored under the
            // same regular key and replaces the regular face. QuestPDF keeps each face apart.
            lock (Registered) Registered[family + (bold ? "#b" : "#r")] = bytes;
            Resolver.Install();
        }

        /// <summary>Family (name id 1) and whether the subfamily (name id 2) says bold.</summary>
        private static (string Family, bool Bold) ReadName(byte[] f)
        {
            int U16(int o) => f[o] << 8 | f[o + 1];
            int numTables = U16(4);
            for (int t = 0; t < numTables; t++)
            {
                int rec = 12 + t * 16;
                if (System.Text.Encoding.ASCII.GetString(f, rec, 4) != "name") continue;
                int table = (int)((uint)(f[rec + 8] << 24 | f[rec + 9] << 16 | f[rec + 10] << 8 | f[rec + 11]));
                int count = U16(table + 2), strings = table + U16(table + 4);
                string family = "", sub = "";
                for (int i = 0; i < count; i++)
                {
                    int r = table + 6 + i * 12;
                    int platform = U16(r), nameId = U16(r + 6), len = U16(r + 8), off = U16(r + 10);
                    if (nameId is not (1 or 2)) continue;
                    var text = platform is 0 or 3
                        ? System.Text.Encoding.BigEndianUnicode.GetString(f, strings + off, len)
                        : System.Text.Encoding.Latin1.GetString(f, strings + off, len);
                    if (nameId == 1 && family == "") family = text;
                    if (nameId == 2 && sub == "") sub = text;
                }
                return (family, sub.Contains("Bold", StringComparison.OrdinalIgnoreCase) || sub.Contains("SemiBold", StringComparison.OrdinalIgnoreCase));
            }
            throw new InvalidDataException("Not a TrueType font: no name table.");
        }
    }

    internal sealed class Resolver : IFontResolver
    {
        private static readonly string[] SystemDirs = ["/usr/share/fonts", "/usr/local/share/fonts", "/Library/Fonts", "C:\\Windows\\Fonts"];

        public static void Install()
        {
            if (GlobalFontSettings.FontResolver is not Resolver) GlobalFontSettings.FontResolver = new Resolver();
        }

        public string DefaultFontName => "DejaVu Sans";

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var key = familyName + (isBold ? "#b" : "#r");
            lock (FontManager.Registered)
            {
                if (FontManager.Registered.ContainsKey(key)) return new FontResolverInfo(key);
                if (FontManager.Registered.ContainsKey(familyName + "#r"))
                    return new FontResolverInfo(familyName + "#r", mustSimulateBold: isBold, mustSimulateItalic: false);
            }
            var mono = familyName.Contains("Mono", StringComparison.OrdinalIgnoreCase);
            return new FontResolverInfo((mono ? "DejaVuSansMono" : "DejaVuSans") + (isBold ? "-Bold" : ""));
        }

        public byte[] GetFont(string faceName)
        {
            lock (FontManager.Registered)
                if (FontManager.Registered.TryGetValue(faceName, out var bytes)) return bytes;
            foreach (var dir in SystemDirs.Where(Directory.Exists))
            {
                var file = Directory.EnumerateFiles(dir, faceName + ".ttf", SearchOption.AllDirectories).FirstOrDefault();
                if (file != null) return File.ReadAllBytes(file);
            }
            throw new FileNotFoundException($"Font face {faceName} was not found; install the DejaVu fonts (fonts-dejavu-core).");
        }
    }
}

namespace QuestPDF.Fluent
{
    // ---- the element tree the fluent calls build ------------------------------------------

    internal abstract class Element
    {
        public float PadTop, PadBottom, PadLeft;
        public bool AlignRight;
    }

    internal sealed class TextElement : Element
    {
        public TextStyle Style = TextStyle.Default;
        public readonly List<Span> Spans = new();
    }

    internal enum SpanKind { Text, PageNumber, TotalPages }

    internal sealed class Span(SpanKind kind, string text)
    {
        public SpanKind Kind { get; } = kind;
        public string Text { get; } = text;
        public TextStyle Style = TextStyle.Default;
    }

    internal sealed class ColumnElement : Element
    {
        public float Spacing;
        public readonly List<Slot> Items = new();
    }

    internal enum SizeKind { Relative, Auto, Constant }

    internal sealed class RowElement : Element
    {
        public readonly List<(SizeKind Kind, float Size, Slot Slot)> Items = new();
    }

    internal sealed class TableElement : Element
    {
        public readonly List<(bool Constant, float Size)> Columns = new();
        public readonly List<Slot> HeaderCells = new();
        public readonly List<Slot> Cells = new();
    }

    internal sealed class LineElement : Element
    {
        public float Thickness;
        public string Color = "#000000";
    }

    /// <summary>A place for one element; paddings and alignment set before the element arrive
    /// with it.</summary>
    internal sealed class Slot : IContainer
    {
        public Element? Content;
        public float PadTop, PadBottom, PadLeft;
        public bool AlignRight;

        public T Put<T>(T element) where T : Element
        {
            element.PadTop += PadTop; element.PadBottom += PadBottom; element.PadLeft += PadLeft;
            element.AlignRight |= AlignRight;
            Content = element;
            return element;
        }
    }

    // ---- the fluent surface -------------------------------------------------------------

    public sealed class Document
    {
        private readonly List<PageDescriptor> _pages = new();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var d = new Document();
            handler(new DocumentContainer(d._pages));
            return d;
        }

        private sealed class DocumentContainer(List<PageDescriptor> pages) : IDocumentContainer
        {
            public void Page(Action<PageDescriptor> handler)
            {
                var p = new PageDescriptor();
                handler(p);
                pages.Add(p);
            }
        }

        public byte[] GeneratePdf()
        {
            Resolver.Install();
            var doc = new MDocument();
            foreach (var page in _pages) Layout.Section(doc, page);
            var renderer = new PdfDocumentRenderer(true) { Document = doc };
            renderer.RenderDocument();
            using var ms = new MemoryStream();
            renderer.PdfDocument.Save(ms, false);
            return ms.ToArray();
        }
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize = Helpers.PageSizes.A4;
        internal float MarginAll;
        internal string Background = Helpers.Colors.White;
        internal TextStyle Style = TextStyle.Default;
        internal readonly Slot HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value) => MarginAll = value;
        /// <summary>
        /// The colour is stored, but Layout never reads it, so pages come out unpainted. QuestPDF
        /// fills the page with this colour.
        /// </summary>
        public void PageColor(string color) => Background = color;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(TextStyle.Default);
        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }

    public sealed class ColumnDescriptor
    {
        internal readonly ColumnElement Element = new();
        public void Spacing(float value) => Element.Spacing = value;
        public IContainer Item()
        {
            var slot = new Slot();
            Element.Items.Add(slot);
            return slot;
        }
    }

    public sealed class RowDescriptor
    {
        internal readonly RowElement Element = new();
        private IContainer Add(SizeKind kind, float size)
        {
            var slot = new Slot();
            Element.Items.Add((kind, size, slot));
            return slot;
        }
        public IContainer RelativeItem(float size = 1) => Add(SizeKind.Relative, size);
        public IContainer AutoItem() => Add(SizeKind.Auto, 0);
        public IContainer ConstantItem(float size) => Add(SizeKind.Constant, size);
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal readonly List<(bool Constant, float Size)> Columns = new();
        public void ConstantColumn(float width) => Columns.Add((true, width));
        public void RelativeColumn(float width = 1) => Columns.Add((false, width));
    }

    public sealed class TableCellDescriptor
    {
        internal readonly List<Slot> Cells = new();
        public IContainer Cell()
        {
            var slot = new Slot();
            Cells.Add(slot);
            return slot;
        }
    }

    public sealed class TableDescriptor
    {
        internal readonly TableElement Element = new();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
        {
            var d = new TableColumnsDefinitionDescriptor();
            handler(d);
            Element.Columns.AddRange(d.Columns);
        }
        public void Header(Action<TableCellDescriptor> handler)
        {
            var d = new TableCellDescriptor();
            handler(d);
            Element.HeaderCells.AddRange(d.Cells);
        }
        public IContainer Cell()
        {
            var slot = new Slot();
            Element.Cells.Add(slot);
            return slot;
        }
    }

    /// <summary>Styles one span, or the whole text when made from Text(string).</summary>
    public class TextSpanDescriptor
    {
        private readonly Func<TextStyle> _get;
        private readonly Action<TextStyle> _set;
        internal TextSpanDescriptor(Func<TextStyle> get, Action<TextStyle> set) { _get = get; _set = set; }
        private TextSpanDescriptor With(Func<TextStyle, TextStyle> f) { _set(f(_get())); return this; }
        public TextSpanDescriptor FontSize(float size) => With(s => s.FontSize(size));
        public TextSpanDescriptor FontColor(string color) => With(s => s.FontColor(color));
        public TextSpanDescriptor FontFamily(string family) => With(s => s.FontFamily(family));
        /// <summary>
        /// This stub sets plain bold. QuestPDF's SemiBold selects the semi-bold weight, which is
        /// lighter than bold.
        /// </summary>
        public TextSpanDescriptor SemiBold() => With(s => s with { Bold = true });
    }

    public sealed class TextDescriptor
    {
        internal readonly TextElement Element = new();
        private TextSpanDescriptor Add(SpanKind kind, string text)
        {
            var span = new Span(kind, text);
            Element.Spans.Add(span);
            return new TextSpanDescriptor(() => span.Style, s => span.Style = s);
        }
        public TextSpanDescriptor Span(string? text) => Add(SpanKind.Text, text ?? "");
        public TextSpanDescriptor CurrentPageNumber() => Add(SpanKind.PageNumber, "");
        public TextSpanDescriptor TotalPages() => Add(SpanKind.TotalPages, "");
    }

    public static class ContainerExtensions
    {
        private static Slot S(IContainer c) => (Slot)c;

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        {
            var d = new ColumnDescriptor();
            handler(d);
            S(c).Put(d.Element);
        }

        public static void Row(this IContainer c, Action<RowDescriptor> handler)
        {
            var d = new RowDescriptor();
            handler(d);
            S(c).Put(d.Element);
        }

        public static void Table(this IContainer c, Action<TableDescriptor> handler)
        {
            var d = new TableDescriptor();
            handler(d);
            S(c).Put(d.Element);
        }

        public static TextSpanDescriptor Text(this IContainer c, string? text)
        {
            var t = S(c).Put(new TextElement());
            t.Spans.Add(new Span(SpanKind.Text, text ?? ""));
            return new TextSpanDescriptor(() => t.Style, s => t.Style = s);
        }

        public static void Text(this IContainer c, Action<TextDescriptor> handler)
        {
            var d = new TextDescriptor();
            handler(d);
            S(c).Put(d.Element);
        }

        public static IContainer AlignRight(this IContainer c) { S(c).AlignRight = true; return c; }
        public static IContainer PaddingTop(this IContainer c, float value) { S(c).PadTop += value; return c; }
        public static IContainer PaddingBottom(this IContainer c, float value) { S(c).PadBottom += value; return c; }
        public static IContainer PaddingLeft(this IContainer c, float value) { S(c).PadLeft += value; return c; }

        public static LineDescriptor LineHorizontal(this IContainer c, float thickness) =>
            new(S(c).Put(new LineElement { Thickness = thickness }));
    }

    public sealed class LineDescriptor
    {
        private readonly LineElement _line;
        internal LineDescriptor(LineElement line) => _line = line;
        public LineDescriptor LineColor(string color) { _line.Color = color; return this; }
    }

    // ---- layout through MigraDocCore ----------------------------------------------------

    internal static class Layout
    {
        private const float CellPad = 2f;

        public static void Section(MDocument doc, PageDescriptor page)
        {
            var section = doc.AddSection();
            var setup = section.PageSetup;
            setup.PageWidth = Unit.FromPoint(page.PageSize.Width);
            setup.PageHeight = Unit.FromPoint(page.PageSize.Height);
            var m = page.MarginAll;
            // Header and footer bands are estimated at one line per text, so a header that wraps
            // can run into the content. QuestPDF measures the laid-out band.
            var headerHeight = Height(page.HeaderSlot.Content, page.Style);
            var footerHeight = Height(page.FooterSlot.Content, page.Style);
            setup.LeftMargin = setup.RightMargin = Unit.FromPoint(m);
            setup.HeaderDistance = Unit.FromPoint(m);
            setup.TopMargin = Unit.FromPoint(m + headerHeight);
            setup.FooterDistance = Unit.FromPoint(m);
            setup.BottomMargin = Unit.FromPoint(m + footerHeight);
            var width = page.PageSize.Width - 2 * m;
            Render(page.HeaderSlot.Content, section.Headers.Primary.Elements, width, 0, page.Style);
            Render(page.ContentSlot.Content, section.Elements, width, 0, page.Style);
            Render(page.FooterSlot.Content, section.Footers.Primary.Elements, width, 0, page.Style);
        }

        private static void Render(Element? e, DocumentElements into, float width, float indent, TextStyle style)
        {
            if (e is null) return;
            if (e.PadTop > 0) Spacer(into, e.PadTop);
            indent += e.PadLeft;
            width -= e.PadLeft;
            switch (e)
            {
                case TextElement t: Text(t, into, indent, style); break;
                case LineElement l:
                    var p = into.AddParagraph();
                    p.Format.LeftIndent = Unit.FromPoint(indent);
                    p.Format.LineSpacingRule = MigraDocCore.DocumentObjectModel.LineSpacingRule.Exactly;
                    p.Format.LineSpacing = Unit.FromPoint(1);
                    p.Format.Borders.Bottom.Width = Unit.FromPoint(l.Thickness);
                    p.Format.Borders.Bottom.Color = ColorOf(l.Color);
                    break;
                case ColumnElement c:
                    for (int i = 0; i < c.Items.Count; i++)
                    {
                        if (i > 0 && c.Spacing > 0) Spacer(into, c.Spacing);
                        Render(c.Items[i].Content, into, width, indent, style);
                    }
                    break;
                case RowElement r:
                    var widths = r.Items.Select(i => i.Kind switch
                    {
                        SizeKind.Constant => i.Size,
                        SizeKind.Auto => Measure(i.Slot.Content, style) + 2 * CellPad + 1,
                        _ => 0f,
                    }).ToArray();
                    Grid(into, indent, Share(widths, r.Items.Select(i => i.Kind == SizeKind.Relative ? i.Size : 0).ToArray(), width),
                        [], r.Items.Select(i => i.Slot).ToList(), style, e.AlignRight);
                    break;
                case TableElement tb:
                    var fixedW = tb.Columns.Select(c => c.Constant ? c.Size : 0).ToArray();
                    var rel = tb.Columns.Select(c => c.Constant ? 0 : c.Size).ToArray();
                    Grid(into, indent, Share(fixedW, rel, width), tb.HeaderCells, tb.Cells, style, false);
                    break;
            }
            if (e.PadBottom > 0) Spacer(into, e.PadBottom);
        }

        /// <summary>Relative columns share what the fixed ones leave.</summary>
        private static float[] Share(float[] fixedWidths, float[] relative, float width)
        {
            var left = Math.Max(0, width - fixedWidths.Sum());
            var total = relative.Sum();
            return fixedWidths.Select((f, i) => relative[i] > 0 ? left * relative[i] / total : f).ToArray();
        }

        private static void Grid(DocumentElements into, float indent, float[] widths, List<Slot> header, List<Slot> cells,
            TextStyle style, bool alignRight)
        {
            var table = into.AddTable();
            table.Borders.Visible = false;
            table.LeftPadding = table.RightPadding = Unit.FromPoint(CellPad);
            table.TopPadding = table.BottomPadding = Unit.FromPoint(1);
            table.Rows.LeftIndent = Unit.FromPoint(indent - CellPad);
            foreach (var w in widths) table.AddColumn(Unit.FromPoint(Math.Max(1, w)));
            void Fill(List<Slot> slots, bool heading)
            {
                for (int i = 0; i < slots.Count; i++)
                {
                    if (i % widths.Length == 0)
                    {
                        var row = table.AddRow();
                        row.HeadingFormat = heading;
                        if (heading) row.Borders.Bottom.Width = Unit.FromPoint(0.5);
                    }
                    var cell = table.Rows[table.Rows.Count - 1].Cells[i % widths.Length];
                    Render(slots[i].Content, cell.Elements, widths[i % widths.Length] - 2 * CellPad, 0, style);
                    if (alignRight)
                        foreach (var p in cell.Elements.OfType<MigraDocCore.DocumentObjectModel.Paragraph>())
                            p.Format.Alignment = ParagraphAlignment.Right;
                }
            }
            Fill(header, true);
            Fill(cells, false);
        }

        private static void Text(TextElement t, DocumentElements into, float indent, TextStyle inherited)
        {
            var style = t.Style.Over(inherited);
            var p = into.AddParagraph();
            p.Format.LeftIndent = Unit.FromPoint(indent);
            if (t.AlignRight) p.Format.Alignment = ParagraphAlignment.Right;
            Apply(p.Format.Font, style);
            if (style.Height is { } h)
            {
                p.Format.LineSpacingRule = MigraDocCore.DocumentObjectModel.LineSpacingRule.Multiple;
                p.Format.LineSpacing = h;
            }
            foreach (var span in t.Spans)
            {
                var f = p.AddFormattedText();
                Apply(f.Font, span.Style.Over(style));
                switch (span.Kind)
                {
                    case SpanKind.PageNumber: f.AddPageField(); break;
                    case SpanKind.TotalPages: f.AddNumPagesField(); break;
                    default: f.AddText(span.Text); break;
                }
            }
        }

        private static void Apply(Font font, TextStyle s)
        {
            font.Name = s.Family ?? "Lato";
            font.Size = Unit.FromPoint(s.Size ?? 12);
            font.Bold = s.Bold ?? false;
            font.Color = ColorOf(s.Color ?? "#000000");
        }

        private static void Spacer(DocumentElements into, float height)
        {
            var p = into.AddParagraph();
            p.Format.LineSpacingRule = MigraDocCore.DocumentObjectModel.LineSpacingRule.Exactly;
            p.Format.LineSpacing = Unit.FromPoint(height);
            p.Format.Font.Size = Unit.FromPoint(1);
        }

        private static MigraDocCore.DocumentObjectModel.Color ColorOf(string hex)
        {
            // Only the low 24 bits are kept, so an alpha byte in "#AARRGGBB" is dropped and "#RGB"
            // shorthand reads as a different colour. QuestPDF accepts both forms.
            var v = Convert.ToUInt32(hex.TrimStart('#'), 16);
            return new MigraDocCore.DocumentObjectModel.Color((byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }

        // ---- measuring, for auto-sized row items and the header/footer bands ----

        private static XGraphics? _gfx;

        private static XGraphics Gfx()
        {
            if (_gfx != null) return _gfx;
            var pdf = new PdfSharpCore.Pdf.PdfDocument();
            return _gfx = XGraphics.FromPdfPage(pdf.AddPage());
        }

        private static XFont FontOf(TextStyle s) =>
            new(s.Family ?? "Lato", s.Size ?? 12, s.Bold == true ? XFontStyle.Bold : XFontStyle.Regular, new XPdfFontOptions(PdfSharpCore.Pdf.PdfFontEncoding.Unicode));

        /// <summary>The natural width of an element laid out on one line.</summary>
        private static float Measure(Element? e, TextStyle style)
        {
            lock (typeof(Layout))
                return e switch
                {
                    TextElement t => e.PadLeft + (float)t.Spans.Sum(s =>
                        Gfx().MeasureString(s.Kind == SpanKind.Text ? s.Text : "999", FontOf(s.Style.Over(t.Style.Over(style)))).Width),
                    ColumnElement c => e.PadLeft + c.Items.Select(i => Measure(i.Content, style)).DefaultIfEmpty(0).Max(),
                    RowElement r => e.PadLeft + r.Items.Sum(i => i.Kind == SizeKind.Constant ? i.Size : Measure(i.Slot.Content, style)),
                    _ => 0,
                };
        }

        /// <summary>The height of a header or footer band, one line per text.</summary>
        private static float Height(Element? e, TextStyle style)
        {
            if (e is null) return 0;
            var own = e.PadTop + e.PadBottom;
            return own + e switch
            {
                TextElement t => (t.Style.Over(style).Size ?? 12) * (t.Style.Over(style).Height ?? 1.2f) * 1.2f,
                LineElement l => l.Thickness + 1,
                ColumnElement c => c.Items.Sum(i => Height(i.Content, style)) + c.Spacing * Math.Max(0, c.Items.Count - 1),
                RowElement r => r.Items.Select(i => Height(i.Slot.Content, style)).DefaultIfEmpty(0).Max() + 2,
                _ => 0,
            };
        }
    }
}
