using System.Runtime.InteropServices;


namespace QUALARA.HybridSearch.Services.Embedding;

/// <summary>
/// Enumerates display adapters via DXCore (dxcore.dll) using IDXCoreAdapterFactory.
/// 
/// This enumeration path surfaces:
///   - NPUs (AMD XDNA, Intel NPU, Qualcomm Hexagon/AI Engine)
///   - Compute accelerators (registered as HW_TYPE_COMPUTE)
///   - Exact PCI VendorID / DeviceID pairs
///   - LUID (stable cross-session identifier)
///   - Dedicated / shared VRAM
///   - Driver description strings
///
/// Unlike IDXGIFactory1::EnumAdapters1, DXCore includes non-display-path
/// accelerators.
///
/// This module is self-contained: no external NuGet packages, no VisualStudio
/// dependency, no import libs required. It uses raw P/Invoke + V-Table walking.
/// </summary>
internal static class DxCoreAdapterEnumerator
{
    #region GUIDs

    // Attribute GUIDs used for CreateAdapterList filtering. Values sourced
    // from dxcore.h / dxcore_interface.h.

    /// <summary>Adapters exposed through the D3D12 graphics stack.</summary>
    private static readonly Guid DXCORE_ADAPTER_ATTRIBUTE_D3D12_GRAPHICS =
        new("0c9ece4d-2f6e-4f01-8c96-e89e331b47b1");

    /// <summary>Adapters with D3D12 compute queue support (regardless of graphics).</summary>
    private static readonly Guid DXCORE_ADAPTER_ATTRIBUTE_D3D12_CORE_COMPUTE =
        new("248e2800-a793-4724-abaa-23a6de1be090");

    /// <summary>Adapters that support the GenericML ML DDI (MTL+ AI accelerators).</summary>
    private static readonly Guid DXCORE_ADAPTER_ATTRIBUTE_D3D12_GENERIC_ML =
        new("b71b0d41-1088-422f-a27c-0250b7d3a988");

    /// <summary>Hardware-type attribute: NPU (exposed as D3D12 COMPUTE by vendors).</summary>
    private static readonly Guid DXCORE_HARDWARE_TYPE_ATTRIBUTE_NPU =
        new("d46140c4-add7-451b-9e56-06fe8c3b58ed");

    /// <summary>Hardware-type attribute: GPU (including discrete + integrated).</summary>
    private static readonly Guid DXCORE_HARDWARE_TYPE_ATTRIBUTE_GPU =
        new("b69eb219-3ded-4464-979f-a00bd4687006");

    /// <summary>Hardware-type attribute: generic compute accelerator (FPGA, DSP, AI card).</summary>
    private static readonly Guid DXCORE_HARDWARE_TYPE_ATTRIBUTE_COMPUTE_ACCELERATOR =
        new("e0b195da-58ef-4a22-90f1-1f28169cab8d");

    /// <summary>Hardware-type attribute: media accelerator (video codec engine).</summary>
    private static readonly Guid DXCORE_HARDWARE_TYPE_ATTRIBUTE_MEDIA_ACCELERATOR =
        new("66bdb96a-050b-44c7-a4fd-d144ce0ab443");

    /// <summary>IUnknown IID — the enumeration target interface we walk manually.</summary>
    private static readonly Guid IID_IUnknown =
        new("00000000-0000-0000-c000-000000000046");

    #endregion

    #region Property IDs

    // DXCoreAdapterProperty values as declared in dxcore.h.
    private const uint Prop_InstanceLuid          = 0;   // uint64
    private const uint Prop_DriverVersion         = 1;   // LARGE_INTEGER
    private const uint Prop_DriverDescription     = 2;   // PCSTR
    private const uint Prop_HardwareID            = 3;   // DXCoreHardwareID { vendorID, deviceID, subSysID, revision }
    private const uint Prop_DedicatedAdapterMemory = 7;  // SIZE_T (bytes)
    private const uint Prop_DedicatedSystemMemory  = 8;  // SIZE_T (bytes)
    private const uint Prop_SharedSystemMemory     = 9;  // SIZE_T (bytes)
    private const uint Prop_IsHardware             = 11;  // BOOL
    private const uint Prop_IsIntegrated           = 12;  // BOOL
    private const uint Prop_IsDetachable           = 13;  // BOOL

