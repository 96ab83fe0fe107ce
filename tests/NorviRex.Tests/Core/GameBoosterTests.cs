/*
 * Runs GameBooster end to end with real processes made from renamed copies of /bin/sleep.
 * Launching the game copy should lower the background copy to BelowNormal. Killing the game should
 * restore Normal priority and leave the booster running with a waiting message. StatusChanged is
 * raised by the booster, so the shared status list is locked both where it is filled and where it
 * is read.
 */
using System.Diagnostics;
using NorviRex.Core.Performance;
using NorviRex.Core.SystemInfo;

namespace NorviRex.Tests.Core;

public sealed class GameBoosterTests
{
    /// <summary>
    /// Copying the binary under a new name gives the process the name the booster matches on, and
    /// the 60-second sleep keeps it alive past the test.
    /// </summary>
    private static Process StartCopyOfSleep(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        File.Copy("/bin/sleep", path);
        return Process.Start(path, "60");
    }

    /// <summary>
    /// Polls every 100 ms for up to 15 seconds and checks only the latest status, so an earlier
    /// match that has since been replaced does not count.
    /// </summary>
    private static BoosterStatus WaitFor(List<BoosterStatus> seen, Func<BoosterStatus, bool> match)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < deadline)
        {
            lock (seen)
            {
                if (seen.Count > 0 && match(seen[^1])) return seen[^1];
            }
            Thread.Sleep(100);
        }
        throw new TimeoutException("The booster never reached the expected state.");
    }

    [Fact]
    public void Lowers_background_apps_while_the_game_runs_and_puts_them_back_after()
    {
        var folder = Directory.CreateTempSubdirectory("norvirex-booster-").FullName;
        using var discord = StartCopyOfSleep(folder, "Discord");
        var booster = new GameBooster { Options = new BoosterOptions { BackgroundProcesses = ["Discord"] } };
        var seen = new List<BoosterStatus>();
        booster.StatusChanged += s => { lock (seen) seen.Add(s); };
        try
        {
            booster.Start();
            WaitFor(seen, s => s.Running && !s.GameActive);

            using var game = StartCopyOfSleep(folder, FortniteLocator.ProcessName);
            var active = WaitFor(seen, s => s.GameActive);
            Assert.Equal(1, active.ProcessesLowered);
            discord.Refresh();
            Assert.Equal(ProcessPriorityClass.BelowNormal, discord.PriorityClass);

            game.Kill();
            game.WaitForExit();
            var waiting = WaitFor(seen, s => !s.GameActive);
            Assert.True(waiting.Running);
            Assert.Contains("Waiting for Fortnite", waiting.Message);
            discord.Refresh();
            Assert.Equal(ProcessPriorityClass.Normal, discord.PriorityClass);
        }
        finally
        {
            booster.Stop();
            discord.Kill();
            Directory.Delete(folder, recursive: true);
        }
    }
}
