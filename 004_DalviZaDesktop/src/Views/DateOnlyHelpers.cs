/*
 * Extension that turns a DateTime into a DateOnly by dropping the time of day; it never returns
 * null.
 */
using Avalonia.Controls;

namespace DalviZa.Desktop.Views;

internal static class DateOnlyHelpers
{
    public static DateOnly ToDateOnlyOrNull(this DateTime dt) => DateOnly.FromDateTime(dt);
}
