/*
 * Draws a single icon as a stroked outline. Ui.Shape turns the glyph name into geometry, the
 * geometry's 24-unit coordinate space is scaled to GlyphSize, and it is stroked with GlyphBrush
 * using round caps and joins. The styled properties feed layout and rendering: the control
 * reserves a GlyphSize square and paints nothing when the glyph yields no geometry or no brush is
 * set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace DalviZa.Desktop;

/// <summary>
/// A control that draws a Lucide glyph (a 24x24 <c>path</c> geometry) stroked
/// with <see cref="GlyphBrush"/>.
/// </summary>
public class LucideGlyph : Control
{
    public static readonly StyledProperty<string> GlyphProperty =
        AvaloniaProperty.Register<LucideGlyph, string>(nameof(Glyph), "");

    public static readonly StyledProperty<double> GlyphSizeProperty =
        AvaloniaProperty.Register<LucideGlyph, double>(nameof(GlyphSize), 16d);

    public static readonly StyledProperty<double> StrokeThicknessProperty =
        AvaloniaProperty.Register<LucideGlyph, double>(nameof(StrokeThickness), 2d);

    /// <summary>Stroke brush; nothing is drawn when null.</summary>
    public static readonly StyledProperty<IBrush?> GlyphBrushProperty =
        AvaloniaProperty.Register<LucideGlyph, IBrush?>(nameof(GlyphBrush));

    public string Glyph
    {
        get => GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public double GlyphSize
    {
        get => GetValue(GlyphSizeProperty);
        set => SetValue(GlyphSizeProperty, value);
    }

    public double StrokeThickness
    {
        get => GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public IBrush? GlyphBrush
    {
        get => GetValue(GlyphBrushProperty);
        set => SetValue(GlyphBrushProperty, value);
    }

    /// <summary>
    /// Ignores the available size and always asks for a GlyphSize-by-GlyphSize square, so a parent
    /// cannot stretch or shrink the icon through layout.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(GlyphSize, GlyphSize);

    public override void Render(DrawingContext context)
    {
        var geometry = Ui.Shape(Glyph);
        if (geometry is null || GlyphBrush is null) return;
        // Scale the 24x24 viewbox to the requested size; the stroke scales with it.
        double scale = GlyphSize / 24.0;
        using (context.PushTransform(Matrix.CreateScale(scale, scale)
                                          * Matrix.CreateTranslation((GlyphSize - 24 * scale) / 2,
                                                                     (GlyphSize - 24 * scale) / 2)))
        {
            // Fill is null, so only the outline is drawn. Because the pen sits inside the scale
            // transform, a thickness of 2 at GlyphSize 16 renders about 1.33 units wide.
            context.DrawGeometry(null,
                new Pen(GlyphBrush, StrokeThickness, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round),
                geometry);
        }
    }
}
