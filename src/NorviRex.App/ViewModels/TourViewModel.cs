/*
 * Runs a guided tour over a fixed list of steps, each naming a page, an optional element to
 * highlight and an optional navigation key. An index of -1 means the tour is inactive. Every move
 * goes through GoTo, which checks the range, raises change notifications for the derived
 * properties, asks WPF to requery commands, and fires StepChanged so listeners can switch the
 * page. A step with ClickNav turns off Next and finishes only when NotifyNavigated gets the
 * matching key.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using NorviRex.App.Mvvm;

namespace NorviRex.App.ViewModels
{
/// <summary>
/// ClickNav marks a step that waits for the user to navigate to that page key instead of pressing
/// Next.
/// </summary>
public sealed record TourStep(string Title, string Body, string? Target, string Page, string? ClickNav = null);

/// <summary>A guided, non-blocking tour that walks through each main page.</summary>
public sealed class TourViewModel : ObservableObject
{
    /// <summary>
    /// Each click-through step sits on the page being left and names the key of the next step's
    /// page; for example "nav:tweaks" is shown on "dashboard" and is followed by a step on
    /// "tweaks".
    /// </summary>
    public IReadOnlyList<TourStep> Steps { get; } = new TourStep[]
    {
        new TourStep("Live activity", "CPU, GPU and memory usage over the last minute. Switch between them at the top right, and hover the chart to read any point.", "dashboard.activity", "dashboard"),
        new TourStep("Game Booster", "Shows whether Fortnite is running and which profile is active. Enable the booster here to apply session boosts while you play.", "dashboard.booster", "dashboard"),

        new TourStep("Open Optimizations", "Select Optimizations in the sidebar to continue.", "nav:tweaks", "dashboard", "tweaks"),
        new TourStep("Individual settings", "Each option explains what it does. Expand What this changes to see the exact values. Turning an option off restores the original.", "tweaks.item", "tweaks"),
        new TourStep("Filter and search", "Narrow the list by category, or search by name.", "tweaks.filters", "tweaks"),

        new TourStep("Open Game Booster", "Select Game Booster in the sidebar to continue.", "nav:booster", "tweaks", "booster"),
        new TourStep("Game Booster", "When switched on, NorviRex waits for Fortnite and applies priority and power changes only while the game is running.", "booster.status", "booster"),

        new TourStep("Open Backup & Restore", "Select Backup & Restore in the sidebar to continue.", "nav:backups", "booster", "backups"),
        new TourStep("Restore anything", "Create a restore point, or put every original setting back at once. Individual backups are listed below.", "backups.actions", "backups"),

        new TourStep("Tour complete", "You can replay this tour at any time from Settings.", null, "dashboard"),
    };

    public TourViewModel()
    {
        // Next is off for click-through steps, so the user has to use the sidebar.
        NextCommand = new RelayCommand(Advance, () => IsActive && !RequiresClick);
        // Back works from any step after the first, including back onto a click-through step.
        BackCommand = new RelayCommand(() => GoTo(_index - 1), () => IsActive && _index > 0);
        SkipCommand = new RelayCommand(End);
    }

    /// <summary>Fires when the tour moves between steps (and switches the page shown).</summary>
    public event Action? StepChanged;

    /// <summary>
    /// -1 means inactive; Start moves to 0.
    /// </summary>
    private int _index = -1;
    public bool IsActive => _index >= 0;
    public TourStep? Current => IsActive ? Steps[_index] : null;
    public int Index => _index;
    /// <summary>
    /// With ten steps, index 2 reads "3 of 10".
    /// </summary>
    public string StepText => $"{_index + 1} of {Steps.Count}";
    public bool RequiresClick => Current?.ClickNav != null;
    public bool IsLast => _index == Steps.Count - 1;
    public string NextText => IsLast ? "Finish" : "Next";

    public RelayCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand SkipCommand { get; }

    public void Start() => GoTo(0);

    public void Advance()
    {
        // Next on the last step ends the tour instead of moving past the array.
        if (IsLast) { End(); return; }
        GoTo(_index + 1);
    }

    /// <summary>Called when the user navigates somewhere; completes click-through steps.</summary>
    public void NotifyNavigated(string key)
    {
        // Only the key the current step expects advances the tour; other navigation is ignored.
        if (Current?.ClickNav == key)
            Advance();
    }

    public void End() => GoTo(-1);

    private void GoTo(int index)
    {
        // Out-of-range targets are ignored, so Back at step 0 does nothing, while -1 is allowed
        // and ends the tour.
        if (index < -1 || index >= Steps.Count) return;
        _index = index;
        foreach (var name in new[] { "IsActive", "Current", "Index", "StepText",
            "RequiresClick", "IsLast", "NextText" })
            OnPropertyChanged(name);
        // The CanExecute checks read _index, so WPF must be told to re-evaluate the buttons.
        CommandManager.InvalidateRequerySuggested();
        // Fires after the notifications, including when the tour ends.
        StepChanged?.Invoke();
    }
}
}
