/*
 * Shows three modal windows built in code: a text prompt, a yes/no confirmation and a date prompt.
 * Each method wires its buttons to a TaskCompletionSource and closes the window, then awaits
 * ShowDialog and reads the source once the window is gone. TrySetResult keeps only the first
 * answer, so a second click or key press before the close lands is ignored. A window closed any
 * other way leaves the source unset, and each method maps that to its cancel value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace DalviZa.Desktop.Views;

/// <summary>Small modal conveniences so destructive and incomplete actions never
/// proceed without an explicit, typed answer.</summary>
public static class Dialogs
{
    /// <summary>Type-in prompt; returns null on cancel.</summary>
    public static async Task<string?> Prompt(Control owner, string title, string watermark, string initial = "")
    {
        var win = new Window { Title = title, Width = 520, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var box = new TextBox { Watermark = watermark, Text = initial, Margin = new Thickness(20, 16) };
        // Holds the answer, set before Close so it is ready when ShowDialog returns.
        var tcs = new TaskCompletionSource<string?>();
        var ok = new Button { Content = "OK", Classes = { "primary" }, MinWidth = 90 };
        var cancel = new Button { Content = "Cancel", MinWidth = 80 };
        ok.Click += (_, _) => { tcs.TrySetResult(box.Text); win.Close(); };
        cancel.Click += (_, _) => { tcs.TrySetResult(null); win.Close(); };
        // Enter submits the current text exactly as OK does, and Escape cancels as Cancel does, so
        // the prompt works from the keyboard alone.
        box.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) { tcs.TrySetResult(box.Text); win.Close(); } if (e.Key == Avalonia.Input.Key.Escape) { tcs.TrySetResult(null); win.Close(); } };

        win.Content = new StackPanel
        {
            Children =
            {
                new TextBlock { Classes = { "h3" }, Text = title, Margin = new Thickness(20, 14, 20, 0) },
                box,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8, Margin = new Thickness(0, 0, 20, 16), Children = { cancel, ok },
                },
            },
        };
        // Looks up the host window from the owner's top level and falls back to the owner itself
        // if it is a Window; with neither, the method throws instead of opening a dialog with no
        // parent.
        await win.ShowDialog(TopLevel.GetTopLevel(owner) as Window ?? owner as Window ?? throw new InvalidOperationException("No window host for the dialog"));
        // A title-bar close never sets the source, so the status check returns null just as Cancel
        // does. OK returns whatever the box holds, which may be empty, so callers must check for
        // that themselves.
        return tcs.Task.Status == TaskStatus.RanToCompletion ? tcs.Task.Result : null;
    }

    /// <summary>
    /// Asks a yes/no question whose confirm button carries the title as its label and the
    /// destructive style; the answer is true only when that button was clicked.
    /// </summary>
    public static async Task<bool> Confirm(Control owner, string title, string message)
    {
        var win = new Window { Title = title, Width = 460, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var tcs = new TaskCompletionSource<bool>();
        var cancel = new Button { Content = "Cancel", MinWidth = 80 };
        var confirm = new Button { Content = title, Classes = { "destructive" }, MinWidth = 110 };
        cancel.Click += (_, _) => { tcs.TrySetResult(false); win.Close(); };
        confirm.Click += (_, _) => { tcs.TrySetResult(true); win.Close(); };
        win.Content = new StackPanel
        {
            Children =
            {
                new TextBlock { Classes = { "h3" }, Text = title, Margin = new Thickness(20, 14, 20, 0) },
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 10, 20, 0) },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8, Margin = new Thickness(0, 0, 20, 16), Children = { cancel, confirm },
                },
            },
        };
        await win.ShowDialog(TopLevel.GetTopLevel(owner) as Window ?? owner as Window ?? throw new InvalidOperationException("No window host for the dialog"));
        // IsCompletedSuccessfully is false after a title-bar close, so anything other than the
        // confirm click yields false.
        return tcs.Task.IsCompletedSuccessfully && tcs.Task.Result;
    }

    /// <summary>Date answer with explicit Clear; Confirmed is false when the dialog was cancelled,
    /// so an empty date on OK can be told apart from a cancel.</summary>
    public static async Task<(bool Confirmed, DateOnly? Date)> PromptDate(Control owner, string title, string subtitle, bool required = false)
    {
        var win = new Window { Title = title, Width = 440, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var tcs = new TaskCompletionSource<(bool, DateOnly?)>();
        var date = Ui.DateField();
        var ok = new Button { Content = "OK", Classes = { "primary" }, MinWidth = 90 };
        var clear = new Button { Content = "Clear date", MinWidth = 90 };
        var cancel = new Button { Content = "Cancel", MinWidth = 80 };
        // OK returns the picked date. With no date it either keeps the window open when required
        // is set, or returns (true, null) so a deliberate empty answer differs from Cancel's
        // (false, null).
        ok.Click += (_, _) =>
        {
            // Example: picking a date and clicking OK yields (true, that date) and closes the
            // window.
            if (date.SelectedDate is { } d) { tcs.TrySetResult((true, DateOnly.FromDateTime(d))); win.Close(); }
            else if (required) { date.Opacity = 1; /* keep open, nothing chosen */ }
            else { tcs.TrySetResult((true, null)); win.Close(); }
        };
        // Clear only empties the picker and leaves the window open; the empty answer is committed
        // by a later OK, or refused there when required is set.
        clear.Click += (_, _) => date.SelectedDate = null;
        cancel.Click += (_, _) => { tcs.TrySetResult((false, null)); win.Close(); };

        win.Content = new StackPanel
        {
            Children =
            {
                new TextBlock { Classes = { "h3" }, Text = title, Margin = new Thickness(20, 14, 20, 0) },
                new StackPanel
                {
                    Spacing = 6, Children =
                    {
                        new TextBlock { Text = subtitle, Classes = { "small" }, TextWrapping = TextWrapping.Wrap },
                        date,
                    },
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8, Margin = new Thickness(0, 0, 20, 16), Children = { cancel, clear, ok },
                },
            },
        };
        // Host lookup and failure are the same as in Prompt.
        await win.ShowDialog(TopLevel.GetTopLevel(owner) as Window ?? owner as Window ?? throw new InvalidOperationException("No window host for the dialog"));
        // A title-bar close leaves the task incomplete and counts as Cancel.
        return tcs.Task.Status == TaskStatus.RanToCompletion ? tcs.Task.Result : (false, null);
    }
}
