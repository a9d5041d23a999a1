/*
 * Lists DXGI adapters by creating an IDXGIFactory1 from dxgi.dll and calling EnumAdapters1 and
 * each adapter's GetDesc1 through function pointers read straight from the COM vtables. Each
 * native descriptor is copied into an AdapterInfo record. Its computed properties sort the device
 * into NPU, iGPU, dGPU or software and format its memory size. The factory is released only after
 * every adapter from it has been released. Any exception ends the enumeration and returns the
 * adapters collected so far.
 */
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace QUALARA.HybridSearch.Services.Embedding;

/// <summary>
/// DXGI adapter enumeration via IDXGIFactory1::EnumAdapters1 and
/// IDXGIAdapter1::GetDesc1.
/// </summary>
internal static class DxgiAdapterEnumerator
{
    private static readonly Guid IID_IDXGIFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");

    /// <summary>
    /// Layout mirrors the native descriptor field by field: a 128-WCHAR inline name, four IDs,
    /// three SIZE_T sizes mapped to nuint so their width follows the process, the 8-byte LUID and
    /// the flag word. Reordering fields would shift every read after them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_ADAPTER_DESC1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public long AdapterLuid;
        public uint Flags;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumAdapters1Delegate(IntPtr factory, uint index, out IntPtr adapter);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDesc1Delegate(IntPtr adapter, out DXGI_ADAPTER_DESC1 desc);

    public class AdapterInfo
    {
        public int Index { get; init; }
        public string Description { get; init; }
        public uint VendorId { get; init; }
        public uint DeviceId { get; init; }
        public ulong DedicatedVideoMemory { get; init; }
        public ulong SharedSystemMemory { get; init; }
        public bool IsSoftware { get; init; }

        public string Vendor => VendorId switch
        {
            0x1002 => "AMD",
            0x10DE => "NVIDIA",
            0x8086 => "Intel",
            0x1414 => "Microsoft",
            0x5143 => "Qualcomm",
            0x14E4 => "Broadcom",
            _ => $"0x{VendorId:X4}"
        };

        public string DeviceType
        {
            get
            {
                if (IsSoftware) return "CPU/Software";
                var desc = (Description ?? "").ToLowerInvariant();

                // NPU / VPU must be checked FIRST — some hybrid vendors
                // (Intel, AMD) register the NPU as its own adapter
                if (desc.Contains("xdna") || desc.Contains("npu") ||
                    desc.Contains("ai accelerator") || desc.Contains("ai boost") ||
                    desc.Contains("hexagon") || desc.Contains("vpu") ||
                    desc.Contains("compute accelerator"))
                    return "NPU";

                // AMD: Radeon 680M / 780M / 880M / 890M / VEGA are all iGPU.
                // Radeon RX 5600M, RX 6700M, RX 7600M, etc are dGPU — caught
                // separately by the >=4 GB dedicated check below.
                if (VendorId == 0x1002 && desc.Contains("radeon"))
                {
                    // Worked cases: "amd radeon 780m" has no "rx " and matches \d+m at a word end,
                    // so it is iGPU. "amd radeon rx 7600m" contains "rx ", skips this branch and
                    // is decided by the memory check below.
                    if (desc.EndsWith("graphics") || desc.Contains("vega") ||
                        (!desc.Contains("rx ") && Regex.IsMatch(desc, @"\d+m\b")))
                    {
                        return "iGPU";
                    }
                }
                // Intel: Iris Xe (all) is iGPU, Arc (Battle Mage / Celestial) is dGPU
                if (VendorId == 0x8086 && (desc.Contains("iris") || desc.Contains("uhd") || desc.Contains("hd graphics")))
                    return "iGPU";

                // The threshold is in decimal bytes, about 3.7 GiB, so an adapter reporting 4 GiB
                // (4,294,967,296) passes. Unmatched adapters below it default to iGPU.
                if (DedicatedVideoMemory > 4_000_000_000) return "dGPU";
                return "iGPU";
            }
        }

        public string MemoryFormatted
        {
            get
            {
                // Falls back to shared memory when no dedicated memory is reported. For example,
                // 8,589,934,592 bytes prints "8.0 GB", and zero for both prints "0 B".
                var bytes = DedicatedVideoMemory > 0 ? DedicatedVideoMemory : (ulong)SharedSystemMemory;
                return bytes switch
                {
                    < 1024UL => $"{bytes} B",
                    < 1024UL * 1024 => $"{bytes / 1024.0:F1} KB",
                    < 1024UL * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
                    _ => $"{bytes / (1024.0 * 1024 * 1024):F1} GB"
                };
            }
        }
    }

    [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1", ExactSpelling = true)]
    private static extern int CreateDXGIFactory1(in Guid riid, out IntPtr factory);

    public static List<AdapterInfo> EnumerateAdapters()
    {
        var result = new List<AdapterInfo>();
        if (!OperatingSystem.IsWindows()) return result;
        try
        {
            var iid = IID_IDXGIFactory1;
            // A nonzero HRESULT or a null pointer means DXGI is unusable here, so an empty list is
            // returned.
            if (CreateDXGIFactory1(in iid, out var factory) != 0 || factory == IntPtr.Zero)
                return result;
            try
            {
                var vtbl = Marshal.ReadIntPtr(factory);
                // Slot 12 is EnumAdapters1, following IDXGIObject's seven methods and
                // IDXGIFactory's five.
                var enumAdapters1 = Marshal.GetDelegateForFunctionPointer<EnumAdapters1Delegate>(Marshal.ReadIntPtr(vtbl, 12 * IntPtr.Size));
                // Enumeration is capped at 16 indices and stops at the first index that fails or
                // yields no adapter.
                for (uint i = 0; i < 16; i++)
                {
                    if (enumAdapters1(factory, i, out var adapter) != 0 || adapter == IntPtr.Zero) break;
                    try
                    {
                        var av = Marshal.ReadIntPtr(adapter);
                        // Slot 10 is GetDesc1, following IDXGIObject's seven methods and
                        // IDXGIAdapter's three.
                        var getDesc = Marshal.GetDelegateForFunctionPointer<GetDesc1Delegate>(Marshal.ReadIntPtr(av, 10 * IntPtr.Size));
                        getDesc(adapter, out var desc);
                        // Flag value 2 is DXGI's software-adapter bit, which drives the
                        // CPU/Software classification.
                        result.Add(new AdapterInfo
                        {
                            Index = (int)i,
                            Description = desc.Description?.TrimEnd('\0') ?? "(unknown)",
                            VendorId = desc.VendorId,
                            DeviceId = desc.DeviceId,
                            DedicatedVideoMemory = (ulong)desc.DedicatedVideoMemory,
                            SharedSystemMemory = (ulong)desc.SharedSystemMemory,
                            IsSoftware = (desc.Flags & 2) != 0
                        });
                    }
                    finally { Marshal.Release(adapter); }
                }
            }
            finally { Marshal.Release(factory); }
        }
        catch { }
        return result;
    }
}
