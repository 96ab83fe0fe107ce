/*
 * Reports combined GPU 3D-engine utilization from Windows performance counters through pdh.dll.
 * The constructor opens a query, adds one wildcard counter over every 3D engine instance and takes
 * a first collection. Each Sample collects again, asks PDH for the buffer size, reads the
 * per-instance values and sums the valid ones. Dispose closes the query, which also frees its
 * counter.
 */
using System.Runtime.InteropServices;

namespace NorviRex.Core.SystemInfo;

/// <summary>
/// Sums GPU engine 3D utilization across all adapters via PDH.
/// </summary>
public sealed class GpuMonitor : IDisposable
{
    private const uint PDH_FMT_DOUBLE = 0x00000200;
    /// <summary>
    /// PDH returns this when the buffer is too small; Sample expects it as the answer to its size
    /// probe.
    /// </summary>
    private const int PDH_MORE_DATA = unchecked((int)0x800007D2);

    private nint _query;
    private nint _counter;
    private readonly bool _available;

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhOpenQuery(string? dataSource, nint userData, out nint query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhAddEnglishCounter(nint query, string path, nint userData, out nint counter);
    [DllImport("pdh.dll")] private static extern int PdhCollectQueryData(nint query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhGetFormattedCounterArray(nint counter, uint format, ref uint bufferSize,
        out uint itemCount, nint itemBuffer);
    [DllImport("pdh.dll")] private static extern int PdhCloseQuery(nint query);

    public GpuMonitor()
    {
        try
        {
            // The && short-circuits, so the counter is added only if the query opened; if either
            // call fails, Sample returns null.
            _available = PdhOpenQuery(null, 0, out _query) == 0
                && PdhAddEnglishCounter(_query, @"\GPU Engine(*engtype_3D)\Utilization Percentage", 0, out _counter) == 0;
            // Utilization is a rate counter and needs two collections, so this first one lets the
            // first Sample produce a value.
            if (_available) PdhCollectQueryData(_query);
        }
        catch (DllNotFoundException) { _available = false; }
    }

    /// <summary>Current utilization 0-100, or null if the counter is unavailable.</summary>
    public double? Sample()
    {
        if (!_available || PdhCollectQueryData(_query) != 0)
            return null;

        uint bufferSize = 0, itemCount = 0;
        // Passing a null buffer with size 0 only asks PDH how many bytes the item array needs.
        var rc = PdhGetFormattedCounterArray(_counter, PDH_FMT_DOUBLE, ref bufferSize, out itemCount, 0);
        // Any other result, or a size of zero (no matching engine instances), reports 0 rather
        // than null.
        if (rc != PDH_MORE_DATA || bufferSize == 0)
            return 0;

        var buffer = Marshal.AllocHGlobal((int)bufferSize);
        try
        {
            rc = PdhGetFormattedCounterArray(_counter, PDH_FMT_DOUBLE, ref bufferSize, out itemCount, buffer);
            if (rc != 0)
                return null;

            double sum = 0;
            for (uint i = 0; i < itemCount; i++)
            {
                // In a 64-bit process each item is 24 bytes: the name pointer, the status at +8
                // and the double at +16.
                var offset = (int)i * 24;
                var status = Marshal.ReadInt32(buffer, offset + 8);
                // Statuses 0 and 1 mean valid or new data; items with any other status are
                // skipped.
                if (status is 0 or 1)
                    sum += BitConverter.Int64BitsToDouble(Marshal.ReadInt64(buffer, offset + 16));
            }
            // Engines on several adapters can add past 100, e.g. 60 + 55 = 115, which clamps to
            // 100.
            return Math.Clamp(sum, 0, 100);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public void Dispose()
    {
        if (_query != 0) PdhCloseQuery(_query);
        // Zeroing the handle makes a second Dispose do nothing.
        _query = 0;
    }
}
