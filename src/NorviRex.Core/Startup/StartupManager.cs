using System.Runtime.InteropServices;
using Microsoft.Win32;
using NorviRex.Core.Logging;

namespace NorviRex.Core.Startup;

/// <summary>
/// Startup entries: what runs at login and who publishes it, read from all four sources Task Manager
/// reads (HKCU/HKLM Run keys and the per-user/per-machine Startup folders), plus the Task Manager
/// enable/disable switch. Disabling writes the StartupApproved value that Task Manager itself reads
/// — no entry is ever deleted, so re-enabling restores exactly what was there.
/// </summary>
public static class StartupManager
{
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";

    private sealed record Source(
        RegistryHive Hive, string? RunKey, string? Folder, string ApprovedSubKey, string Label);

    /// <summary>
    /// Both 64-bit Run keys use the "Run" approved subkey and are told apart by hive. The
    /// WOW6432Node key uses "Run32", and each Startup folder uses "StartupFolder" in its own hive.
    /// </summary>
    private static IEnumerable<Source> Sources() => new[]
    {
        new Source(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", null, "Run", "Registry (current user)"),
        new Source(RegistryHive.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run", null, "Run", "Registry (all users)"),
        new Source(RegistryHive.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", null, "Run32", "Registry (all users, 32-bit)"),
        new Source(RegistryHive.CurrentUser, null, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "StartupFolder", "Startup folder (current user)"),
        new Source(RegistryHive.LocalMachine, null, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "StartupFolder", "Startup folder (all users)"),
    };

    public static IReadOnlyList<StartupEntry> List()
    {
        var entries = new List<StartupEntry>();
        foreach (var src in Sources())
        {
            try
            {
                // The 64-bit view is forced so HKLM Run is not redirected to WOW6432Node in a
                // 32-bit process. That is why the 32-bit key is listed as its own source.
                using var root = RegistryKey.OpenBaseKey(src.Hive, RegistryView.Registry64);
                var approvedPath = Approved + "\\" + src.ApprovedSubKey;
                using var approvedKey = root.OpenSubKey(approvedPath);

                foreach (var (name, command) in src.RunKey is not null
                             ? ReadRunKey(root, src.RunKey)
                             : ReadFolder(src.Folder!))
                {
                    // Task Manager convention: first byte of the StartupApproved value —
                    // 02 = enabled, 03 = disabled, missing = enabled.
                    var data = approvedKey?.GetValue(name) as byte[];
                    // Only bit 0 is tested, so 0x02 is enabled and 0x03 is disabled. Any odd first
                    // byte counts as disabled, and a null or empty value counts as enabled.
                    bool enabled = data is null || data.Length == 0 || (data[0] & 0x01) == 0;

                    var exe = ResolveExecutable(command);
                    entries.Add(new StartupEntry(
                        name, command, exe, src.Label, PublisherOf(exe), enabled,
                        src.Hive, approvedPath));
                }
            }
            catch (Exception ex)
            {
                // An unreadable source (access denied on the WOW6432 view, etc.) skips that source only.
                Log.Warn($"Startup source {src.Label} unreadable: {ex.Message}");
            }
        }
        // Entries with the same name from different sources are kept as separate rows, and their
        // relative order is not defined.
        return entries.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static void SetEnabled(StartupEntry entry, bool enabled)
    {
        using var root = RegistryKey.OpenBaseKey(entry.ApprovedHive, RegistryView.Registry64);
        // CreateSubKey is used because the approved subkey may not exist yet. There is no catch
        // here, so registry access failures reach the caller.
        using var key = root.CreateSubKey(entry.ApprovedKey)!;
        var data = new byte[12]; // 12 bytes is the shape Task Manager writes; byte 0 is the state flag.
        data[0] = enabled ? (byte)0x02 : (byte)0x03;
        // When enabling, bytes 1-11 stay zero.
        if (!enabled)
        {
            // Bytes 4-11: the little-endian FILETIME bytes Task Manager records when disabling.
            BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
        }
        // The value name matches the Run value name or the startup file name, the same key List()
        // reads back.
        key.SetValue(entry.Name, data, RegistryValueKind.Binary);
        Log.Info($"Startup entry '{entry.Name}' {(enabled ? "enabled" : "disabled")}");
    }

    private static IEnumerable<(string Name, string Command)> ReadRunKey(RegistryKey root, string path)
    {
        using var key = root.OpenSubKey(path);
        if (key is null) yield break;
        // The unnamed default value is skipped, and a non-string value is stored as its ToString()
        // text.
        foreach (var name in key.GetValueNames().Where(n => !string.IsNullOrEmpty(n)))
            yield return (name, key.GetValue(name)?.ToString() ?? "");
    }

    private static IEnumerable<(string Name, string Command)> ReadFolder(string folder)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) yield break;
        // The entry name is the file name with its extension, for example app.lnk.
        foreach (var file in Directory.EnumerateFiles(folder).Where(f =>
                     !f.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase)))
            yield return (Path.GetFileName(file), file);
    }

    private static string PublisherOf(string? exe)
    {
        try
        {
            if (exe is not null && File.Exists(exe))
            {
                var company = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).CompanyName?.Trim();
                if (!string.IsNullOrEmpty(company)) return company;
            }
        }
        catch { /* no version info — e.g. most Squirrel apps */ }
        return "Unknown publisher";
    }

