/*
 * Builds a machine snapshot from the 64-bit HKLM registry view, native memory and power calls, and
 * FortniteLocator. Detect opens one base key, which its local reader and DetectGpu both use, and
 * disposes it in finally after every read. Missing or blank values become placeholder text or zero
 * rather than exceptions.
 */
using Microsoft.Win32;
using NorviRex.Core.Native;

namespace NorviRex.Core.SystemInfo;

/// <summary>
/// Snapshot of the machine: OS, hardware, and the Fortnite install.
/// </summary>
public sealed record SystemProfile(
    string OsName,
    string OsVersion,
    int OsBuild,
    string Cpu,
    int LogicalCores,
    string Gpu,
    double RamGb,
    bool IsLaptop,
    FortniteInstall Fortnite)
{
    /// <summary>True on Windows 11 (build 22000 and later).</summary>
    public bool IsWindows11 => OsBuild >= 22000;

    /// <summary>Detects the current machine.</summary>
    public static SystemProfile Detect()
    {
        // Registry64 makes a 32-bit process read the native hive instead of the WOW64-redirected
        // view.
        var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

        string ReadString(string path, string name, string fallback)
        {
            using var key = hklm.OpenSubKey(path);
            string? value = key?.GetValue(name) as string;
            // Whitespace-only values count as missing, so the fallback is returned.
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        try
        {
            string productKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            // A missing or non-numeric CurrentBuild becomes 0, which later reads as not Windows
            // 11.
            int build = int.TryParse(ReadString(productKey, "CurrentBuild", "0"), out int b) ? b : 0;

            string osName = ReadString(productKey, "ProductName", "Windows");
            // Windows 11 reports a "Windows 10" product name; build 22000+ is 11.
            if (build >= 22000)
            {
                osName = osName.Replace("Windows 10", "Windows 11");
            }

            // DisplayVersion is preferred, then ReleaseId, then an empty string.
            string display = ReadString(productKey, "DisplayVersion", ReadString(productKey, "ReleaseId", ""));

            string cpu = ReadString(
                @"HARDWARE\DESCRIPTION\System\CentralProcessor\0",
                "ProcessorNameString",
                "Unknown CPU");

            string gpu = DetectGpu(hklm);

            // Converts bytes to GiB rounded to one decimal, so 17,179,869,184 bytes gives 16.0; a
            // failed native call gives 0.
            double ramGb = Math.Round(TotalMemoryBytes() / 1024d / 1024d / 1024d, 1);

            // OsVersion reads like "23H2 (Build 22631)", or just "Build 22631" when no display
            // version was found.
            return new SystemProfile(
                OsName: osName,
                OsVersion: string.IsNullOrEmpty(display) ? $"Build {build}" : $"{display} (Build {build})",
                OsBuild: build,
                Cpu: cpu,
                LogicalCores: Environment.ProcessorCount,
                Gpu: gpu,
                RamGb: ramGb,
                IsLaptop: HasBattery(),
                Fortnite: FortniteLocator.Find());
        }
        finally
        {
            hklm.Dispose();
        }
    }

    /// <summary>Total physical memory in bytes.</summary>
    public static ulong TotalMemoryBytes()
    {
        // GlobalMemoryStatusEx requires dwLength to be set to the structure size before the call.
        var status = new NativeMethods.MEMORYSTATUSEX
        {
            dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>(),
        };

        return NativeMethods.GlobalMemoryStatusEx(ref status) ? status.ullTotalPhys : 0;
    }

    /// <summary>Total and available physical memory in bytes, and the memory load, right now.</summary>
    public static (ulong Total, ulong Available, uint LoadPercent) MemoryStatus()
    {
        var status = new NativeMethods.MEMORYSTATUSEX
        {
            dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>(),
        };

        return NativeMethods.GlobalMemoryStatusEx(ref status)
            ? (status.ullTotalPhys, status.ullAvailPhys, status.dwMemoryLoad)
            : (0, 0, 0);
    }

    private static bool HasBattery()
    {
        // A laptop is inferred purely from a reported battery; a failed call means false.
        return NativeMethods.GetSystemPowerStatus(out var status) &&
               status.BatteryFlag != 128 && // no system battery
               status.BatteryFlag != 255;   // unknown
    }

    /// <summary>The primary/discrete GPU, preferring discrete adapters over integrated.</summary>
    private static string DetectGpu(RegistryKey hklm)
    {
        using var video = hklm.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
        if (video is null)
        {
            return "Unknown GPU";
        }

        var names = new List<string>();
        // Only four-digit numeric subkeys such as "0000" are adapter entries; any other subkey is
        // skipped.
        foreach (var sub in video.GetSubKeyNames().Where(n => n.Length == 4 && n.All(char.IsDigit)))
        {
            using var k = video.OpenSubKey(sub);
            // Descriptions containing "Basic" or "Virtual" are excluded, so such adapters are
            // never reported.
            if (k?.GetValue("DriverDesc") is string name &&
                !name.Contains("Basic", StringComparison.OrdinalIgnoreCase) &&
                !name.Contains("Virtual", StringComparison.OrdinalIgnoreCase))
            {
                names.Add(name);
            }
        }

        // For ["Intel(R) UHD Graphics", "NVIDIA GeForce RTX 3060"] the NVIDIA name wins; with no
        // preferred match the first adapter in subkey order is used.
        return names.FirstOrDefault(n =>
                   n.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
                   n.Contains("Radeon RX", StringComparison.OrdinalIgnoreCase) ||
                   n.Contains("Intel(R) Arc", StringComparison.OrdinalIgnoreCase))
               ?? names.FirstOrDefault()
               ?? "Unknown GPU";
    }
}
