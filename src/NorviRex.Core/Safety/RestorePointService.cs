using System.Text.RegularExpressions;
using NorviRex.Core.Logging;
using NorviRex.Core.Util;

namespace NorviRex.Core.Safety;

/// <summary>
/// A System Restore point before anything system-level changes, so MIK is reversible beyond its own
/// per-tweak undo. Windows throttles restore-point creation to once per boot by default; the
/// SystemRestorePointCreationFrequency=0 toggle bypasses that only for this one checkpoint, with the
/// prior value restored immediately in a finally block so global behaviour is left untouched.
/// </summary>
public static class RestorePointService
{
    public static async Task<(bool Ok, string Message)> CreateAsync(string description)
    {
        // Single quotes are doubled because the description goes inside a single-quoted PowerShell
        // string, and PowerShell also treats the curly variants as quote characters. For example,
        // Bob's tweak becomes Bob''s tweak.
        var safe = Regex.Replace(description, "['\u2018\u2019\u201A\u201B]", "$0$0");
        // Errors from Enable-ComputerRestore are swallowed so the checkpoint is still attempted.
        // If the frequency value was absent beforehand ($old is null), the finally block removes
        // it rather than writing it back.
        var result = await ProcessRunner.PowerShellAsync($@"$ErrorActionPreference = 'Stop'
try {{ Enable-ComputerRestore -Drive ""$env:SystemDrive\"" }} catch {{ }}
$key = 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore'
$old = (Get-ItemProperty -Path $key -Name SystemRestorePointCreationFrequency -ErrorAction SilentlyContinue).SystemRestorePointCreationFrequency
Set-ItemProperty -Path $key -Name SystemRestorePointCreationFrequency -Value 0 -Type DWord
try {{
    Checkpoint-Computer -Description '{safe}' -RestorePointType MODIFY_SETTINGS
    Write-Output 'OK'
}} finally {{
    if ($null -eq $old) {{ Remove-ItemProperty -Path $key -Name SystemRestorePointCreationFrequency -ErrorAction SilentlyContinue }}
    else {{ Set-ItemProperty -Path $key -Name SystemRestorePointCreationFrequency -Value $old -Type DWord }}
}}", TimeSpan.FromMinutes(5));

        // With the Stop preference, 'OK' is written only after Checkpoint-Computer returns without
        // throwing, so a zero exit code alone does not count as success.
        if (result.Success && result.StdOut.Contains("OK"))
        {
            Log.Info($"Restore point created: {description}");
            return (true, "Restore point created");
        }
        Log.Warn($"Restore point failed: {result.StdErr}");
        return (false, "Windows couldn't create a restore point. Check that System Protection is available on your system drive.");
    }

    /// <summary>A safety net for newbies — opens Windows' own System Restore UI.</summary>
    public static void OpenSystemRestore() =>
        ProcessRunner.RunAsync("rstrui.exe");
}
