/*
 * Shows a given title and text: the constructor loads the markup, then binds a PlaceholderModel
 * built from both as the data context.
 */
using Avalonia.Controls;

namespace DalviZa.Desktop.Views;

public partial class PlaceholdersView : UserControl
{
    public PlaceholdersView(string title, string text)
    {
        InitializeComponent();
        DataContext = new PlaceholderModel(title, text);
    }
}

/// <summary>View model for PlaceholdersView's title/body.</summary>
public record PlaceholderModel(string Title, string Text);
