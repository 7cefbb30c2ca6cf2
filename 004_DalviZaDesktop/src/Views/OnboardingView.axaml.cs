using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DalviZa.Desktop.ViewModels;

namespace DalviZa.Desktop.Views;

/// <summary>Shown until a pharmacy and the first Admin account exist.</summary>
public partial class OnboardingView : UserControl
{
    private readonly ShellViewModel _shell;

    public OnboardingView(ShellViewModel shell)
    {
        InitializeComponent();
        _shell = shell;
        CreateBtn.Click += OnCreate;
    }

    /// <summary>
    /// Checks the form before calling any service, so a rejected form writes nothing. The account
    /// is created before the pharmacy is touched, so a failed account creation shows its error and
    /// leaves the pharmacy unchanged.
    /// </summary>
    private void OnCreate(object? sender, RoutedEventArgs e)
    {
        Message.Text = "";
        var pharmacyName = PharmacyName.Text?.Trim();
        var user = UserName.Text?.Trim();
        // Unlike the names, the passphrase is not trimmed, so leading or trailing spaces stay part
        // of it. An all-whitespace passphrase is still rejected below.
        var passphrase = Passphrase.Text ?? "";
        if (string.IsNullOrWhiteSpace(pharmacyName))
        {
            Message.Text = "A pharmacy name is required.";
            return;
        }
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(passphrase))
        {
            Message.Text = "A user name and passphrase are required.";
            return;
        }

        var (created, account) = App.Auth.CreateFirstUser(user, DisplayName.Text?.Trim() ?? "", passphrase);
        if (!created.Ok || account == null) { Message.Text = created.Error; return; }

        var pharmacy = App.Workspace.EnsurePharmacy();
        pharmacy.Name = pharmacyName;
        if (Jur.SelectedItem is ComboBoxItem it && it.Content is string s)
        {
            // The item text must split on '·' into exactly two parts, jurisdiction then time zone.
            // Any other shape leaves both values as they were.
            var parts = s.Split('·');
            if (parts.Length == 2) { pharmacy.Jurisdiction = parts[0].Trim(); pharmacy.TimeZoneId = parts[1].Trim(); }
        }
        // Saves before the audit entry, which records the pharmacy's name, jurisdiction and time
        // zone.
        App.Db.SaveChanges();
        App.Audit.Append(account.DisplayName, account.Id, "pharmacy.profile", "pharmacy", pharmacy.Id.ToString(),
            $"{pharmacy.Name} · {pharmacy.Jurisdiction} · {pharmacy.TimeZoneId}");

        // Hands a session built from the new account to the shell, so the creator is signed in
        // without entering credentials again.
        _shell.SignIn(new DalviZa.Infrastructure.Services.UserSession(account.Id, account.UserName, account.DisplayName, account.Role));
    }
}
