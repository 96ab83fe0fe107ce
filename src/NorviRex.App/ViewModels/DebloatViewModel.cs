/*
 * Lists the catalog apps that are actually installed and removes the checked ones after
 * confirmation. LoadAsync rebuilds Apps from the installed package names. RemoveAsync removes apps
 * one at a time and drops each from the list only when its removal succeeds.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using NorviRex.App.Mvvm;
using NorviRex.App.Services;
using NorviRex.Core.Debloat;

namespace NorviRex.App.ViewModels;

public sealed class DebloatViewModel : ObservableObject, IPage
{
    private bool _isLoading;
    private bool _loaded;
    private string _status = "";

    public DebloatViewModel()
    {
        RefreshCommand = new AsyncCommand(LoadAsync);
        // Remove is enabled only while some app is checked.
        RemoveCommand = new AsyncCommand(RemoveAsync, () => Apps.Any(a => a.IsSelected));
    }

    public ObservableCollection<BloatAppViewModel> Apps { get; } = new();
    public AsyncCommand RefreshCommand { get; }
    public AsyncCommand RemoveCommand { get; }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (SetProperty(ref _isLoading, value)) OnPropertyChanged(nameof(IsClean));
        }
    }

    /// <summary>
    /// True only after a finished load that left no apps, so the empty state never shows before the
    /// first load or during one.
    /// </summary>
    public bool IsClean => !IsLoading && _loaded && Apps.Count == 0;

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public void OnNavigatedTo()
    {
        if (!_loaded) RefreshCommand.Execute(null);
    }

    private async Task LoadAsync()
    {
        IsLoading = true;
        Status = "Looking for preinstalled apps…";
        var installed = await AppRemover.GetInstalledAsync();

        Apps.Clear();
        // Keeps catalog order and matches on package name.
        foreach (var app in AppRemover.Catalog.Where(a => installed.Contains(a.PackageName)))
            Apps.Add(new BloatAppViewModel(app));

        _loaded = true;
        IsLoading = false;
        Status = Apps.Count == 0 ? "" : $"{Apps.Count} removable apps found";
    }

    private async Task RemoveAsync()
    {
        var selected = Apps.Where(a => a.IsSelected).ToList();
        bool ok = await AppServices.Dialogs.ConfirmAsync(
            $"Remove {selected.Count} app{(selected.Count == 1 ? "" : "s")}?",
            string.Join(", ", selected.Select(s => s.Name)) + "\n\nThey're removed for your account only and can be reinstalled from the Microsoft Store any time.",
            "Remove", true, "Cancel");
        // Cancelling leaves every app untouched.
        if (!ok) return;

        int removed = 0;
        foreach (var app in selected)
        {
            Status = $"Removing {app.Name}…";
            // Failed removals stay in the list, still checked, so the user can retry them.
            if (await AppRemover.RemoveAsync(app.App))
            {
                removed++;
                Apps.Remove(app);
            }
        }

        // Success only when every selected app was removed: with 3 selected and 2 removed, the
        // warning reads Removed 2 of 3.
        if (removed == selected.Count)
            AppServices.Toasts.Success($"Removed {removed} app{(removed == 1 ? "" : "s")}.");
        else
            AppServices.Toasts.Warning($"Removed {removed} of {selected.Count}. Close any apps that are in use and try again.");

        Status = Apps.Count == 0 ? "" : $"{Apps.Count} removable apps found";
        // Apps shrank without IsLoading changing, so IsClean has to be announced here.
        OnPropertyChanged(nameof(IsClean));
    }
}
