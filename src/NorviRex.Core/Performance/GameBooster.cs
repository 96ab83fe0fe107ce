/*
 * Watches for the game process and boosts the machine while it runs, then restores everything
 * afterward. Start launches WatchAsync on the thread pool, and WatchAsync polls every two seconds.
 * Each poll calls BeginSession the first time the game appears and EndSession once it has gone.
 * Stop cancels the watch and ends any open session. Every read and write of the session fields
 * happens under _gate, so a poll and Stop never interleave.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using NorviRex.Core.Logging;
using NorviRex.Core.SystemInfo;
using NorviRex.Core.Util;

namespace NorviRex.Core.Performance;

public sealed class BoosterOptions
{
    public bool RaiseGamePriority { get; set; } = true;
    public bool LowerBackgroundApps { get; set; } = true;
    public bool HighPerformancePowerWhilePlaying { get; set; } = true;
    public bool ClearStandbyOnLaunch { get; set; } = false;
    /// <summary>
    /// Names are passed to Process.GetProcessesByName, which matches process names without the
    /// ".exe" extension, and every running process with a listed name is lowered.
    /// </summary>
    public List<string> BackgroundProcesses { get; set; } = ["chrome", "msedge", "firefox", "Teams", "Discord", "Spotify", "slack"];
}

/// <summary>
/// GameActive and ProcessesLowered are taken from the booster's state at the moment Raise is
/// called.
/// </summary>
public sealed record BoosterStatus(bool Running, bool GameActive, int ProcessesLowered, string Message);

/// <summary>
/// Watches for Fortnite and, while it runs, gives it the machine: the game's priority up, listed
/// background apps down, the High performance power plan and a standby-memory purge. Everything is
/// put back when the game exits or the booster stops.
/// </summary>
public sealed class GameBooster
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly Lock _gate = new();
    /// <summary>
    /// Holds only processes whose priority was actually lowered; EndSession restores each one and
    /// disposes its Process handle.
    /// </summary>
    private readonly List<(Process Process, ProcessPriorityClass Original)> _lowered = [];
    private CancellationTokenSource? _cts;
    private Process? _game;
    /// <summary>
    /// Null unless raising the game's priority succeeded, so EndSession restores only what this
    /// session changed.
    /// </summary>
    private ProcessPriorityClass? _gamePriority;
    /// <summary>
    /// Set only when reading the active plan and switching plans both succeeded; otherwise the plan
    /// is left alone at the end.
    /// </summary>
    private string? _previousPlan;

    public BoosterOptions Options { get; set; } = new();

    public bool IsRunning => _cts is not null;

    public event Action<BoosterStatus>? StatusChanged;

    public void Start()
    {
        lock (_gate)
        {
            if (_cts is not null) return;
            _cts = new CancellationTokenSource();
            Log.Info("Game Booster started");
            Raise("Waiting for Fortnite…");
            var token = _cts.Token;
            // The token is captured here because Stop sets _cts to null, while the watch loop
            // still needs a token it can observe.
            _ = Task.Run(() => WatchAsync(token));
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_cts is null) return;
            _cts.Cancel();
            // Clearing _cts before EndSession and Raise makes the final status report Running as
            // false.
            _cts = null;
            if (_game is not null) EndSession();
            Log.Info("Game Booster stopped");
            Raise("Game Booster is off");
        }
    }

    private async Task WatchAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(PollInterval);
        try
        {
            // A do-while loop polls once immediately instead of waiting for the first two-second
            // tick.
            do
            {
                lock (_gate)
                {
                    // The token is rechecked under the lock, so a tick that was waiting while Stop
                    // ran does not start a new session.
                    if (!token.IsCancellationRequested) Poll();
                }
            }
            while (await timer.WaitForNextTickAsync(token));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Error("Game Booster watch failed", ex);
        }
    }

    private void Poll()
    {
        var games = Process.GetProcessesByName(FortniteLocator.ProcessName);
        // If several instances are running, the first one is tracked and kept undisposed, and the
        // rest are released.
        if (_game is null && games.Length > 0)
        {
            BeginSession(games[0]);
            foreach (var other in games.Skip(1)) other.Dispose();
            return;
        }
        foreach (var g in games) g.Dispose();
        // For example, if the game is tracked and a poll finds zero matching processes, the
        // session ends and waiting resumes.
        if (_game is not null && games.Length == 0)
        {
            EndSession();
            Raise("Fortnite closed. Waiting for Fortnite…");
        }
    }

    private void BeginSession(Process game)
    {
        _game = game;
        if (Options.RaiseGamePriority)
        {
            Try("raise game priority", () =>
            {
                var original = game.PriorityClass;
                game.PriorityClass = ProcessPriorityClass.High;
                // This is assigned only after the priority change succeeds, so a failed change
                // leaves nothing to restore.
                _gamePriority = original;
            });
        }

        if (Options.LowerBackgroundApps)
        {
            foreach (var name in Options.BackgroundProcesses)
            {
                foreach (var process in Process.GetProcessesByName(name))
                {
                    try
                    {
                        var original = process.PriorityClass;
                        process.PriorityClass = ProcessPriorityClass.BelowNormal;
                        _lowered.Add((process, original));
                    }
                    catch (Exception ex)
                    {
                        Log.Warn($"Booster: couldn't lower {name}: {ex.Message}");
                        process.Dispose();
                    }
                }
            }
        }

        if (Options.HighPerformancePowerWhilePlaying)
        {
            var active = ProcessRunner.Run("powercfg", "/getactivescheme", TimeSpan.FromSeconds(10));
            // The pattern matches a GUID shape: eight hex digits, a hyphen, then 27 hex-or-hyphen
            // characters.
            var plan = Regex.Match(active.StdOut, "[0-9a-fA-F]{8}-[0-9a-fA-F-]{27}");
            if (active.Success && plan.Success && ProcessRunner.Run("powercfg", "/setactive SCHEME_MIN", TimeSpan.FromSeconds(10)).Success)
            {
                _previousPlan = plan.Value;
            }
        }

        if (Options.ClearStandbyOnLaunch)
        {
            StandbyMemory.Purge();
        }

        Log.Info($"Booster: Fortnite started, {_lowered.Count} background processes lowered");
        // The count is pluralised, so 1 gives "1 background app lowered" and 3 gives "3 background
        // apps lowered".
        Raise($"Fortnite is running · {_lowered.Count} background app{(_lowered.Count == 1 ? "" : "s")} lowered");
    }

    private void EndSession()
    {
        if (_game is { } game)
        {
            if (_gamePriority is { } priority)
            {
                // The HasExited check skips exited processes; Try logs any other failure and
                // cleanup continues.
                Try("restore game priority", () => { if (!game.HasExited) game.PriorityClass = priority; });
            }
            game.Dispose();
            _game = null;
            _gamePriority = null;
        }

        foreach (var (process, original) in _lowered)
        {
            Try($"restore {process.ProcessName}", () => { if (!process.HasExited) process.PriorityClass = original; });
            process.Dispose();
        }
        _lowered.Clear();

        if (_previousPlan is not null)
        {
            ProcessRunner.Run("powercfg", "/setactive " + _previousPlan, TimeSpan.FromSeconds(10));
            _previousPlan = null;
        }
        Log.Info("Booster: session ended, everything restored");
    }

    /// <summary>
    /// Raise runs inside the lock, so StatusChanged handlers execute on the thread that holds
    /// _gate.
    /// </summary>
    private void Raise(string message) =>
        StatusChanged?.Invoke(new BoosterStatus(IsRunning, _game is not null, _lowered.Count, message));

    /// <summary>
    /// A failure is logged as a warning and swallowed, so one failed step does not stop the steps
    /// that follow it.
    /// </summary>
    private static void Try(string what, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Log.Warn($"Booster: couldn't {what}: {ex.Message}");
        }
    }
}
