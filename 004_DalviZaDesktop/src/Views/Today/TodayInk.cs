using Avalonia.Media;

namespace DalviZa.Desktop.Views.Today;

/// <summary>Brush lookup with a neutral fallback, so a missing resource
/// can't take out a render pass.</summary>
public static class TodayInk
{
    /// <summary>
    /// Any key that resolves to null falls back to gray.
    /// </summary>
    public static IBrush Br(string key) => Ui.Br(key) ?? Brushes.Gray;
}
