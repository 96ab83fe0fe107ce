/*
 * Shows the signed-in account and its license on the account page, and offers sign-out,
 * license-key redemption and device-lock reset. Every display property is computed on each read
 * from AppServices.Auth and AppServices.License rather than stored here. When either service
 * raises Changed, Refresh re-announces those properties so bindings read them again. The commands
 * ask for confirmation where needed, call the service, and report the outcome with a toast.
 */
using NorviRex.App.Infrastructure;
using NorviRex.App.Mvvm;
using NorviRex.App.Services;

namespace NorviRex.App.ViewModels;

public sealed class AccountViewModel : ObservableObject, IPage
{
    private readonly MainViewModel _main;
    private string _newKey = "";

    public AccountViewModel(MainViewModel main)
    {
        _main = main;

        SignOutCommand = new AsyncCommand(SignOutAsync);
        // Activation can run only when the trimmed key is at least 10 characters long; spaces
        // typed around a key do not count toward this.
        ActivateCommand = new AsyncCommand(ActivateAsync, () => NewKey.Trim().Length >= 10);
        ResetDeviceCommand = new AsyncCommand(ResetDeviceAsync);

        // These handlers are how account and license updates reach the page; nothing else raises
        // change notifications for the computed properties.
        AppServices.Auth.Changed += Refresh;
        AppServices.License.Changed += Refresh;
    }

    public string Username => AppServices.Auth.User?.Username ?? "";
    public string Email => AppServices.Auth.User?.Email ?? "";
    /// <summary>
    /// Gives the first character of the username in upper case, or "?" while the username is empty.
    /// </summary>
    public string Initial => Username.Length > 0 ? Username[..1].ToUpperInvariant() : "?";

    public string MemberSince
    {
        get
        {
            var user = AppServices.Auth.User;
            // CreatedAt is read as Unix seconds, converted to local time and shown as month and
            // year.
            return user is null ? "" : $"Member since {DateTimeOffset.FromUnixTimeSeconds(user.CreatedAt).LocalDateTime:MMMM yyyy}";
        }
    }

    public string Tier => AppServices.License.Current?.TierDisplay ?? "None";

    public string Expiry
    {
        get
        {
            var license = AppServices.License.Current;
            if (license is null) return "No active license";
            if (license.IsLifetime) return "Lifetime license";
            var expires = license.ExpiresAt;
            if (expires is null) return "";
            // TimeSpan.Days drops partial days, so 10.9 days remaining shows as 10. Math.Max turns
            // a date already in the past into 0 instead of a negative count.
            return $"Renews / expires {expires.Value.LocalDateTime:d MMMM yyyy} ({Math.Max(0, (expires.Value - DateTimeOffset.Now).Days)} days left)";
        }
    }

    public string MaskedKey => AppServices.Auth.ServerLicense?.MaskedKey ?? "None";
    public string DeviceShort => DeviceId.Current[..12].ToUpperInvariant();

    public string NewKey
    {
        get => _newKey;
        set => SetProperty(ref _newKey, value);
    }

    public AsyncCommand SignOutCommand { get; }
    public AsyncCommand ActivateCommand { get; }
    public AsyncCommand ResetDeviceCommand { get; }

    /// <summary>
    /// The refresh task is not awaited, so navigation does not wait for it. The page's properties
    /// are read again only when Auth or License raise Changed.
    /// </summary>
    public void OnNavigatedTo() => AppServices.Auth.RefreshProfileAsync();

    private void Refresh()
    {
        // A new property derived from Auth or License must be added to this list, or its bound
        // value will stay stale.
        foreach (var p in new[] { "Username", "Email", "Initial", "MemberSince", "Tier", "Expiry", "MaskedKey" })
            OnPropertyChanged(p);
    }

    private async Task SignOutAsync()
    {
        var confirm = await AppServices.Dialogs.ConfirmAsync(
            "Sign out?",
            "Your optimizations stay applied. You'll need to sign in again to use NorviRex.",
            "Sign out", destructive: false);
        if (confirm) await _main.Shell.SignOutAsync();
    }

    private async Task ActivateAsync()
    {
        // A null result means success; any other value is the message shown to the user.
        var error = await AppServices.License.ActivateAsync(NewKey.Trim());
        if (error is not null)
        {
            // Returning here keeps the typed key so the user can correct it.
            AppServices.Toasts.Error(error);
            return;
        }

        NewKey = "";
        // MaskedKey is read from Auth.ServerLicense, so the profile is refreshed after a
        // redemption to pick up the new key.
        await AppServices.Auth.RefreshProfileAsync();
        AppServices.Toasts.Success("License key redeemed.");
    }

    private async Task ResetDeviceAsync()
    {
        var confirm = await AppServices.Dialogs.ConfirmAsync(
            "Reset device lock?",
            "Use this when moving to a new PC. Your license will re-link to whichever PC signs in next. You can do this once every 7 days.",
            "Reset", destructive: false);
        if (!confirm) return;

        var error = await AppServices.License.ResetDeviceAsync();
        if (error is null) AppServices.Toasts.Success("Device lock reset. This PC is now linked.");
        else AppServices.Toasts.Error(error);
    }
}
