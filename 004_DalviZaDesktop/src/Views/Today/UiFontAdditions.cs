/*
 * An extension that sets a text block's family to a serif fallback list and its size, then returns
 * the same block so calls can chain.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace DalviZa.Desktop.Views.Today;

/// <summary>Serif font helper for text blocks.</summary>
public static class UiFontAdditions
{
    public static TextBlock Serif(this TextBlock tb, double size) { tb.FontFamily = new FontFamily("New York, Georgia, Hoefler Text, Times New Roman"); tb.FontSize = size; return tb; }
}
