/*
 * Backs the license screen shown after sign-in, with its message chosen by the license status.
 * Activation and device reset call the license service and show its error text on failure. On
 * success they hand control back to the shell: activation proceeds into the app, while a reset
 * reruns the post-sign-in check.
 */
using System.Threading.Tasks;
using NorviRex.App.Mvvm;
using NorviRex.App.Services;

namespace NorviRex.App.ViewModels;

public sealed class LicenseViewModel : ObservableObject
{
    private readonly ShellViewModel _shell;
    private string? _error;
    private string _key = "";

    public LicenseViewModel(ShellViewModel shell, LicenseStatus status, string? message)
    {
        _shell = shell;
        Status = status;
        // WrongDevice and Offline prefer the server's message when one is given; every other
        // status ignores the message and asks for a key.
        Message = status switch
        {
            LicenseStatus.WrongDevice => message ?? "Your license is linked to another PC.",
            LicenseStatus.Offline => message ?? "We couldn't reach the license server.",
            _ => "Enter your license key to unlock NorviRex on this PC.",
        };

        // Enabled once the trimmed key has at least 10 characters, so padding spaces don't count.
        ActivateCommand = new AsyncCommand(ActivateAsync, () => Key.Trim().Length >= 10);
        RetryCommand = new AsyncCommand(() => _shell.AfterSignInAsync());
        ResetDeviceCommand = new AsyncCommand(ResetDeviceAsync);
        SignOutCommand = new AsyncCommand(() => _shell.SignOutAsync());
        GetKeyCommand = new RelayCommand(() => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(AppServices.Config.SupportUrl) { UseShellExecute = true }));
    }

    public LicenseStatus Status { get; }
    public string Message { get; }
    public string Username => AppServices.Auth.User?.Username ?? "";
    public bool IsWrongDevice => Status == LicenseStatus.WrongDevice;
    public bool IsOffline => Status == LicenseStatus.Offline;
    /// <summary>
    /// Key entry is allowed in every state except Offline.
    /// </summary>
    public bool CanEnterKey => !IsOffline;

    public string Key
    {
        get => _key;
        set => SetProperty(ref _key, value);
    }

    public string? Error
    {
        get => _error;
        private set => SetProperty(ref _error, value);
    }

    public AsyncCommand ActivateCommand { get; }
    public AsyncCommand RetryCommand { get; }
    public AsyncCommand ResetDeviceCommand { get; }
    public AsyncCommand SignOutCommand { get; }
    public RelayCommand GetKeyCommand { get; }

    private async Task ActivateAsync()
    {
        // Cleared first so an earlier failure doesn't linger; a null result from the service means
        // activation succeeded.
        Error = null;
        var error = await AppServices.License.ActivateAsync(Key.Trim());
        if (error != null)
        {
            Error = error;
            return;
        }
        AppServices.Toasts.Success("License activated.");
        _shell.ProceedToApp(false);
    }

    private async Task ResetDeviceAsync()
    {
        bool ok = await AppServices.Dialogs.ConfirmAsync("Move license to this PC?", "Your license will be unlinked from your other PC and linked to this one. You can do this once every 7 days.", "Move license", false, "Cancel");
        if (!ok) return;

        var error = await AppServices.License.ResetDeviceAsync();
        if (error != null)
        {
            Error = error;
            return;
        }
        // On success, the post-sign-in flow reruns so the license is checked again on this PC.
        await _shell.AfterSignInAsync();
    }
}
