using System.Reflection;
using System.Runtime.InteropServices;

namespace RigelMonitor.Collectors.Native;

/// <summary>
/// NVIDIA's management library, loaded at run time since most machines lack it. Each reading is
/// null when NVML answers with an error (a sensor the board lacks, say).
/// </summary>
public sealed unsafe class Nvml : IDisposable
{
    /// <summary>
    /// NVML enum values, passed as the selector argument.
    /// </summary>
    private const int NVML_SUCCESS = 0;
    private const int NVML_TEMPERATURE_GPU = 0;
    private const int NVML_CLOCK_GRAPHICS = 0, NVML_CLOCK_MEM = 2;

    /// <summary>Whole-GPU and memory-controller busy percentages.</summary>
    public struct Utilization
    {
        public uint Gpu, MemoryController;
    }

    /// <summary>Device memory in bytes.</summary>
    public struct Memory
    {
        public ulong Total, Free, Used;
    }

    private readonly nint _library;

    private Nvml(nint library) => _library = library;

    /// <summary>Loads nvml.dll (the app folder first) and initializes it; null when either fails.</summary>
    public static Nvml? TryLoad()
    {
        // A null search path uses the default search flags.
        if (!NativeLibrary.TryLoad("nvml.dll", Assembly.GetExecutingAssembly(), null, out var library))
            return null;
        var nvml = new Nvml(library);
        if (NativeLibrary.TryGetExport(library, "nvmlInit_v2", out var init)
            && ((delegate* unmanaged<int>)init)() == NVML_SUCCESS)
            return nvml;
        // The library is freed when init fails or is missing. No instance is returned, so
        // nvmlShutdown is never called on an uninitialized library.
        NativeLibrary.Free(library);
        return null;
    }

    public int DeviceCount()
    {
        uint count;
        // A failed call gives 0, so callers iterate over no devices.
        return ((delegate* unmanaged<uint*, int>)Export("nvmlDeviceGetCount_v2"))(&count) == NVML_SUCCESS ? (int)count : 0;
    }

    public nint? Device(int index)
    {
        nint device;
        // The handle is valid only while this instance is initialized.
        return ((delegate* unmanaged<uint, nint*, int>)Export("nvmlDeviceGetHandleByIndex_v2"))((uint)index, &device) == NVML_SUCCESS
            ? device : null;
    }

    public string Name(nint device)
    {
        // A failed call gives an empty name rather than null.
        var name = stackalloc byte[96];
        return ((delegate* unmanaged<nint, byte*, uint, int>)Export("nvmlDeviceGetName"))(device, name, 96) == NVML_SUCCESS
            ? Marshal.PtrToStringUTF8((nint)name) ?? string.Empty : string.Empty;
    }

    public uint? TemperatureC(nint device) => Read(device, "nvmlDeviceGetTemperature", NVML_TEMPERATURE_GPU);

    public uint? PowerMilliwatts(nint device) => Read(device, "nvmlDeviceGetPowerUsage");

    public uint? GraphicsClockMHz(nint device) => Read(device, "nvmlDeviceGetClockInfo", NVML_CLOCK_GRAPHICS);

    public uint? MemoryClockMHz(nint device) => Read(device, "nvmlDeviceGetClockInfo", NVML_CLOCK_MEM);

    public uint? FanPercent(nint device) => Read(device, "nvmlDeviceGetFanSpeed");

    public Utilization? GetUtilization(nint device)
    {
        Utilization value;
        return Invoke("nvmlDeviceGetUtilizationRates", device, &value) == NVML_SUCCESS ? value : null;
    }

    public Memory? GetMemory(nint device)
    {
        Memory value;
        return Invoke("nvmlDeviceGetMemoryInfo", device, &value) == NVML_SUCCESS ? value : null;
    }

    // A uint reading, taken with or without a selector (sensor or clock type) before the out pointer.
    private uint? Read(nint device, string function, int? selector = null)
    {
        uint value;
        var status = selector is int which
            ? ((delegate* unmanaged<nint, int, uint*, int>)Export(function))(device, which, &value)
            : Invoke(function, device, &value);
        return status == NVML_SUCCESS ? value : null;
    }

    private int Invoke(string function, nint device, void* value) =>
        ((delegate* unmanaged<nint, void*, int>)Export(function))(device, value);

    private nint Export(string function) => NativeLibrary.GetExport(_library, function);

    public void Dispose()
    {
        // NVML is shut down before the library is freed. No method may be called after Dispose.
        if (NativeLibrary.TryGetExport(_library, "nvmlShutdown", out var shutdown))
            ((delegate* unmanaged<int>)shutdown)();
        NativeLibrary.Free(_library);
    }
}
