/*
 * Applies a tweak profile from outside onboarding. It checks which tweaks are still pending, asks
 * the user to confirm, optionally creates a restore point, applies the profile, then reports the
 * outcome and any restart need. The pending list decides whether to go on and what count the
 * dialog shows; the apply call itself is given the profile. Nothing pending, a declined
 * confirmation, or declining after a failed restore point each return before ApplyProfileAsync
 * runs.
 */
using System.Linq;
using System.Threading.Tasks;
using NorviRex.App.Services;
using NorviRex.Core.Tweaks;

namespace NorviRex.App.ViewModels;

/// <summary>
/// Applies a tweak profile from anywhere in the app, with clear wording and confirmation.
/// </summary>
public static class ProfileFlow
{
    public static async Task RunAsync(TweakProfile profile)
    {
        var tweaks = AppServices.Tweaks;
        var items = tweaks.ForProfile(profile);

        // Skip anything that's already fully applied, so re-running is quick.
        var pending = new System.Collections.Generic.List<Core.Tweaks.Tweak>();
        foreach (var tweak in items)
        {
            // States are queried one tweak at a time, in profile order.
            var state = await tweaks.GetStateAsync(tweak);
            // NotApplied and Partial count as pending; any other state is left out.
            if (state == Core.Engine.TweakState.NotApplied || state == Core.Engine.TweakState.Partial)
                pending.Add(tweak);
        }
        if (pending.Count == 0)
        {
            AppServices.Toasts.Success($"Everything in the {profile} profile is already applied.");
            return;
        }

        var laptopNote = tweaks.System.IsLaptop
            ? "\n\nLaptop detected: battery-heavy tweaks are skipped automatically. You can still enable them individually."
            : "";
        // Declining returns before any restore point or change is made.
        if (!await AppServices.Dialogs.ConfirmAsync(
                $"Apply {profile} profile?",
                $"{pending.Count} optimization{(pending.Count == 1 ? "" : "s")} will be applied. Every change is backed up first and can be undone at any time from Backup & Restore.{laptopNote}",
                confirmText: "Apply")) return;

        // The setting gates the restore point. A failure stops the flow only if the user declines
        // to continue.
        if (AppServices.Settings.RestorePointBeforeProfiles)
        {
            AppServices.Toasts.Info("Creating a restore point first…");
            var (ok, msg) = await tweaks.CreateRestorePointAsync();
            if (!ok && !await AppServices.Dialogs.ConfirmAsync(
                    "Restore point failed",
                    $"{msg}\n\nNorviRex' own backups still protect every change. Continue anyway?",
                    confirmText: "Continue")) return;
        }

        var results = await tweaks.ApplyProfileAsync(profile);
        // For example, 10 results with 2 failures gives "8 applied, 2 couldn't be applied".
        int failed = results.Count(r => !r.Result.Success);
        if (failed == 0)
            AppServices.Toasts.Success($"{results.Count} optimizations applied.");
        else
            AppServices.Toasts.Warning($"{results.Count - failed} applied, {failed} couldn't be applied (no changes kept for those).");

        // The restart prompt follows the toast whether or not any tweak failed.
        await NotifyRestartAsync();
    }

    /// <summary>Actionable restart/sign-out prompt for changes that don't take effect immediately.</summary>
    public static async Task NotifyRestartAsync()
    {
        // None returns silently. Restart gets the restart wording, and any other value gets the
        // sign-out wording.
        RestartRequirement needed = AppServices.Tweaks.PendingRestart;
        if (needed == RestartRequirement.None) return;

        await AppServices.Dialogs.AlertAsync(
            needed == RestartRequirement.Restart ? "Restart recommended" : "Sign out recommended",
            needed == RestartRequirement.Restart
                ? "Some optimizations take effect after you restart your PC. You can keep using NorviRex and restart when convenient."
                : "Some optimizations take effect after you sign out and back in.");
    }
}