    /// <summary>
    /// The real executable behind a command line: handles quoted paths and arguments, expands
    /// environment variables, and resolves .lnk startup-folder shortcuts via the WScript.Shell
    /// COM automation object (shell32 itself doesn't expose shortcut targets).
    /// </summary>
    private static string? ResolveExecutable(string command)
    {
        var path = ExtractExecutable(command);
        if (path is null) return null;
        if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            path = ResolveShortcut(path) ?? path;
        path = ResolveSquirrelApp(path, command) ?? path;
        // Null means nothing resolved to an existing file, and PublisherOf then reports "Unknown
        // publisher".
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Squirrel installers (Discord, Teams classic, Slack, GitHub Desktop…) register the launcher as
    /// "Update.exe --processStart &lt;App&gt;.exe", which resolves to Update.exe in the profile root.
    /// The publisher stamp lives on the real binary, which only exists under
    /// %LOCALAPPDATA%\&lt;app&gt;\app-x.y.z\&lt;App&gt;.exe — pick the newest version folder that has it.
    /// Returns null when the command isn't a Squirrel launcher (then Update.exe is used as-is).
    /// </summary>
    private static string? ResolveSquirrelApp(string path, string command)
    {
        int marker = command.IndexOf("--processStart", StringComparison.OrdinalIgnoreCase);
        if (marker < 0 || !Path.GetFileName(path).Equals("Update.exe", StringComparison.OrdinalIgnoreCase))
            return null;

        // The token right after the flag; "--processStartAndWait" is the same launcher.
        var rest = command[(marker + "--processStart".Length)..];
        // For example, "--processStartAndWait Slack.exe" leaves " Slack.exe", which becomes the
        // exe name Slack.exe.
        if (rest.StartsWith("AndWait", StringComparison.OrdinalIgnoreCase)) rest = rest["AndWait".Length..];
        var exeName = rest.Trim()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim('"');
        var dir = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(exeName) || dir is null || !Directory.Exists(dir)) return null;

        // Folders are compared as versions, so app-1.0.10 ranks above app-1.0.9. Suffixes that do
        // not parse count as 0.0 and sort last.
        return Directory.EnumerateDirectories(dir, "app-*")
            .OrderByDescending(d => Version.TryParse(Path.GetFileName(d)[4..], out var v) ? v : new Version(0, 0))
            .Select(d => Path.Combine(d, exeName))
            .FirstOrDefault(File.Exists);
    }

    private static string? ResolveShortcut(string lnk)
    {
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null) return null;
            dynamic shell = Activator.CreateInstance(type)!;
            try
            {
                string target = shell.CreateShortcut(lnk).TargetPath;
                // A shortcut target may itself contain environment variables, so it is expanded
                // before the File.Exists check.
                return string.IsNullOrWhiteSpace(target) ? null : Environment.ExpandEnvironmentVariables(target);
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }
        catch { return null; }
    }

    /// <summary>
    /// The executable out of a startup command, nothing else. Handles the real shapes: a quoted
    /// path first ("app.exe" --arg…), the common unquoted-args-with-spaces case
    /// (C:\Program Files\x\a.exe --minimized → up through the .exe), and a bare path such as a .lnk
    /// (passed through whole for the COM-shortcut step above). No .exe in the line → the whole line.
    /// </summary>
    private static string? ExtractExecutable(string command)
    {
        // Variables are expanded before parsing, so %ProgramFiles%\x\a.exe is matched as a full
        // path.
        command = Environment.ExpandEnvironmentVariables(command.Trim());
        if (command.StartsWith('"'))
        {
            int end = command.IndexOf('"', 1);
            // An unclosed quote (IndexOf returns -1) or an empty pair "" yields null.
            return end > 1 ? command[1..end] : null;
        }
        int ext = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        // Only the first ".exe" is used. For example, C:\Program Files\x\a.exe --minimized is cut
        // just after a.exe, and a match at index 0 returns the whole line.
        return ext > 0 ? command[..(ext + 4)] : command;
    }
}
