using DalviZa.Desktop.ViewModels;

namespace DalviZa.Desktop;

internal static class Program
{
    /// <summary>
    /// Default offscreen render size in device-independent units, before render scaling.
    /// </summary>
    public static int RenderWidth = 1000;
    public static int RenderHeight = 760;
    /// <summary>
    /// Keeps the offscreen window open instead of writing the image and closing.
    /// </summary>
    public static bool Hold;
    public static Double? TextScale;
    public static bool AssertTodayLayout;

    public static string? RenderOffscreen;
    public static ShellPage? RenderPage;
    public static string? RenderTheme;
    public static bool FontsDiagnostic;
}
