/*
 * Parses the command line into static flags that App reads during startup, then runs the Avalonia
 * desktop lifetime and returns the exit code set by the render and diagnostic paths. --selftest
 * bypasses Avalonia entirely. --assert-today makes TodayLayoutAssert build the shell at several
 * text scales, check the Today hero layout for overlap, and end the process itself with code 0 or
 * 2.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.VisualTree;
using Serilog;
using DalviZa.Desktop.ViewModels;

namespace DalviZa.Desktop;

internal static class Program
{
    /// <summary>
    /// These defaults size both offscreen render windows and the layout-assertion shell unless
    /// --width or --height override them.
    /// </summary>
    public static int RenderWidth { get; private set; } = 1280;
    public static int RenderHeight { get; private set; } = 940;
    public static string? RenderOffscreen { get; private set; }
    public static bool Hold { get; private set; }
    public static ShellPage? RenderPage { get; private set; }
    public static string? RenderTheme { get; private set; }
    public static bool FontsDiagnostic { get; private set; }
    public static bool AssertTodayLayout { get; private set; }
    public static double? TextScale { get; private set; }
    public static int? RenderSegment { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // Headless self-test (checks the literal argument directly).
        if (args.Contains("--selftest"))
            return DalviZa.Infrastructure.Services.TodaySelftest.Run(Console.Out);

        FontsDiagnostic = args.Contains("--fonts");
        AssertTodayLayout = args.Contains("--assert-today");
        // Text scale override — see Helpers.SetTextScale.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "--text-scale" && double.TryParse(args[i + 1], CultureInfo.InvariantCulture, out var ts))
                TextScale = ts;

        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--render-offscreen")
            {
                RenderOffscreen = args[i + 1];
                // scan the entire command line, not just the token right after --render-offscreen
                continue;
            }
        }
        Hold = args.Contains("--hold");
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--width" && int.TryParse(args[i + 1], out var rw)) RenderWidth = rw;
            if (args[i] == "--height" && int.TryParse(args[i + 1], out var rh)) RenderHeight = rh;
            // Page names match case-insensitively, so "--page documents" selects Documents.
            if (args[i] == "--page" && Enum.TryParse<ShellPage>(args[i + 1], true, out var pg)) RenderPage = pg;
            // Only "light" or "dark" is accepted. Anything else leaves RenderTheme null, and the
            // render paths fall back to light.
            if (args[i] == "--theme" && args[i + 1] is "light" or "dark") RenderTheme = args[i + 1];
            if (args[i] == "--seg" && int.TryParse(args[i + 1], out var seg)) RenderSegment = seg;
        }

        // This console logger is used only for the fatal message. App replaces the global
        // Log.Logger with its file logger, which the finally block flushes.
        var log = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
        try
        {
            var builder = BuildAvaloniaApp();
            // Offscreen renders go through StartWithClassicDesktopLifetime as well.
            builder.StartWithClassicDesktopLifetime(args);
            // A non-zero code set by a render failure, such as 1, becomes the process exit code.
            return Environment.ExitCode != 0 ? Environment.ExitCode : 0;
        }
        catch (Exception ex) { log.Fatal(ex, "FENVAREX Folio terminated unexpectedly"); throw; }
        finally { Log.CloseAndFlush(); }
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}

internal static class TodayLayoutAssert
{
    // Checks, at each text scale, that the hero numeral, the date and the title do not
    // overlap by more than 0.5px (ignoring sub-pixel rounding), then exits with 2 on failure.
    public static void Run(IClassicDesktopStyleApplicationLifetime desktop, double? overrideScale)
    {
        // Without --text-scale the check runs at 100%, 130% and 150%. With it, only the given
        // scale is checked.
        var scales = overrideScale is { } s ? new[] { s } : new[] { 1.0, 1.3, 1.5 };
        var anyFailed = false;
        foreach (var scale in scales)
        {
            // Both the config and the live helper value are set so the freshly built shell picks
            // up the scale.
            App.Config.TextScale = scale;
            Helpers.SetTextScale(scale);
            var window = App.BuildShellWindow(ShellPage.Today, "/tmp/assert-today-unused.png");
            try
            {
                window.Show();
                window.UpdateLayout();
                // Confirm the proportional wrapper actually applied the requested zoom — guards
                // against a no-op scale that would make every gap measurement here trivially pass.
                var actualScale = window.GetVisualDescendants().OfType<TextScaleContent>()
                    .Select(t => ((ScaleTransform)t.LayoutTransform!).ScaleX)
                    .DefaultIfEmpty(0.0)
                    .Max();
                // Compares against the requested scale clamped to 1.0–2.0. For example,
                // --text-scale 2.5 expects 2.0 and 0.8 expects 1.0.
                if (Math.Abs(actualScale - Math.Clamp(scale, 1.0, 2.0)) > 0.01)
                    throw new InvalidOperationException($"TextScaleContent is {actualScale:P0}, expected {scale:P0}");

                var (hero, date, title) = HeroBounds(window);
                var gapHeroDate = date.Top - hero.Bottom;
                var gapDateTitle = title.Top - date.Bottom;
                // A negative gap means the lower element starts above the upper one's bottom. For
                // example, hero bottom 120.3 and date top 120.0 give -0.3, which passes, while
                // 121.0 gives -1.0, which fails.
                bool fail = gapHeroDate < -0.5 || gapDateTitle < -0.5;
                Console.WriteLine($"scale {scale:P0}: hero numeral bottom {hero.Bottom:F1} vs date top {date.Top:F1}; " +
                                  $"date bottom {date.Bottom:F1} vs title top {title.Top:F1} -> {(fail ? "FAIL" : "PASS")}");
                if (fail) anyFailed = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"scale {scale:P0}: FAIL ({ex.GetType().Name}: {ex.Message})");
                anyFailed = true;
            }
            finally { window.Close(); }
        }
        // Flush before Exit, which skips the normal end of Main().
        Console.Out.Flush();
        // Exits with 2 if any scale failed and 0 otherwise. The process ends here, so Main never
        // returns.
        Environment.Exit(anyFailed ? 2 : 0);
    }

    static (Rect hero, Rect date, Rect title) HeroBounds(Avalonia.Controls.Control root)
    {
        // Throws if the shell's page host holds no TodayView. The caller reports that as a failure
        // for that scale.
        var today = root.GetVisualDescendants().OfType<Views.TodayView>().FirstOrDefault()
            ?? throw new InvalidOperationException("TodayView not found in the shell tree");
        return today.Screen.HeroQaRects();
    }
}
