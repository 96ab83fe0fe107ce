using NorviRex.Core;
using NorviRex.Core.Engine;
using NorviRex.Core.Safety;
using NorviRex.Core.SystemInfo;
using NorviRex.Core.Tweaks;

namespace NorviRex.App.Services;

/// <summary>
/// The tweaks for this PC and the engine that applies them. Registry work runs off the UI thread;
/// results come back on the caller's.
/// </summary>
public sealed class TweakService
{
    public SystemProfile System { get; private set; } = null!;
    public IReadOnlyList<Tweak> All { get; private set; } = [];
    public TweakEngine Engine { get; } = new(new BackupStore(Paths.Backups));

    /// <summary>The highest restart need of the tweaks applied or reverted since start.</summary>
    public RestartRequirement PendingRestart { get; private set; }

    public async Task InitializeAsync()
    {
        System = await Task.Run(SystemProfile.Detect);
        All = TweakCatalog.Build(System);
    }

    /// <summary>Essential: the Essential tweaks; Competitive: all. Laptops lose the battery-heavy ones.</summary>
    public IReadOnlyList<Tweak> ForProfile(TweakProfile profile) =>
        All.Where(t => (profile == TweakProfile.Competitive || t.Essential) && !(System.IsLaptop && t.LaptopCaution)).ToList();

    public Task<TweakState> GetStateAsync(Tweak tweak) => Task.Run(() => Engine.GetState(tweak));

    public Task<int> CountAppliedAsync(IEnumerable<Tweak> tweaks) =>
        Task.Run(() => tweaks.Count(t => Engine.GetState(t) == TweakState.Applied));

    public Task<TweakResult> ApplyAsync(Tweak tweak) => RunAsync(tweak, Engine.Apply);

    public Task<TweakResult> RevertAsync(Tweak tweak) => RunAsync(tweak, Engine.Revert);

    public async Task<(int Reverted, int Failed)> RevertAllAsync()
    {
        int reverted = 0, failed = 0;
        foreach (var backup in Engine.Backups.All())
        {
            var tweak = All.FirstOrDefault(t => t.Id == backup.TweakId);
            if (tweak is not null && (await RevertAsync(tweak)).Success) reverted++;
            else failed++;
        }
        return (reverted, failed);
    }

    public Task<(bool Ok, string Message)> CreateRestorePointAsync() =>
        RestorePointService.CreateAsync("NorviRex: before optimizations");

    /// <summary>Applies the profile's supported tweaks that aren't applied yet, reporting progress before each.</summary>
    public async Task<IReadOnlyList<(Tweak Tweak, TweakResult Result)>> ApplyProfileAsync(TweakProfile profile,
        IProgress<ProfileProgress>? progress = null, Action<Tweak, TweakResult>? onResult = null)
    {
        var pending = new List<Tweak>();
        foreach (var tweak in ForProfile(profile))
        {
            if (await GetStateAsync(tweak) is TweakState.NotApplied or TweakState.Partial) pending.Add(tweak);
        }

        var results = new List<(Tweak Tweak, TweakResult Result)>();
        foreach (var tweak in pending)
        {
            progress?.Report(new ProfileProgress(results.Count, pending.Count, tweak.Title));
            var result = await ApplyAsync(tweak);
            results.Add((tweak, result));
            onResult?.Invoke(tweak, result);
        }
        progress?.Report(new ProfileProgress(pending.Count, pending.Count, ""));
        return results;
    }

    private async Task<TweakResult> RunAsync(Tweak tweak, Func<Tweak, TweakResult> action)
    {
        var result = await Task.Run(() => action(tweak));
        if (result.Success && tweak.Restart > PendingRestart) PendingRestart = tweak.Restart;
        return result;
    }
}
