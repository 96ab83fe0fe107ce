/*
 * Lists programs that start with Windows and lets the user toggle them. StartupViewModel fetches
 * entries from StartupManager off the UI thread, wraps each one in a StartupItemViewModel, and
 * shows them through a filtered collection view. Each item writes its toggle through
 * StartupManager, swaps in an updated copy of its record, reports the result as a toast, and calls
 * back into the parent so the enabled and disabled counts refresh.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using NorviRex.App.Infrastructure;
using NorviRex.App.Services;
using NorviRex.App.Mvvm;
using NorviRex.Core.Logging;
using NorviRex.Core.Startup;

namespace NorviRex.App.ViewModels
{
public sealed class StartupViewModel : ObservableObject, IPage
{
    public ObservableCollection<StartupItemViewModel> Items { get; } = new();

    public StartupViewModel()
    {
        RefreshCommand = new AsyncCommand(LoadAsync);
        // View is the default view of Items, so its filter applies to every binding to the
        // collection.
        View = CollectionViewSource.GetDefaultView(Items);
        // A blank or whitespace search shows every row; otherwise it is a case-insensitive
        // substring match on name or publisher, so "soft" matches a publisher "ExampleSoft".
        View.Filter = o => o is StartupItemViewModel i
            && (string.IsNullOrWhiteSpace(Search) || i.Name.Contains(Search, StringComparison.OrdinalIgnoreCase)
                || i.Publisher.Contains(Search, StringComparison.OrdinalIgnoreCase));
    }

    public ICollectionView View { get; }
    public AsyncCommand RefreshCommand { get; }

    private string _search = "";
    /// <summary>
    /// The view refilters only when the text really changes.
    /// </summary>
    public string Search { get => _search; set { if (SetProperty(ref _search, value)) View.Refresh(); } }

    private bool _isLoading;
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }

    /// <summary>
    /// The counts are computed on demand, so the UI sees new values only when RaiseCounts fires.
    /// </summary>
    public int EnabledCount => Items.Count(i => i.IsEnabled);
    public int DisabledCount => Items.Count - EnabledCount;
    /// <summary>
    /// False while loading, so the empty message doesn't show during a reload.
    /// </summary>
    public bool IsEmpty => !IsLoading && Items.Count == 0;

    /// <summary>
    /// Every navigation to the page reloads the whole list.
    /// </summary>
    public void OnNavigatedTo() => RefreshCommand.Execute(null);

    private async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            // Listing runs on the thread pool. The await then resumes on the captured context
            // before Items is touched.
            var entries = await Task.Run(StartupManager.List);
            // Items is cleared only after the listing returns, so if List throws, the old rows
            // stay.
            Items.Clear();
            foreach (var e in entries)
                Items.Add(new StartupItemViewModel(e, RaiseCounts));
        }
        finally
        {
            // The loading flag, counts and IsEmpty are reset and announced even when loading
            // fails.
            IsLoading = false;
            RaiseCounts();
            OnPropertyChanged(nameof(IsEmpty));
        }
        // Icons load lazily.
        await Task.WhenAll(Items.Select(i => i.LoadIconAsync()));
    }

    private void RaiseCounts()
    {
        OnPropertyChanged(nameof(EnabledCount));
        OnPropertyChanged(nameof(DisabledCount));
    }
}

public sealed class StartupItemViewModel : ObservableObject
{
    private StartupEntry _entry;
    private readonly Action _changed;
    private ImageSource? _icon;

    public StartupItemViewModel(StartupEntry entry, Action changed)
    {
        _entry = entry;
        _changed = changed;
        // Open location is enabled only when the entry has an executable path.
        OpenLocationCommand = new RelayCommand(OpenLocation, () => _entry.ExecutablePath != null);
    }

    public string Name => _entry.Name;
    public string Publisher => _entry.Publisher;
    public string Location => _entry.Location;
    public string Command => _entry.Command;
    public string? ExecutablePath => _entry.ExecutablePath;
    /// <summary>
    /// First letter upper-cased, such as "n" to "N"; an empty name gives "?".
    /// </summary>
    public string Initial => Name.Length > 0 ? Name.Substring(0, 1).ToUpperInvariant() : "?";
    public string StatusText => IsEnabled ? "Enabled" : "Disabled";

    public ImageSource? Icon { get => _icon; private set { if (SetProperty(ref _icon, value)) OnPropertyChanged(nameof(HasIcon)); } }
    public bool HasIcon => Icon != null;

    public RelayCommand OpenLocationCommand { get; }

    public bool IsEnabled
    {
        get => _entry.Enabled;
        set
        {
            // Setting the same value does nothing, so no write and no toast.
            if (value == _entry.Enabled) return;
            try
            {
                StartupManager.SetEnabled(_entry, value);
                // The record copy with the new Enabled value replaces the old one only after
                // SetEnabled succeeds, so a failed toggle keeps the previous state.
                _entry = _entry with { Enabled = value };
                AppServices.Toasts.Success(Name + " will " + (value ? "now" : "no longer") + " start with Windows.");
            }
            catch (Exception ex)
            {
                Log.Error("Toggle startup " + Name + " failed", ex);
                AppServices.Toasts.Error("Couldn't change " + Name + ".");
            }
            // Notified even after a failure, so a bound switch snaps back to the stored state and
            // the parent counts update.
            OnPropertyChanged();
            OnPropertyChanged(nameof(StatusText));
            _changed();
        }
    }

    /// <summary>
    /// Requests a 48-pixel icon for the executable path, which may be null.
    /// </summary>
    public async Task LoadIconAsync() => Icon = await ShellIcons.GetAsync(_entry.ExecutablePath, 48);

    private void OpenLocation()
    {
        var path = _entry.ExecutablePath;
        // Runs only when the file exists; /select opens Explorer with the file highlighted, and
        // quoting keeps paths with spaces intact.
        if (path != null && File.Exists(path))
            Process.Start("explorer.exe", "/select,\"" + path + "\"");
    }
}
}
