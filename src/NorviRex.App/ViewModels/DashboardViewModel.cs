/*
 * Backs the dashboard: hardware facts, a live usage chart for CPU, GPU or RAM, an optimization
 * score, game status, news and one-click actions. Monitor samples and booster status changes push
 * property-change notifications, and booster changes are posted to the UI dispatcher first.
 * RefreshAsync recomputes the backup count, score and profile name on each visit and after a
 * profile is applied. The game icon loads once from the constructor, and news loads on the first
 * visit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using NorviRex.App.Infrastructure;
using NorviRex.App.Mvvm;
using NorviRex.App.Services;
using NorviRex.Core.Performance;
using NorviRex.Core.SystemInfo;
using NorviRex.Core.Tweaks;

namespace NorviRex.App.ViewModels;

public sealed class DashboardViewModel : ObservableObject, IPage
{
    private readonly MainViewModel _main;
    private int _chartVersion;
    private double _score;
    private int _backupCount;
    private string _metric = "CPU";
    private string _scoreText = "";
    private string _profileName = "None";
    private bool _creatingRestorePoint;
    private ImageSource? _gameIcon;
    private bool _newsLoaded;

    public DashboardViewModel(MainViewModel main)
    {
        _main = main;
        // Each profile command reruns RefreshAsync afterwards so the score and profile name
        // reflect the newly applied tweaks.
        ApplyEssentialCommand = new AsyncCommand(async () => { await ProfileFlow.RunAsync(TweakProfile.Essential); await RefreshAsync(); });
        ApplyCompetitiveCommand = new AsyncCommand(async () => { await ProfileFlow.RunAsync(TweakProfile.Competitive); await RefreshAsync(); });
        ToggleBoosterCommand = new RelayCommand(ToggleBooster);
        PurgeMemoryCommand = new AsyncCommand(PurgeMemoryAsync);
        CreateRestorePointCommand = new AsyncCommand(CreateRestorePointAsync);
        // A parameter that isn't a string falls back to the dashboard page.
        GoCommand = new RelayCommand(p => _main.Navigate(p as string ?? "dashboard"));
        StartTourCommand = new RelayCommand(_main.StartTour);
        SupportCommand = new RelayCommand(() => global::System.Diagnostics.Process.Start(
            new global::System.Diagnostics.ProcessStartInfo(AppServices.Config.SupportUrl) { UseShellExecute = true }));
        OpenNewsCommand = new RelayCommand(p =>
        {
            if (p is NewsItem item && !string.IsNullOrEmpty(item.Url))
                global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo(item.Url) { UseShellExecute = true });
        });

        // Sampled is handled on whatever thread raises it, while booster status changes are posted
        // to the UI dispatcher before notifications are raised.
        AppServices.Monitor.Sampled += OnSampled;
        AppServices.Booster.StatusChanged += _ => global::System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(RaiseBooster));

        _ = LoadGameIconAsync();
    }

    public string Greeting => $"Welcome back, {AppServices.Auth.User?.Username}";

    public SystemProfile System => AppServices.Tweaks.System;
    public string Cpu => System.Cpu;
    public string Gpu => System.Gpu;
    public string Os => $"{System.OsName} {System.OsVersion}";
    public string RamTotal => $"{System.RamGb:0.#} GB";

    public int BackupCount { get => _backupCount; private set => SetProperty(ref _backupCount, value); }
    /// <summary>
    /// Computed from BackupCount, so RefreshAsync raises it explicitly; only a count of exactly 1
    /// gets the singular wording.
    /// </summary>
    public string BackupLabel => BackupCount == 1 ? "Setting backed up" : "Settings backed up";

    public bool CreatingRestorePoint { get => _creatingRestorePoint; private set => SetProperty(ref _creatingRestorePoint, value); }

    public ObservableCollection<NewsItem> News { get; } = new();
    public bool HasNews => News.Count > 0;

    public string Metric
    {
        get => _metric;
        set
        {
            // Stops when SetProperty reports no change; otherwise the three radio flags and all
            // chart properties are re-announced.
            if (!SetProperty(ref _metric, value)) return;
            OnPropertyChanged(nameof(IsCpu));
            OnPropertyChanged(nameof(IsGpu));
            OnPropertyChanged(nameof(IsRam));
            RaiseChart();
        }
    }

    /// <summary>
    /// The three flags bind like radio buttons: setting one true switches Metric, and setting one
    /// false is ignored, so unchecking the old option doesn't clear the selection.
    /// </summary>
    public bool IsCpu { get => Metric == "CPU"; set { if (value) Metric = "CPU"; } }
    public bool IsGpu { get => Metric == "GPU"; set { if (value) Metric = "GPU"; } }
    public bool IsRam { get => Metric == "RAM"; set { if (value) Metric = "RAM"; } }

    /// <summary>
    /// Any metric other than GPU or RAM shows the CPU series.
    /// </summary>
    public IReadOnlyList<double> ChartValues => Metric switch
    {
        "GPU" => AppServices.Monitor.Gpu,
        "RAM" => AppServices.Monitor.Ram,
        _ => AppServices.Monitor.Cpu,
    };

    /// <summary>
    /// Bumped on every sample and every metric switch, so bindings get a changing value that
    /// signals a redraw even if ChartValues returns the same list.
    /// </summary>
    public int ChartVersion { get => _chartVersion; private set => SetProperty(ref _chartVersion, value); }

    public string ChartTitle => Metric switch
    {
        "GPU" => System.Gpu,
        "RAM" => $"{System.RamGb:0.#} GB system memory",
        _ => System.Cpu,
    };

    /// <summary>
    /// Reads the newest point of the series through Last, which yields 0 before any sample exists.
    /// </summary>
    public string ChartDetail => Metric switch
    {
        "GPU" => AppServices.Monitor.GpuAvailable ? $"{Last(AppServices.Monitor.Gpu):0}% 3D utilization" : "GPU counters unavailable on this PC",
        "RAM" => $"{AppServices.Monitor.RamUsedGb:0.0} of {AppServices.Monitor.RamTotalGb:0.0} GB in use",
        _ => $"{Last(AppServices.Monitor.Cpu):0}% utilization · {AppServices.Monitor.ProcessCount} processes",
    };

    public bool BoosterOn => AppServices.Booster.IsRunning;
    public string BoosterBadge => BoosterOn ? "Active" : "Off";

    public bool FortniteInstalled => System.Fortnite is not null;
    public bool FortniteRunning => AppServices.Monitor.FortniteRunning;
    /// <summary>
    /// An installed game reports Running or Not running from the monitor; when no install was found
    /// it always reads Not installed.
    /// </summary>
    public string GameStatus => !FortniteInstalled ? "Not installed" : FortniteRunning ? "Running" : "Not running";

    public ImageSource? GameIcon
    {
        get => _gameIcon;
        private set
        {
            if (SetProperty(ref _gameIcon, value)) OnPropertyChanged(nameof(HasGameIcon));
        }
    }

    public bool HasGameIcon => GameIcon is not null;

    public string ProfileName { get => _profileName; private set => SetProperty(ref _profileName, value); }
    public double Score { get => _score; private set => SetProperty(ref _score, value); }
    public string ScoreText { get => _scoreText; private set => SetProperty(ref _scoreText, value); }

    public AsyncCommand ApplyEssentialCommand { get; }
    public AsyncCommand ApplyCompetitiveCommand { get; }
    public RelayCommand ToggleBoosterCommand { get; }
    public AsyncCommand PurgeMemoryCommand { get; }
    public AsyncCommand CreateRestorePointCommand { get; }
    public RelayCommand GoCommand { get; }
    public RelayCommand StartTourCommand { get; }
    public RelayCommand SupportCommand { get; }
    public RelayCommand OpenNewsCommand { get; }

    public void OnNavigatedTo()
    {
        OnPropertyChanged(nameof(Greeting));
        RaiseChart();
        RaiseBooster();
        _ = RefreshAsync();
        if (!_newsLoaded) _ = LoadNewsAsync();
    }

    /// <summary>
    /// Runs on each monitor sample and refreshes only the live values; the chart title is left
    /// alone because it depends only on Metric and the hardware.
    /// </summary>
    private void OnSampled()
    {
        ChartVersion++;
        OnPropertyChanged(nameof(ChartDetail));
        OnPropertyChanged(nameof(FortniteRunning));
        OnPropertyChanged(nameof(GameStatus));
    }

    private void RaiseChart()
    {
        OnPropertyChanged(nameof(ChartValues));
        OnPropertyChanged(nameof(ChartTitle));
        OnPropertyChanged(nameof(ChartDetail));
        ChartVersion++;
    }

    private void RaiseBooster()
    {
        OnPropertyChanged(nameof(BoosterOn));
        OnPropertyChanged(nameof(BoosterBadge));
    }

    private async Task RefreshAsync()
    {
        BackupCount = AppServices.Tweaks.Engine.Backups.All().Count;
        OnPropertyChanged(nameof(BackupLabel));

        var essential = SupportedIn(TweakProfile.Essential);
        var competitive = SupportedIn(TweakProfile.Competitive);
        int appliedEssential = await AppServices.Tweaks.CountAppliedAsync(essential);
        int appliedCompetitive = await AppServices.Tweaks.CountAppliedAsync(competitive);

        // Percent of supported Competitive tweaks that are applied, rounded: 7 of 9 gives 77.8,
        // shown as 78. With no supported tweaks the score is 100.
        Score = competitive.Count == 0 ? 100 : Math.Round(100.0 * appliedCompetitive / competitive.Count);
        ScoreText = $"{appliedCompetitive} of {competitive.Count} recommended optimizations active";
        // Checked in order: a fully applied Competitive profile wins, then a fully applied
        // Essential one, and then any applied Competitive tweak gives Custom. An Essential list
        // with no supported tweaks counts as fully applied.
        ProfileName = appliedCompetitive == competitive.Count ? "Competitive"
            : appliedEssential == essential.Count ? "Essential"
            : appliedCompetitive > 0 ? "Custom"
            : "None";
    }

    /// <summary>
    /// Keeps tweaks that have no UnsupportedReason check or whose check returns null.
    /// </summary>
    private static List<Tweak> SupportedIn(TweakProfile profile) =>
        AppServices.Tweaks.ForProfile(profile).Where(t => t.UnsupportedReason?.Invoke() == null).ToList();

    private async Task LoadNewsAsync()
    {
        // Set before the await so a visit during loading doesn't start a second load; only the
        // first three items are shown.
        _newsLoaded = true;
        var items = await AppServices.News.GetAsync();
        foreach (var item in items.Take(3))
            News.Add(item);
        OnPropertyChanged(nameof(HasNews));
    }

    private async Task LoadGameIconAsync()
    {
        FortniteInstall? install = System.Fortnite;
        if (install is null) return;

        // Prefers the launcher executable beside the game for the icon, falling back to the game
        // executable itself; the icon is requested at size 48.
        var launcher = Path.Combine(Path.GetDirectoryName(install.ExecutablePath)!, "FortniteLauncher.exe");
        GameIcon = await ShellIcons.GetAsync(File.Exists(launcher) ? launcher : install.ExecutablePath, 48);
    }

    private void ToggleBooster()
    {
        if (AppServices.Booster.IsRunning) AppServices.Booster.Stop();
        else AppServices.Booster.Start();
        // Raised here as well as from StatusChanged so the badge updates immediately after the
        // click.
        RaiseBooster();
    }

    private async Task CreateRestorePointAsync()
    {
        // Stays true while the restore point request is awaited.
        CreatingRestorePoint = true;
        var (ok, error) = await AppServices.Tweaks.CreateRestorePointAsync();
        CreatingRestorePoint = false;
        if (ok) AppServices.Toasts.Success("Restore point created.");
        else AppServices.Toasts.Error(error);
    }

    private async Task PurgeMemoryAsync()
    {
        // Runs the purge on the thread pool; a false result becomes a warning toast rather than an
        // error.
        bool purged = await Task.Run(() => StandbyMemory.Purge());
        if (purged) AppServices.Toasts.Success("Standby memory cleared.");
        else AppServices.Toasts.Warning("Windows didn't allow clearing standby memory right now.");
    }

    private static double Last(IReadOnlyList<double> series) => series.Count == 0 ? 0 : series[series.Count - 1];
}
