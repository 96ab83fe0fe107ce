using System.Diagnostics;
using System.Windows.Threading;
using NorviRex.Core.SystemInfo;

namespace NorviRex.App.Services;

/// <summary>
/// Drives the live CPU / RAM / GPU sparklines, one sample per second. The first
/// CPU reading is taken at <see cref="Start"/> so the first tick has an interval
/// to measure against rather than reporting noise.
/// </summary>
public sealed class MonitorService : IDisposable
{
    public const int Capacity = 60;

    private readonly SystemMonitor _system = new();
    private readonly GpuMonitor _gpu = new();
    private readonly List<double> _cpu = new();
    private readonly List<double> _gpuSeries = new();
    private readonly List<double> _ram = new();
    private readonly DispatcherTimer _timer =
        new(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };

    private int _tick;
    private bool _busy;
    public bool GpuAvailable { get; private set; } = true;

    public event Action? Sampled;

    public IReadOnlyList<double> Cpu => _cpu;
    public IReadOnlyList<double> Gpu => _gpuSeries;
    public IReadOnlyList<double> Ram => _ram;

    public double RamUsedGb { get; private set; }
    public double RamTotalGb { get; private set; }
    public int ProcessCount { get; private set; }
    public bool FortniteRunning { get; private set; }

    public MonitorService()
    {
        _timer.Tick += async (_, _) => await TickAsync();
    }

    public void Start()
    {
        if (_timer.IsEnabled) return;
        _system.SampleCpu();
        _timer.Start();
    }

    private async Task TickAsync()
    {
        // The GPU read spawns nvidia-smi; never overlap a sample still in flight.
        if (_busy) return;
        _busy = true;

        try
        {
            const int processEvery = 5;
            bool countProcesses = ++_tick % processEvery == 1;

            var sample = await Task.Run(() =>
            {
                double cpu = _system.SampleCpu();
                double? gpu = _gpu.Sample();
                var (used, total, percent) = _system.SampleMemory();
                double available = total - used, fraction = percent / 100;

                // GetProcesses is the one expensive call here, so it runs only on the
                // first tick and every fifth after.
                int? processCount = null;
                bool? fortniteRunning = null;

                if (countProcesses)
                {
                    Process[] all = Process.GetProcesses();
                    processCount = all.Length;
                    fortniteRunning = all.Any(p =>
                        p.ProcessName.Equals(FortniteLocator.ProcessName, StringComparison.OrdinalIgnoreCase));
                    foreach (var p in all) p.Dispose();
                }

                return (cpu, gpu, total, available, fraction, processCount, fortniteRunning);
            });

            Push(_cpu, sample.cpu);
            Push(_gpuSeries, sample.gpu ?? 0);
            Push(_ram, sample.fraction * 100);

            RamTotalGb = sample.total;
            RamUsedGb = sample.total - sample.available;
            GpuAvailable = sample.gpu.HasValue;

            if (sample.processCount is int p) ProcessCount = p;
            if (sample.fortniteRunning is bool f) FortniteRunning = f;

            Sampled?.Invoke();
        }
        catch
        {
            /* a failed sample is normal; the next tick retries */
        }
        finally
        {
            _busy = false;
        }
    }

    private static void Push(List<double> series, double value)
    {
        series.Add(value);
        if (series.Count > Capacity) series.RemoveAt(0);
    }

    public void Dispose()
    {
        _timer.Stop();
        _gpu.Dispose();
    }
}
