/*
 * Runs the sign-in and registration form: a single view model switches between the two modes and
 * changes its texts to match. SubmitAsync checks the input locally, calls Auth.LoginAsync or
 * Auth.RegisterAsync, and on success remembers the login name, saves settings and hands control to
 * the shell. Service errors are shown through Error and never thrown.
 */
using System.Diagnostics;
using NorviRex.App.Mvvm;
using NorviRex.App.Services;

namespace NorviRex.App.ViewModels;

public sealed class AuthViewModel : ObservableObject
{
    private readonly ShellViewModel _shell;
    private bool _isRegister;
    private string _login;
    private string _error;
    private string _email = "";
    private string _username = "";

    /// <summary>
    /// The login field starts with the last successful login. The optional message is shown as the
    /// initial error, so a caller can explain why the form appeared.
    /// </summary>
    public AuthViewModel(ShellViewModel shell, string message = null)
    {
        _shell = shell;
        _login = AppServices.Settings.LastLogin ?? "";
        _error = message;

        SubmitCommand = new AsyncCommand(SubmitAsync);
        OpenTermsCommand = new RelayCommand(() => Open(AppServices.Config.TermsUrl));
        OpenPrivacyCommand = new RelayCommand(() => Open(AppServices.Config.PrivacyUrl));
        ToggleModeCommand = new RelayCommand(() =>
        {
            IsRegister = !IsRegister;
            // Clearing the error on a mode switch stops a message about one form from showing on
            // the other.
            Error = null;
        });
    }

    public bool IsRegister
    {
        get => _isRegister;
        set
        {
            // SetProperty returns false when the value did not change; in that case the dependent
            // texts are not re-announced.
            if (!SetProperty(ref _isRegister, value)) return;
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(SubmitText));
            OnPropertyChanged(nameof(ToggleText));
        }
    }

    public string Title => IsRegister ? "Create your account" : "Welcome back";
    public string Subtitle => IsRegister ? "It takes less than a minute." : "Sign in to continue to NorviRex.";
    public string SubmitText => IsRegister ? "Create account" : "Sign in";
    public string ToggleText => IsRegister ? "Already have an account? Sign in" : "New to NorviRex? Create an account";

    public string Login
    {
        get => _login;
        set => SetProperty(ref _login, value);
    }

    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    public string Username
    {
        get => _username;
        set => SetProperty(ref _username, value);
    }

    /// <summary>
    /// Password, ConfirmPassword and AcceptTerms raise no change notifications. They are read only
    /// when SubmitAsync runs.
    /// </summary>
    public string Password { get; set; } = "";
    public string ConfirmPassword { get; set; } = "";
    public bool AcceptTerms { get; set; }

    public RelayCommand OpenTermsCommand { get; }
    public RelayCommand OpenPrivacyCommand { get; }

    public string Error
    {
        get => _error;
        private set => SetProperty(ref _error, value);
    }

    public AsyncCommand SubmitCommand { get; }
    public RelayCommand ToggleModeCommand { get; }

    public bool IsDebugBuild => false;
    public RelayCommand DevSkipCommand => null;

    /// <summary>
    /// UseShellExecute makes Windows open the URL with the default handler instead of starting it
    /// as an executable.
    /// </summary>
    private static void Open(string url)
        => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    private async Task SubmitAsync()
    {
        // Clearing first means an earlier message does not remain once a new attempt starts.
        Error = null;

        string error;
        if (IsRegister)
        {
            // The checks run in order and the first failure wins. An empty password reports "fill
            // in every field" before the length rule is checked. Email and username are checked
            // after trimming, but the password is used exactly as typed.
            if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Username) || Password.Length == 0)
            {
                Error = "Please fill in every field.";
                return;
            }
            if (Password.Length < 8)
            {
                Error = "Password must be at least 8 characters.";
                return;
            }
            if (Password != ConfirmPassword)
            {
                Error = "Passwords don't match.";
                return;
            }
            if (!AcceptTerms)
            {
                Error = "Please accept the Terms of Service and Privacy Policy.";
                return;
            }

            error = await AppServices.Auth.RegisterAsync(Email.Trim(), Username.Trim(), Password);
            // After a successful registration the username, not the email, becomes the remembered
            // login.
            if (error is null) AppServices.Settings.LastLogin = Username.Trim();
        }
        else
        {
            if (string.IsNullOrWhiteSpace(Login) || Password.Length == 0)
            {
                Error = "Enter your username or email and password.";
                return;
            }

            error = await AppServices.Auth.LoginAsync(Login.Trim(), Password);
            if (error is null) AppServices.Settings.LastLogin = Login.Trim();
        }

        if (error is not null)
        {
            Error = error;
            return;
        }

        // Settings are saved only after success, so LastLogin is persisted on disk only for
        // accounts that signed in.
        AppServices.Settings.Save();
        await _shell.AfterSignInAsync();
    }
}
