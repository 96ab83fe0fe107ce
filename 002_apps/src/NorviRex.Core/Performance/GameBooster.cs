using NorviRex.Core.Logging;

namespace NorviRex.Core.Performance;

public sealed class BoosterOptions
{
    public bool RaiseGamePriority { get; set; } = true;
    public bool LowerBackgroundApps { get; set; } = true;
    public bool HighPerformancePowerWhilePlaying { get; set; } = true;
    public bool ClearStandbyOnLaunch { get; set; } = false;
    public List<string> BackgroundProcesses { get; set; } = ["chrome", "msedge", "firefox", "Teams", "Discord", "Spotify", "slack"];
}

public sealed record BoosterStatus(bool Running, bool GameActive, int ProcessesLowered, string Message);
