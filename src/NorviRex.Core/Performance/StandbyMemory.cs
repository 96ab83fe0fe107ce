/*
 * Asks the kernel to discard the standby page list. Purge first enables
 * SeProfileSingleProcessPrivilege on the process token through EnablePrivilege, then sends the
 * purge command through NtSetSystemInformation. A missing privilege, a nonzero status, or a
 * missing DLL or entry point is logged and returned as false; any other exception propagates to
 * the caller.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NorviRex.Core.Logging;
using NorviRex.Core.Native;

namespace NorviRex.Core.Performance;

/// <summary>Empties the standby list: cached memory that Windows keeps but the game could use.</summary>
public static class StandbyMemory
{
    private const int SystemMemoryListInformation = 80;
    private const int MemoryPurgeStandbyList = 4;

    /// <summary>True when Windows purged the list; needs administrator rights.</summary>
    public static bool Purge()
    {
        try
        {
            if (!EnablePrivilege("SeProfileSingleProcessPrivilege"))
            {
                Log.Warn("Standby purge: privilege not granted");
                return false;
            }
            // The command is passed by reference as a four-byte int. A nonzero NTSTATUS is logged
            // as eight hex digits and gives false.
            int command = MemoryPurgeStandbyList;
            int status = NativeMethods.NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int));
            if (status != 0)
            {
                Log.Warn($"Standby purge refused: 0x{status:X8}");
                return false;
            }
            Log.Info("Standby memory purged");
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            Log.Error("Standby purge unavailable", ex);
            return false;
        }
    }

    private static bool EnablePrivilege(string name)
    {
        // Disposing the Process does not close the token opened from its handle, so the finally
        // block closes the token separately.
        using var self = Process.GetCurrentProcess();
        if (!NativeMethods.OpenProcessToken(self.Handle, NativeMethods.TOKEN_ADJUST_PRIVILEGES | NativeMethods.TOKEN_QUERY, out nint token))
        {
            return false;
        }
        try
        {
            if (!NativeMethods.LookupPrivilegeValue(null, name, out var luid))
            {
                return false;
            }
            // Enables one privilege. A buffer length of 0 and null pointers mean the previous
            // token state is not returned.
            var privileges = new NativeMethods.TOKEN_PRIVILEGES
            {
                PrivilegeCount = 1,
                Luid = luid,
                Attributes = NativeMethods.SE_PRIVILEGE_ENABLED,
            };
            // AdjustTokenPrivileges succeeds even when the privilege isn't held; the last error tells.
            return NativeMethods.AdjustTokenPrivileges(token, false, ref privileges, 0, 0, 0)
                && Marshal.GetLastWin32Error() == 0;
        }
        finally
        {
            NativeMethods.CloseHandle(token);
        }
    }
}
