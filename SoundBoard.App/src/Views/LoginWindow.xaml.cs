/*
 * Runs a modal sign-in dialog that supports email/password login or a two-step Google sign-in, and
 * reports the outcome through AuthResult, with DialogResult true on success. On the Google path, a
 * token from GoogleDesktopSignIn is held in _googleToken and passed to the Google auth service.
 * The returned status either closes the window or reshapes it to ask for a password or for terms
 * acceptance, and the Continue button then resubmits the same token. One cancellation source,
 * cancelled on Closed, feeds every awaited call, and each await is followed by a _closed check so
 * no control is touched after closing.
 */
using System.Diagnostics;
using System.Windows;
using SoundBoard.Auth;
using SoundBoard.App.Services;
using SoundBoard.App.Services.Auth;

namespace SoundBoard.App.Views;

public partial class LoginWindow : Window
{
    private readonly IAuthService _authService;
    private readonly IAuthSessionStore _authSessionStore;
    private readonly IGoogleAuthService _googleAuth;
    private readonly GoogleDesktopSignIn _googleSignIn;
    /// <summary>
    /// Keeps the Google token between the first sign-in and later Continue clicks. While it is
    /// non-null, SetBusy keeps the email box and Login button disabled.
    /// </summary>
    private string? _googleToken;
    private bool _closed;
    private readonly CancellationTokenSource _lifetime = new();

    public AuthResult? AuthResult { get; private set; }