    #endregion

    #region Public API

    /// <summary>
    /// Holds only values copied out of adapter properties, with no COM pointer, so it outlives the
    /// enumeration.
    /// </summary>
    public class DxCoreAdapterInfo
    {
        public string Description { get; init; }
        public uint VendorId { get; init; }
        public uint DeviceId { get; init; }
        public ulong InstanceLuid { get; init; }
        public bool IsHardware { get; init; }
        public bool IsIntegrated { get; init; }
        public bool IsDetachable { get; init; }
        public ulong DedicatedAdapterMemory { get; init; }
        public ulong DedicatedSystemMemory { get; init; }
        public ulong SharedSystemMemory { get; init; }
        /// <summary>
        /// Filled with the labels passed to EnumerateWithFilter. DeviceType tests these same
        /// strings, so a renamed label must change in both places.
        /// </summary>
        public List<string> MatchedAttributes { get; } = new();

        /// <summary>Human-readable vendor name or hex code.</summary>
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

        /// <summary>
        /// Categorizes the adapter into NPU / GPU / accelerator / Other.
        /// Uses attribute matches + driver description + vendor IDs.
        /// </summary>
        public string DeviceType
        {
            get
            {
                // Checks run in order: software flag, description keywords, hardware-type labels,
                // compute-only labels, then vendor. An NPU description wins even when HW_GPU also
                // matched.
                if (!IsHardware) return "Software";
                // A null description is treated as empty. "(unknown)" from a failed read matches
                // none of the keywords.
                var desc = (Description ?? "").ToLowerInvariant();
                if (desc.Contains("npu") || desc.Contains("xdna")
                    || desc.Contains("ai accelerator") || desc.Contains("ai boost")
                    || desc.Contains("hexagon") || desc.Contains("compute accelerator")) return "NPU";
                // Registered as NPU via attribute even when description doesn't say so
                if (MatchedAttributes.Contains("HW_NPU")) return "NPU";
                if (MatchedAttributes.Contains("HW_COMPUTE_ACCEL")) return "Compute Accelerator";
                if (MatchedAttributes.Contains("HW_MEDIA_ACCEL")) return "Media Accelerator";
                // Adapters matched only through CORE_COMPUTE / GENERIC_ML (no graphics
                // attribute) are compute-only MCDM devices.
                if (!(MatchedAttributes.Contains("GRAPHICS") ||
                      MatchedAttributes.Contains("HW_GPU")))
                {
                    // Reached only when neither GRAPHICS nor HW_GPU matched.
                    if (MatchedAttributes.Contains("CORE_COMPUTE") ||
                        MatchedAttributes.Contains("GENERIC_ML")) return "NPU/MCDM";
                }
                // NVIDIA GPUs (GeForce, RTX, Quadro, NVS, Tesla)
                if (VendorId == 0x10DE) return "NVIDIA GPU";
                // AMD Radeon
                if (VendorId == 0x1002 && desc.Contains("radeon")) return "AMD GPU";
                // Intel (Arc / Xe discrete, Iris Xe integrated, HD Graphics integrated)
                if (VendorId == 0x8086 && (desc.Contains("iris") || desc.Contains("uhd") || desc.Contains("hd graphics") || desc.Contains("arc"))) return "Intel GPU";
                return "Other";
            }
        }

