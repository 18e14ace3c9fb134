using RigelMonitor.Collectors.Native;

namespace RigelMonitor.Collectors;

/// <summary>
/// NVML whole-GPU readings, per device. Optional: without the NVIDIA driver every
/// reading is simply absent from the snapshot.
///
/// Unlike the PDH counters this needs no priming — NVML reports the hardware's current
/// value, so a reading from the very first sample is as good as one a second later.
/// </summary>
public sealed class GpuTelemetrySampler : IDisposable
{
    private readonly Nvml? _nvml;

    public GpuTelemetrySampler()
    {
        try
        {
            // Any load failure, not only a missing driver, leaves the sampler unavailable instead
            // of failing construction.
            _nvml = Nvml.TryLoad();
        }
        catch (Exception)
        {
            _nvml = null;
        }
    }

    public bool IsAvailable => _nvml != null;

    public List<GpuTelemetry> Sample()
    {
        List<GpuTelemetry> scalars = [];

        if (_nvml == null)
        {
            return scalars;
        }

        // DeviceCount is re-queried each iteration; devices whose handle cannot be obtained are
        // skipped, so list positions need not match NVML indices.
        for (int i = 0; i < _nvml.DeviceCount(); i++)
        {
            if (_nvml.Device(i) is nint device)
            {
                Nvml.Memory? memory = _nvml.GetMemory(device);
                scalars.Add(new GpuTelemetry(
                    _nvml.Name(device),
                    _nvml.TemperatureC(device),
                    _nvml.PowerMilliwatts(device) is uint mw ? mw / 1000.0 : null,
                    _nvml.GraphicsClockMHz(device),
                    _nvml.MemoryClockMHz(device),
                    _nvml.FanPercent(device),

                    // Whole-GPU busy%.
                    Utilization: _nvml.GetUtilization(device) is { } util ? util.Gpu : null,
                    MemoryUsed: (long?)memory?.Used,
                    MemoryTotal: (long?)memory?.Total));
            }
        }

        return scalars;
    }

    public void Dispose() => _nvml?.Dispose();
}