    public LoginWindow(IAuthService authService, IAuthSessionStore authSessionStore, IGoogleAuthService googleAuth, GoogleDesktopSignIn googleSignIn)
    {
        _authService = authService;
        _authSessionStore = authSessionStore;
        _googleAuth = googleAuth;
        _googleSignIn = googleSignIn;
        InitializeComponent();
        // Runs however the window closes: it marks the window closed, drops the token and cancels
        // _lifetime so pending login calls stop.
        Closed += (_, _) => { _closed = true; _googleToken = null; _lifetime.Cancel(); };
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        StatusTextBlock.Text = string.Empty;

        try
        {
            var result = await _authService.LoginAsync(EmailTextBox.Text, PasswordBox.Password, _authSessionStore.MachineId, _lifetime.Token);
            // The window may have closed during the await, so this returns before setting results
            // or touching controls.
            if (_closed) return;
            // AuthResult is set on failure too, not only on success.
            AuthResult = result;
            if (!result.IsSuccess)
            {
                DesktopText.Set(StatusTextBlock, "Text", result.ErrorMessage is not null ? DesktopErrors.Translate(result.ErrorMessage) : DesktopText.Get("UI_Login_failed_322ec274"));
                return;
            }

            DialogResult = true;
            Close();
        }
        finally
        {
            // Skipped once the window has closed, which includes the success path, since Close has
            // run by then.
            if (!_closed) SetBusy(false);
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void SetBusy(bool isBusy)
    {
        // A pending Google token locks email login. After link_required, for example, the email
        // stays fixed to the Google account's address, while the password box stays usable for the
        // account password.
        LoginButton.IsEnabled = !isBusy && _googleToken is null;
        EmailTextBox.IsEnabled = !isBusy && _googleToken is null;
        PasswordBox.IsEnabled = !isBusy;
        GoogleButton.IsEnabled = !isBusy;
        GoogleContinueButton.IsEnabled = !isBusy;
        DesktopText.Set(GoogleContinueButton, "Content", isBusy ? DesktopText.Get("UI_Signing_in_1f96f5d0") : DesktopText.Get("UI_Continue_31fbef16"));
        TermsCheckBox.IsEnabled = !isBusy;
        ResetGoogleButton.IsEnabled = !isBusy;
        LoginProgress.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
        DesktopText.Set(LoginButtonText, "Text", isBusy ? DesktopText.Get("UI_Logging_in_09491d85") : DesktopText.Get("UI_Login_9d6322c1"));
    }

    private async void GoogleButton_Click(object sender, RoutedEventArgs e)
    {
        // Clears any earlier token and the Google-mode layout before starting a fresh sign-in.
        ResetGoogle();
        SetBusy(true);
        DesktopText.Set(StatusTextBlock, "Text", DesktopText.Get("UI_Complete_Google_sign_in_in_32079952"));
        StatusTextBlock.Foreground = (System.Windows.Media.Brush)FindResource("BrushSubtext");
        try
        {
            // An OperationCanceledException from this call is shown as a cancellation, unless the
            // window has already closed.
            _googleToken = await _googleSignIn.SignInAsync(_lifetime.Token);
            if (_closed) { _googleToken = null; return; }
            await CompleteGoogleAsync();
        }
        catch (OperationCanceledException) { if (!_closed) { ResetGoogle(); DesktopText.Set(StatusTextBlock, "Text", DesktopText.Get("UI_Google_sign_in_cancelled_or_db527c8d")); } }
        catch (Exception) { if (!_closed) { ResetGoogle(); DesktopText.Set(StatusTextBlock, "Text", DesktopText.Get("UI_Google_sign_in_failed_Please_de9b3b32")); } }
        finally { if (!_closed) SetBusy(false); }
    }

    private async void GoogleContinueButton_Click(object sender, RoutedEventArgs e)
    {
        // The terms box is only visible after registration_required, so acceptance is enforced
        // only in that case.
        if (TermsCheckBox.Visibility == System.Windows.Visibility.Visible && TermsCheckBox.IsChecked != true) { DesktopText.Set(StatusTextBlock, "Text", DesktopText.Get("UI_Please_accept_the_Terms_and_d1c07607")); return; }
        SetBusy(true);
        // Unlike GoogleButton_Click, this handler ignores cancellation silently.
        try { await CompleteGoogleAsync(); }
        catch (OperationCanceledException) { }
        catch (Exception) { if (!_closed) DesktopText.Set(StatusTextBlock, "Text", DesktopText.Get("UI_Unable_to_complete_sign_in_c3f15ac7")); }
        finally { if (!_closed) SetBusy(false); }
    }

    private async Task CompleteGoogleAsync()
    {
        // Returns without calling the service when no token is held.
        if (_googleToken is null) return;
        // Sends the token together with whether the terms are ticked and whatever password is
        // typed.
        var result = await _googleAuth.GoogleLoginAsync(_googleToken, _authSessionStore.MachineId, TermsCheckBox.IsChecked == true, PasswordBox.Password, _lifetime.Token);
        if (_closed) return;
        // Success needs both the status string and a successful session. An "authenticated" status
        // with a null or failed session falls to the error branch.
        if (result.Status == "authenticated" && result.Session?.IsSuccess == true)
        {
            AuthResult = result.Session;
            _googleToken = null;
            DialogResult = true;
            Close();
        }
        else if (result.Status is "link_required" or "invalid_password" or "registration_required")
        {
            // Do not proceed until the specific backend decision has been met.
            var needsPassword = result.Status == "registration_required";
            EmailTextBox.Text = result.Email ?? "";
            PasswordBox.Clear();
            PasswordBox.Visibility = PasswordLabel.Visibility = needsPassword ? Visibility.Collapsed : Visibility.Visible;
            DesktopText.Set(PasswordLabel, "Text", DesktopText.Get("UI_Media_Board_password_8d019999"));
            TermsCheckBox.Visibility = needsPassword ? Visibility.Visible : Visibility.Collapsed;
            GoogleCompletionPanel.Visibility = ResetGoogleButton.Visibility = Visibility.Visible;
            GoogleContinueButton.Visibility = Visibility.Visible;
            LoginButton.Visibility = Visibility.Collapsed;
            // Only invalid_password is shown in red. The other two statuses are guidance and use
            // the subtext brush.
            StatusTextBlock.Foreground = result.Status == "invalid_password" ? System.Windows.Media.Brushes.Firebrick : (System.Windows.Media.Brush)FindResource("BrushSubtext");
            DesktopText.Set(StatusTextBlock, "Text", needsPassword ? DesktopText.Get("UI_Accept_the_Terms_to_create_f1900bab") : result.Status == "invalid_password" ? DesktopText.Get("UI_Incorrect_Media_Board_password_Please_5657adc4") : DesktopText.Get("UI_This_email_already_has_a_4e0f169b"));
            if (!needsPassword) PasswordBox.Focus();
        }
        else
        {
            // Any other status discards the token and returns to the plain email/password layout.
            ResetGoogle();
            DesktopText.Set(StatusTextBlock, "Text", result.Error is not null ? DesktopErrors.Translate(result.Error) : DesktopText.Get("UI_Unable_to_sign_in_with_4f44b5b7"));
        }
    }

    private void ResetGoogleButton_Click(object sender, RoutedEventArgs e)
    {
        // Leaves Google mode. SetBusy(false) then re-enables email and Login, because the token is
        // now cleared.
        ResetGoogle();
        SetBusy(false);
    }

    private void ResetGoogle()
    {
        _googleToken = null;
        PasswordBox.Clear();
        TermsCheckBox.IsChecked = false;
        GoogleCompletionPanel.Visibility = ResetGoogleButton.Visibility = Visibility.Collapsed;
        GoogleContinueButton.Visibility = Visibility.Collapsed;
        LoginButton.Visibility = Visibility.Visible;
        // Restores red as the status colour. GoogleButton_Click overrides it for its in-progress
        // message.
        StatusTextBlock.Foreground = System.Windows.Media.Brushes.Firebrick;
        PasswordBox.Visibility = PasswordLabel.Visibility = Visibility.Visible;
        DesktopText.Set(PasswordLabel, "Text", DesktopText.Get("UI_Password_e7cf3ef4"));
        StatusTextBlock.Text = "";
    }

    private void Policy_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // With UseShellExecute, the shell opens the URL in its default handler instead of treating
        // it as an executable path.
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception) { DesktopText.Set(StatusTextBlock, "Text", DesktopText.Concat(DesktopText.Get("UI_Unable_to_open_the_browser_350f9149"), e.Uri.AbsoluteUri)); }
        // Marking the event handled stops the hyperlink's own navigation.
        e.Handled = true;
    }

}