        /// <summary>Best-effort memory reading in human-readable form.</summary>
        public string MemoryFormatted
        {
            get
            {
                // Takes the first non-zero of dedicated, dedicated system and shared memory, and
                // the suffix follows the same order. E.g. 8589934592 dedicated → "8.0 GB
                // dedicated"; 0 dedicated with 17179869184 shared → "16.0 GB shared RAM".
                var raw = DedicatedAdapterMemory > 0 ? DedicatedAdapterMemory :
                          DedicatedSystemMemory > 0 ? DedicatedSystemMemory :
                          SharedSystemMemory;
                if (raw == 0) return "-";
                string suffix = DedicatedAdapterMemory > 0 ? " dedicated" :
                                DedicatedSystemMemory > 0 ? " sys" : " shared RAM";
                // Binary units: 1536 → "1.5 KB", 1048576 → "1.0 MB".
                return raw switch
                {
                    < 1024UL => $"{raw} B",
                    < 1024UL * 1024 => $"{raw / 1024.0:F1} KB",
                    < 1024UL * 1024 * 1024 => $"{raw / (1024.0 * 1024):F1} MB",
                    _ => $"{raw / (1024.0 * 1024 * 1024):F1} GB"
                } + suffix;
            }
        }
    }

    /// <summary>
    /// Enumerates all DXCore-visible adapters. Returns a deduplicated list
    /// (by instance LUID) because an adapter may appear under multiple
    /// attribute filters (e.g. both GPU and NPU if the driver reports both).
    /// </summary>
    public class EnumerationResult
    {
        /// <summary>
        /// One entry per distinct instance LUID, in no defined order.
        /// </summary>
        public List<DxCoreAdapterInfo> Adapters { get; } = new();
        public List<string> Diagnostics { get; } = new();
    }

