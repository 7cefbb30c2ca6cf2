/*
 * Runs a sign-in screen with two panels, sign-in and passphrase reset, swapped by toggling their
 * visibility. Sign-in sends the credentials to App.Auth.Login and hands the resulting session to
 * the shell's SignIn, or shows the returned error. Reset checks the new passphrase locally, calls
 * App.Auth.ForgotPassphraseReset, then returns to sign-in with a success notice.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using DalviZa.Desktop.ViewModels;

namespace DalviZa.Desktop.Views;

public partial class LoginView : UserControl
{
    private readonly ShellViewModel _shell;

    public LoginView(ShellViewModel shell)
    {
        InitializeComponent();
        _shell = shell;
        PharmacyLine.Text = shell.PharmacyName;

        LoginBtn.Click += OnLogin;
        ForgotBtn.Click += (_, _) => EnterResetMode();
        BackBtn.Click += (_, _) => ExitResetMode();
        ResetBtn.Click += OnReset;

        // Pressing Enter in the passphrase box submits the sign-in.
        Passphrase.KeyDown += (_, e) => { if (e.Key == Key.Enter) OnLogin(null, null); };
        // Focus is set once the view joins the visual tree, so the cursor lands in the user name
        // box when the screen is shown.
        AttachedToVisualTree += (_, _) => UserName.Focus();
    }

    private void OnLogin(object? sender, RoutedEventArgs? e)
    {
        Message.Text = "";
        // Hides any notice left over from an earlier reset, so it does not sit beside a new
        // result.
        SuccessMessage.IsVisible = false;

        // Only the user name is trimmed. The passphrase is passed exactly as typed, and a null
        // text becomes an empty string.
        var (res, session) = App.Auth.Login(UserName.Text?.Trim() ?? "", Passphrase.Text ?? "");
        if (!res.Ok || session is null)
        {
            Message.Text = res.Error;
            return;
        }

        _shell.SignIn(session);
    }

    private void EnterResetMode()
    {
        // Carries over the typed user name so it does not need to be entered again.
        ResetUserName.Text = UserName.Text;
        ResetMessage.Text = "";
        SignInPanel.IsVisible = false;
        ResetPanel.IsVisible = true;
        ResetUserName.Focus();
    }

    private void ExitResetMode()
    {
        ResetPanel.IsVisible = false;
        SignInPanel.IsVisible = true;
        Message.Text = "";
        UserName.Focus();
    }

    private void OnReset(object? sender, RoutedEventArgs e)
    {
        ResetMessage.Text = "";
        // A mismatch stops here, before the auth service is called.
        if (NewPass.Text != NewPass2.Text)
        {
            ResetMessage.Text = "The two new passphrases do not match.";
            return;
        }

        var res = App.Auth.ForgotPassphraseReset(
            ResetUserName.Text?.Trim() ?? "", ConfirmPhrase.Text ?? "", NewPass.Text ?? "");
        if (!res.Ok)
        {
            ResetMessage.Text = res.Error;
            return;
        }

        // Reset succeeded — step back to the sign-in panel with a green notice,
        // so the pharmacist signs in with the new passphrase.
        ResetMessage.Text = "";
        SuccessMessage.Text = $"Passphrase reset for '{ResetUserName.Text?.Trim()}'. Sign in with the new passphrase.";
        SuccessMessage.IsVisible = true;
        // ExitResetMode clears Message but not SuccessMessage, so the notice stays visible on the
        // sign-in panel.
        NewPass2.Text = ConfirmPhrase.Text = NewPass.Text = "";
        ExitResetMode();
    }
}
