/*
 * Hosts the Today screen: it creates the view model with the shell and itself, builds a
 * TodayScreen from it and adds that to Root. It then refreshes once so content shows straight
 * away. While the view is attached to the logical tree, a 30-second timer repeats the same
 * refresh.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using DalviZa.Desktop.ViewModels;
using DalviZa.Desktop.Views.Today;

namespace DalviZa.Desktop.Views;

public partial class TodayView : UserControl
{
    private readonly TodayViewModel _vm;
    private readonly TodayScreen _screen;
    private DispatcherTimer? _timer;

    public TodayView(ShellViewModel shell)
    {
        InitializeComponent();
        _vm = new TodayViewModel(shell, this);
        DataContext = _vm;
        _screen = new TodayScreen(_vm);
        Root.Children.Add(_screen.Root);
        _vm.Refresh();
        _screen.PostRefresh(_vm);
        AttachedToLogicalTree += (_, _) => StartTimer();
        DetachedFromLogicalTree += (_, _) => StopTimer();
    }
    internal TodayScreen Screen => _screen;

    public void Refresh()
    {
        _vm.Refresh();
        _screen.PostRefresh(_vm);
    }

    private void StartTimer()
    {
        // Stopping first means a repeated attach never leaves two timers running.
        StopTimer();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
    }
    private void StopTimer() { _timer?.Stop(); _timer = null; }
}
