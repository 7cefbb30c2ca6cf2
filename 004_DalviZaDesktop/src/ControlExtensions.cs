using Avalonia.Controls;

namespace DalviZa.Desktop;

/// <summary>
/// Lets controls be built as nested expressions instead of a sequence of
/// <c>var x = ...; x.Foo = ...;</c> statements: <c>new TextBlock{...}.With(t=&gt;...)</c>.
/// Useful where a call such as <c>Children.Add(x)</c> returns <c>void</c> and
/// cannot be used as an expression.
/// </summary>
internal static class ControlExtensions
{
    /// <summary>
    /// Runs configure on the same instance and hands that instance back, so the result can sit
    /// inside an object initializer or a Children.Add call.
    /// </summary>
    public static T With<T>(this T control, Action<T> configure)
        where T : Control
    {
        configure(control);
        return control;
    }
}
