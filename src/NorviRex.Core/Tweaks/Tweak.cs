namespace NorviRex.Core.Tweaks;

public enum TweakCategory { Gaming, InputLatency, Performance, Network, BackgroundBloat, Privacy }

public enum RiskLevel { Low, Medium }

/// <summary>What a change needs before it takes effect; ordered, so the highest wins.</summary>
public enum RestartRequirement { None, Logoff, Restart }

public enum TweakProfile { Essential, Competitive }

/// <summary>One optimization: what it is, how risky, and the reversible actions that make it.</summary>
public sealed class Tweak
{
    /// <summary>
    /// Names the backup file. Changing it orphans existing backups.
    /// </summary>
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public TweakCategory Category { get; init; }
    public RiskLevel Risk { get; init; }
    /// <summary>
    /// Only tells the user when the change takes effect.
    /// </summary>
    public RestartRequirement Restart { get; init; }

    /// <summary>In the Essential profile; shown as Recommended.</summary>
    public bool Essential { get; init; }

    /// <summary>Asked before an Advanced tweak is turned on.</summary>
    public string? Warning { get; init; }

    /// <summary>Left out of profiles on laptops (costs battery life).</summary>
    public bool LaptopCaution { get; init; }

    /// <summary>
    /// Backups store one snapshot per action by position. The order must stay fixed once a tweak
    /// has been applied anywhere.
    /// </summary>
    public required IReadOnlyList<ITweakAction> Actions { get; init; }

    /// <summary>A non-null answer says why the tweak can't apply on this PC.</summary>
    public Func<string?>? UnsupportedReason { get; init; }
}
