/*
 * Builds the app's navigation model: fixed groups of nav items, footer items and a separate
 * account item, each given a factory for its page view model. Navigate is the one place that
 * switches pages. It marks a single item selected, swaps CurrentPage with leave and enter
 * callbacks, and reports the move to the guided tour. The tour in turn calls Navigate when its
 * step changes, which keeps tour steps and the visible page together. The constructor also tracks
 * license changes, opens the dashboard, starts monitoring and starts an update check without
 * awaiting it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorviRex.App.Mvvm;
using NorviRex.App.Services;
using NorviRex.Core.Logging;

namespace NorviRex.App.ViewModels;

public sealed record NavGroup(string Title, IReadOnlyList<NavItem> Items);

public sealed class MainViewModel : ObservableObject
{
    public TourViewModel Tour { get; } = new();

    public MainViewModel(ShellViewModel shell, bool startTour = false)
    {
        Shell = shell;
        // Each tour step navigates to its page. When the tour has no current step, nothing
        // happens.
        Tour.StepChanged += () => { if (Tour.Current is { } s) Navigate(s.Page); };

        Groups = new[]
        {
            new NavGroup("General", new[]
            {
                new NavItem("dashboard", "Dashboard", "\uE80F", () => new DashboardViewModel(this)),
                new NavItem("backups",   "Backup & Restore", "\uE81C", () => new BackupsViewModel()),
            }),
            new NavGroup("Tools", new[]
            {
                new NavItem("booster",   "Game Booster", "\uE7FC", () => new BoosterViewModel())
            }),
            new NavGroup("Optimizations", new[]
            {
                new NavItem("tweaks",    "Optimizations", "\uE9E9", () => new TweaksViewModel()),
                new NavItem("startup",   "Startup Apps",  "\uE7E8", () => new StartupViewModel()),
                new NavItem("cleaner",   "Cleaner",       "\uE74D", () => new CleanerViewModel()),
                new NavItem("debloat",   "Debloat",       "\uE71D", () => new DebloatViewModel()),
            }),
        };

        FooterItems = new[] { new NavItem("settings", "Settings", "\uE713", () => new SettingsViewModel(this)) };
        // The account item is in neither Groups nor FooterItems, but AllItems appends it so
        // Navigate can still select it.
        _account = new NavItem("account", "Account", "\uE77B", () => new AccountViewModel(this));

        // A null or non-string command parameter falls back to the dashboard.
        NavigateCommand = new RelayCommand(p => Navigate(p as string ?? "dashboard"));
        AppServices.License.Changed += () => OnPropertyChanged(nameof(LicenseText));
        // The dashboard opens before the tour starts, so a page is already current when the first
        // tour step navigates.
        Navigate("dashboard");
        if (startTour) Tour.Start();
        AppServices.Monitor.Start();
        // The task is discarded, but CheckForUpdatesAsync catches and logs its own exceptions, so
        // a failed check never surfaces here.
        _ = CheckForUpdatesAsync();
    }

    private static async Task CheckForUpdatesAsync()
    {
        try
        {
            if (await AppServices.Updates.CheckAsync())
                AppServices.Toasts.Info($"NorviRex {AppServices.Updates.Available!.Version} is available. Open Settings to download it.");
        }
        catch (System.Exception ex) { Log.Warn($"Update check failed: {ex.Message}"); }
    }

    public ShellViewModel Shell { get; }

    public void StartTour() => Tour.Start();
    public IReadOnlyList<NavGroup> Groups { get; }
    public IReadOnlyList<NavItem> FooterItems { get; }
    public RelayCommand NavigateCommand { get; }

    /// <summary>
    /// Order matters: Navigate falls back to the first item here, which is the first item of the
    /// first group.
    /// </summary>
    private IEnumerable<NavItem> AllItems => Groups.SelectMany(g => g.Items).Concat(FooterItems).Append(_account);

    public string Version => "v" + UpdateService.Current.ToString(2);
    public string Username => AppServices.Auth.User?.Username ?? "";
    /// <summary>
    /// For example, "alex" gives "A"; a missing or empty username gives "?".
    /// </summary>
    public string Initial => Username.Length > 0 ? Username[..1].ToUpperInvariant() : "?";

    public string LicenseText
    {
        get
        {
            var l = AppServices.License.Current;
            if (l is null) return "No license";
            // Lifetime licenses show no date; other licenses show the expiry as day, short month
            // name and year.
            return l.IsLifetime ? $"{l.TierDisplay} member" : $"{l.TierDisplay} until {l.ExpiresAt:d MMM yyyy}";
        }
    }

    private IPage? _currentPage;
    public IPage? CurrentPage { get => _currentPage; private set => SetProperty(ref _currentPage, value); }

    private readonly NavItem _account;
    public bool IsAccountSelected => _account.IsSelected;

    public void Navigate(string key)
    {
        var items = AllItems.ToList();
        // An unknown key falls back to the first item rather than failing.
        var target = items.FirstOrDefault(n => n.Key == key) ?? items[0];
        foreach (var it in items) it.IsSelected = it == target;
        // IsAccountSelected is derived from the account item, so its change must be raised by
        // hand.
        OnPropertyChanged(nameof(IsAccountSelected));

        // Navigating to the page that is already current skips both callbacks. The tour is still
        // notified.
        if (CurrentPage != target.Page)
        {
            CurrentPage?.OnNavigatedFrom();
            CurrentPage = target.Page;
            target.Page.OnNavigatedTo();
        }

        if (Tour.IsActive) Tour.NotifyNavigated(target.Key);
    }
}
