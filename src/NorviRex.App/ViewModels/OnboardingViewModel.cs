/*
 * Drives a first-run wizard with five listed steps, plus an applying screen and a done screen.
 * Step is the central state: changing it refreshes the step indicator, the Next button text, nav
 * visibility and the step counter. GoTo also sets the slide direction and starts the system scan
 * on the first visit to the scan step. NextAsync advances one step, except on the profile step.
 * There, Custom finishes at once and the other profiles run the apply flow, which feeds progress
 * and per-tweak results into bindable properties before moving to Done. Finish records completion
 * and hands control to the shell.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using NorviRex.App.Mvvm;
using NorviRex.App.Services;
using NorviRex.Core.Tweaks;

namespace NorviRex.App.ViewModels;

/// <summary>
/// A row in the step indicator. IsCurrent and IsDone are raised only when State actually changes.
/// </summary>
public sealed class StepItem : ObservableObject
{
    private StepState _state;
    public StepItem(int number, string title, string subtitle, bool isLast = false)
    {
        Number = number; Title = title; Subtitle = subtitle; IsLast = isLast;
    }
    public int Number { get; }
    public string Title { get; }
    public string Subtitle { get; }
    public bool IsLast { get; }
    public StepState State
    {
        get => _state;
        set { if (!SetProperty(ref _state, value)) return; OnPropertyChanged(nameof(IsCurrent)); OnPropertyChanged(nameof(IsDone)); }
    }
    public bool IsCurrent => State == StepState.Current;
    public bool IsDone => State == StepState.Done;
}

/// <summary>
/// A scan row that shows a placeholder until RunScanAsync fills in its value and marks it done.
/// </summary>
public sealed class ScanItem : ObservableObject
{
    private string _value;
    private bool _isDone;
    public ScanItem(string label)
    {
        Label = label;
        _value = "Checking…";
    }
    public string Label { get; }
    public string Value { get => _value; set => SetProperty(ref _value, value); }
    public bool IsDone { get => _isDone; set => SetProperty(ref _isDone, value); }
}

public sealed record SetupResult(string Title, bool Success, string Message);

public sealed class OnboardingViewModel : ObservableObject
{
    /// <summary>
    /// There are only five StepItems, for indices 0 to 4. StepDone (5) has no row of its own and
    /// instead marks every row done.
    /// </summary>
    public const int StepWelcome = 0, StepScan = 1, StepSafety = 2, StepProfile = 3, StepApplying = 4, StepDone = 5;

    public ObservableCollection<StepItem> Steps { get; }
    public ObservableCollection<ScanItem> ScanItems { get; } = new();
    public ObservableCollection<SetupResult> Results { get; } = new();
    public string Username => AppServices.Auth.User?.Username ?? "";

    private readonly ShellViewModel _shell;

    public OnboardingViewModel(ShellViewModel shell)
    {
        _shell = shell;
        Steps = new ObservableCollection<StepItem>
        {
            new(1, "Welcome",      "Introduction"),
            new(2, "System check", "Hardware and Fortnite"),
            new(3, "Safety",       "Restore point"),
            new(4, "Profile",      "Choose a level"),
            new(5, "Apply",        "Review and finish", isLast: true)
        };
        // Runs once before any navigation so Welcome shows as current from the start.
        UpdateSteps();

        // Next is blocked only on the scan step until the scan finishes. RunScanAsync then asks
        // WPF to re-query this condition.
        NextCommand = new AsyncCommand(NextAsync, () => CanGoNext);
        // Back works from Scan through Profile. It is disabled on Welcome and on the Applying and
        // Done screens, so a running apply cannot be left.
        BackCommand = new RelayCommand(() => GoTo(Step - 1), () => Step > StepWelcome && Step < StepApplying);
        // Disabled once a restore point succeeds; a failed attempt leaves it enabled so it can be
        // retried.
        CreateRestorePointCommand = new AsyncCommand(CreateRestorePointAsync, () => !RestorePointCreated);
        StartTourCommand = new RelayCommand(() => Finish(startTour: true));
        SkipTourCommand = new RelayCommand(() => Finish(startTour: false));
    }

    private int _step;
    private bool _scanComplete;
    private bool _restorePointCreated;
    private bool _creatingRestorePoint;
    private string _restorePointStatus;
    private double _progress;
    private string _selectedProfile = "Essential";
    private string _progressText = "";
    private double _slideOffset = 40;

    public int Step
    {
        get => _step;
        private set
        {
            if (!SetProperty(ref _step, value)) return;
            UpdateSteps();
            OnPropertyChanged(nameof(NextText));
            OnPropertyChanged(nameof(ShowNav));
            OnPropertyChanged(nameof(StepCounter));
        }
    }
    public double SlideOffset { get => _slideOffset; private set => SetProperty(ref _slideOffset, value); }
    public bool ShowNav => Step < StepApplying;
    /// <summary>
    /// Min clamps the count on Done: step 5 shows "Step 5 of 5" rather than 6.
    /// </summary>
    public string StepCounter => $"Step {System.Math.Min(Step + 1, Steps.Count)} of {Steps.Count}";

    /// <summary>The only enforced gate: the scan must finish before reviewing results.</summary>
    public bool CanGoNext => Step != StepScan || ScanComplete;

    public string NextText => Step switch
    {
        StepWelcome => "Get started",
        StepScan => "Continue",
        StepSafety => RestorePointCreated ? "Continue" : "Skip",
        StepProfile => SelectedProfile == "Custom" ? "Finish setup" : "Apply profile",
        _ => "Continue"
    };

    public bool ScanComplete { get => _scanComplete; private set => SetProperty(ref _scanComplete, value); }
    public bool IsLaptop => AppServices.Tweaks.System.IsLaptop;
    public bool RestorePointCreated { get => _restorePointCreated; private set { if (SetProperty(ref _restorePointCreated, value)) OnPropertyChanged(nameof(NextText)); } }
    public bool CreatingRestorePoint { get => _creatingRestorePoint; private set => SetProperty(ref _creatingRestorePoint, value); }
    public string RestorePointStatus { get => _restorePointStatus; private set => SetProperty(ref _restorePointStatus, value); }

    public string SelectedProfile
    {
        get => _selectedProfile;
        set { if (!SetProperty(ref _selectedProfile, value)) return; OnPropertyChanged(nameof(NextText)); OnPropertyChanged(nameof(IsEssential)); OnPropertyChanged(nameof(IsCompetitive)); OnPropertyChanged(nameof(IsCustom)); }
    }
    public bool IsEssential { get => SelectedProfile == "Essential"; set { if (value) SelectedProfile = "Essential"; } }
    public bool IsCompetitive { get => SelectedProfile == "Competitive"; set { if (value) SelectedProfile = "Competitive"; } }
    public bool IsCustom { get => SelectedProfile == "Custom"; set { if (value) SelectedProfile = "Custom"; } }

    public int EssentialCount => AppServices.Tweaks.ForProfile(TweakProfile.Essential).Count;
    public int CompetitiveCount => AppServices.Tweaks.ForProfile(TweakProfile.Competitive).Count;

    public double Progress { get => _progress; private set => SetProperty(ref _progress, value); }
    public string ProgressText { get => _progressText; private set => SetProperty(ref _progressText, value); }
    public string ApplyingTitle => "Applying " + SelectedProfile + " profile";
    public int AppliedCount => Results.Count(r => r.Success);
    public bool NeedsRestart => AppServices.Tweaks.PendingRestart != RestartRequirement.None;
    public string RestartText => AppServices.Tweaks.PendingRestart == RestartRequirement.Restart
        ? "Restart your PC to finish applying some of these changes."
        : "Sign out and back in to finish applying some of these changes.";

    /// <summary>
    /// Three cases: some tweaks applied; results exist but none succeeded; or no results at all,
    /// which is reported as everything already applied.
    /// </summary>
    public string DoneSummary => AppliedCount > 0
        ? $"{AppliedCount} optimization{(AppliedCount == 1 ? "" : "s")} applied. Each one can be restored from Backup & Restore."
        : Results.Count > 0 ? "None of these optimizations could be applied. No changes were kept."
        : "Everything in this profile was already applied.";

    public AsyncCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }
    public AsyncCommand CreateRestorePointCommand { get; }
    public RelayCommand StartTourCommand { get; }
    public RelayCommand SkipTourCommand { get; }

    private void GoTo(int step)
    {
        // Forward moves and same-step moves slide in from +40, backward moves from -40.
        SlideOffset = step >= Step ? 40 : -40;
        Step = step;
        // The empty check runs the scan only on the first visit, so going back and forward again
        // keeps the earlier rows.
        if (step == StepScan && ScanItems.Count == 0) _ = RunScanAsync();
    }

    private async Task NextAsync()
    {
        // The profile step never uses GoTo(Step + 1). ApplyProfileAsync moves through Applying to
        // Done itself.
        if (Step == StepProfile)
        {
            if (SelectedProfile is "Custom")
            {
                Finish(startTour: true);
                return;
            }
            var profile = SelectedProfile == "Competitive" ? TweakProfile.Competitive : TweakProfile.Essential;
            await ApplyProfileAsync(profile);
            return;
        }
        GoTo(Step + 1);
    }

    private void UpdateSteps()
    {
        // Trace: Step 2 gives index 2, so rows 0 and 1 are Done, row 2 is Current, and rows 3 and
        // 4 are Upcoming. Step 5 clamps to index 4, but the StepDone test marks all five rows
        // Done.
        int index = System.Math.Min(Step, Steps.Count - 1);
        for (int i = 0; i < Steps.Count; i++)
            Steps[i].State = i < index || Step == StepDone ? StepState.Done
                             : i == index ? StepState.Current
                             : StepState.Upcoming;
    }

    private async Task RunScanAsync()
    {
        var sys = AppServices.Tweaks.System;
        var checks = new[]
        {
            ("Windows", $"{sys.OsName} · {sys.OsVersion}"),
            ("Processor", $"{sys.Cpu} · {sys.LogicalCores} threads"),
            ("Graphics", sys.Gpu),
            ("Memory", $"{sys.RamGb:0.#} GB"),
            ("Device", sys.IsLaptop ? "Laptop (battery-sensitive settings excluded)" : "Desktop"),
            ("Fortnite", sys.Fortnite?.InstallDirectory ?? "Not installed"),
        };

        // The delays only pace the display: each row shows "Checking…" for 380 ms before its
        // value. That is about 2.7 s for the six rows.
        await Task.Delay(250);
        foreach (var (label, value) in checks)
        {
            var item = new ScanItem(label);
            ScanItems.Add(item);
            await Task.Delay(380);
            item.Value = value;
            item.IsDone = true;
        }
        await Task.Delay(150);
        ScanComplete = true;
        // CanGoNext raises no change notification, so commands must be re-queried for Next to
        // enable.
        CommandManager.InvalidateRequerySuggested();
    }

    private async Task CreateRestorePointAsync()
    {
        CreatingRestorePoint = true;
        RestorePointStatus = "Creating restore point. This can take a minute.";
        var (ok, msg) = await AppServices.Tweaks.CreateRestorePointAsync();
        CreatingRestorePoint = false;
        RestorePointCreated = ok;
        // On failure the service's message replaces the status text, and RestorePointCreated stays
        // false, so Next still reads "Skip".
        RestorePointStatus = ok ? $"Restore point created at {System.DateTime.Now:t}." : msg;
    }

    private async Task ApplyProfileAsync(TweakProfile profile)
    {
        // ApplyingTitle is computed from SelectedProfile, but the SelectedProfile setter does not
        // raise it, so it is raised here before the screen shows.
        OnPropertyChanged(nameof(ApplyingTitle));
        GoTo(StepApplying);
        await Task.Delay(350);
        var progress = new System.Progress<ProfileProgress>(p =>
        {
            // A profile with zero tweaks shows 100. Otherwise, for example, 3 done of 12 gives 25.
            Progress = p.Total == 0 ? 100 : 100.0 * p.Done / p.Total;
            // Once every tweak is reported, "Finishing up" replaces the last tweak's name.
            ProgressText = p.Done >= p.Total ? "Finishing up" : p.Current;
        });

        await AppServices.Tweaks.ApplyProfileAsync(profile, progress, (tweak, result) =>
        {
            // Inserting at index 0 lists the newest result first.
            Results.Insert(0, new SetupResult(tweak.Title, result.Success, result.Message));
        });
        // Forced to 100 whatever the last progress report said.
        Progress = 100;
        await Task.Delay(600);
        // These values derive from Results or the tweak service and are not otherwise notified, so
        // they are raised once before Done shows.
        OnPropertyChanged(nameof(AppliedCount));
        OnPropertyChanged(nameof(NeedsRestart));
        OnPropertyChanged(nameof(RestartText));
        OnPropertyChanged(nameof(DoneSummary));
        GoTo(StepDone);
    }

    private void Finish(bool startTour)
    {
        // The completion flag is saved before the shell switches, so onboarding is recorded even
        // if the next view fails.
        AppServices.Settings.OnboardingCompleted = true;
        AppServices.Settings.Save();
        _shell.ProceedToApp(startTour);
    }
}
