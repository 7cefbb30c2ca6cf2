/*
 * Builds a borderless, topmost card window around the message, shows it over the owner when one is
 * given, and starts a one-shot timer whose callback hands the close back to the UI thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DalviZa.Desktop
{
    /// <summary>Transient feedback window. Not modal, undecorated, topmost and closes itself
    /// after a few seconds; errors use the danger colours and stay up longer.</summary>
    public static class ToastWindow
    {
        public static void Show(string message, Window? owner, bool error = false)
        {
            // The width is fixed at 400 while SizeToContent lets the height follow the wrapped
            // text. Taking off the 14px margin and 14px padding on each side leaves 344px for the
            // text.
            var win = new Window
            {
                Title = error ? "Attention required" : "Saved",
                Width = 400,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                Topmost = true,
                SystemDecorations = WindowDecorations.None,
                Background = Brushes.Transparent,
                Content = new Border
                {
                    Margin = new Thickness(14),
                    Padding = new Thickness(14, 11),
                    CornerRadius = new CornerRadius(10),
                    Background = Helpers.Brush(error ? "Brush.DangerBg" : "Brush.SelBg"),
                    BorderBrush = Helpers.Brush(error ? "Brush.Alert" : "Brush.Green"),
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 360, FontSize = 12.5 }
                }
            };

            if (owner != null)
                win.Show(owner);
            else
                win.Show();

            // With AutoReset false the timer fires once: after 8000 ms for errors, 4000 ms
            // otherwise.
            var timer = new System.Timers.Timer(error ? 8000 : 4000) { AutoReset = false };
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the close is posted
            // to the UI dispatcher.
            timer.Elapsed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Any exception from Close is discarded, so the timer is still disposed below.
                try { win.Close(); } catch { }
                timer.Dispose();
            });
            timer.Start();
        }
    }
}
