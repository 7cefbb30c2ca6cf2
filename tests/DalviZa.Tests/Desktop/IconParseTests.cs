using Avalonia.Media;
using DalviZa.Desktop;
using DalviZa.Tests.Infrastructure;

namespace DalviZa.Tests.Desktop;

/// <summary>The shipped Lucide icons, parsed the way the window draws them.</summary>
public class IconParseTests
{
    [Fact]
    public void Rect_attributes_in_any_order_and_ellipses_are_drawn()
    {
        // StreamGeometry.Parse needs a render interface; without one every shape is dropped.
        Avalonia.Skia.SkiaPlatform.Initialize();
        static List<Geometry> Parse(string name) => Ui.LucideIconCache.ParseGeoms(
            File.ReadAllText(Path.Combine(SeedPackTests.RepoRoot(), "004_DalviZaDesktop", "Assets", "Icons", name + ".svg")));

        // calendar-days.svg writes x and y before width and height: the box spans 3..21.
        Assert.Contains(Parse("calendar-days"), g => g.Bounds == new Avalonia.Rect(3, 3, 18, 18));
        // database.svg opens with an ellipse: its top reaches y = 2.
        Assert.Contains(Parse("database"), g => Math.Round(g.Bounds.Top) == 2 && Math.Round(g.Bounds.Height) == 6);

        // Fractional coordinates read the same under a culture with a decimal comma.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        try
        {
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            var circle = Assert.Single(Ui.LucideIconCache.ParseGeoms("<circle cx=\"7.5\" cy=\"8.5\" r=\"5\"/>")).Bounds;
            Assert.Equal((2.5, 3.5, 10.0), (Math.Round(circle.X, 3), Math.Round(circle.Y, 3), Math.Round(circle.Width, 3)));
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }
}
