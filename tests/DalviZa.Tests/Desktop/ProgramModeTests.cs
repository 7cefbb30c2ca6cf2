/*
 * Starts the desktop program as a child process under xvfb-run in each of its command-line modes,
 * then checks the exit code, the combined output and the files left in a fresh temporary data
 * folder. Run creates that folder and points the program at it through FENVAREX_DATA_DIR, with
 * FENVAREX_DEMO added for demo mode. It returns the exit code, the output and the folder path. The
 * render tests then open the SQLite file there with FenvarexDbContext to confirm that the first
 * start created the schema and imported the seed.
 */
using System.Diagnostics;
using DalviZa.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace DalviZa.Tests.Desktop;

/// <summary>The program's command-line modes, started as a user starts them (under Xvfb, as the
/// README says for a machine without a display), each on a new empty data folder.</summary>
public class ProgramModeTests
{
    /// <summary>
    /// Shortcut for the usual non-demo run, so most tests pass only the program arguments.
    /// </summary>
    private static (int Exit, string Output, string DataDir) Run(params string[] args) => Run(false, args);

    private static (int Exit, string Output, string DataDir) Run(bool demo, params string[] args)
    {
        // Each call gets its own new folder, so no run sees another's database. Because the folder
        // is also the working directory, a relative output name such as today.png is written here,
        // where the render test looks for it.
        var data = Directory.CreateTempSubdirectory("folio-data-").FullName;
        // "-a" lets xvfb-run pick a free display number, so parallel test runs do not collide on
        // one display.
        var psi = new ProcessStartInfo("xvfb-run", ["-a", "dotnet", Path.Combine(AppContext.BaseDirectory, "DalviZa.Desktop.dll"), .. args])
        {
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = data,
        };
        psi.Environment["FENVAREX_DATA_DIR"] = data;
        if (demo) psi.Environment["FENVAREX_DEMO"] = "1";
        using var p = Process.Start(psi)!;
        // Both streams are drained asynchronously before waiting, so a child that fills one pipe's
        // buffer cannot stall while the test blocks on exit.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        // After 120 seconds the whole process tree is killed, and the arguments are put in the
        // timeout message so the hung mode is named.
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException(string.Join(' ', args)); }
        // Stdout and stderr are joined, so text assertions match a line from either stream.
        return (p.ExitCode, stdout.Result + stderr.Result, data);
    }

    [Fact]
    public void Selftest_exits_zero()
    {
        var (exit, output, _) = Run("--selftest");
        Assert.Equal(0, exit);
        Assert.Contains("all checks pass", output);
    }

    [Theory]
    [InlineData("today.png")]
    [InlineData("login.png", "--page", "Login")]
    [InlineData("onboarding.png", "--page", "Onboarding", "--theme", "dark")]
    public void Offscreen_render_writes_the_png_after_the_first_start_made_the_schema_and_imported_the_seed(string file, params string[] more)
    {
        var (exit, output, data) = Run(["--render-offscreen", file, .. more]);
        Assert.True(exit == 0, output);
        var png = Path.Combine(data, file);
        // The size floor makes a file that exists but holds an empty or failed render still fail
        // the test.
        Assert.True(File.Exists(png) && new FileInfo(png).Length > 10_000, "the render is missing or blank");
        using var db = new FenvarexDbContext(new DbContextOptionsBuilder<FenvarexDbContext>().UseSqlite("Data Source=" + Path.Combine(data, "fenvarex.db")).Options);
        Assert.True(db.Requirements.Count() > 10);
        Assert.True(db.SourceDocuments.Any());
    }

    [Fact]
    public void Layout_assertion_and_font_report_exit_zero()
    {
        var (exit, output, _) = Run("--assert-today");
        Assert.Equal(0, exit);
        // The layout assertion must print exactly three lines ending in "-> PASS".
        Assert.Equal(3, output.Split('\n').Count(l => l.TrimEnd().EndsWith("-> PASS")));
        var fonts = Run("--fonts");
        Assert.Equal(0, fonts.Exit);
        Assert.Contains("Font.Ui", fonts.Output);
        // The interface font's digits (DejaVu Sans here) share one advance.
        Assert.Contains("digits raw: tabular", fonts.Output);
    }

    [Fact]
    public void Demo_mode_starts_on_the_separate_demo_database()
    {
        var (exit, output, data) = Run(true, "--render-offscreen", "demo.png");
        Assert.True(exit == 0, output);
        // Demo mode writes to its own database file, and the normal one is never created.
        Assert.True(File.Exists(Path.Combine(data, "fenvarex-demo.db")));
        Assert.False(File.Exists(Path.Combine(data, "fenvarex.db")));
    }
}
