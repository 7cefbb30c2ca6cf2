using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace DalviZa.Desktop;

public static class Helpers
{
    /// <summary>
    /// Returns null when no application is running, the key is missing, or the resource is not a
    /// brush.
    /// </summary>
    public static IBrush? Brush(string key) =>
        Avalonia.Application.Current?.TryFindResource(key, out var r) == true && r is IBrush b ? b : null;
}
