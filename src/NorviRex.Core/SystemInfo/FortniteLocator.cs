using System.Text.Json;
using NorviRex.Core.Logging;

namespace NorviRex.Core.SystemInfo;

/// <summary>
/// The detected Fortnite install.
/// </summary>
public sealed record FortniteInstall(string InstallDirectory, string ExecutablePath);

/// <summary>
/// Locates Fortnite. Epic's launcher records every install in a manifest at a fixed path, so that is checked first;
/// the well-known default location is the fallback for people who do not launch through Epic.
/// </summary>
public static class FortniteLocator
{
    /// <summary>
    /// ExecutableName is built from this, so the process name and the file name cannot drift apart.
    /// </summary>
    public const string ProcessName = "FortniteClient-Win64-Shipping";
    public const string ExecutableName = ProcessName + ".exe";

    /// <summary>The install directory and shipping executable, or <c>null</c> when Fortnite is not installed.</summary>
    public static FortniteInstall? Find()
    {
        // Candidates are probed in order and the first directory holding the shipping executable
        // wins, so an Epic-recorded install beats the default path when both exist.
        foreach (var dir in CandidateDirectories())
        {
            // The span overload of Path.Combine takes the five parts without allocating an array.
            ReadOnlySpan<string> parts = [dir, "FortniteGame", "Binaries", "Win64", ExecutableName];
            var exe = Path.Combine(parts);
            if (File.Exists(exe))
            {
                return new FortniteInstall(dir, exe);
            }
        }
        // Reached when no candidate has the executable, including when the manifest was unreadable
        // and the default folder is absent.
        return null;
    }

    /// <summary>
    /// Directories to probe in order: the Epic-managed install first, then the well-known default location.
    /// </summary>
    private static IEnumerable<string> CandidateDirectories()
    {
        // The launcher records its installs in this manifest file.
        var dat = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "UnrealEngineLauncher", "LauncherInstalled.dat");

        // Directories are collected first because C# does not allow a yield return inside a try
        // block that has a catch clause.
        var fromEpic = new List<string>();
        try
        {
            if (File.Exists(dat))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(dat));
                var installations = doc.RootElement.GetProperty("InstallationList");
                foreach (var entry in installations.EnumerateArray())
                {
                    // Epic lists more than the game itself; match the application by its name.
                    if (entry.TryGetProperty("AppName", out var name)
                        && string.Equals(name.GetString(), "Fortnite", StringComparison.OrdinalIgnoreCase)
                        && entry.TryGetProperty("InstallLocation", out var loc)
                        && loc.GetString() is { } dir)
                    {
                        fromEpic.Add(dir);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A missing InstallationList, malformed JSON or an I/O error is logged and swallowed,
            // so the default location is still probed.
            Log.Warn("Could not read Epic manifest: " + ex.Message);
        }

        foreach (var dir in fromEpic)
        {
            yield return dir;
        }

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // Always yielded last, even when the manifest listed installs, so it acts as the final
        // fallback.
        yield return Path.Combine(programFiles, "Epic Games", "Fortnite");
    }
}