    public static EnumerationResult EnumerateAdapters()
    {
        var result = new EnumerationResult();
        var byLuid = new Dictionary<ulong, DxCoreAdapterInfo>();

        // Returns an empty adapter list with one diagnostic, without touching dxcore.dll.
        if (!OperatingSystem.IsWindows())
        {
            result.Diagnostics.Add("Not running on Windows - DXCore unavailable.");
            return result;
        }

        // Declared outside the try so the finally can release whatever was obtained.
        IDXCoreAdapterFactory? factory = null;
        try
        {
            // DXCoreCreateAdapterFactory is called with the IID of
            // IDXCoreAdapterFactory; the output is marshalled directly as the
            // COM interface.
            var iid = typeof(IDXCoreAdapterFactory).GUID;
            int hr;
            try
            {
                // A DllImport binds on its first call, so a missing DLL or entry point only shows
                // up here. Each case is caught separately to give its own diagnostic.
                hr = DXCoreCreateAdapterFactory(ref iid, out factory);
            }
            catch (DllNotFoundException)
            {
                result.Diagnostics.Add("dxcore.dll not found - older Windows or stripped image.");
                return result;
            }
            catch (EntryPointNotFoundException)
            {
                result.Diagnostics.Add("DXCoreCreateAdapterFactory entry point missing in dxcore.dll.");
                return result;
            }
            catch (Exception ef)
            {
                result.Diagnostics.Add($"DXCoreCreateAdapterFactory threw: {ef.GetType().Name}: {ef.Message}");
                return result;
            }

            // Only S_OK (0) counts as success. Any other HRESULT, including a positive success
            // code, ends the enumeration.
            if (hr != 0 || factory == null)
            {
                result.Diagnostics.Add($"DXCoreCreateAdapterFactory returned HR=0x{hr:X8}, factory={(factory == null ? "null" : "ok")}.");
                return result;
            }
            result.Diagnostics.Add("DXCoreCreateAdapterFactory succeeded.");

            // Enumerate with each of the attribute filters. Each enumeration
            // pass collects adapters matching the filter; we merge into a
            // deduped dictionary keyed on InstanceLuid.
            EnumerateWithFilter(factory, DXCORE_HARDWARE_TYPE_ATTRIBUTE_NPU,                "HW_NPU",           byLuid, result.Diagnostics);
            EnumerateWithFilter(factory, DXCORE_HARDWARE_TYPE_ATTRIBUTE_COMPUTE_ACCELERATOR, "HW_COMPUTE_ACCEL", byLuid, result.Diagnostics);
            EnumerateWithFilter(factory, DXCORE_HARDWARE_TYPE_ATTRIBUTE_GPU,                "HW_GPU",           byLuid, result.Diagnostics);
            EnumerateWithFilter(factory, DXCORE_HARDWARE_TYPE_ATTRIBUTE_MEDIA_ACCELERATOR,  "HW_MEDIA_ACCEL",   byLuid, result.Diagnostics);
            EnumerateWithFilter(factory, DXCORE_ADAPTER_ATTRIBUTE_D3D12_CORE_COMPUTE,       "CORE_COMPUTE",     byLuid, result.Diagnostics);
            EnumerateWithFilter(factory, DXCORE_ADAPTER_ATTRIBUTE_D3D12_GENERIC_ML,         "GENERIC_ML",       byLuid, result.Diagnostics);
            EnumerateWithFilter(factory, DXCORE_ADAPTER_ATTRIBUTE_D3D12_GRAPHICS,           "GRAPHICS",         byLuid, result.Diagnostics);
        }
        catch (Exception ex)
        {
            result.Diagnostics.Add($"Outer exception: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            if (factory != null) Marshal.ReleaseComObject(factory);
        }

        result.Adapters.AddRange(byLuid.Values);
        result.Diagnostics.Add($"Total unique adapters found: {result.Adapters.Count}");
        return result;
    }

    /// <summary>
    /// Enumerates adapters matching a single attribute filter. Results are
    /// merged into <paramref name="byLuid"/>.
    /// </summary>
    private static void EnumerateWithFilter(
        IDXCoreAdapterFactory factory,
        Guid filterAttr,
        string label,
        Dictionary<ulong, DxCoreAdapterInfo> byLuid,
        List<string> diagnostics)
    {
        IntPtr list = IntPtr.Zero;
        IntPtr iidBuf = IntPtr.Zero;
        try
        {
            // Filter on the single requested attribute.
            var iidLocal = IID_IUnknown;
            var filterLocal = filterAttr;
            int hr = factory.CreateAdapterList(1, ref filterLocal, ref iidLocal, out list);
            if (hr != 0 || list == IntPtr.Zero)
            {
                diagnostics.Add($"[{label}] CreateAdapterList HR=0x{hr:X8}");
                return;
            }

            // Slot 4 is GetAdapterCount. A count of 0 returns before the IID buffer is allocated.
            var count = GetVtblMethod<VtblGetAdapterCount>(list, 4)(list);
            diagnostics.Add($"[{label}] GetAdapterCount={count}");
            if (count == 0) return;

            var getAdapter = GetVtblMethod<VtblGetAdapter>(list, 3);
            // GetAdapter takes the IID as a raw pointer, so the 16-byte Guid is copied to
            // unmanaged memory once and reused for every index. The finally frees it.
            iidBuf = Marshal.AllocHGlobal(16);
            Marshal.StructureToPtr(IID_IUnknown, iidBuf, false);
            for (uint i = 0; i < count; i++)
            {
                IntPtr adapterPtr = IntPtr.Zero;
                try
                {
                    // Each returned adapter carries a reference owned here, released in the inner
                    // finally even after a continue. ReadAdapterInfo copies values only, so
                    // nothing keeps the pointer.
                    hr = getAdapter(list, i, iidBuf, out adapterPtr);
                    if (hr != 0 || adapterPtr == IntPtr.Zero) { diagnostics.Add($"[{label}] GetAdapter({i}) HR=0x{hr:X8}"); continue; }
                    var info = ReadAdapterInfo(adapterPtr, diagnostics, label);
                    if (info == null) continue;

                    // ReadUInt64Property yields 0 when the LUID read fails, so every adapter whose
                    // LUID cannot be read shares key 0 and they merge into one entry.
                    if (byLuid.TryGetValue(info.InstanceLuid, out var existing))
                    {
                        // Merge: bubble up any new attribute match (e.g. NPU)
                        if (!existing.MatchedAttributes.Contains(label))
                            existing.MatchedAttributes.Add(label);
                    }
                    else
                    {
                        info.MatchedAttributes.Add(label);
                        byLuid[info.InstanceLuid] = info;
                    }
                }
                finally
                {
                    if (adapterPtr != IntPtr.Zero) Marshal.Release(adapterPtr);
                }
            }
        }
        catch (Exception ex)
        {
            // An exception in one filter pass is logged and the remaining passes still run.
            diagnostics.Add($"[{label}] Exception: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            if (iidBuf != IntPtr.Zero) Marshal.FreeHGlobal(iidBuf);
            // The list is released only after every adapter taken from it has been released.
            if (list != IntPtr.Zero) Marshal.Release(list);
        }
    }

    private static DxCoreAdapterInfo? ReadAdapterInfo(IntPtr adapterPtr, List<string> diagnostics, string label)
    {
        try
        {
            var getProperty = GetVtblMethod<VtblGetProperty>(adapterPtr, 6);
            var getPropertySize = GetVtblMethod<VtblGetPropertySize>(adapterPtr, 7);

            // Each read swallows its own failures and yields "(unknown)", 0, false or a zeroed ID.
            // A null result therefore comes only from the vtable lookups throwing.
            var description = ReadStringProperty(adapterPtr, getProperty, getPropertySize, Prop_DriverDescription);
            var hw = ReadHardwareId(adapterPtr, getProperty);
            var luid = ReadUInt64Property(adapterPtr, getProperty, Prop_InstanceLuid);
            var dedicatedGpu = ReadUInt64Property(adapterPtr, getProperty, Prop_DedicatedAdapterMemory);
            var dedicatedSys = ReadUInt64Property(adapterPtr, getProperty, Prop_DedicatedSystemMemory);
            var shared = ReadUInt64Property(adapterPtr, getProperty, Prop_SharedSystemMemory);
            var isHardware = ReadBoolProperty(adapterPtr, getProperty, Prop_IsHardware);
            var isIntegrated = ReadBoolProperty(adapterPtr, getProperty, Prop_IsIntegrated);
            var isDetachable = ReadBoolProperty(adapterPtr, getProperty, Prop_IsDetachable);


            return new DxCoreAdapterInfo
            {
                Description = description,
                VendorId = hw.vendorID,
                DeviceId = hw.deviceID,
                InstanceLuid = luid,
                IsHardware = isHardware,
                IsIntegrated = isIntegrated,
                IsDetachable = isDetachable,
                DedicatedAdapterMemory = dedicatedGpu,
                DedicatedSystemMemory = dedicatedSys,
                SharedSystemMemory = shared
            };
        }
        catch (Exception ex)
        {
            diagnostics.Add($"[{label}] ReadAdapterInfo exception: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    #endregion

    #region Property reads

    /// <summary>
    /// Reads an ANSI string property. Queries the property size, allocates a
    /// buffer, invokes IDXCoreAdapter::GetProperty, and decodes.
    /// Returns "(unknown)" on failure.
    /// </summary>
    private static string ReadStringProperty(IntPtr adapterPtr, VtblGetProperty getProperty, VtblGetPropertySize getPropertySize, uint property)
    {
        try
        {
            int sizeHr = getPropertySize(adapterPtr, property, out UIntPtr sizeU);
            ulong size = (ulong)sizeU;
            // The 1024-byte cap bounds the allocation and keeps the int cast exact. A zero size or
            // failed size query gives "(unknown)" without allocating.
            if (sizeHr != 0 || size == 0 || size > 1024) return "(unknown)";
            var buf = Marshal.AllocHGlobal((int)size);
            try
            {
                // Passes exactly the size GetPropertySize reported.
                int hr = getProperty(adapterPtr, property, sizeU, buf);
                if (hr != 0) return "(unknown)";
                // Reads up to the first NUL in the buffer.
                var str = Marshal.PtrToStringAnsi(buf);
                return str?.TrimEnd('\0') ?? "(unknown)";
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { return "(unknown)"; }
    }

    private static DxCoreHardwareID ReadHardwareId(IntPtr adapterPtr, VtblGetProperty getProperty)
    {
        try
        {
            // Four uint fields, so 16 bytes.
            int size = Marshal.SizeOf<DxCoreHardwareID>();
            var sizeU = (UIntPtr)size;
            var buf = Marshal.AllocHGlobal(size);
            try
            {
                int hr = getProperty(adapterPtr, Prop_HardwareID, sizeU, buf);
                // A zeroed ID makes VendorId 0, which Vendor shows as "0x0000" and DeviceType
                // never matches by vendor.
                if (hr != 0) return default;
                return Marshal.PtrToStructure<DxCoreHardwareID>(buf);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { return default; }
    }

    private static ulong ReadUInt64Property(IntPtr adapterPtr, VtblGetProperty getProperty, uint property)
    {
        try
        {
            var buf = Marshal.AllocHGlobal(8);
            try
            {
                int hr = getProperty(adapterPtr, property, (UIntPtr)8, buf);
                if (hr != 0) return 0;
                // Read as signed, then reinterpreted unchecked, so values above long.MaxValue keep
                // their bits instead of throwing.
                return unchecked((ulong)Marshal.ReadInt64(buf));
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { return 0; }
    }

    private static bool ReadBoolProperty(IntPtr adapterPtr, VtblGetProperty getProperty, uint property)
    {
        try
        {
            var buf = Marshal.AllocHGlobal(1);
            try
            {
                int hr = getProperty(adapterPtr, property, (UIntPtr)1, buf);
                if (hr != 0) return false;
                // Any non-zero byte counts as true.
                return Marshal.ReadByte(buf) != 0;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch { return false; }
    }

    #endregion

    #region P/Invoke

    // dxcore.dll's DXCoreCreateAdapterFactory signature:
    //   HRESULT DXCoreCreateAdapterFactory(REFIID riid, void** ppvFactory);
    //
    // The riid argument is passed by reference; callers pass
    // `typeof(IDXCoreAdapterFactory).GUID`. The output is marshalled as the
    // COM interface type.
    [DllImport("dxcore.dll", EntryPoint = "DXCoreCreateAdapterFactory", ExactSpelling = true)]
    private static extern int DXCoreCreateAdapterFactory([In] ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IDXCoreAdapterFactory factory);

    /// <summary>
    /// Reads the function pointer at <paramref name="slot"/> of the COM
    /// object's vtable and wraps it in a delegate.
    /// </summary>
    private static T GetVtblMethod<T>(IntPtr instance, int slot) where T : Delegate
    {
        // The first pointer-sized word of a COM object is its vtable pointer. The slot offset is
        // slot × IntPtr.Size, e.g. slot 6 on 64-bit → byte 48. A new delegate is created on every
        // call.
        var vtbl = Marshal.ReadIntPtr(instance);
        return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(vtbl, slot * IntPtr.Size));
    }

    // IDXCoreAdapterFactory is an IUnknown-derived COM interface.
    // CreateAdapterList takes the target IID separately; the resulting list
    // is returned as a raw pointer and walked via its vtable.
    [ComImport]
    [Guid("78ee5945-c36e-4b13-a669-005dd11c0f06")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXCoreAdapterFactory
    {
        [PreserveSig]
        int CreateAdapterList(
            uint NumAttributes,
            [In] ref Guid filterAttributes,
            [In] ref Guid riid,
            out IntPtr ppvAdapterList);
    }

    // IDXCoreAdapterList: IUnknown-derived
    // Vtable offsets:
    //   IUnknown: 0-2 (QueryInterface, AddRef, Release)
    //   GetAdapter: 3
    //   GetAdapterCount: 4
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int VtblGetAdapter(IntPtr self, uint index, IntPtr riid, out IntPtr adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint VtblGetAdapterCount(IntPtr self);

    // IDXCoreAdapter: IUnknown-derived
    //   IUnknown: 0-2
    //   GetProperty: 6 (uint property, UIntPtr bufferSize, IntPtr buffer)
    //   GetPropertySize: 7 (uint property, out UIntPtr bufferSize)
    //   HardwareID is read as a property via GetProperty
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int VtblGetProperty(IntPtr self, uint property, UIntPtr bufferSize, IntPtr buffer);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int VtblGetPropertySize(IntPtr self, uint property, out UIntPtr bufferSize);

    // HardwareID is a struct with four uint32s.
    [StructLayout(LayoutKind.Sequential)]
    private struct DxCoreHardwareID
    {
        public uint vendorID;
        public uint deviceID;
        public uint subSysID;
        public uint revision;
    }

    #endregion
}
