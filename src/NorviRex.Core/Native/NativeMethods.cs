/*
 * Declares P/Invoke signatures, with matching sequential-layout structs, for Win32 memory and
 * power status, process-token privilege adjustment, NtSetSystemInformation, and querying and
 * emptying the Recycle Bin. The structs mirror the native layouts field by field, so their fields
 * must not be reordered, added or retyped. Functions marked SetLastError let callers read the
 * error code with Marshal.GetLastWin32Error right after the call.
 */
using System.Runtime.InteropServices;

namespace NorviRex.Core.Native;

/// <summary>The Win32 calls that the system info, standby-memory purge and Recycle Bin need.</summary>
internal static class NativeMethods
{
    /// <summary>
    /// GlobalMemoryStatusEx requires dwLength to hold the struct size before the call: 64 bytes
    /// here, from two uints (8) plus seven ulongs (56).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    /// <summary>
    /// Windows reports 255 in BatteryLifePercent and -1 in the two life-time fields when the value
    /// is unknown.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>TOKEN_PRIVILEGES with room for the one privilege it is used for.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TOKEN_PRIVILEGES
    {
        /// <summary>
        /// The native struct ends in a variable-length array of LUID and attribute pairs; inlining
        /// one pair gives the correct layout only when PrivilegeCount is 1.
        /// </summary>
        public int PrivilegeCount;
        public LUID Luid;
        public int Attributes;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SHQUERYRBINFO
    {
        /// <summary>
        /// cbSize must be set to the struct's size before SHQueryRecycleBin is called.
        /// </summary>
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    public const uint TOKEN_ADJUST_PRIVILEGES = 0x0020, TOKEN_QUERY = 0x0008;
    public const int SE_PRIVILEGE_ENABLED = 0x0002;
    /// <summary>
    /// These are bit flags and combine with |; all three together give 0x7, which empties the bin
    /// without a prompt, progress window or sound.
    /// </summary>
    public const uint SHERB_NOCONFIRMATION = 0x1, SHERB_NOPROGRESSUI = 0x2, SHERB_NOSOUND = 0x4;

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool OpenProcessToken(nint process, uint desiredAccess, out nint token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool LookupPrivilegeValue(string? systemName, string name, out LUID luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AdjustTokenPrivileges(nint token, [MarshalAs(UnmanagedType.Bool)] bool disableAll,
        ref TOKEN_PRIVILEGES newState, int bufferLength, nint previousState, nint returnLength);

    /// <summary>
    /// Returns an NTSTATUS, where 0 means success, instead of setting a Win32 last error.
    /// </summary>
    [DllImport("ntdll.dll")]
    public static extern int NtSetSystemInformation(int infoClass, ref int info, int length);

    /// <summary>
    /// Both return an HRESULT that is 0 on success; a null rootPath means the Recycle Bins of all
    /// drives.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHQueryRecycleBin(string? rootPath, ref SHQUERYRBINFO info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHEmptyRecycleBin(nint hwnd, string? rootPath, uint flags);
}
