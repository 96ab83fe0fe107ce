/*
 * Binds the Game Booster page to the booster service and to the booster options stored in
 * settings. Each option toggle writes straight into AppServices.Settings.Booster, and Persist then
 * gives those options to the service and saves settings. The service's StatusChanged events are
 * marshalled to the UI dispatcher and turned into the status text, the game-active flag and the
 * lowered-process count.
 */
using NorviRex.App.Mvvm;
using NorviRex.App.Services;
using NorviRex.Core.Performance;

namespace NorviRex.App.ViewModels;

// The Booster page.
public sealed class BoosterViewModel : ObservableObject, IPage
{
    private bool _gameActive;
    private int _lowered;
    private string _processList;
    private string _status = "";

    public BoosterViewModel()
    {
        // The editable text holds one process name per line, built from the saved list.
        _processList = string.Join(Environment.NewLine, Options.BackgroundProcesses);

        SaveListCommand = new RelayCommand(SaveList);
        ResetListCommand = new RelayCommand(() =>
        {
            // A new BoosterOptions instance supplies the default process list, which then goes
            // through the same normalising save.
            ProcessList = string.Join(Environment.NewLine, new BoosterOptions().BackgroundProcesses);
            SaveList();
        });

        // StatusChanged may be raised off the UI thread, so Update is queued on the dispatcher
        // before it touches bound properties.
        AppServices.Booster.StatusChanged += status => System.Windows.Application.Current.Dispatcher.BeginInvoke(() => Update(status));
        // Passing null sets the idle texts before any status arrives.
        Update(null);
    }

    /// <summary>
    /// Read on every access, so it always points at the options object currently held by settings.
    /// </summary>
    private static BoosterOptions Options => AppServices.Settings.Booster;

    public bool IsEnabled
    {
        get => AppServices.Booster.IsRunning;
        set
        {
            // Start or Stop runs only when the requested state differs from the service's actual
            // state.
            if (value == AppServices.Booster.IsRunning) return;
            if (value) AppServices.Booster.Start();
            else AppServices.Booster.Stop();
            OnPropertyChanged();
        }
    }

    public bool FortniteFound => AppServices.Tweaks.System.Fortnite is not null;
    public bool IsLaptop => AppServices.Tweaks.System.IsLaptop;

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public bool GameActive
    {
        get => _gameActive;
        private set => SetProperty(ref _gameActive, value);
    }

    public int LoweredCount
    {
        get => _lowered;
        private set => SetProperty(ref _lowered, value);
    }

    public bool RaiseGamePriority
    {
        get => Options.RaiseGamePriority;
        set { Options.RaiseGamePriority = value; Persist(); }
    }

    public bool LowerBackgroundApps
    {
        get => Options.LowerBackgroundApps;
        set { Options.LowerBackgroundApps = value; Persist(); }
    }

    public bool HighPerformancePower
    {
        get => Options.HighPerformancePowerWhilePlaying;
        set { Options.HighPerformancePowerWhilePlaying = value; Persist(); }
    }

    public bool ClearStandby
    {
        get => Options.ClearStandbyOnLaunch;
        set { Options.ClearStandbyOnLaunch = value; Persist(); }
    }

    public bool AutoStart
    {
        get => AppServices.Settings.BoosterAutoStart;
        set { AppServices.Settings.BoosterAutoStart = value; Persist(); }
    }

    public string ProcessList
    {
        get => _processList;
        set => SetProperty(ref _processList, value);
    }

    public RelayCommand SaveListCommand { get; }
    public RelayCommand ResetListCommand { get; }

    /// <summary>
    /// The running state is not observed by an event, so the toggle is re-read whenever the page is
    /// shown.
    /// </summary>
    public void OnNavigatedTo() => OnPropertyChanged(nameof(IsEnabled));

    private void SaveList()
    {
        // Splits on line breaks and commas, trims each name, drops empty entries, strips a
        // trailing ".exe" in any case, and removes case-insensitive duplicates, keeping the first.
        // For example, "Discord.exe, discord" followed by a new line and "Steam" becomes Discord
        // and Steam.
        Options.BackgroundProcesses = ProcessList
            .Split(['\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(n => n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n[..^4] : n)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Writes the normalised list back so the text box shows exactly what was stored.
        ProcessList = string.Join(Environment.NewLine, Options.BackgroundProcesses);
        Persist();
        AppServices.Toasts.Success("Background app list saved.");
    }

    private void Persist()
    {
        // Assigning the options to the service hands it the edited values before they are saved to
        // disk.
        AppServices.Booster.Options = Options;
        AppServices.Settings.Save();
    }

    private void Update(BoosterStatus status)
    {
        OnPropertyChanged(nameof(IsEnabled));
        GameActive = status?.GameActive ?? false;
        LoweredCount = status?.ProcessesLowered ?? 0;
        // With no status message, the text depends on whether the booster is running.
        Status = status?.Message ?? (AppServices.Booster.IsRunning ? "Waiting for Fortnite…" : "Game Booster is off");
    }
}
