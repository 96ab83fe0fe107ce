/*
 * Drives the cleaning page: one row per cleaner target, a scan that measures each target, and a
 * clean that deletes the selected ones and then rescans. Scans and cleans go target by target on
 * the thread pool, and Summary is updated between steps to show progress.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using NorviRex.App.Mvvm;
using NorviRex.App.Services;
using NorviRex.Core.Cleaning;

namespace NorviRex.App.ViewModels;

public sealed class CleanerViewModel : ObservableObject, IPage
{
    private bool _scanned;
    private string _summary = "Scan to see how much space you can recover.";

    public CleanerViewModel()
    {
        Targets = new ObservableCollection<CleanTargetViewModel>(Cleaner.Targets.Select(t => new CleanTargetViewModel(t)));
        ScanCommand = new AsyncCommand(ScanAsync);
        // Clean is enabled only while at least one row is checked.
        CleanCommand = new AsyncCommand(CleanAsync, () => Targets.Any(t => t.IsSelected));
    }

    public ObservableCollection<CleanTargetViewModel> Targets { get; }
    public AsyncCommand ScanCommand { get; }
    public AsyncCommand CleanCommand { get; }

    public string Summary
    {
        get => _summary;
        private set => SetProperty(ref _summary, value);
    }

    public void OnNavigatedTo()
    {
        // Until a scan has finished, each visit starts one; after that, the last results stay
        // until Scan is run again.
        if (!_scanned) ScanCommand.Execute(null);
    }

    private async Task ScanAsync()
    {
        Summary = "Scanning…";
        foreach (var t in Targets)
        {
            var scan = await Task.Run(() => Cleaner.Scan(t.Target));
            t.Bytes = scan.Bytes;
            t.Files = scan.Files;
        }
        _scanned = true;
        // Only checked rows count, and a target with no size yet adds 0.
        var total = Targets.Where(t => t.IsSelected).Sum(t => t.Bytes ?? 0);
        Summary = $"{Format.Bytes(total)} can be safely cleaned from the selected items.";
    }

    private async Task CleanAsync()
    {
        var selected = Targets.Where(t => t.IsSelected).ToList();
        bool emptyRecycle = selected.Any(t => t.Target.IsRecycleBin);
        if (emptyRecycle)
        {
            // Cancelling this dialog aborts the whole clean, not just the Recycle Bin part.
            bool ok = await AppServices.Dialogs.ConfirmAsync("Empty Recycle Bin?", "Files in the Recycle Bin will be permanently deleted.", "Empty and clean", true, "Cancel");
            if (!ok) return;
        }

        long freed = 0;
        int files = 0;
        foreach (var t in selected)
        {
            Summary = $"Cleaning {t.Title}…";
            var result = await Task.Run(() => Cleaner.Clean(t.Target));
            freed += result.Bytes;
            files += result.Files;
        }

        AppServices.Toasts.Success($"Freed {Format.Bytes(freed)} ({files:N0} files).");
        await ScanAsync();
        // Set after the rescan so it replaces the summary that ScanAsync writes.
        Summary = $"Freed {Format.Bytes(freed)}. Files in use were skipped safely.";
    }
}
