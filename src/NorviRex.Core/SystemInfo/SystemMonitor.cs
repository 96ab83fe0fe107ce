using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NorviRex.Core.SystemInfo;

public sealed class SystemMonitor
{
    /// <summary>
    /// The previous sample. The first call compares against zero, so it returns the average load
    /// since boot.
    /// </summary>
    private ulong _lastIdle, _lastTotal;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);

    private struct FILETIME
    {
        public uint Low, High;
        public ulong Value => ((ulong)High << 32) | Low;
    }

    /// <summary>CPU load 0-100, derived from two successive GetSystemTimes samples.</summary>
    public double SampleCpu()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user))
            return 0;

        // Kernel time already includes idle time, so busy = total - idle. A total delta of 1000
        // with an idle delta of 250 gives 75%.
        var total = kernel.Value + user.Value;
        var idleDelta = idle.Value - _lastIdle;
        var totalDelta = total - _lastTotal;
        _lastIdle = idle.Value;
        _lastTotal = total;
        // Calls too close together give a zero delta, which reports 0.
        return totalDelta == 0 ? 0 : Math.Clamp(100.0 * (totalDelta - idleDelta) / totalDelta, 0, 100);
    }

    /// <summary>Memory in GB: used, total, and the memory load (percent in use).</summary>
    public (double UsedGb, double TotalGb, double LoadPercent) SampleMemory()
    {
        var (total, avail, load) = SystemProfile.MemoryStatus();
        // 1024³ per GB, so 17179869184 becomes 16.0.
        return ((total - avail) / (1024.0 * 1024 * 1024), total / (1024.0 * 1024 * 1024), load);
    }

    /// <summary>Total process count, enumerated on demand (no background sampling thread).</summary>
    public static int ProcessCount()
    {
        var all = Process.GetProcesses();
        foreach (var p in all)
            p.Dispose();
        return all.Length;
    }
}
