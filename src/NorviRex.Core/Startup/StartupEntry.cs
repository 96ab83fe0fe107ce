using Microsoft.Win32;

namespace NorviRex.Core.Startup;

/// <summary>
/// One program that runs automatically when Windows starts.
/// </summary>
public sealed record StartupEntry(
    /// <summary>Display name shown to the user.</summary>
    string Name,
    /// <summary>The raw command Windows will run.</summary>
    string Command,
    /// <summary>The executable part of the command, if it could be parsed.</summary>
    string? ExecutablePath,
    /// <summary>Where the entry comes from: "Run (current user)", "Startup folder", etc.</summary>
    string Location,
    /// <summary>Publisher from the file's version info, if available.</summary>
    string? Publisher,
    /// <summary>Whether Windows currently allows this entry to run.</summary>
    bool Enabled,
    /// <summary>The registry hive holding the StartupApproved toggle.</summary>
    RegistryHive ApprovedHive,
    /// <summary>The StartupApproved subkey holding this entry's toggle.</summary>
    string? ApprovedKey);
