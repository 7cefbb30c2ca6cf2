using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using DalviZa.Desktop.ViewModels;
using DalviZa.Infrastructure.Runtime;

namespace DalviZa.Desktop;

/// <summary>
/// Desktop shell: content extended into the title area, collapsible navigation sidebar,
/// one unified toolbar with a filter field, command palette overlay, keyboard shortcuts and,
/// on macOS, a native menu. The current page is hosted inside a text-scale wrapper.
/// Pages are parameterless and use ShellViewModel as their DataContext.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Set only when the sidebar was collapsed because the window got narrow; it governs whether
    /// widening may expand it again.
    /// </summary>
    private bool _autoCollapsed;

    /// <summary>
    /// One ShellViewModel serves as DataContext for the window and for every page.
    /// </summary>
    private readonly ShellViewModel _shell = new();

    public MainWindow()
    {
        InitializeComponent();

        DataContext = _shell;

        // Wire up palette focus and page swapping.
        _shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ShellViewModel.PaletteOpen) && _shell.PaletteOpen)
            {
                // Focus is posted at Input priority so it runs after the binding has made the
                // overlay visible; a hidden TextBox cannot take focus.
                Dispatcher.UIThread.Post(() =>
                {
                    PaletteSearch.Focus();
                    PaletteSearch.SelectAll();
                }, DispatcherPriority.Input);
            }

            if (e.PropertyName == nameof(ShellViewModel.CurrentPage))
                RebuildPageHost();

            // Clear the page filter when switching pages. Reset the TextBox directly and let
            // its TextChanged event drive the page filter.
            if (e.PropertyName == nameof(ShellViewModel.CurrentPage))
            {
                // Writing the TextBox, not the page, raises TextChanged, which hands an empty
                // filter to the new page. The length check avoids a redundant change when the
                // field is already empty.
                if (ToolbarSearch.Text?.Length > 0)
                    ToolbarSearch.Text = "";
            }
        };

        RebuildPageHost();

        // Forward the toolbar filter to pages that support it.
        ToolbarSearch.TextChanged += (_, _) =>
        {
            // Pages without IPageSearchFocus ignore the filter text.
            if (_shell.CurrentPage is IPageSearchFocus searchPage)
                searchPage.SetFilter(ToolbarSearch.Text ?? "");
        };

        // The drag strip in the toolbar moves the window.
        ToolbarDragStrip.PointerPressed += (_, e) =>
        {
            // BeginMoveDrag can throw, for example when the press is not a primary-button press; a
            // failed drag is dropped so the toolbar does not crash.
            try { BeginMoveDrag(e); } catch { }
        };

        PaletteBackdrop.PointerPressed += (_, _) => _shell.ClosePalette();

        PaletteResults.DoubleTapped += (_, _) => OpenSelectedResult();

        // Shortcuts are handled in one global KeyDown handler.
        KeyDown += OnFallbackKey;

        Closing += OnWindowClosing;

        // Auto-collapse the sidebar when the window is narrow (< 1020dp).
        SizeChanged += OnSizeChangedAutoCollapse;

        WireReopen();

        // User chip popup menu, rebuilt when the session changes
        // (sign-in flips SignedIn after construction).
        BuildUserMenu();
        UserChip.Click += (_, _) => { if (_userMenuPopup is { } p) p.IsOpen = !p.IsOpen; };
        // This handler is separate from the one above because sign-in can flip SignedIn after
        // construction. The menu rebuild is posted so it runs after the property change completes.
        _shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ShellViewModel.SignedIn))
                Dispatcher.UIThread.Post(BuildUserMenu);
        };

        WireTextScale();

        // The native menu is built only on macOS; other platforms rely on the KeyDown handler
        // alone.
        if (System.OperatingSystem.IsMacOS()) BuildNativeMenu();
    }

    // Popup menu for the avatar chip: identity, sign out, and the appearance setting.
    private Popup? _userMenuPopup;

    private void BuildUserMenu()
    {
        // Tear the old popup out before building a new one.
        if (_userMenuPopup is { } old)
        {
            // The old popup is closed and detached so each rebuild leaves only one popup in the
            // chip.
            old.IsOpen = false;
            (old.Parent as Panel)?.Children.Remove(old);
            _userMenuPopup = null;
        }

        // With no session the chip is hidden and no popup exists, so the chip's Click handler sees
        // null and does nothing.
        if (!_shell.SignedIn)
        {
            UserChip.IsVisible = false;
            return;
        }
        UserChip.IsVisible = true;

        var header = new MenuItem { Header = _shell.SessionLabel, IsEnabled = false };
        var signOut = new MenuItem { Header = "Sign out", Command = _shell.SignOutCommand };
        var sysItem = MenuAppearance("Use System Appearance", "system", App.Config.Appearance == "system");
        var light = MenuAppearance("Light", "light", App.Config.Appearance == "light");
        var dark = MenuAppearance("Dark", "dark", App.Config.Appearance == "dark");
        var appearance = new MenuItem
        {
            Header = "Appearance",
            Items = { sysItem, light, dark },
        };
        var popup = new Popup
        {
            Placement = PlacementMode.Bottom,
            PlacementTarget = UserChip,
            Child = new Border
            {
                Background = Helpers.Brush("Brush.Surface"),
                BorderBrush = Helpers.Brush("Brush.ControlBorder"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(4),
                MinWidth = 210,
                Child = new StackPanel
                {
                    Children =
                    {
                        header, signOut,
                        new Separator(),
                        appearance,
                    },
                },
            },
        };
        _userMenuPopup = popup;

        // Popup items don't auto-dismiss the menu: close it once an item is clicked. An item with a
        // Command marks its click handled, so these handlers also take handled clicks.
        foreach (var mi in new[] { header, signOut, sysItem, light, dark })
            mi.AddHandler(MenuItem.ClickEvent, (_, _) => popup.IsOpen = false, handledEventsToo: true);
        // Appearance opens its choices instead: outside a Menu nothing else opens a submenu.
        appearance.Click += (_, _) => appearance.IsSubMenuOpen = true;

        // Each appearance item rebuilds the menu after its command runs, so IsChecked reflects the
        // new setting and the popup takes the new theme's brushes. IsChecked is set only at build time.
        foreach (var mi in new[] { sysItem, light, dark })
            mi.AddHandler(MenuItem.ClickEvent, (_, _) => BuildUserMenu(), handledEventsToo: true);

        // Host the popup in the chip's content panel, wrapping the content when needed.
        if (UserChip.Content is Panel panel)
            panel.Children.Insert(0, _userMenuPopup);
        else
        {
            // If the chip content is not a panel, it is wrapped in a new Panel. The original
            // content goes first so it stays visible behind the popup.
            var wrap = new Panel();
            wrap.Children.Add(_userMenuPopup);
            // The content leaves the chip before it joins the panel: a control has one parent.
            if (UserChip.Content is Control inner) { UserChip.Content = null; wrap.Children.Insert(0, inner); }
            UserChip.Content = wrap;
        }
    }

    private MenuItem MenuAppearance(string header, string mode, bool isChecked) => new()
    {
        Header = header,
        Command = new RelayCommand(_ => ApplyMenuAppearance(mode)),
        ToggleType = MenuItemToggleType.Radio,
        IsChecked = isChecked,
    };

    // Global key handler. Cmd on macOS, Ctrl elsewhere for the shared shortcuts;
    // Enter and Escape act only while the palette is open.
    private void OnFallbackKey(object? sender, KeyEventArgs e)
    {
        // Meta is Cmd on macOS. The shared shortcuts accept either Cmd or Ctrl, and the cases
        // guarded by cmd alone respond only to Meta.
        var cmd = e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        var command = cmd || ctrl;
        switch (e.Key)
        {
            case Key.K when command:
                _shell.TogglePalette(); e.Handled = true; break;
            case Key.F when command:
                FocusSearchTarget(); e.Handled = true; break;
            case Key.P when cmd:
                _shell.RequestPrint(); e.Handled = true; break;
            case Key.OemComma when command:
                _shell.Navigate(ShellPage.Settings); e.Handled = true; break;
            case Key.W when cmd:
                Close(); e.Handled = true; break;
            case Key.Q when cmd:
                ShutdownApp(); e.Handled = true; break;
            case Key.M when cmd:
                WindowState = WindowState.Minimized; e.Handled = true; break;
            // Alt is needed as well, so a plain ⌘S is not handled here.
            case Key.S when cmd && e.KeyModifiers.HasFlag(KeyModifiers.Alt):
                _shell.ToggleSidebar(); e.Handled = true; break;
            case Key.D1 when cmd:
                _shell.Navigate(ShellPage.Today); e.Handled = true; break;
            // ⌘2-9/0: direct keyboard navigation.
            case Key.D2 when cmd:
                _shell.Navigate(ShellPage.Requirements); e.Handled = true; break;
            case Key.D3 when cmd:
                _shell.Navigate(ShellPage.Documents); e.Handled = true; break;
            case Key.D4 when cmd:
                _shell.Navigate(ShellPage.Tasks); e.Handled = true; break;
            case Key.D5 when cmd:
                _shell.Navigate(ShellPage.Registers); e.Handled = true; break;
            case Key.D6 when cmd:
                _shell.Navigate(ShellPage.People); e.Handled = true; break;
            case Key.D7 when cmd:
                _shell.Navigate(ShellPage.Assessments); e.Handled = true; break;
            case Key.D8 when cmd:
                _shell.Navigate(ShellPage.Library); e.Handled = true; break;
            case Key.D9 when cmd:
                _shell.Navigate(ShellPage.PrintCentre); e.Handled = true; break;
            case Key.D0 when cmd:
                _shell.Navigate(ShellPage.Settings); e.Handled = true; break;
            // Enter/Escape are palette-local: acting window-global while it's closed would
            // open a result on a stray Enter.
            case Key.Enter when _shell.PaletteOpen:
                OpenSelectedResult(); e.Handled = true; break;
            case Key.Escape when _shell.PaletteOpen:
                _shell.ClosePalette(); e.Handled = true; break;
        }
    }

    private void OpenSelectedResult()
    {
        // If nothing is selected, Enter opens the first result. With no results it closes the
        // palette instead of doing nothing.
        var item = _shell.SelectedSearchResult ?? _shell.SearchResults.FirstOrDefault();
        if (item is not null) _shell.OpenResult(item);
        else _shell.ClosePalette();
    }

    private void FocusSearchTarget()
    {
        // If the current page supports search focus, focus the toolbar search field;
        // otherwise fall back to the command palette.
        if (_shell.CurrentPage is IPageSearchFocus)
        {
            ToolbarSearch.Focus();
            ToolbarSearch.SelectAll();
        }
        else _shell.TogglePalette();
    }

    // ── Text scale: live rescale, Settings › Appearance slider, native View menu ──
    private void WireTextScale()
    {
        // A stored scale is clamped to the range 1.0 to 2.0 before it is applied, so an edited
        // config cannot make text unreadable. For example, 3.0 becomes 2.0.
        Helpers.SetTextScale(Math.Clamp(App.Config.TextScale, 1.0, 2.0));
        // The window font size is the base of 14 times the scale, so 1.15 gives 16.1.
        Helpers.TextScaleChanged += _ => FontSize = 14 * Helpers.TextScale;
        // A theme change rebuilds the current page so it picks up brushes for the new variant.
        // The rebuild is posted, so it runs after the handler that raised the event has returned.
        Helpers.ThemeChanged += () =>
            Dispatcher.UIThread.Post(_shell.RebuildCurrentPage);
        // Fires when the resolved theme variant switches between Light and Dark.
        ActualThemeVariantChanged += (_, _) => Helpers.FireThemeChanged();
        FontSize = 14 * Helpers.TextScale;
    }

    private void RebuildPageHost()
    {
        // Detach the outgoing wrapper's content first so the page is never parented
        // into two wrappers at once.
        if (_pageWrapper?.Child is not null) _pageWrapper.Child = null;
        var page = _shell.CurrentPage;
        // A null page leaves the host empty rather than showing an empty wrapper.
        _pageWrapper = page is null ? null : new TextScaleContent
        {
            Child = page,
        };
        PageHost.Content = _pageWrapper;
    }

    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
    }

    // macOS convention: clicking the dock icon while the window is hidden reopens it.
    private void WireReopen()
    {
        // This only applies to lifetimes that report activation, such as dock reopen on macOS.
        // Other platforms return here without wiring anything.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is not IActivatableLifetime activatable) return;
        activatable.Activated += (_, args) =>
        {
            // Only a Reopen activation restores the window; other activation kinds are ignored.
            if (args.Kind == ActivationKind.Reopen)
                Dispatcher.UIThread.Post(ReopenFromDock);
        };
    }

    private void ReopenFromDock()
    {
        // Show the window again and restore it if it was minimized.
        Show();
        // The window is shown first, then restored from minimized, then activated, so it comes to
        // the front in a usable state.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Auto-collapse the sidebar when the window narrows past 1020dp,
    /// and auto-expand when it returns to 1120dp+ (so the user can re-collapse if desired).
    /// </summary>
    private void OnSizeChangedAutoCollapse(object? sender, SizeChangedEventArgs e)
    {
        // Size events can report zero width while the window is minimized or not yet laid out;
        // acting on them would collapse the sidebar for no reason.
        if (e.NewSize.Width <= 0) return;
        var w = e.NewSize.Width;
        // The 100dp gap between 1020 and 1120 is a hysteresis band: resizing around one edge
        // cannot flip the sidebar back and forth on every size event.
        if (w < 1020 && !_shell.SidebarCollapsed)
        {
            _shell.ToggleSidebar();
            // Only a collapse done here sets this flag, so a sidebar the user collapsed by hand is
            // never auto-expanded.
            _autoCollapsed = true;
        }
        else if (w >= 1120 && _autoCollapsed && _shell.SidebarCollapsed)
        {
            _shell.ToggleSidebar();
            _autoCollapsed = false;
        }
    }

    private void BuildNativeMenu()
    {
        // Items in the native menu call the same shell actions as the KeyDown handler, so menu and
        // keyboard stay consistent.
        var file = new NativeMenu();
        file.Items.Add(Mi("Print…", Key.P, KeyModifiers.Meta, _shell.RequestPrint));
        file.Items.Add(Sep());
        file.Items.Add(Mi("Close Window", Key.W, KeyModifiers.Meta, Close));

        var edit = new NativeMenu();
        edit.Items.Add(Mi("Cut", Key.X, KeyModifiers.Meta, EditCut));
        edit.Items.Add(Mi("Copy", Key.C, KeyModifiers.Meta, EditCopy));
        edit.Items.Add(Mi("Paste", Key.V, KeyModifiers.Meta, EditPaste));
        edit.Items.Add(Sep());
        edit.Items.Add(Mi("Select All", Key.A, KeyModifiers.Meta, EditSelectAll));

        var view = new NativeMenu();
        view.Items.Add(Mi("Toggle Sidebar", Key.S, KeyModifiers.Meta | KeyModifiers.Alt, _shell.ToggleSidebar));
        view.Items.Add(Sep());
        view.Items.Add(Mi("Command Palette", Key.K, KeyModifiers.Meta, _shell.TogglePalette));
        view.Items.Add(Mi("Search Current Screen", Key.F, KeyModifiers.Meta, FocusSearchTarget));
        view.Items.Add(Sep());
        view.Items.Add(Mi("Go to Today ⌘1", Key.D1, KeyModifiers.Meta, () => _shell.Navigate(ShellPage.Today)));
        view.Items.Add(Mi("Go to Requirements ⌘2", Key.D2, KeyModifiers.Meta, () => _shell.Navigate(ShellPage.Requirements)));
        view.Items.Add(Mi("Go to Evidence & documents ⌘3", Key.D3, KeyModifiers.Meta, () => _shell.Navigate(ShellPage.Documents)));
        view.Items.Add(Mi("Go to Tasks & calendar ⌘4", Key.D4, KeyModifiers.Meta, () => _shell.Navigate(ShellPage.Tasks)));
        view.Items.Add(Mi("Go to Registers ⌘5", Key.D5, KeyModifiers.Meta, () => _shell.Navigate(ShellPage.Registers)));
        view.Items.Add(Mi("Go to People & training ⌘6", Key.D6, KeyModifiers.Meta, () => _shell.Navigate(ShellPage.People)));
        view.Items.Add(Mi("Go to Assessments ⌘7", Key.D7, KeyModifiers.Meta, () => _shell.Navigate(ShellPage.Assessments)));
        view.Items.Add(Mi("Go to Library ⌘8", Key.D8, KeyModifiers.Meta, () => _shell.Navigate(ShellPage.Library)));
        view.Items.Add(Mi("Go to Print centre ⌘9", Key.D9, KeyModifiers.Meta, () => _shell.Navigate(ShellPage.PrintCentre)));
        view.Items.Add(Mi("Go to Settings ⌘0", Key.D0, KeyModifiers.Meta, () => _shell.Navigate(ShellPage.Settings)));
        view.Items.Add(Sep());
        view.Items.Add(Mi("Appearance: Use System Appearance", () => ApplyMenuAppearance("system"), isChecked: App.Config.Appearance == "system"));
        view.Items.Add(Mi("Appearance: Light", () => ApplyMenuAppearance("light"), isChecked: App.Config.Appearance == "light"));
        view.Items.Add(Mi("Appearance: Dark", () => ApplyMenuAppearance("dark"), isChecked: App.Config.Appearance == "dark"));
        // Stored scales are compared with a 0.01 tolerance because doubles read back from config
        // may not match 1.15 or 1.30 exactly.
        view.Items.Add(Mi("Text Size: Regular (100%)", () => ApplyMenuTextScale(1.0), isChecked: Math.Abs(App.Config.TextScale - 1.0) < 0.01));
        view.Items.Add(Mi("Text Size: Larger (115%)", () => ApplyMenuTextScale(1.15), isChecked: Math.Abs(App.Config.TextScale - 1.15) < 0.01));
        view.Items.Add(Mi("Text Size: Largest (130%)", () => ApplyMenuTextScale(1.30), isChecked: Math.Abs(App.Config.TextScale - 1.30) < 0.01));

        var window = new NativeMenu();
        window.Items.Add(Mi("Minimize", Key.M, KeyModifiers.Meta, () => WindowState = WindowState.Minimized));
        window.Items.Add(Mi("Zoom", () => { WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; }));
        window.Items.Add(Sep());
        window.Items.Add(Mi("Bring All to Front", BringAllWindowsToFront));

        var help = new NativeMenu();
        help.Items.Add(Mi("Open Data Folder in Finder", () => Helpers.RevealInFileManager(AppData.Root)));
        help.Items.Add(Mi("View App Logs in Finder", () => Helpers.RevealInFileManager(AppData.LogsDir)));
        help.Items.Add(Sep());
        help.Items.Add(Mi("Go to Library", () => _shell.Navigate(ShellPage.Library)));

        var rootMenus = new NativeMenu();
        rootMenus.Items.Add(new NativeMenuItem("File") { Menu = file });
        rootMenus.Items.Add(new NativeMenuItem("Edit") { Menu = edit });
        rootMenus.Items.Add(new NativeMenuItem("View") { Menu = view });
        rootMenus.Items.Add(new NativeMenuItem("Window") { Menu = window });
        rootMenus.Items.Add(new NativeMenuItem("Help") { Menu = help });

        NativeMenu.SetMenu(this, rootMenus);
    }

    /// <summary>
    /// This overload builds an item with no key gesture.
    /// </summary>
    private Avalonia.Controls.NativeMenuItem Mi(string header, Action action, bool? isChecked = null)
    {
        var item = new Avalonia.Controls.NativeMenuItem(header)
        {
            Command = new RelayCommand(_ => action()),
        };
        // IsChecked is set only for true, so null and false both leave the item unchecked.
        if (isChecked == true) item.IsChecked = true;
        return item;
    }

    private Avalonia.Controls.NativeMenuItem Mi(string header, Key? key, KeyModifiers? mods, Action action, bool? isChecked = null)
    {
        var item = new Avalonia.Controls.NativeMenuItem(header)
        {
            Gesture = key is not null && mods is not null ? new KeyGesture(key.Value, mods.Value) : null,
            Command = new RelayCommand(_ => action()),
        };
        if (isChecked == true) item.IsChecked = true;
        return item;
    }

    private static Avalonia.Controls.NativeMenuItemSeparator Sep() => new();

    private void ApplyMenuAppearance(string mode)
    {
        // The setting is saved before it is applied, so the choice persists even if the restyle
        // fails.
        App.Config.Appearance = mode;
        App.Config.Save();
        App.ApplyAppearance(mode);
        // Raising ThemeChanged here also posts a page-host rebuild through the subscription in
        // WireTextScale.
        Helpers.FireThemeChanged();
        // Rebuild the menu so the checkmarks follow.
        BuildNativeMenu();
    }

    private void ApplyMenuTextScale(double scale)
    {
        // Text size is persisted and then applied live; SetTextScale raises TextScaleChanged,
        // which resizes the window font.
        App.Config.TextScale = scale;
        App.Config.Save();
        Helpers.SetTextScale(scale);
        // The native menu is rebuilt so the Text Size checkmark moves to the new scale.
        BuildNativeMenu();
    }

    private async void EditCopy()
    {
        // These clipboard commands act only on a focused TextBox; with any other focus, or no
        // clipboard, they do nothing.
        if (FocusedTextBox() is not { } tb || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
            return;
        var sel = tb.SelectedText;
        // Copying an empty selection is skipped so the clipboard is not overwritten with nothing.
        if (!string.IsNullOrEmpty(sel)) await clipboard.SetTextAsync(sel);
    }

    private async void EditCut()
    {
        if (FocusedTextBox() is not { } tb || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
            return;
        var sel = tb.SelectedText;
        // With an empty selection nothing is copied or removed, so the clipboard keeps its current
        // contents.
        if (string.IsNullOrEmpty(sel)) return;
        // The text is copied before it is removed, so the selection is not lost if the clipboard
        // write throws.
        await clipboard.SetTextAsync(sel);
        ReplaceSelection(tb, "");
    }

    private async void EditPaste()
    {
        if (FocusedTextBox() is not { } tb || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
            return;
        // Clipboard read failures are swallowed; Paste then simply does nothing.
        try
        {
            var text = await clipboard.TryGetTextAsync();
            if (!string.IsNullOrEmpty(text)) ReplaceSelection(tb, text);
        }
        catch { }
    }

    /// <summary>Replaces the selected text (or inserts at the caret) with text.</summary>
    private static void ReplaceSelection(TextBox tb, string text)
    {
        // Min and Max order the ends, because a selection dragged backwards has SelectionStart
        // after SelectionEnd.
        var start = Math.Min(tb.SelectionStart, tb.SelectionEnd);
        var end = Math.Max(tb.SelectionStart, tb.SelectionEnd);
        var current = tb.Text ?? "";
        // A non-empty selection is replaced, an empty one inserts at the caret, and a negative
        // start appends to the end.
        tb.Text = start >= 0 && end > start
            ? current[..start] + text + current[end..]
            : start >= 0 ? current.Insert(start, text) : current + text;
        // The caret lands just after the inserted text. With text "abcdef", a selection from 4
        // back to 1 and text "XY", the result is "aXYef" and the caret sits at 1 + 2 = 3.
        var pos = (start >= 0 && end > start ? start : start >= 0 ? start : current.Length) + text.Length;
        // The caret is clamped to the new text length so it can never point past the end.
        tb.CaretIndex = Math.Clamp(pos, 0, tb.Text?.Length ?? 0);
    }

    /// <summary>The focused TextBox (the one whose selection Cut/Copy/Paste/Select All operate on).</summary>
    private TextBox? FocusedTextBox() => TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as TextBox;

    private void EditSelectAll()
    {
        FocusedTextBox()?.SelectAll();
    }

    private void BringAllWindowsToFront()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Every open desktop window is shown, then this window is activated so it ends up in
            // front.
            foreach (var w in desktop.Windows) w.Show();
        }
        Activate();
    }

    private void ShutdownApp()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.Shutdown();
    }

    internal void OpenSettings() => _shell.Navigate(ShellPage.Settings);

    /// <summary>
    /// A small embedded PNG decoded at a fixed pixel width (the asset ships as full-size
    /// PNGs; a 64-device-pixel render would otherwise decode at source resolution).
    /// </summary>
    private static Bitmap LoadEmbeddedImage(string uri, int width = 256)
    {
        // The stream is disposed when the method returns; the decoded bitmap does not depend on
        // it.
        using var stream = AssetLoader.Open(new Uri(uri));
        // With the default width of 256, a 1024px source decodes to 256px wide, enough for a 64px
        // display at up to 4x pixel density.
        return Bitmap.DecodeToWidth(stream, width, BitmapInterpolationMode.HighQuality);
    }

    /// <summary>FENVAREX Folio About window.</summary>
    internal void ShowAbout()
    {
        // The version shows three parts, major.minor.build. An assembly without a version shows
        // "0.0".
        var version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "0.0";

        var win = new Window
        {
            Title = "About FENVAREX Folio",
            Width = 480,
            SizeToContent = SizeToContent.Height,
            SystemDecorations = WindowDecorations.Full,
        };

        var stack = new StackPanel { Margin = new Thickness(24) };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 0, 0, 16) };
        header.Children.Add(new Border
        {
            Width = 64, Height = 64,
            CornerRadius = new CornerRadius(32),
            ClipToBounds = true,
            BorderBrush = Helpers.Brush("Brush.Green"), BorderThickness = new Thickness(2),
            Child = new Image
            {
                Source = LoadEmbeddedImage("avares://DalviZa.Desktop/Assets/Art/DalviZa-1024.png"),
                Width = 64, Height = 64,
            },
        });
        header.Children.Add(new StackPanel
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "FENVAREX Folio", FontWeight = FontWeight.SemiBold, FontSize = 21, Margin = new Thickness(0, 0, 0, 4) },
                new TextBlock
                {
                    Text = "Version " + version + " · M5 (macOS refinement)",
                    FontSize = 11.5, Foreground = Helpers.Brush("Brush.Muted"),
                },
            },
        });
        stack.Children.Add(header);

        stack.Children.Add(Ui.InfoLine("Data folder", AppData.Root));
        stack.Children.Add(Ui.InfoLine(
            "Sources pack",
            DalviZa.Infrastructure.Seed.SeedImporter.PackRoot()
                ?? "(pack not found, set packRoot in app-config.json or FENVAREX_PACK_ROOT)"));
        stack.Children.Add(new TextBlock
        {
            Text = "Offline-first. No cloud upload. Audit history is append-only.",
            FontSize = 11.5, Foreground = Helpers.Brush("Brush.Muted"),
            Margin = new Thickness(0, 14, 0, 0), TextWrapping = TextWrapping.Wrap,
        });
        stack.Children.Add(new TextBlock
        {
            Text = "FENVAREX Folio is an offline compliance workspace for the Victorian Quality Service Pharmacy Program (FENVAREX). Program documents belong to the Pharmacy Guild of Australia; requirements shown here are working aids, not the source text.",
            FontSize = 11.5, Foreground = Helpers.Brush("Brush.Muted"),
            Margin = new Thickness(0, 8, 0, 16), TextWrapping = TextWrapping.Wrap,
        });
        var close = new Button { Content = "Close", Classes = { "primary" } };
        close.Click += (_, _) => win.Close();
        stack.Children.Add(close);

        // Paper-colored panel hosting the content.
        win.Content = new Border
        {
            Background = Helpers.Brush("Brush.Paper"),
            Child = stack,
        };

        // The About window is shown as a dialog owned by this window, so it stays on top of the
        // main window.
        win.ShowDialog(this);
    }

    private TextScaleContent? _pageWrapper;
}
