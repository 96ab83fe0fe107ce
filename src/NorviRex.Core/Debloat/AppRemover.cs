using NorviRex.Core.Logging;
using NorviRex.Core.Util;

namespace NorviRex.Core.Debloat;

/// <summary>A preinstalled Store app that most players never use.</summary>
public sealed record BloatApp(string PackageName, string DisplayName, string Description, bool SelectedByDefault = true);

/// <summary>Finds and removes preinstalled Store apps for the current user, through PowerShell's Appx cmdlets.</summary>
public static class AppRemover
{
    /// <summary>
    /// PackageName is compared with the names from GetInstalledAsync, ignoring case. Only To Do
    /// starts unselected.
    /// </summary>
    public static IReadOnlyList<BloatApp> Catalog { get; } =
    [
        new("Microsoft.BingNews", "Microsoft News", "News feed app."),
        new("Microsoft.BingWeather", "Weather", "Weather forecasts app."),
        new("Microsoft.GetHelp", "Get Help", "Microsoft's support chat app."),
        new("Microsoft.Getstarted", "Tips", "Windows tips and introductions."),
        new("Microsoft.MicrosoftSolitaireCollection", "Solitaire Collection", "Card games with ads."),
        new("Microsoft.People", "People", "Contacts app."),
        new("Microsoft.WindowsFeedbackHub", "Feedback Hub", "Sends feedback to Microsoft."),
        new("Microsoft.WindowsMaps", "Maps", "Offline maps app."),
        new("Microsoft.ZuneVideo", "Movies & TV", "Video store and player."),
        new("Microsoft.MicrosoftOfficeHub", "Microsoft 365 (Office)", "Launcher for Office web apps."),
        new("Microsoft.SkypeApp", "Skype", "Calls and chat."),
        new("Clipchamp.Clipchamp", "Clipchamp", "Video editor."),
        new("Microsoft.Todos", "Microsoft To Do", "Task lists.", SelectedByDefault: false),
    ];

    /// <summary>Package names installed for the current user, compared ignoring case.</summary>
    public static async Task<IReadOnlySet<string>> GetInstalledAsync()
    {
        // Prints just the Name of each package, one per line. Without -AllUsers only the current
        // user's packages are listed.
        var result = await ProcessRunner.PowerShellAsync("Get-AppxPackage | ForEach-Object { $_.Name }", TimeSpan.FromMinutes(1));
        if (!result.Success)
        {
            // The failure is only logged. Whatever names were printed are still returned, possibly
            // none, so callers see "not installed" rather than an error.
            Log.Warn($"Get-AppxPackage failed: {result.StdErr}");
        }
        // TrimEntries strips the \r of Windows line endings, and RemoveEmptyEntries drops blank
        // lines.
        return new HashSet<string>(
            result.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the PowerShell run reports success.
    /// </summary>
    public static async Task<bool> RemoveAsync(BloatApp app)
    {
        // 'Stop' turns Appx errors into terminating ones, so the script ends at the first failure.
        // A package that isn't installed matches nothing, so nothing is removed.
        var result = await ProcessRunner.PowerShellAsync(
            $"$ErrorActionPreference = 'Stop'; Get-AppxPackage -Name '{app.PackageName}' | Remove-AppxPackage",
            TimeSpan.FromMinutes(2));
        if (result.Success)
        {
            Log.Info($"Removed {app.PackageName}");
        }
        else
        {
            Log.Warn($"Removing {app.PackageName} failed: {result.StdErr}");
        }
        return result.Success;
    }
}
