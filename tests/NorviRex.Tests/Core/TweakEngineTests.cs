/*
 * Tests TweakEngine using in-memory actions over a two-key dictionary and a BackupStore in a
 * temporary folder that Dispose deletes. xUnit creates a new instance for each test, so every test
 * starts with a and b at 0. The tests cover when Apply takes a backup and how long it keeps it,
 * rollback when an action fails, Revert, and the states GetState reports.
 */
using System.Text.Json.Nodes;
using NorviRex.Core.Engine;
using NorviRex.Core.Tweaks;

namespace NorviRex.Tests.Core;

public sealed class TweakEngineTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("norvirex-backups-").FullName;
    private readonly Dictionary<string, int> _store = new() { ["a"] = 0, ["b"] = 0 };
    private readonly TweakEngine _engine;

    public TweakEngineTests() => _engine = new TweakEngine(new BackupStore(_folder));

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>An action over an in-memory value; <paramref name="onApply"/> runs just before the change.</summary>
    private sealed class MemoryAction(Dictionary<string, int> store, string key, int value, Action? onApply = null) : ITweakAction
    {
        public string Describe() => $"{key} = {value}";
        public bool IsApplied() => store[key] == value;
        /// <summary>
        /// Capture stores the current value under "value", so Restore can read it back from the
        /// JSON snapshot.
        /// </summary>
        public JsonNode Capture() => new JsonObject { ["value"] = store[key] };

        public void Apply()
        {
            onApply?.Invoke();
            store[key] = value;
        }

        public void Restore(JsonNode snapshot) => store[key] = snapshot["value"]!.GetValue<int>();
    }

    private static Tweak TweakOf(params ITweakAction[] actions) =>
        new() { Id = "test", Title = "Test tweak", Description = "", Actions = actions };

    [Fact]
    public void Apply_backs_up_before_the_first_change_and_keeps_the_first_backup()
    {
        TweakBackup? seenBeforeChange = null;
        // The callback records the stored backup the first time Apply runs the action, which shows
        // that a backup exists before the value changes.
        var tweak = TweakOf(new MemoryAction(_store, "a", 1, () => seenBeforeChange ??= _engine.Backups.Get("test")));

        Assert.True(_engine.Apply(tweak).Success);
        Assert.Equal(1, _store["a"]);
        Assert.Equal(0, seenBeforeChange!.Snapshots[0]["value"]!.GetValue<int>());

        // Changing the value and applying again must not overwrite the backup, so it still holds
        // the original 0 and not 5.
        _store["a"] = 5;
        Assert.True(_engine.Apply(tweak).Success);
        Assert.Equal(0, _engine.Backups.Get("test")!.Snapshots[0]["value"]!.GetValue<int>());
        Assert.True(_engine.CanRevert(tweak));
    }

    [Fact]
    public void Apply_that_throws_rolls_back_and_leaves_no_backup()
    {
        var tweak = TweakOf(
            new MemoryAction(_store, "a", 1),
            new MemoryAction(_store, "b", 1, () => throw new UnauthorizedAccessException("denied")));

        // The second action throws before writing, so the engine is expected to undo the first
        // action's change back to 0 and drop the backup.
        var result = _engine.Apply(tweak);

        Assert.False(result.Success);
        Assert.Contains("no changes kept", result.Message);
        Assert.Equal(0, _store["a"]);
        Assert.Null(_engine.Backups.Get("test"));
    }

    [Fact]
    public void Revert_restores_every_action_and_removes_the_backup()
    {
        var tweak = TweakOf(new MemoryAction(_store, "a", 1), new MemoryAction(_store, "b", 2));
        // With no backup yet, Revert is expected to fail.
        Assert.False(_engine.Revert(tweak).Success);

        _engine.Apply(tweak);
        Assert.Single(_engine.Backups.All());

        Assert.True(_engine.Revert(tweak).Success);
        Assert.Equal((0, 0), (_store["a"], _store["b"]));
        Assert.Empty(_engine.Backups.All());
        // Once the backup has been removed, a second Revert fails again.
        Assert.False(_engine.Revert(tweak).Success);
    }

    [Fact]
    public void GetState_counts_applied_actions_unless_the_tweak_is_unsupported()
    {
        var tweak = TweakOf(new MemoryAction(_store, "a", 1), new MemoryAction(_store, "b", 1));
        // With no actions applied the state is NotApplied, with one of two applied it is Partial,
        // and with both applied it is Applied.
        Assert.Equal(TweakState.NotApplied, _engine.GetState(tweak));

        _store["a"] = 1;
        Assert.Equal(TweakState.Partial, _engine.GetState(tweak));

        _store["b"] = 1;
        Assert.Equal(TweakState.Applied, _engine.GetState(tweak));

        var unsupported = new Tweak
        {
            Id = "x", Title = "X", Description = "", Actions = tweak.Actions,
            UnsupportedReason = () => "Needs Windows 11",
        };
        // Both actions are applied here, yet a non-null UnsupportedReason still gives Unavailable
        // and also makes Apply fail.
        Assert.Equal(TweakState.Unavailable, _engine.GetState(unsupported));
        Assert.False(_engine.Apply(unsupported).Success);
    }
}
