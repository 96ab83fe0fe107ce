/*
 * Lists the tweak backups kept by the tweak engine and lets the user revert one of them or all of
 * them. The page can also create a Windows restore point or open the backup folder. Each backup
 * record is paired with the current tweak of the same id and wrapped in a BackupItemViewModel.
 * That item calls back into BackupsViewModel.RevertAsync. After any revert, Load rebuilds the
 * whole list from the backup store.
 */
using System.Collections.ObjectModel;
using NorviRex.App.Mvvm;
using NorviRex.App.Services;
using NorviRex.App.ViewModels;
using NorviRex.Core;
using NorviRex.Core.Safety;
using NorviRex.Core.Tweaks;

namespace NorviRex.App.ViewModels;

// One backed-up tweak, presented.
public sealed class BackupItemViewModel : ObservableObject
{
    /// <summary>
    /// The callback receives the item itself, so the owning page knows which backup was chosen
    /// without searching for it.
    /// </summary>
    private readonly Func<BackupItemViewModel, Task> _revert;

    public BackupItemViewModel(string title, DateTimeOffset createdAt, Tweak tweak, Func<BackupItemViewModel, Task> revert)
    {
        _revert = revert;
        Title = title;
        When = $"Backed up {createdAt.LocalDateTime:g}";
        Tweak = tweak;
    }

    public string Title { get; }
    public string When { get; }
    public Tweak Tweak { get; }

    /// <summary>
    /// The command is created on first read and cached in the property's backing field, so every
    /// read returns the same instance.
    /// </summary>
    public AsyncCommand RevertCommand => field ??= new AsyncCommand(() => _revert(this));
}

public sealed class BackupsViewModel : ObservableObject, IPage
{
    private string _restoreStatus;

    public ObservableCollection<BackupItemViewModel> Items { get; } = new();

    public BackupsViewModel()
    {
        CreateRestorePointCommand = new AsyncCommand(CreateRestorePointAsync);
        OpenSystemRestoreCommand = new RelayCommand(RestorePointService.OpenSystemRestore);
        RevertAllCommand = new AsyncCommand(RevertAllAsync, () => Items.Count > 0);
        OpenFolderCommand = new RelayCommand(() =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Paths.Backups) { UseShellExecute = true }));
    }

    public AsyncCommand CreateRestorePointCommand { get; }
    public RelayCommand OpenSystemRestoreCommand { get; }
    public AsyncCommand RevertAllCommand { get; }
    public RelayCommand OpenFolderCommand { get; }

    public string RestoreStatus
    {
        get => _restoreStatus;
        private set => SetProperty(ref _restoreStatus, value);
    }

    public bool IsEmpty => Items.Count == 0;

    public void OnNavigatedTo() => Load();

    /// <summary>
    /// Rebuilds the list from scratch instead of patching it, so it always matches the backup store
    /// after a revert.
    /// </summary>
    private void Load()
    {
        Items.Clear();
        foreach (var backup in AppServices.Tweaks.Engine.Backups.All())
        {
            // Tweak is null when no current tweak has the backup's id; RevertAsync checks for
            // this.
            var tweak = AppServices.Tweaks.All.FirstOrDefault(t => t.Id == backup.TweakId);
            Items.Add(new BackupItemViewModel(backup.Title, backup.CreatedAt, tweak, RevertAsync));
        }
        // IsEmpty is computed from Items, so it must be announced by hand after the list changes.
        OnPropertyChanged(nameof(IsEmpty));
    }

    private async Task RevertAsync(BackupItemViewModel item)
    {
        if (item.Tweak is null)
        {
            AppServices.Toasts.Error("This backup belongs to a tweak that no longer exists in this version.");
            return;
        }

        var result = await AppServices.Tweaks.RevertAsync(item.Tweak);
        if (result.Success) AppServices.Toasts.Success(result.Message);
        else AppServices.Toasts.Error(result.Message);
        // Reloading happens whether the revert succeeded or failed, so a backup that is still kept
        // stays listed.
        Load();
    }

    private async Task RevertAllAsync()
    {
        // The count in the prompt is the number of listed backups, taken before anything is
        // reverted.
        var confirm = await AppServices.Dialogs.ConfirmAsync(
            "Restore all original settings?", $"All {Items.Count} optimizations applied by NorviRex will be reverted to exactly how they were before.",
            "Restore everything", destructive: true);
        if (!confirm) return;

        // Backups that fail to revert are counted separately. The warning text states that they
        // were kept, and Load shows them again.
        var (reverted, failed) = await AppServices.Tweaks.RevertAllAsync();
        if (failed == 0) AppServices.Toasts.Success($"Restored {reverted} settings to their originals.");
        else AppServices.Toasts.Warning($"Restored {reverted}; {failed} couldn't be restored and were kept for retry.");
        Load();
        await ProfileFlow.NotifyRestartAsync();
    }

    private async Task CreateRestorePointAsync()
    {
        // The status is set before the await so the user sees progress while the restore point is
        // being made.
        RestoreStatus = "Creating restore point. This can take a minute.";
        var (ok, message) = await AppServices.Tweaks.CreateRestorePointAsync();
        // On failure the service's message replaces the progress text; a toast is shown only on
        // success.
        RestoreStatus = ok ? $"Restore point created {DateTime.Now:t}." : message;
        if (ok) AppServices.Toasts.Success("Restore point created.");
    }
}
