/*
 * Builds the fixed list of offered tweaks for one detected system, each made of reversible
 * registry or service actions. Lambdas capture the SystemProfile, so the Fortnite path and Windows
 * 11 checks run whenever an action or UnsupportedReason is invoked, not when Build runs. Tweak ids
 * name the backup files in BackupStore, so renaming an id leaves older backups under the old name.
 * Snapshots are matched to actions by index, so the order of actions inside a tweak must stay
 * stable.
 */
using Microsoft.Win32;
using NorviRex.Core.SystemInfo;
using NorviRex.Core.Tweaks.Actions;

namespace NorviRex.Core.Tweaks;

/// <summary>The optimizations NorviRex offers, built for the detected PC.</summary>
public static class TweakCatalog
{
    /// <summary>
    /// Both the Fortnite GPU tweak and the windowed-games tweak pass this key to
    /// RegistryOptionStringAction. The first takes its value name from the game's executable path,
    /// the second from the fixed name DirectXUserGlobalSettings.
    /// </summary>
    private const string GpuPreferences = @"Software\Microsoft\DirectX\UserGpuPreferences";

    /// <summary>
    /// Returns a new list on each call, in the order shown. Unset properties keep their defaults:
    /// Category Gaming, Risk Low, Restart None and Essential false. When no Fortnite install was
    /// detected, the Fortnite GPU tweak falls back to an empty value name. TweakEngine's GetState
    /// and Apply return before touching any action when UnsupportedReason gives text, but Revert
    /// does not check it.
    /// </summary>
    public static IReadOnlyList<Tweak> Build(SystemProfile system) =>
    [
        new Tweak
        {
            // Each Id must be unique in this list, because TweakEngine and BackupStore look tweaks
            // up by it. In this list the two Medium-risk tweaks are also the only ones with a
            // Warning, and power-throttling-off is the only one with LaptopCaution.
            Id = "game-mode",
            Title = "Game Mode",
            Description = "Lets Windows prioritise the game and hold back background work like Windows Update while you play.",
            Category = TweakCategory.Gaming,
            Essential = true,
            Actions = [RegistryValueAction.DWord(RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", 1)],
        },
        new Tweak
        {
            Id = "game-dvr-off",
            Title = "Turn off background recording",
            Description = "Stops Game DVR from constantly recording gameplay in the background, which costs GPU time and frames.",
            Category = TweakCategory.Gaming,
            Essential = true,
            Actions = [RegistryValueAction.DWord(RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled", 0)],
        },
        new Tweak
        {
            Id = "fortnite-gpu",
            Title = "Run Fortnite on the high-performance GPU",
            Description = "Tells Windows to always start Fortnite on your most powerful graphics card.",
            Category = TweakCategory.Gaming,
            Essential = true,
            Actions = [new RegistryOptionStringAction(RegistryHive.CurrentUser, GpuPreferences,
                () => system.Fortnite?.ExecutablePath ?? "", "GpuPreference", "2")],
            UnsupportedReason = () => system.Fortnite is null ? "Fortnite isn't installed on this PC" : null,
        },
        new Tweak
        {
            Id = "windowed-optimizations",
            Title = "Optimizations for windowed games",
            Description = "Gives borderless and windowed games the lower latency of fullscreen through the flip presentation model.",
            Category = TweakCategory.Gaming,
            Essential = true,
            Actions = [new RegistryOptionStringAction(RegistryHive.CurrentUser, GpuPreferences,
                () => "DirectXUserGlobalSettings", "SwapEffectUpgradeEnable", "1")],
            UnsupportedReason = () => system.IsWindows11 ? null : "Needs Windows 11",
        },
        new Tweak
        {
            Id = "mouse-acceleration-off",
            Title = "Turn off mouse acceleration",
            Description = "Makes aim consistent: the cursor moves the same distance for the same hand movement, however fast you move.",
            Category = TweakCategory.InputLatency,
            Essential = true,
            Restart = RestartRequirement.Logoff,
            Actions =
            [
                RegistryValueAction.String(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseSpeed", "0"),
                RegistryValueAction.String(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseThreshold1", "0"),
                RegistryValueAction.String(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseThreshold2", "0"),
            ],
        },
        new Tweak
        {
            Id = "gpu-scheduling",
            Title = "Hardware-accelerated GPU scheduling",
            Description = "Lets the graphics card manage its own memory scheduling, which can lower latency on modern GPUs.",
            Category = TweakCategory.Performance,
            Risk = RiskLevel.Medium,
            Restart = RestartRequirement.Restart,
            Warning = "Some older GPUs and drivers stutter with this on. Turn it off again if Fortnite feels worse.",
            Actions = [RegistryValueAction.DWord(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2)],
        },
        new Tweak
        {
            Id = "power-throttling-off",
            Title = "Turn off power throttling",
            Description = "Stops Windows from slowing down apps it thinks are in the background, so the game and its helpers run at full speed.",
            Category = TweakCategory.Performance,
            Essential = true,
            LaptopCaution = true,
            Actions = [RegistryValueAction.DWord(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", 1)],
        },
        new Tweak
        {
            Id = "network-throttling-off",
            Title = "Turn off network throttling",
            Description = "Removes the limit Windows puts on network traffic while media plays, which can add delay to game packets.",
            Category = TweakCategory.Network,
            Restart = RestartRequirement.Restart,
            Actions = [RegistryValueAction.DWord(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex", 0xFFFFFFFF)],
        },
        new Tweak
        {
            Id = "background-apps-off",
            Title = "Stop background apps",
            Description = "Keeps Store apps from running in the background when you aren't using them.",
            Category = TweakCategory.BackgroundBloat,
            Essential = true,
            Actions = [RegistryValueAction.DWord(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\BackgroundAccessApplications", "GlobalUserDisabled", 1)],
        },
        new Tweak
        {
            Id = "sysmain-off",
            Title = "Disable SysMain (Superfetch)",
            Description = "Stops Windows preloading apps into memory, which can cause disk and CPU spikes mid-game.",
            Category = TweakCategory.BackgroundBloat,
            Risk = RiskLevel.Medium,
            Warning = "Apps you use often may open a little slower, especially on a hard drive.",
            Actions = [new ServiceStartupAction("SysMain", ServiceStartType.Disabled)],
        },
        new Tweak
        {
            Id = "telemetry-off",
            Title = "Reduce telemetry",
            Description = "Turns off the Connected User Experiences service and sets diagnostic data to the minimum.",
            Category = TweakCategory.Privacy,
            Actions =
            [
                new ServiceStartupAction("DiagTrack", ServiceStartType.Disabled),
                RegistryValueAction.DWord(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 0),
            ],
        },
    ];
}
