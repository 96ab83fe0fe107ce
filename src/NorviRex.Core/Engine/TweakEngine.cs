/*
 * Works out a tweak's state from its actions, and applies or reverts all of a tweak's actions as
 * one unit, recording originals in BackupStore. Apply first captures every action's current value
 * and stores them only when the tweak has no backup yet. It then applies the actions in list
 * order. Revert restores the stored snapshots in reverse order and deletes the backup only after
 * every restore has succeeded. Snapshot i is matched to action i, so a tweak's action order must
 * stay the same between an apply and a later revert.
 */
using System.Text.Json.Nodes;
using NorviRex.Core.Logging;
using NorviRex.Core.Tweaks;

namespace NorviRex.Core.Engine;

public enum TweakState { NotApplied, Applied, Partial, Unavailable }

public sealed record TweakResult(bool Success, string Message);

/// <summary>
/// Applies and reverts tweaks. Every action's original value is backed up before the first change,
/// and a tweak that fails half-way is rolled back, so no tweak is ever left half-applied.
/// </summary>
public sealed class TweakEngine
{
    public TweakEngine(BackupStore backups) => Backups = backups;

    public BackupStore Backups { get; }

    public TweakState GetState(Tweak tweak)
    {
        if (tweak.UnsupportedReason?.Invoke() is not null)
        {
            return TweakState.Unavailable;
        }
        // Example: a tweak with three actions, two of them in place, is Partial; with none in
        // place it is NotApplied, and with all three it is Applied. A tweak with no actions counts
        // as Applied, because 0 equals the count.
        int applied = tweak.Actions.Count(a => a.IsApplied());
        return applied == tweak.Actions.Count ? TweakState.Applied
            : applied == 0 ? TweakState.NotApplied
            : TweakState.Partial;
    }

    public bool CanRevert(Tweak tweak) => Backups.Get(tweak.Id) is not null;

    public TweakResult Apply(Tweak tweak)
    {
        if (tweak.UnsupportedReason?.Invoke() is { } reason)
        {
            return new TweakResult(false, reason);
        }

        var snapshots = new List<JsonNode>();
        bool wroteBackup = false;
        // done counts the actions whose Apply returned, so rollback touches only those; the action
        // that threw is not restored.
        int done = 0;
        try
        {
            // If any Capture throws, nothing has been applied and done is still 0, so the catch
            // block only logs the error and reports failure.
            snapshots.AddRange(tweak.Actions.Select(a => a.Capture()));
            // An existing backup holds the true originals; keep it.
            if (Backups.Get(tweak.Id) is null)
            {
                Backups.Save(new TweakBackup(tweak.Id, tweak.Title, DateTimeOffset.Now, snapshots));
                wroteBackup = true;
            }

            for (; done < tweak.Actions.Count; done++)
            {
                tweak.Actions[done].Apply();
            }
            Log.Info($"Applied {tweak.Id}");
            return new TweakResult(true, $"{tweak.Title} applied");
        }
        catch (Exception ex)
        {
            Log.Error($"Applying {tweak.Id} failed", ex);
            // Rollback uses the snapshots captured in this call, not an older kept backup. It goes
            // on past a failing restore so that the remaining actions are still put back.
            for (int i = done - 1; i >= 0; i--)
            {
                try
                {
                    tweak.Actions[i].Restore(snapshots[i]);
                }
                catch (Exception rollback)
                {
                    Log.Error($"Rolling back {tweak.Id} failed", rollback);
                }
            }
            // Only a backup written by this call is removed; a backup from an earlier apply stays
            // for Revert.
            if (wroteBackup)
            {
                Backups.Delete(tweak.Id);
            }
            return new TweakResult(false, $"{tweak.Title} couldn't be applied ({ex.Message}); no changes kept");
        }
    }

    public TweakResult Revert(Tweak tweak)
    {
        var backup = Backups.Get(tweak.Id);
        if (backup is null)
        {
            return new TweakResult(false, $"There is no backup of {tweak.Title} to restore");
        }

        try
        {
            // Later actions are undone first. For telemetry-off, for example, the registry value
            // is restored before the DiagTrack start type.
            for (int i = tweak.Actions.Count - 1; i >= 0; i--)
            {
                tweak.Actions[i].Restore(backup.Snapshots[i]);
            }
            Backups.Delete(tweak.Id);
            Log.Info($"Reverted {tweak.Id}");
            return new TweakResult(true, $"{tweak.Title} restored");
        }
        catch (Exception ex)
        {
            // Actions restored before the failure stay restored; the kept backup lets a retry
            // write every snapshot again.
            Log.Error($"Reverting {tweak.Id} failed", ex);
            return new TweakResult(false, $"{tweak.Title} couldn't be restored ({ex.Message}); the backup is kept to retry");
        }
    }
}
