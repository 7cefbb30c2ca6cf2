/*
 * An Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace DalviZa.Desktop.Views;

public partial class LoadingView : UserControl
{
    public LoadingView()
    {
        // Without this call the control shows none of its markup.
        InitializeComponent();
    }
}
