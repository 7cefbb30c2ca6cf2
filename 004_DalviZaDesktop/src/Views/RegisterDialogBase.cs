using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;

namespace DalviZa.Desktop.Views;

/// <summary>
/// Shared shell of the register/add dialogs: one title, a validation message, Save/Cancel,
/// and a Show that answers true/false (the asynchronous ShowDialog flow).
/// </summary>
public abstract class RegisterDialogBase : Window
{
    /// <summary>
    /// Completed exactly once by Save, Cancel or window close; TrySetResult lets the later calls do
    /// nothing.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs = new();

    protected RegisterDialogBase(string title, double width = 560)
    {
        Title = title;
        Width = width;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner;
        var save = new Button { Content = "Save", MinWidth = 110, Classes = { "primary" } };
        var cancel = new Button { Content = "Cancel", MinWidth = 80 };
        var message = new TextBlock { Classes = { "small" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        // Close runs only when OnSave accepts; otherwise the message OnSave wrote stays visible
        // and the dialog stays open.
        save.Click += (_, _) => { if (OnSave(message)) { _tcs.TrySetResult(true); Close(); } };
        cancel.Click += (_, _) => { _tcs.TrySetResult(false); Close(); };
        // Closing by the window frame counts as cancel; after Save or Cancel the result is already
        // set, so this has no effect.
        Closed += (_, _) => _tcs.TrySetResult(false);
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 12,
            Children =
            {
                new TextBlock { Classes = { "h3" }, Text = title },
                BuildBody(),
                message,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, save } }
            }
        };
    }

    /// <summary>The form body each dialog supplies.</summary>
    protected abstract Control BuildBody();

    /// <summary>Validate and apply; return true to close with Save. On a rejection, write the
    /// human reason into <paramref name="message"/> and return false (the dialog stays open).</summary>
    protected abstract bool OnSave(TextBlock message);

    /// <summary>The asynchronous ShowDialog flow: resolves at Save/Cancel/close.</summary>
    public async Task<bool> Show(Control owner)
    {
        // The ShowDialog task is discarded; the result comes from _tcs so Save/Cancel decide the
        // answer. With no Window found for the owner this throws.
        _ = ShowDialog(TopLevel.GetTopLevel(owner) as Window ?? owner as Window
            ?? throw new InvalidOperationException("No window host for the dialog"));
        return await _tcs.Task;
    }
}
