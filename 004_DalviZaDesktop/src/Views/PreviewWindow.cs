/*
 * Opens a rendered PDF in the system viewer and shows a small window naming that file, with
 * buttons to reopen it or close. The window's layout is built entirely in code, and the viewer
 * launch at the end of the constructor runs as soon as the window is created, with any failure
 * ignored.
 */
using System.IO;
using Avalonia.Controls;

namespace DalviZa.Desktop.Views;

public sealed class PreviewWindow : Window
{
    public PreviewWindow(string pdfPath)
    {
        // Path.GetFileName keeps only the last path segment, so a path such as C:\out\job.pdf
        // gives the title "Print preview · job.pdf".
        Title = "Print preview · " + Path.GetFileName(pdfPath);
        Width  = 700;
        Height = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var body = new TextBlock
        {
            Classes = { "lead" },
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Text = "The preview opens the rendered PDF in your system viewer; this is the exact file the print job submits, so what you see is what will print. In-app page thumbnails arrive in Milestone 2 once the PDF renderer shares the app's bundled Skia version.",
        };
        var open = new Button { Content = "Open PDF externally", Classes = { "primary" }, MinWidth = 170 };
        // A failure to launch the viewer is swallowed here too, as it is on construction below.
        open.Click += (_, _) => { try { Helpers.OpenWithSystemViewer(pdfPath); } catch { } };
        var close = new Button { Content = "Close", MinWidth = 90 };
        close.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 12,
            Children =
            {
                new TextBlock { Classes = { "h3" }, Text = "Preview" },
                body,
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10, Children = { open, close } },
                new TextBlock { Classes = { "small" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Text = "Rendered file: " + pdfPath },
            },
        };
        try { Helpers.OpenWithSystemViewer(pdfPath); } catch { }
    }
}
