/*
 * Shows one message at a time in a bordered strip with an icon, wrapped text, an optional Copy
 * details button and a dismiss button. Each Show call cancels any pending fade, restyles the strip
 * for its tone and makes it visible. Only Ok notices start a timer that holds for six seconds and
 * then fades or hides the strip. The single _fadeTimer field is shared by Show, the timers, Clear
 * and the dismiss button, so stopping it from any of them cancels whichever phase is running.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace DalviZa.Desktop;

/// <summary>
/// The notice strip. Success messages fade after a hold (or simply hide when
/// reduce-motion is on), errors expose Copy details, and dismissing is immediate.
/// </summary>
public sealed class NoticeHost : Border
{
    private readonly Panel _iconHost = new();
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, FontSize = 13 };
    private readonly Button _copy;
    private readonly Button _close;
    private readonly StackPanel _copyRow;
    /// <summary>
    /// Holds the hold timer first and then the fade step timer; null when no automatic hide is
    /// pending.
    /// </summary>
    private DispatcherTimer? _fadeTimer;
    /// <summary>
    /// Text put on the clipboard by Copy details; it is replaced on each Show, so the button copies
    /// the current notice's details.
    /// </summary>
    private string? _details;

    public NoticeHost()
    {
        IsVisible = false;
        CornerRadius = new CornerRadius(6);
        Padding = new Thickness(10, 7);

        _copy = Ui.Btn("Copy details", null, "ghost", 0, "Copy details").With(b =>
        {
            b.FontSize = 12;
            b.Padding = new Thickness(6, 0);
            b.Height = 22;
            b.Click += async (_, _) =>
            {
                // Does nothing when the strip is not attached to a top level or no details were
                // given.
                var clip = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clip is not null && _details is not null) await clip.SetTextAsync(_details);
            };
        });
        _close = new Button { Classes = { "ghost" }, Width = 22, Height = 22, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right }.With(b =>
        {
            Ui.Ax(b, "Dismiss message");
            b.Click += (_, _) => { StopFade(); IsVisible = false; };
        });

        // Columns: icon, 8 px gap, message taking the remaining width, 10 px gap, copy row, 6 px
        // gap, dismiss button.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,8,*,10,Auto,6,Auto") };
        Grid.SetColumn(_iconHost, 0);
        Grid.SetColumn(_message, 2);
        _copyRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(_copyRow, 4);
        _copyRow.Children.Add(_copy);
        Grid.SetColumn(_close, 6);
        grid.Children.Add(_iconHost);
        grid.Children.Add(_message);
        grid.Children.Add(_copyRow);
        grid.Children.Add(_close);
        Child = grid;
    }

    /// <summary>Success message that fades, or an error with Copy details.</summary>
    public void Show(bool ok, string okMessage, string? errorDetails = null)
        => Show(ok ? NoticeTone.Ok : NoticeTone.Error, ok ? okMessage : errorDetails ?? okMessage, ok ? null : errorDetails);

    public void Show(NoticeTone tone, string message, string? details = null)
    {
        StopFade();
        _details = details;
        _message.Text = message;
        // Any tone other than Ok or Error gets the info styling, a muted icon on the sage
        // background.
        var (glyph, accent, bg, ink) = tone switch
        {
            NoticeTone.Ok => ("check-circle-2", Ui.Br("Brush.Green"), Ui.Br("Brush.OkBg"), Ui.Br("Brush.Ink")),
            NoticeTone.Error => ("alert-triangle", Ui.Br("Brush.Alert"), Ui.Br("Brush.DangerBg"), Ui.Br("Brush.Ink")),
            _ => ("info", Ui.Br("Brush.Muted"), Ui.Br("Brush.Sage"), Ui.Br("Brush.Ink")),
        };
        // The icon is rebuilt on every call, so the previous tone's glyph never lingers.
        _iconHost.Children.Clear();
        _iconHost.Children.Add(Ui.Lucide(glyph, 15, accent));
        _iconHost.VerticalAlignment = VerticalAlignment.Center;
        _iconHost.Width = 16;
        _message.Foreground = ink;
        Background = bg;
        // The copy row appears only for errors that carry non-empty details; details passed with
        // other tones are stored but cannot be copied.
        _copyRow.IsVisible = tone == NoticeTone.Error && !string.IsNullOrEmpty(details);
        // Reset opacity so a quick Show() right after a fade-out in flight can't
        // splash the previous fully-faded opacity for the new message's moment.
        Opacity = 1;
        IsVisible = true;

        // Error and info notices stay until they are dismissed, cleared or replaced.
        if (tone == NoticeTone.Ok) HoldThenFade(6);
    }

    public void Clear()
    {
        StopFade();
        IsVisible = false;
    }

    private void HoldThenFade(double holdSeconds)
    {
        _fadeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(holdSeconds) };
        _fadeTimer.Tick += (_, _) =>
        {
            // The hold fires once; the field then holds the fade's step timer, so StopFade also
            // stops a fade in flight.
            _fadeTimer?.Stop();
            _fadeTimer = null;
            // With reduce motion on, the strip hides at once after the hold, with no stepping.
            if (App.Config.ReduceMotion) { IsVisible = false; Opacity = 1; return; }
            // 180ms fade by stepping opacity off the dispatcher timer.
            var step = _fadeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            int elapsed = 0;
            step.Tick += (_, _) =>
            {
                // Each 30 ms tick lowers opacity: at 30 ms it is 0.833 and at 150 ms it is 0.167.
                // At 180 ms the timer stops, hides the strip and restores opacity 1 for the next
                // Show.
                elapsed += 30;
                if (elapsed >= 180) { step.Stop(); IsVisible = false; Opacity = 1; return; }
                Opacity = 1 - elapsed / 180.0;
            };
            step.Start();
        };
        _fadeTimer.Start();
    }

    private void StopFade()
    {
        if (_fadeTimer is not null)
        {
            _fadeTimer.Stop();
            _fadeTimer = null;
        }
    }
}
