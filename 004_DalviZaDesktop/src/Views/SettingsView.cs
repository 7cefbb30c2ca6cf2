/*
 * Builds the settings page in code and moves data between its controls and the pharmacy, user,
 * config, audit and backup services. The constructor creates every input control, Build lays them
 * out in sections, and Load fills them from the stored pharmacy record; only after that are the
 * appearance and text-size handlers attached. Profile edits go back through SaveProfile, which
 * writes the pharmacy record, saves the database, tells the shell, appends an audit entry and
 * rebuilds the deadline list. User, passphrase, backup and restore actions each run through
 * prompts and report their outcome in the one shared _message line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using DalviZa.Application;
using DalviZa.Domain;
using DalviZa.Domain.Entities;
using DalviZa.Domain.Services;
using DalviZa.Desktop.ViewModels;
using DalviZa.Infrastructure.Runtime;

namespace DalviZa.Desktop.Views;

/// <summary>
/// Settings lives as a destination on the sidebar, not hidden in a popup menu. Covers
/// appearance and text scale, the pharmacy's real operational profile, the known
/// accreditation deadlines, local users/roles, and the data/backup/integrity facts.
/// </summary>
public class SettingsView : UserControl
{
    /// <summary>
    /// Read-only grid of users. Its three columns are added in Build, and its rows come from
    /// LoadUsers.
    /// </summary>
    private readonly DataGrid _users;
    private readonly TextBox _name;
    /// <summary>
    /// Each item is "STATE · time zone". Load picks an item by state prefix, and SaveProfile splits
    /// the selected item on the middle dot.
    /// </summary>
    private readonly ComboBox _jur;
    /// <summary>
    /// Each switch stands for one ServiceScopeFlag bit. Load sets them from the stored flags and
    /// SaveProfile reads them back.
    /// </summary>
    private readonly ToggleSwitch _complex, _sterile, _prescribing, _indirect;
    private readonly CalendarDatePicker _cycleStart, _expiry, _onsite;
    private readonly ComboBox _scale, _appearance;
    private readonly ListBox _deadlineBox;
    /// <summary>
    /// Shared feedback line for save, verify, backup, restore and user actions; each action
    /// overwrites the text left by the one before.
    /// </summary>
    private readonly TextBlock _message;

    /// <summary>
    /// Used only to raise a PharmacyName change after the profile is saved.
    /// </summary>
    private readonly ShellViewModel _shell;

    public SettingsView(ShellViewModel shell)
    {
        _shell = shell;
        // With AutoGenerateColumns off, only the three bound columns added in Build appear.
        _users = new DataGrid { Height = 160, AutoGenerateColumns = false, IsReadOnly = true };
        _name = new TextBox();
        // Every entry holds exactly one '·', which SaveProfile needs to split it into two parts.
        // NSW and ACT share the same time-zone id.
        _jur = new ComboBox
        {
            SelectedIndex = 0,
            MinWidth = 260,
            ItemsSource = new[] { "VIC · Australia/Melbourne",
                                  "NSW · Australia/Sydney", "QLD · Australia/Brisbane", "WA · Australia/Perth",
                                  "SA · Australia/Adelaide", "TAS · Australia/Hobart", "ACT · Australia/Sydney",
                                  "NT · Australia/Darwin" }
        };
        _complex = new ToggleSwitch();
        _sterile = new ToggleSwitch();
        _prescribing = new ToggleSwitch();
        _indirect = new ToggleSwitch();
        _cycleStart = Ui.DateField();
        _expiry = Ui.DateField();
        _onsite = Ui.DateField();
        // Maps the stored scale to an index by threshold: 1.15 is not below 1.1 but is below 1.25,
        // so it gives index 1; 1.30 gives 2; 1.0 or any value under 1.1 gives 0.
        _scale = new ComboBox
        {
            SelectedIndex = App.Config.TextScale switch { < 1.1 => 0, < 1.25 => 1, _ => 2 },
            MinWidth = 200,
            ItemsSource = new[] { "Normal", "Larger (115%)", "Largest (130%)" }
        };
        _appearance = new ComboBox
        {
            MinWidth = 200,
            ItemsSource = new[] { "Follow system", "Light", "Dark" }
        };
        _deadlineBox = new ListBox { Height = 220, Background = Brushes.Transparent, BorderThickness = new Avalonia.Thickness(0) };
        _message = new TextBlock { Classes = { "small" }, TextWrapping = TextWrapping.Wrap };

        // Build must run before Load: Load sets the selected index and items on controls that
        // Build has already placed, and it fills the grid whose columns Build adds.
        Content = Build();
        Load();

        // Set before the handler is attached, so showing the stored mode neither saves config nor
        // re-applies the theme. Any stored value other than "dark" or "light" shows as "Follow
        // system".
        _appearance.SelectedIndex = App.Config.Appearance switch { "dark" => 2, "light" => 1, _ => 0 };
        _appearance.SelectionChanged += (_, _) =>
        {
            // Index 0, or -1 when nothing is selected, falls to "system".
            var mode = _appearance.SelectedIndex switch { 1 => "light", 2 => "dark", _ => "system" };
            App.Config.Appearance = mode;
            App.Config.Save();
            App.ApplyAppearance(mode);
            Helpers.FireThemeChanged(); // repaint icons/status colours on the nav against the new palette
        };
        // Index 0 is 100%, 1 is 115% and any other index is 130%; the combo starts at the stored
        // size, but the handler is attached afterwards, so the initial selection does not itself
        // apply a scale. A choice is kept in App.Config as the native menu keeps it.
        _scale.SelectionChanged += (_, _) =>
        {
            App.Config.TextScale = _scale.SelectedIndex switch { 0 => 1.0, 1 => 1.15, _ => 1.30 };
            App.Config.Save();
            DalviZa.Desktop.Helpers.SetTextScale(App.Config.TextScale);
        };
    }

    /// <summary>
    /// Returns the whole page wrapped in a ScrollViewer, with a left-aligned stack capped at 1100
    /// wide. Values are read here only once per construction: the data root, the corpus counts, the
    /// OCR modes and whether the heavy OCR tool is present.
    /// </summary>
    private Control Build()
    {
        var page = new StackPanel
        {
            Margin = new Avalonia.Thickness(32, 28),
            Spacing = 18,
            MaxWidth = 1100,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        page.Children.Add(Ui.PageTitle(ShellPage.Settings, "",
            "Appearance, text size, the pharmacy profile, backups, data location and the provenance ledger live here."));

        // Profile
        var profile = new StackPanel { Spacing = 10 };
        // Pairs each label with the field created in the constructor. The three dates are marked
        // optional because SaveProfile stores a blank picker as null.
        profile.Children.Add(Ui.GroupedRows(new (Control, Control)[]
        {
            (Ui.OptionalLabel("Pharmacy name", false), _name),
            (Ui.OptionalLabel("Jurisdiction and time zone", false), _jur),
            (Ui.OptionalLabel("Cycle start", optional: true), _cycleStart),
            (Ui.OptionalLabel("Accreditation expiry", optional: true), _expiry),
            (Ui.OptionalLabel("Onsite assessment date", optional: true), _onsite)
        }, "Leave dates blank if unknown; the manager will not invent a deadline; it lists obligations that do not depend on the missing date."));
        profile.Children.Add(SwitchRows());
        profile.Children.Add(Ui.BtnRow(SaveProfileButton()));
        page.Children.Add(Ui.Section("Pharmacy profile", profile));

        // The list is capped at 260 high and scrolls. Its items are the ready-built controls from
        // LoadDeadlines.
        page.Children.Add(Ui.Section("Resulting known deadlines from the program sources",
            Ui.GroupedList(new ScrollViewer { MaxHeight = 260, Content = _deadlineBox })));

        // Users
        _users.Columns.Add(new DataGridTextColumn
            { Header = "Name", Binding = new Avalonia.Data.Binding("Name"), Width = new DataGridLength(200) });
        // These bindings, like the Name column above, resolve by property name against the
        // anonymous objects built in LoadUsers. Renaming a property there blanks its column.
        _users.Columns.Add(new DataGridTextColumn
            { Header = "User name", Binding = new Avalonia.Data.Binding("UserName"), Width = new DataGridLength(140) });
        _users.Columns.Add(new DataGridTextColumn
            { Header = "Role", Binding = new Avalonia.Data.Binding("Role"), Width = new DataGridLength(220) });
        var usersBox = new StackPanel { Spacing = 10 };
        usersBox.Children.Add(_users);
        var addUser = new Button { Content = "Add user…" };
        // AddUser and ResetStaffPassphrase are async void, so the click returns at once and each
        // method writes its own result to _message.
        addUser.Click += (_, _) => AddUser();
        usersBox.Children.Add(addUser);
        var setPass = new Button { Content = "Set/reset a passphrase…" };
        setPass.Click += (_, _) => ResetStaffPassphrase();
        usersBox.Children.Add(setPass);
        page.Children.Add(Ui.Section("Users and roles", usersBox));

        // Text size and appearance
        var scaleBox = new StackPanel { Spacing = 10 };
        scaleBox.Children.Add(_scale);
        scaleBox.Children.Add(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Classes = { "label" }, Text = "Appearance" },
                _appearance
            }
        });
        scaleBox.Children.Add(new TextBlock
        {
            Classes = { "small" }, TextWrapping = TextWrapping.Wrap,
            Text = "Applies immediately across every screen; the choice is remembered."
        });
        page.Children.Add(Ui.Section("Text size", scaleBox));

        // Data location and integrity
        var dataBox = new StackPanel { Spacing = 10 };
        dataBox.Children.Add(new TextBlock
        {
            Classes = { "small" }, TextWrapping = TextWrapping.Wrap,
            Text = "Database, attachments, rendered PDFs and backups live under: " + AppData.Root +
                   "\nManaged attachments are content-addressed (sha256). The audit trail is append-only and hash-chained: " +
                   "tamper-EVIDENCE, not tamper-proofing: a machine administrator can still touch files."
        });
        var verify = new Button { Content = "Verify audit chain now", Classes = { "verify" } };
        verify.Click += (_, _) =>
        {
            // VerifyChain returns a pass flag and, on failure, the entry that is shown as the
            // break point.
            var (ok, broken) = App.Audit.VerifyChain();
            _message.Text = ok ? "Audit chain verified: every entry links to the previous digest."
                               : $"AUDIT CHAIN BROKEN at entry {broken}. Stop and investigate before trusting recorded actions.";
        };
        var backup = new Button { Content = "Back up database + attachments…" };
        // Exceptions thrown by Backup are caught here and shown. A failure that the backup service
        // reports through its own flag is shown inside Backup instead.
        backup.Click += async (_, _) =>
        {
            try { await Backup(); }
            catch (Exception ex) { _message.Text = "Backup failed: " + ex.Message; }
        };
        var restore = new Button { Content = "Restore from backup…", Classes = { "destructive" } };
        restore.Click += async (_, _) =>
        {
            // Any exception from the picker, the prompts or the restore service ends up here and
            // is shown in _message.
            try { await RestoreAsync(); }
            catch (Exception ex) { _message.Text = "Restore failed: " + ex.Message + "\nThe current data is untouched."; }
        };
        var integrityRow = new WrapPanel { Orientation = Orientation.Horizontal };
        integrityRow.Children.Add(verify);
        integrityRow.Children.Add(backup);
        integrityRow.Children.Add(restore);
        Ui.WrapGaps(integrityRow);
        dataBox.Children.Add(integrityRow);
        dataBox.Children.Add(_message);
        page.Children.Add(Ui.Section("Data location and integrity", dataBox));

        // Reference corpus
        var corpusBox = new StackPanel { Spacing = 8 };
        // Runs three count queries against App.Db each time the view is built, so the numbers
        // match the database at that moment.
        corpusBox.Children.Add(new TextBlock
        {
            Classes = { "small" }, TextWrapping = TextWrapping.Wrap,
            Text = $"Import summary is refreshed at startup: {App.Db.Requirements.Count()} requirements · " +
                   $"{App.Db.SourceDocuments.Count()} source documents · {App.Db.InterpretationIssues.Count()} interpretation issues. " +
                   "Capacity-toolkit.pdf was rejected at import; it is an HTML page, not a PDF."
        });
        corpusBox.Children.Add(new TextBlock
        {
            Classes = { "small" }, TextWrapping = TextWrapping.Wrap,
            Text = "Authentication cookies material (website-scrape/cookies.json, browser profiles) is " +
                   "deliberately kept out of the application database, backups, exports and source control."
        });
        page.Children.Add(Ui.Section("Reference corpus", corpusBox));

        // Document intelligence (on-device)
        var aiBox = new StackPanel { Spacing = 6 };
        // Both modes are read once, and their string forms are inserted into the explanatory text
        // below.
        var ocrMode = App.Folio.OcrMode;
        var stage2Mode = App.Folio.Stage2Mode;
        aiBox.Children.Add(new TextBlock
        {
            Classes = { "small" }, TextWrapping = TextWrapping.Wrap,
            Text = "Process and Sort runs entirely on this Mac. Text extraction: PdfPig for digital PDFs; " +
                   $"image and scanned files go to the OCR tier ({ocrMode})."
        });
        // The heavy OCR tier counts as available when LocateCli returns a non-null result. Only
        // that check decides which of the two texts is shown.
        var heavyAvailable = DalviZa.Infrastructure.ProcessSort.FolioHeavyOcr.LocateCli() != null;
        aiBox.Children.Add(new TextBlock
        {
            Classes = { "small" }, TextWrapping = TextWrapping.Wrap,
            Text = heavyAvailable
                ? "Heavy OCR tier available: MinerU 4 (standard, mineru-4-standard, 2.0 GB models, Apache-2.0); " +
                  "opt-in in the Process and Sort dialog, works off the LOCAL loopback server, falls back to " +
                  "Apple Vision automatically when the server is off. Measured (24 GB Mac): slower " +
                  "(3–11 s/doc) but recovers TABLE STRUCTURE that flat OCR cannot. Start it with " +
                  "scripts/serve-mineru.sh when a batch needs it."
                : "Heavy OCR tier (MinerU): not installed on this Mac. Run tools/ocr-heavy/setup-mineru.sh " +
                  "(setup) then models download (~2 GB, user-approved task). Optional; Apple Vision covers " +
                  "everything otherwise."
        });
        aiBox.Children.Add(new TextBlock
        {
            Classes = { "small" }, TextWrapping = TextWrapping.Wrap,
            Text = "Classification: deterministic matching against the live requirement text first (always " +
                   $"authoritative); {stage2Mode}"
        });
        aiBox.Children.Add(new TextBlock
        {
            Classes = { "small" }, TextWrapping = TextWrapping.Wrap,
            Text = "No document content or extracted text ever leaves this machine: no cloud OCR, no remote " +
                   "APIs, no telemetry. Model choices never mark evidence verified: human approval is the " +
                   "only review trust."
        });
        page.Children.Add(Ui.Section("Document intelligence (on-device)", aiBox));

        return new ScrollViewer { Content = page };
    }

    /// <summary>
    /// Each row is a two-column grid: the label fills the star column and the toggle sits in the
    /// Auto column on the right. The tuples bind labels to the same toggle fields that Load and
    /// SaveProfile use.
    /// </summary>
    private Control SwitchRows()
    {
        var rows = new StackPanel { Spacing = 2 };
        foreach (var (label, toggle) in new[]
        {
            ("Complex compounding", _complex), ("Sterile compounding (cleanroom)", _sterile),
            ("Prescribing by pharmacists", _prescribing), ("Indirect supply (delivery / RACF / online)", _indirect)
        })
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Avalonia.Thickness(0, 2) };
            var lbl = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            toggle.OnContent = ""; toggle.OffContent = ""; // the label sits to the LEFT; a duplicate right-hand
            toggle.HorizontalAlignment = HorizontalAlignment.Right; // "On"/"Off" printed beside the switch was wrong UX
            toggle.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(lbl);
            row.Children.Add(toggle);
            // The label stays in the default column 0; only the toggle needs moving.
            Grid.SetColumn(toggle, 1);
            rows.Children.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Fills the form from the pharmacy record returned by App.Workspace.EnsurePharmacy, then loads
    /// users and deadlines.
    /// </summary>
    private void Load()
    {
        var ph = App.Workspace.EnsurePharmacy(false);
        _name.Text = ph.Name;
        // Matches by jurisdiction prefix only. A stored "NSW" finds "NSW · Australia/Sydney" at
        // index 1, and the stored time-zone id plays no part. With no match, the combo falls back
        // to index 0.
        var jurIndex = (_jur.ItemsSource ?? Array.Empty<object>()).Cast<object>().Select(x => x.ToString() ?? "").ToList()
            .FindIndex(j => j.StartsWith(ph.Jurisdiction));
        _jur.SelectedIndex = jurIndex >= 0 ? jurIndex : 0;
        // The stored flags are a long; they are cast through int to the enum so that each switch
        // can test its own bit with HasFlag.
        var f = (ServiceScopeFlag)(int)ph.ServiceScopeFlags;
        _complex.IsChecked = f.HasFlag(ServiceScopeFlag.ComplexCompounding);
        _sterile.IsChecked = f.HasFlag(ServiceScopeFlag.SterileCompounding);
        _prescribing.IsChecked = f.HasFlag(ServiceScopeFlag.Prescribing);
        _indirect.IsChecked = f.HasFlag(ServiceScopeFlag.IndirectSupply);
        // A date is set only when one is stored, so a missing date leaves its picker blank. Each
        // DateOnly becomes a DateTime at midnight.
        if (ph.CycleStartDate is { } cs)
            _cycleStart.SelectedDate = cs.ToDateTime(TimeOnly.MinValue);
        if (ph.AccreditationExpiryDate is { } ae)
            _expiry.SelectedDate = ae.ToDateTime(TimeOnly.MinValue);
        if (ph.OnsiteAssessmentDate is { } oa)
            _onsite.SelectedDate = oa.ToDateTime(TimeOnly.MinValue);
        LoadUsers();
        LoadDeadlines();
    }

    /// <summary>
    /// Projects users into anonymous rows whose names match the column bindings, with the role
    /// turned into its enum name. ToList fixes the rows until the next call.
    /// </summary>
    private void LoadUsers() =>
        _users.ItemsSource = App.Auth.ListUsers().Select(u => new { Name = u.DisplayName, u.UserName, Role = u.Role.ToString() }).ToList();

    /// <summary>
    /// Rebuilds the whole list from App.Workspace.PharmacyDeadlines. Each deadline becomes a grid
    /// with the date in a fixed 108-wide column and the explanation and tag stacked on the right.
    /// </summary>
    private void LoadDeadlines() => _deadlineBox.ItemsSource = App.Workspace.PharmacyDeadlines(true).Select(d =>
    {
        // The "d MMM yyyy" format gives the day without a leading zero, a short month name and a
        // four-digit year.
        var left = new TextBlock { Classes = { "code" }, Text = d.Date.ToString("d MMM yyyy"),
            VerticalAlignment = VerticalAlignment.Top };
        var body = new TextBlock { Classes = { "body" }, TextWrapping = TextWrapping.Wrap, Text = d.Explanation };
        var tag = new TextBlock
        {
            Classes = { "footnote" }, TextWrapping = TextWrapping.Wrap,
            Text = d.PlanningOnly ? "Planning only (sources disagree)" : d.Kind == DeadlineKind.ProviderConfirmed ? "Confirmed by provider/program" : "Calculated from recorded dates"
        };
        var right = new StackPanel { Spacing = 2, Children = { body, tag } };
        var panel = new Grid { ColumnDefinitions = new ColumnDefinitions("108,*"), Margin = new Avalonia.Thickness(0, 5) };
        panel.Children.Add(left);
        panel.Children.Add(right);
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 1);
        return panel;
    }).ToList();

    private Button SaveProfileButton()
    {
        var save = new Button { Content = "Save profile", Classes = { "primary" }, Height = 36 };
        save.Click += (_, _) => SaveProfile();
        return save;
    }

    /// <summary>
    /// Re-fetches the pharmacy record, copies every form value onto it and persists the result. A
    /// blank or whitespace name keeps the existing name, and a non-blank one is trimmed.
    /// </summary>
    private void SaveProfile()
    {
        var ph = App.Workspace.EnsurePharmacy(false);
        ph.Name = string.IsNullOrWhiteSpace(_name.Text) ? ph.Name : _name.Text!.Trim();
        if (_jur.SelectedItem is string jur)
        {
            // "VIC · Australia/Melbourne" splits into "VIC " and " Australia/Melbourne", which
            // trim to the jurisdiction and time-zone id. With no string selection, or not exactly
            // two parts, both stay unchanged.
            var parts = jur.Split('·');
            if (parts.Length == 2) { ph.Jurisdiction = parts[0].Trim(); ph.TimeZoneId = parts[1].Trim(); }
        }
        // Flags are rebuilt from zero, so an unchecked switch clears its bit, and bits other than
        // these four are not carried over.
        long flags = 0;
        if (_complex.IsChecked == true) flags |= (long)ServiceScopeFlag.ComplexCompounding;
        if (_sterile.IsChecked == true) flags |= (long)ServiceScopeFlag.SterileCompounding;
        if (_prescribing.IsChecked == true) flags |= (long)ServiceScopeFlag.Prescribing;
        if (_indirect.IsChecked == true) flags |= (long)ServiceScopeFlag.IndirectSupply;
        ph.ServiceScopeFlags = flags;
        // A cleared picker stores null, which removes that date; the date part of the picked
        // DateTime is kept.
        ph.CycleStartDate = _cycleStart.SelectedDate is { } cs ? DateOnly.FromDateTime(cs) : (DateOnly?)null;
        ph.AccreditationExpiryDate = _expiry.SelectedDate is { } ae ? DateOnly.FromDateTime(ae) : (DateOnly?)null;
        ph.OnsiteAssessmentDate = _onsite.SelectedDate is { } oa ? DateOnly.FromDateTime(oa) : (DateOnly?)null;
        // Saving comes before the shell notice and the audit entry, so both reflect what was
        // persisted.
        App.Db.SaveChanges();
        // The sidebar shows the saved name at once.
        _shell.OnPropertyChanged(nameof(ShellViewModel.PharmacyName));
        // With no session, the actor is recorded as "?" with a null user id. Null dates format as
        // empty text in the details, and present ones use round-trip "O" form.
        App.Audit.Append(App.Session?.DisplayName ?? "?", App.Session?.UserId, "pharmacy.profile", "pharmacy", ph.Id.ToString(),
            $"name={ph.Name}; scopeFlags={flags}; cycleStart={ph.CycleStartDate:O}; expiry={ph.AccreditationExpiryDate:O}; onsite={ph.OnsiteAssessmentDate:O}");
        _message.Text = "Profile saved. Deadlines below refresh immediately; planning markers remain clearly labelled.";
        // Reloaded last so the deadlines are computed from the just-saved dates.
        LoadDeadlines();
    }

    /// <summary>An administrator (re)sets a local staff passphrase without reinstalling;
    /// the result of the reset is shown in the message line.</summary>
    private async void ResetStaffPassphrase()
    {
        // A null or blank answer to either prompt ends the method quietly, with no message.
        var target = await Dialogs.Prompt(this, "Set/reset passphrase: account", "User name to reset (see the list above)", "");
        if (string.IsNullOrWhiteSpace(target))
            return;
        var pass = await Dialogs.Prompt(this, $"Set a passphrase for '{target.Trim()}'", "At least 8 characters", "");
        if (string.IsNullOrWhiteSpace(pass))
            return;
        // The session is checked only after both prompts have been answered.
        if (App.Session is null)
        {
            _message.Text = "Sign in first.";
            return;
        }
        var r = App.Auth.ResetStaffPassphrase(App.Session, target, pass);
        // On failure, the error text from the auth service is shown as it is.
        _message.Text = r.Ok ? $"Passphrase set for '{target.Trim()}'. The audit trail records the change." : r.Error;
    }

    private async void AddUser()
    {
        var userName = await Dialogs.Prompt(this, "Add user: user name", "Login name", "");
        // The user name stands in only when the display-name prompt returns null; an empty answer
        // is kept as it is.
        var displayName = await Dialogs.Prompt(this, "Add user: full name", "Display name", "") ?? userName;
        // Parsing ignores case, so "contributor" becomes Contributor. A cancelled prompt or an
        // unknown name stops here with the role hint.
        if (!Enum.TryParse<UserRole>(await Dialogs.Prompt(this, "Add user: role",
                "OwnerAdmin, ManagerReviewer, Contributor or ReviewerReadOnly", "Contributor"), true, out var role))
        {
            _message.Text = "Role must be one of: OwnerAdmin, ManagerReviewer, Contributor, ReviewerReadOnly.";
            return;
        }
        var pass = await Dialogs.Prompt(this, "Add user: passphrase", "At least 8 characters", "");
        if (string.IsNullOrWhiteSpace(pass))
            return;
        // Without a session, the actor is passed as "?" and Guid.Empty.
        var (r, _) = App.Auth.AddUser(App.Session?.DisplayName ?? "?", App.Session?.UserId ?? Guid.Empty,
            userName, displayName, role, pass);
        _message.Text = r.Ok ? $"User '{userName}' added with role {role}." : r.Error;
        // The list is reloaded whether or not the add succeeded.
        LoadUsers();
    }

    private async Task Backup()
    {
        // A cancelled label prompt becomes an empty label.
        var label = await Dialogs.Prompt(this, "Backup", "Label for this backup (optional)", "") ?? "";
        // A fresh BackupService is built for each backup from the database, the store and the
        // backups directory. Its tuple carries the success flag, the zip path, the error and the
        // hash.
        var (ok, path, error, sha) = new Infrastructure.Backup.BackupService(App.Db, App.Store, AppData.BackupsDir).CreateBackup(label);
        _message.Text = ok
            ? $"Backup written (zip): {path}\nsha256 {sha}… (database at backup time). Restores validate every file hash before extracting anything."
            : "Backup failed: " + error + ". Nothing was corrupted; the live data was only read.";
    }

    private async Task RestoreAsync()
    {
        // Without a top-level window there is no storage provider, so the method returns without a
        // message.
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        var picks = await top.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Choose a FENVAREX Folio backup (.zip)",
            AllowMultiple = false,
            FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType("FENVAREX backup") { Patterns = ["*.zip"] }]
        });
        // Closing the picker without choosing a file returns without changing the message.
        if (picks.Count == 0) return;
        var zipPath = picks[0].Path.LocalPath;
        // Only the exact, case-sensitive text "RESTORE" continues; anything else, including a
        // cancelled prompt, cancels.
        if (await Dialogs.Prompt(this, "Restore",
                $"Restore from {Path.GetFileName(zipPath)}?\nType RESTORE to continue. The app will close after a verified restore; the restored copy replaces the data on next launch.",
                "") != "RESTORE")
        {
            _message.Text = "Restore cancelled; nothing changed.";
            return;
        }
        var backups = new Infrastructure.Backup.BackupService(App.Db, App.Store, AppData.BackupsDir);
        var staging = AppData.RestoreStaging();
        // Extraction goes to the staging path from AppData.RestoreStaging, not over the live data.
        // The count of extracted files is reported, and the third value is discarded.
        var (ok, error, _, count) = backups.Restore(zipPath, staging);
        if (!ok)
        {
            _message.Text = "RESTORE REFUSED: " + error + "\nThe current data is untouched.";
            return;
        }
        _message.Text = $"Verified and extracted {count} files into {staging}. Restore completes after app restart.";
        // The prompt serves only as an acknowledgement, and its answer is ignored.
        await Dialogs.Prompt(this, "Restore ready",
            "Files verified and extracted to " + staging +
            ". Close the app now; on next launch it uses the restored copy. (Data dir swap is logged in the audit trail on restart.)", "");
    }
}
