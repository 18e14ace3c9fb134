using System.Runtime.InteropServices;
using RigelMonitor.Core.Gpu;

namespace RigelMonitor.Collectors.Native;

/// <summary>
/// The display adapters through DXGI. The COM vtables are called through function pointers,
/// since built-in COM interop exists only on Windows.
/// </summary>
public static unsafe class Dxgi
{
    private static readonly Guid IID_IDXGIFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");

    // Vtable slots: IUnknown::Release, IDXGIFactory1::EnumAdapters1, IDXGIAdapter1::GetDesc1.
    private const int Release = 2, EnumAdapters1 = 12, GetDesc1 = 10;

    [StructLayout(LayoutKind.Sequential)]
    private struct DXGI_ADAPTER_DESC1
    {
        public fixed char Description[128];
        public uint VendorId, DeviceId, SubSysId, Revision;
        public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        public uint LuidLowPart;
        public int LuidHighPart;
        public uint Flags;
    }

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(in Guid riid, out nint factory);

    /// <summary>Every adapter the factory lists, up to the first that fails; none without a factory.</summary>
    public static List<GpuAdapter> EnumerateAdapters()
    {
        List<GpuAdapter> adapters = [];
        if (CreateDXGIFactory1(IID_IDXGIFactory1, out var factory) < 0)
            return adapters;
        try
        {
            var enumAdapters = (delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Slot(factory, EnumAdapters1);
            nint adapter;
            // EnumAdapters1 ends the list with DXGI_ERROR_NOT_FOUND, a failure HRESULT like any other.
            for (uint i = 0; enumAdapters(factory, i, &adapter) >= 0; i++)
            {
                DXGI_ADAPTER_DESC1 desc;
                var hr = ((delegate* unmanaged[Stdcall]<nint, DXGI_ADAPTER_DESC1*, int>)Slot(adapter, GetDesc1))(adapter, &desc);
                ReleaseObject(adapter);
                if (hr < 0)
                    break;
                adapters.Add(new GpuAdapter((long)desc.LuidHighPart << 32 | desc.LuidLowPart,
                    new string(desc.Description), (long)desc.DedicatedVideoMemory));
            }
        }
        finally
        {
            ReleaseObject(factory);
        }
        return adapters;
    }

    private static nint Slot(nint obj, int slot) => (*(nint**)obj)[slot];

    private static void ReleaseObject(nint obj) =>
        ((delegate* unmanaged[Stdcall]<nint, uint>)Slot(obj, Release))(obj);
}
