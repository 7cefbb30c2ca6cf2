using Avalonia.Controls;
using Avalonia.Media;

namespace DalviZa.Desktop;

/// <summary>
/// Scales the entire page proportionally, following Helpers.TextScale.
///
/// Avalonia's LayoutTransformControl measures its child in the child's own coordinate
/// system and scales the rendered result, so the card / list naturally gets taller at the
/// same proportional rate.
/// </summary>
public class TextScaleContent : LayoutTransformControl
{
    readonly ScaleTransform _scale = new(1, 1);

    public TextScaleContent()
    {
        LayoutTransform = _scale;
        // Applies the current scale immediately so the first layout already uses it.
        Apply(Helpers.TextScale);
    }

    // The static event holds the handler only while the page is shown, so a discarded page can be
    // collected; a page shown again picks up the scale set meanwhile.
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        Helpers.TextScaleChanged += Apply;
        Apply(Helpers.TextScale);
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        Helpers.TextScaleChanged -= Apply;
    }

    private void Apply(double s)
    {
        // Clamp to the 1.0–2.0 range.
        var clamped = Math.Clamp(s, 1.0, 2.0);
        // Equal X and Y keep the page proportional.
        _scale.ScaleX = clamped;
        _scale.ScaleY = clamped;
    }
}
