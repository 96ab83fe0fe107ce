/*
 * Backs one row in the tweak list. Static text comes from the Tweak, and the change descriptions
 * are captured once in the constructor. RefreshAsync loads the live state from the tweak service:
 * support, applied, partial and revertibility. Setting IsApplied updates the switch at once and
 * starts ToggleAsync without awaiting it. ToggleAsync may ask for confirmation, applies or
 * reverts, reports the result as a toast, and always ends by refreshing, so the row shows the real
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorviRex.App.Services;
using NorviRex.App.Mvvm;
using NorviRex.Core.Engine;
using NorviRex.Core.Logging;
using NorviRex.Core.Tweaks;

namespace NorviRex.App.ViewModels
{
/// <summary>One tweak row.</summary>
public sealed class TweakItemViewModel : ObservableObject
{
    public TweakItemViewModel(Tweak tweak)
    {
        Tweak = tweak;
        // Descriptions are built once, not on each expand.
        Changes = tweak.Actions.Select(a => a.Describe()).ToList();
        ToggleExpandCommand = new RelayCommand(() => IsExpanded = !IsExpanded);
    }

    public Tweak Tweak { get; }
    public string Title => Tweak.Title;
    public string Description => Tweak.Description;
    public string CategoryName => TweaksViewModel.CategoryTitle(Tweak.Category);
    public bool IsMediumRisk => Tweak.Risk == RiskLevel.Medium;
    public string RiskText => IsMediumRisk ? "Advanced" : "Safe";
    public string? RestartText
    {
        get
        {
            switch (Tweak.Restart)
            {
                case RestartRequirement.Logoff:
                    return "Sign-out required";
                case RestartRequirement.Restart:
                    return "Restart required";
                default:
                    return null;
            }
        }
    }
    public bool IsRecommended => Tweak.Essential;
    public string? Warning => Tweak.Warning;
    /// <summary>
    /// The laptop note needs both the tweak's flag and the detected system being a laptop.
    /// </summary>
    public bool ShowLaptopNote => Tweak.LaptopCaution && AppServices.Tweaks.System.IsLaptop;

    public IReadOnlyList<string> Changes { get; }

    public RelayCommand ToggleExpandCommand { get; }

    // ── Mutable state ───────────────────────────────────────────────

    private string? _unsupportedReason;
    public string? UnsupportedReason
    {
        get => _unsupportedReason;
        // IsSupported is derived, so it is announced along with the reason.
        private set { if (SetProperty(ref _unsupportedReason, value)) OnPropertyChanged(nameof(IsSupported)); }
    }

    public bool IsSupported => UnsupportedReason is null;

    private bool _isPartial;
    public bool IsPartial { get => _isPartial; private set => SetProperty(ref _isPartial, value); }

    private bool _isApplied;

    private bool _isBusy;
    /// <summary>
    /// CanToggle depends on IsBusy, so it is announced when busy changes.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) OnPropertyChanged(nameof(CanToggle)); } }

    public bool CanToggle => IsSupported && !IsBusy;

    private bool _isExpanded;
    public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }

    private bool _canRevert;
    public bool CanRevert { get => _canRevert; private set => SetProperty(ref _canRevert, value); }

    public bool IsApplied
    {
        get => _isApplied;
        set
        {
            // When the value is unchanged or an operation is running, the stored value is
            // announced again so a bound switch snaps back; clicks during a pending toggle are
            // dropped.
            if (value == _isApplied || IsBusy) { OnPropertyChanged(); return; }
            _isApplied = value;
            OnPropertyChanged();
            // Not awaited, so the setter returns at once; the final refresh corrects the
            // optimistic value.
            _ = ToggleAsync(value);
        }
    }

    public async Task RefreshAsync()
    {
        var state = await AppServices.Tweaks.GetStateAsync(Tweak);
        // An unavailable tweak uses its own reason callback, or "Not supported" when it has none
        // or the callback returns null.
        UnsupportedReason = state == TweakState.Unavailable ? (Tweak.UnsupportedReason?.Invoke() ?? "Not supported") : null;
        // Writes the field directly, because going through the setter would start another toggle.
        _isApplied = state == TweakState.Applied;
        OnPropertyChanged(nameof(IsApplied));
        IsPartial = state == TweakState.Partial;
        CanRevert = AppServices.Tweaks.Engine.CanRevert(Tweak);
        OnPropertyChanged(nameof(CanToggle));
    }

    private async Task ToggleAsync(bool apply)
    {
        IsBusy = true;
        try
        {
            // Confirmation is asked only when applying a medium-risk tweak that has a warning;
            // reverting never asks.
            if (apply && Tweak.Risk == RiskLevel.Medium && Tweak.Warning != null &&
                !await AppServices.Dialogs.ConfirmAsync(Tweak.Title, Tweak.Warning + "\n\nThis change is backed up and can be reverted at any time.",
                    "Enable", destructive: false, cancelText: "Cancel"))
                return;

            var result = apply ? await AppServices.Tweaks.ApplyAsync(Tweak) : await AppServices.Tweaks.RevertAsync(Tweak);
            if (result.Success)
                AppServices.Toasts.Success(result.Message + (RestartText is { } r ? " · " + r.ToLowerInvariant() : ""));
            else
                AppServices.Toasts.Error(result.Message);
        }
        finally
        {
            // Busy is cleared before the refresh, so CanToggle is right once the engine's state
            // replaces the optimistic value.
            IsBusy = false;
            await RefreshAsync();
        }
    }
}
}
