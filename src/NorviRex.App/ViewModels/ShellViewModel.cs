/*
 * Decides the top-level screen by setting Current to a splash, auth, license, onboarding or main
 * view model. Startup runs system detection, tries to restore a session, then either checks the
 * license or shows sign-in. The license status picks the next screen. Dialog mirrors the dialog
 * service's current dialog, and Toasts exposes the service's shared collection.
 */
using System.Collections.ObjectModel;
using NorviRex.App.Services;
using NorviRex.App.Mvvm;
using System;
using System.Threading.Tasks;

namespace NorviRex.App.ViewModels
{
public sealed class SplashViewModel : ObservableObject
{
    /// <summary>
    /// StartAsync uses the default text; AfterSignInAsync passes its own.
    /// </summary>
    public SplashViewModel(string message = "Getting things ready…") => Message = message;
    public string Message { get; }
}

/// <summary>Decides which screen to show (authentication, onboarding, …).</summary>
public sealed class ShellViewModel : ObservableObject
{
    private object? _current;

    public object? Current { get => _current; private set => SetProperty(ref _current, value); }

    private DialogViewModel? _dialog;
    public DialogViewModel? Dialog { get => _dialog; private set => SetProperty(ref _dialog, value); }

    public ObservableCollection<Toast> Toasts => AppServices.Toasts.Items;

    /// <summary>
    /// Dialog follows the dialog service's CurrentChanged event, whatever value it reports.
    /// </summary>
    public ShellViewModel() => AppServices.Dialogs.CurrentChanged += d => Dialog = d;

    public async Task StartAsync()
    {
        Current = new SplashViewModel();

        // A detection failure is logged and startup still goes on to session restore.
        try { await AppServices.Tweaks.InitializeAsync(); }
        catch (Exception ex) { Core.Logging.Log.Error("System detection failed", ex); }

        if (await AppServices.Auth.TryRestoreAsync())
        {
            await AfterSignInAsync();
        }
        else
        {
            ShowAuth();
        }
    }

    public void ShowAuth(string? message = null) => Current = new AuthViewModel(this, message);

    public async Task AfterSignInAsync()
    {
        Current = new SplashViewModel("Verifying your license…");
        // Needs a signed-in user, because Auth.User is dereferenced with !. Item1 is the status
        // and Item2 the message shown to the user.
        var licResult = await AppServices.License.EnsureAsync(AppServices.Auth.User!.Id);
        var status = licResult.Item1;
        var message = licResult.Item2;

        switch (status)
        {
            case LicenseStatus.Valid:
                ProceedToApp(false);
                break;
            case LicenseStatus.SessionExpired:
                // Logging out before showing sign-in with the license message drops the expired
                // session.
                await AppServices.Auth.LogoutAsync();
                ShowAuth(message);
                break;
            default:
                // Any other status opens the license screen, which gets both the status and the
                // message.
                Current = new LicenseViewModel(this, status, message);
                break;
        }
    }

    public void ProceedToApp(bool startTour = false)
    {
        // startTour only has an effect when onboarding is already done; otherwise onboarding is
        // shown and the flag is dropped.
        Current = AppServices.Settings.OnboardingCompleted
            ? new MainViewModel(this, startTour)
            : new OnboardingViewModel(this);

        // The booster starts on every entry here, even when onboarding is the screen shown.
        if (AppServices.Settings.BoosterAutoStart)
            AppServices.Booster.Start();
    }

    public void RestartOnboarding() => Current = new OnboardingViewModel(this);

    /// <summary>
    /// Order: stop the booster, log out, clear the cached license, then return to sign-in.
    /// </summary>
    public async Task SignOutAsync()
    {
        AppServices.Booster.Stop();
        await AppServices.Auth.LogoutAsync();
        AppServices.License.Clear();
        ShowAuth();
    }
}
}
