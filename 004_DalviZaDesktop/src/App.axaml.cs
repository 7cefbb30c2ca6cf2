/*
 * Starts the desktop app. OnFrameworkInitializationCompleted resolves the data root, promotes any
 * staged backup, finds the seed/docs root, sets up file logging and opens the SQLite context, then
 * builds the shared services exposed as static properties. Services are built in dependency order:
 * audit before auth, search before the text index and workspaces. They are seeded and indexed
 * before any window exists. Flags parsed by Program then pick one of four outcomes: the normal
 * main window, a fonts diagnostic, a Today layout assertion, or an offscreen render that saves a
 * bitmap of a standalone view or a hand-built shell and closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.EntityFrameworkCore;
using DalviZa.Desktop.ViewModels;
using DalviZa.Desktop.Views;
using DalviZa.Domain;
using DalviZa.Infrastructure.Persistence;
using DalviZa.Infrastructure.Printing;
using DalviZa.Infrastructure.Seed;
using DalviZa.Infrastructure.Services;
using DalviZa.Infrastructure.Storage;
using DalviZa.Infrastructure.Runtime;
using Serilog;

namespace DalviZa.Desktop;

public partial class App : Avalonia.Application
{
    /// <summary>
    /// Set once by FindRepoRoot during startup and passed to DisplayTitleSources and SeedImporter.
    /// The font lookup tries its assets/fonts folder first.
    /// </summary>
    public static string RepoRoot { get; private set; } = "";
    /// <summary>
    /// One context shared by every service below. It holds null! until
    /// OnFrameworkInitializationCompleted assigns it, so these statics cannot be used before that
    /// method has run.
    /// </summary>
    public static FenvarexDbContext Db { get; private set; } = null!;
    public static AttachmentStore Store { get; private set; } = null!;
    public static AuditService Audit { get; private set; } = null!;
    public static AuthService Auth { get; private set; } = null!;
    public static SeedImporter Seeds { get; private set; } = null!;
    public static FenvarexWorkspace Workspace { get; private set; } = null!;
    public static DalviZa.Infrastructure.ProcessSort.FolioWorkspace Folio { get; private set; } = null!;
    public static CupsPrintService Printer { get; private set; } = null!;
    public static PdfComposer Composer { get; private set; } = null!;
    /// <summary>
    /// Publicly settable. Both offscreen render paths assign a fixed owner-admin session so views
    /// can be built without going through login.
    /// </summary>
    public static UserSession? Session { get; set; }
    /// <summary>
    /// Starts as a default instance and is replaced by AppConfig.Load during startup. The shell
    /// render and TodayLayoutAssert change its fields directly.
    /// </summary>
    public static AppConfig Config { get; private set; } = new();
    public static CorpusSearch Search { get; private set; } = null!;
    public static DocumentTextIndex TextIndex { get; private set; } = null!;
    /// <summary>
    /// True only when the environment variable equals exactly "1". AppData.DatabasePath uses it to
    /// pick which database file the context opens.
    /// </summary>
    public static bool DemoMode { get; private set; }

    public override void Initialize()
    {
        // The XAML must load before the native menu is attached, because loading populates the
        // application's styles and resources.
        AvaloniaXamlLoader.Load(this);

        // macOS only: About and Settings ⌘, go on the native app menu.
        if (OperatingSystem.IsMacOS())
        {
            var menu = new NativeMenu();
            menu.Items.Add(WithGesture("About FENVAREX Folio", null, MenuAbout));
            menu.Items.Add(new NativeMenuItemSeparator());
            menu.Items.Add(WithGesture("Settings…", new(Avalonia.Input.Key.OemComma, Avalonia.Input.KeyModifiers.Meta), MenuSettings));
            // The menu is attached to the Application rather than a window, so on macOS its items
            // appear in the application menu.
            NativeMenu.SetMenu(this, menu);
        }
    }

    /// <summary>
    /// A null gesture leaves the item without a keyboard shortcut, which is how the About entry is
    /// built.
    /// </summary>
    private static NativeMenuItem WithGesture(string header, Avalonia.Input.KeyGesture? gesture, EventHandler e)
    {
        var item = new NativeMenuItem(header);
        if (gesture != null) item.Gesture = gesture;
        item.Click += e;
        return item;
    }

    /// <summary>
    /// Main is null in diagnostic and render modes, and in those modes the click does nothing.
    /// </summary>
    private void MenuAbout(object? sender, EventArgs e) => (Main as MainWindow)?.ShowAbout();

    /// <summary>
    /// Assigned only on the normal startup path. It stays null in every diagnostic and offscreen
    /// render mode.
    /// </summary>
    public static Avalonia.Controls.Window? Main { get; set; }

    /// <summary>Walk up from the app directory until seed/ + docs/ appear — works from bin/, published builds, and the repo root.</summary>
    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Checks the base directory and at most five parents, six candidates in all. For example,
        // starting from <root>/src/bin/Debug/x/, the loop finds <root> as its fifth candidate.
        for (var i = 0; i < 6 && dir != null; i++, dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "seed")) &&
                Directory.Exists(Path.Combine(dir.FullName, "docs")))
                return dir.FullName;
        // Fallback for a layout that ships seed/ beside the binaries without docs/.
        if (Directory.Exists(Path.Combine(AppContext.BaseDirectory, "seed")))
            return AppContext.BaseDirectory;
        // Covers an app bundle whose binaries sit in one folder and whose resources sit in a
        // sibling Resources folder.
        var macRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources"));
        if (Directory.Exists(Path.Combine(macRoot, "seed"))) return macRoot;
        // Even with no seed/ found, the base directory is returned, so RepoRoot is never empty.
        return AppContext.BaseDirectory;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Legacy migration runs before anything reads AppData paths. Its warning is held until the
        // file logger below exists.
        var (root, _, migrationWarning) = AppData.MigrateLegacyOnFirstRun();
        AppData.SessionRoot = root;
        AppData.EnsureAll();
        // Must run after EnsureAll creates the directories and before the DbContext is opened,
        // because it overwrites the database file in place.
        RestoreStagedBackupIfAny();
        RepoRoot = FindRepoRoot();
        DalviZa.Infrastructure.Seed.DisplayTitleSources.RepoRootHint = RepoRoot;
        DemoMode = Environment.GetEnvironmentVariable("FENVAREX_DEMO") == "1";

        // Writes daily rolling files with the "app-" prefix, keeps 31 of them and caps each at 1
        // GiB. This replaces the global logger, so every later Log call in the process writes
        // here.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(AppData.LogsDir, "app-.log"),
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Information,
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: 31,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024L * 1024 * 1024)
            .CreateLogger();
        if (migrationWarning != null) Log.Warning("{Warn}", migrationWarning);

        // UI-thread exceptions are logged and marked handled so the app keeps running.
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            e.Handled = true;
            // The logging call is wrapped itself, so a failure inside Serilog cannot escape the
            // handler.
            try { Serilog.Log.Error(e.Exception, "UI-thread exception caught; app keeps running"); } catch { }
        };

        Config = AppConfig.Load();
        // The connection string points at the demo or regular database file, depending on
        // DemoMode. Prepare runs before any service is built on the context.
        var opts = new DbContextOptionsBuilder<FenvarexDbContext>()
            .UseSqlite("Data Source=" + AppData.DatabasePath(DemoMode)).Options;
        Db = new FenvarexDbContext(opts);
        DatabaseBootstrapper.Prepare(Db);

        // Fonts: repo assets first, then the bundle's Resources folder, then the data root.
        var stagedRoot = Path.Combine(RepoRoot, "assets", "fonts");
        // Falls back to the bundle's Resources/assets/fonts folder when the repo has no
        // assets/fonts.
        if (!Directory.Exists(stagedRoot))
            stagedRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
                "..", "Resources", "assets", "fonts"));
        // The data root is the last resort. PdfComposer receives whichever directory was found
        // first.
        if (!Directory.Exists(stagedRoot)) stagedRoot = AppData.Root;
        DalviZa.Infrastructure.Printing.PdfComposer.ConfigureLicense();
        Store = new AttachmentStore(AppData.AttachmentsDir);
        Audit = new AuditService(Db);
        Auth = new AuthService(Db, Audit);
        // A blank or whitespace PackRoot becomes null before reaching the importer, so an empty
        // setting means no override.
        Config.PackRoot = string.IsNullOrWhiteSpace(Config.PackRoot) ? null : Config.PackRoot;
        SeedImporter.PackRootOverride = Config.PackRoot;
        Seeds = new SeedImporter(Db, Store, Audit, RepoRoot);
        Search = new CorpusSearch(Db);
        // Built after Search because the text index feeds into it, and before the workspaces that
        // depend on the same services.
        TextIndex = new DocumentTextIndex(Db, Store, Search, AppData.Ensure("document-text"));
        Workspace = new FenvarexWorkspace(Db, Store, Audit, Search);
        Folio = new DalviZa.Infrastructure.ProcessSort.FolioWorkspace(
            Db, Workspace, Store, Audit, AppData.Ensure("folio-cache"));
        try { Folio.SetStage2(new DalviZa.Infrastructure.ProcessSort.FolioDecisionStage2(null)); }
        catch { }
        Printer = new CupsPrintService(Db, Audit);
        Composer = new PdfComposer(stagedRoot);

        // Applies the saved theme before any window exists. The diagnostic and render branches
        // below override it with their own theme.
        ApplyAppearance(Config.Appearance);

        try
        {
            // Seed import, index creation, full rebuild and cached reindex run in this order in
            // one try block. A failure at any step skips the remaining steps, is logged, and
            // startup continues with whatever succeeded.
            Seeds.ImportAll();
            Search.EnsureIndex();
            Log.Information("FTS index rebuilt: {Rows} rows", Search.RebuildIndex());
            Log.Information("Document full-text reindexed from cache: {Docs} docs", TextIndex.ReindexCached());
        }
        catch (Exception ex) { Log.Error(ex, "seed import partially failed"); }

        // Under a non-desktop lifetime no window is created at all.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime dt)
        {
            // Each diagnostic branch calls the base method itself and returns early. The main
            // window is never created and Main stays null.
            if (Program.FontsDiagnostic)
            {
                ApplyAppearance(Program.RenderTheme ?? "light");
                FontsDiagnostic.Run();
                base.OnFrameworkInitializationCompleted();
                // The fonts diagnostic shuts down with exit code 0 as soon as the main loop runs; layout
                // assertion and offscreen render manage their own exit.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => dt.Shutdown(0));
                return;
            }
            if (Program.AssertTodayLayout)
            {
                ApplyAppearance(Program.RenderTheme ?? "light");
                // TodayLayoutAssert ends the process itself with Environment.Exit once every scale
                // has been checked.
                TodayLayoutAssert.Run(dt, Program.TextScale);
                base.OnFrameworkInitializationCompleted();
                return;
            }
            if (Program.RenderOffscreen is { } renderPath)
            {
                // With no --page, RenderPage is null and fails the pattern below, so the
                // standalone Today render is used.
                var renderPage = Program.RenderPage;
                ApplyAppearance(Program.RenderTheme ?? "light");
                // Today, login and onboarding render standalone; every other page renders inside the shell.
                dt.MainWindow = renderPage is { } shellPage and not (ShellPage.Today or ShellPage.Onboarding or ShellPage.Login)
                    ? BuildShellWindow(shellPage, renderPath)
                    : BuildOffscreenWindow(renderPath);
                base.OnFrameworkInitializationCompleted();
                return;
            }
            // Normal path. Main is kept so the native menu handlers can reach the window.
            dt.MainWindow = new MainWindow();
            Main = dt.MainWindow;
        }
        base.OnFrameworkInitializationCompleted();
    }

    // Native macOS menu actions.
    private void MenuSettings(object? sender, EventArgs e)
        => (Main as MainWindow)?.OpenSettings();

    private void MenuQuit(object? sender, EventArgs e)
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime dt) dt.Shutdown();
    }

    /// <summary>
    /// Rebuilds the main window's chrome by hand around a ShellViewModel showing the given page,
    /// rather than using MainWindow. After one second a timer saves the whole window to path and
    /// closes it. TodayLayoutAssert also calls this to obtain a shell it can measure.
    /// </summary>
    internal static Avalonia.Controls.Window BuildShellWindow(ShellPage page, string path)
    {
        // Borderless, never activated and kept off the taskbar. Its size comes from the --width
        // and --height values.
        var window = new Window
        {
            Width = Program.RenderWidth,
            Height = Program.RenderHeight,
            ShowActivated = false,
            ShowInTaskbar = false,
            SystemDecorations = WindowDecorations.None,
            Background = Helpers.Brush("Brush.Paper"),
            Title = "Shell offscreen render"
        };
        try
        {
        // A fixed owner-admin session with an empty id lets SignIn run without the login screen.
        Session = new UserSession(Guid.Empty, "owner", "Sam Sample", UserRole.OwnerAdmin);
        // Render with the sidebar expanded.
        Config.SidebarCollapsed = false;
        var vm = new ShellViewModel();
        vm.SignIn(Session);
        // Navigate is skipped for Today, which this code treats as the page shown right after
        // SignIn.
        if (page != ShellPage.Today) vm.Navigate(page);

        // Rebuild the main window chrome: sidebar with brand and nav, toolbar strip, page host.
        var brand = new StackPanel { Margin = new Avalonia.Thickness(18, 40, 16, 4), Height = 54 };
        brand.Children.Add(new TextBlock { Classes = { "headline" }, Text = vm.PharmacyName, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxLines = 2, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top });
        brand.Children.Add(new TextBlock { Classes = { "footnote" }, Text = "FENVAREX Folio" });
        var nav = new StackPanel { Margin = new Avalonia.Thickness(8, 6, 8, 8) };
        // Each nav group adds an eyebrow heading and then one NavRow per item. The Settings item
        // is not in the groups; it is pinned in the footer instead.
        foreach (var g in vm.NavGroups)
        {
            nav.Children.Add(new TextBlock { Classes = { "eyebrow" }, Text = g.Label, Margin = new Avalonia.Thickness(10, 10, 0, 5) });
            foreach (var it in g.Items) nav.Children.Add(NavRow(vm, it, false));
        }
        var settingsFoot = new Border
        {
            BorderBrush = Helpers.Brush("Brush.Divider"), BorderThickness = new Avalonia.Thickness(0, 1, 0, 0),
            Margin = new Avalonia.Thickness(8, 4, 8, 10), Padding = new Avalonia.Thickness(0, 6, 0, 0),
            Child = NavRow(vm, vm.SettingsItem, true)
        };
        // The rows are brand (Auto), nav (*) and settings footer (Auto), so only the middle row
        // scrolls when there are too many items.
        var sidebar = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        sidebar.Children.Add(brand);
        var scroll = new ScrollViewer { Content = nav };
        Grid.SetRow(scroll, 1); sidebar.Children.Add(scroll);
        Grid.SetRow(settingsFoot, 2); sidebar.Children.Add(settingsFoot);
        var drawer = new Border
        {
            Width = 232, Background = Helpers.Brush("Brush.Sidebar"),
            BorderBrush = Helpers.Brush("Brush.Divider"),
            BorderThickness = new Avalonia.Thickness(0, 0, 1, 0), Child = sidebar
        };
        // Columns hold the collapse button, a gap, the filter box, a gap, the palette button, a
        // stretching spacer, the initials chip and a right margin. None of these buttons has a
        // command or click handler.
        var strip = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,10,Auto,10,Auto,*,Auto,12"),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(14, 0, 14, 0) };
        strip.Children.Add(new Button { Classes = { "ghost" }, Height = 28, Width = 30, Padding = new Avalonia.Thickness(4, 0),
            Content = new LucideGlyph { Glyph = "panel-left-close", GlyphSize = 17, GlyphBrush = Helpers.Brush("Brush.Ink"), StrokeThickness = 1.5 } });
        var search = new TextBox { Classes = { "searchfield" }, Width = 220, Height = 28, FontSize = 12.5, PlaceholderText = "Filter" };
        ToolTip.SetTip(search, "Filter the current screen (⌘F)");
        Grid.SetColumn(search, 2);
        strip.Children.Add(search);
        // Command palette button.
        var palette = new Button { Classes = { "ghost" }, Height = 26, Padding = new Avalonia.Thickness(6, 0) };
        var palInner = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4 };
        palInner.Children.Add(new TextBlock { Text = "Commands", FontSize = 11.5, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        palInner.Children.Add(new Border { Classes = { "keycap" }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Child = new TextBlock { Text = "⌘K" } });
        palette.Content = palInner;
        Grid.SetColumn(palette, 4);
        strip.Children.Add(palette);
        // A Transparent background, rather than none, keeps the spacer column hit-testable.
        var dragSpacer = new Border { Background = Avalonia.Media.Brushes.Transparent };
        Grid.SetColumn(dragSpacer, 5);
        strip.Children.Add(dragSpacer);
        var chip = new Button { Classes = { "ghost" }, Height = 28, Padding = new Avalonia.Thickness(2, 0), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        // A corner radius of 12 on a 24×24 border draws a circle around the initials.
        chip.Content = new Border { Width = 24, Height = 24, CornerRadius = new Avalonia.CornerRadius(12), Background = Helpers.Brush("Brush.SelBg"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Child = new TextBlock { Text = vm.Initials, FontSize = 9, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = Helpers.Brush("Brush.Ink"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center } };
        Grid.SetColumn(chip, 6); strip.Children.Add(chip);
        var toolbar = new Border { Height = 52, Background = Helpers.Brush("Brush.Paper"), BorderBrush = Helpers.Brush("Brush.Divider"), BorderThickness = new Avalonia.Thickness(0, 0, 0, 1), Child = strip };
        // The page sits inside TextScaleContent so the configured text scale is applied.
        // TodayLayoutAssert reads that wrapper's LayoutTransform to confirm the zoom.
        var pageHost = new ContentControl { Background = Helpers.Brush("Brush.Paper"), Content = new TextScaleContent { Child = vm.CurrentPage } };
        // The first row's fixed 52 matches the toolbar's Height.
        var main = new Grid { RowDefinitions = new RowDefinitions("52,*") };
        main.Children.Add(toolbar);
        Grid.SetRow(pageHost, 1); main.Children.Add(pageHost);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        grid.Children.Add(drawer);
        Grid.SetColumn(main, 1); grid.Children.Add(main);
        window.Content = grid;

        // Builds one sidebar button bound to NavigateCommand with the item's page. The "sel" class
        // follows item.IsActive, or the shell's IsSettingsActive for the settings row. It is
        // synced once now and again on each matching PropertyChanged.
        Button NavRow(ShellViewModel s, NavItem item, bool isSettings)
        {
            var b = new Button { Classes = { "navRow" }, Height = 30, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                Command = s.NavigateCommand, CommandParameter = item.Page };
            var hue = HueClass(item.Page);
            // Pages with no hue mapping get an empty string, and no class is added.
            if (!string.IsNullOrEmpty(hue)) b.Classes.Add(hue);
            var inner = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 10 };
            inner.Children.Add(new LucideGlyph { Glyph = item.Icon, GlyphSize = 16, StrokeThickness = 1.5 });
            inner.Children.Add(new TextBlock { Text = item.Label });
            // The label is read back from Children[1] to set its column and alignment. Index 1
            // holds because exactly two children were just added in order.
            var lbl = (TextBlock)inner.Children[1];
            Grid.SetColumn(lbl, 1);
            lbl.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            lbl.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            b.Content = inner;
            void Sync() { if (isSettings ? s.IsSettingsActive : item.IsActive) b.Classes.Add("sel"); else b.Classes.Remove("sel"); }
            item.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(NavItem.IsActive)) Sync(); };
            // Every row subscribes to the shell's IsSettingsActive change, not only the settings
            // row. Non-settings rows still re-read their own IsActive in Sync.
            s.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ShellViewModel.IsSettingsActive)) Sync(); };
            Sync();
            return b;
        }
        // PrintCentre and Settings share the stone hue. Any page not listed maps to an empty
        // string.
        string HueClass(ShellPage p) => p switch
        {
            ShellPage.Today => "hueOchre", ShellPage.Requirements => "hueForest", ShellPage.Documents => "hueTeal",
            ShellPage.Tasks => "hueClay", ShellPage.Registers => "hueUmber", ShellPage.People => "hueBerry",
            ShellPage.Assessments => "hueViolet", ShellPage.PrintCentre or ShellPage.Settings => "hueStone", _ => ""
        };
        }
        catch (Exception ex)
        {
            // Records exit code 1. The window is still returned and the timer below still starts.
            Log.Error(ex, "Shell render setup failed for {Page}", page);
            Console.Error.WriteLine("render failed: " + ex.Message);
            Environment.ExitCode = 1;
        }

        // After a second the window is written to the path argument and closed, as the standalone
        // render does; with --hold it stays open after logging.
        var kick = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        kick.Tick += (_, _) =>
        {
            kick.Stop();
            // Logged whether or not --hold is set, so a held window still reports its page and
            // size.
            Log.Information("Shell render hold: {Page} at {W}x{H}", page, window.Width, window.Height);
            if (Program.Hold) return;
            try
            {
                // The pixel size is the logical bounds times RenderScaling, and the DPI is 96
                // times the same factor. For example, 1280×940 at scale 2 gives a 2560×1880 bitmap
                // at 192 DPI.
                var scale = window.RenderScaling;
                using var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(
                    new Avalonia.PixelSize((int)(window.Bounds.Width * scale), (int)(window.Bounds.Height * scale)),
                    new Avalonia.Vector(96 * scale, 96 * scale));
                bmp.Render(window);
                using var fs = File.Create(path);
                bmp.Save(fs);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Shell render failed");
                // A non-zero code already recorded, such as 1 from setup, is kept rather than
                // overwritten.
                if (Environment.ExitCode == 0) Environment.ExitCode = 1;
            }
            // Closing the only window ends the desktop lifetime, and control returns to
            // Program.Main.
            window.Close();
        };
        kick.Start();
        return window;
    }

    /// <summary>
    /// Renders the Login, Onboarding or Today view on its own, outside the shell. Any other
    /// RenderPage value, including none, gets Today. After 900 ms only the Border host, not the
    /// window frame, is saved to path, and the window closes.
    /// </summary>
    private static Window BuildOffscreenWindow(string path)
    {
        var window = new Window
        {
            Width = Program.RenderWidth,
            Height = Program.RenderHeight,
            ShowActivated = false,
            ShowInTaskbar = false,
            SystemDecorations = WindowDecorations.None,
            Title = Program.RenderPage switch
            {
                ShellPage.Onboarding => "Onboarding offscreen render",
                ShellPage.Login => "Login offscreen render",
                _ => "Today offscreen render"
            }
        };

        TodayScreen? today = null;
        Control? root = null;
        try
        {
            Session = new UserSession(Guid.Empty, "owner", "Sam Sample", UserRole.OwnerAdmin);
            var shell = new ShellViewModel();
            if (Program.RenderPage is ShellPage.Onboarding or ShellPage.Login)
            {
                root = Program.RenderPage == ShellPage.Onboarding
                    ? new OnboardingView(shell)
                    : new LoginView(shell);
            }
            else
            {
                var vm = new TodayViewModel(shell);
                today = new TodayScreen(vm);
                // Refresh loads the view model before PostRefresh applies it to the screen. Root
                // is read only after both have run.
                vm.Refresh();
                today.PostRefresh(vm);
                root = today.Root;
            }
            // Falls back to white when the Paper brush cannot be resolved, since Helpers.Brush
            // returns null in that case.
            window.Content = new Border { Background = Helpers.Brush("Brush.Paper") ?? Avalonia.Media.Brushes.White, Child = root };
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Offscreen render setup failed");
            Console.Error.WriteLine("render failed: " + ex.Message);
            Environment.ExitCode = 1;
        }

        var kick = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        kick.Tick += (_, _) =>
        {
            kick.Stop();
            // A null root means setup threw or produced nothing. The window closes without saving,
            // and any exit code already set stands.
            if (root == null) { window.Close(); return; }
            if (Program.Hold)
            {
                // With --hold, the sizes are logged and the window stays open for inspection
                // without being saved.
                Serilog.Log.Information("Offscreen hold: content {C} root {R}", (window.Content as Border)?.Bounds.Size ?? default, root.Bounds.Size);
                return;
            }
            try
            {
                // Ensure the paper backing matches the main column, then relayout.
                var host = (Border)window.Content!;
                host.Background = Helpers.Brush("Brush.Paper");
                window.UpdateLayout();
                Serilog.Log.Information("Offscreen bounds: window content {Content} root {Root}", host.Bounds.Size, root.Bounds.Size);
                root.InvalidateVisual();
                // Sized like the shell render, but from the host's bounds, so the bitmap covers
                // the content border only.
                var scale = window.RenderScaling;
                using var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(
                    new Avalonia.PixelSize((int)(host.Bounds.Width * scale), (int)(host.Bounds.Height * scale)),
                    new Avalonia.Vector(96 * scale, 96 * scale));
                bmp.Render(host);
                using var fs = File.Create(path);
                bmp.Save(fs);
                Serilog.Log.Information("Offscreen render written: {Path}", path);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Offscreen render failed");
                Console.Error.WriteLine("render failed: " + ex.Message);
                if (Environment.ExitCode == 0) Environment.ExitCode = 1;
            }
            window.Close();
        };
        kick.Start();
        return window;
    }

    /// <summary>
    /// Maps "light" and "dark" to the fixed variants and any other string to Default, which follows
    /// the system theme. Before an Application exists it does nothing.
    /// </summary>
    public static void ApplyAppearance(string mode)
    {
        if (Avalonia.Application.Current is not { } app) return;
        app.RequestedThemeVariant = mode switch
        {
            "light" => Avalonia.Styling.ThemeVariant.Light,
            "dark" => Avalonia.Styling.ThemeVariant.Dark,
            _ => Avalonia.Styling.ThemeVariant.Default
        };
    }

    /// <summary>If a staged backup is present, promote its database (and attachments)
    /// into place before the DB context opens. No staging folder = a no-op.</summary>
    private static void RestoreStagedBackupIfAny()
    {
        var staging = AppData.RestoreStaging();
        var stagedDb = Path.Combine(staging, "fenvarex.db");
        // Only the staged database file marks a restore. An attachments folder without it is
        // ignored.
        if (!File.Exists(stagedDb)) return;
        var dbDest = AppData.DatabasePath(DemoMode);
        // Overwrites the live database. This has to happen before the DbContext is created during
        // startup.
        File.Copy(stagedDb, dbDest, overwrite: true);
        var stagedAtt = Path.Combine(staging, "attachments");
        if (Directory.Exists(stagedAtt))
        {
            var attDest = AppData.AttachmentsDir;
            // Attachments are merged file by file with their relative paths preserved. Existing
            // files that are absent from the backup are left in place.
            foreach (var f in Directory.EnumerateFiles(stagedAtt, "*", SearchOption.AllDirectories))
            {
                var dest = Path.Combine(attDest, Path.GetRelativePath(stagedAtt, f));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(f, dest, overwrite: true);
            }
        }
        try { Directory.Delete(staging, true); } catch { /* promoted copies are in place; staging cleanup is best-effort */ }
        Console.WriteLine("[fenvarex] restored backup promoted into " + AppData.Root);
    }
}
