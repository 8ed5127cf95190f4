/*
 * Sets Windows Filtering Platform rules so that only this program's own process, or connections to
 * the local machine, can reach remote ports 53 and 853, and every other process is blocked from
 * them. Enable opens a dynamic WFP session, adds a sublayer and three filters to each of the IPv4
 * and IPv6 connect layers in one transaction, then keeps the session handle in _engine. Disable
 * closes that handle, which removes the rules. On, Enable and Disable all run under one lock, so
 * they see a consistent handle, and Enable or Disable returns at once when the block is already on
 * or already off.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Busted.Service;

/// <summary>Keeps lookups off the network unless Busted asks for them.</summary>
public sealed partial class WfpGuard(ILogger<WfpGuard> log) : IDisposable
{
    /// <summary>
    /// Key shared by the sublayer and by every filter Add creates, which places all the filters in
    /// that sublayer.
    /// </summary>
    private static readonly Guid SubLayer = new("b05eed00-0000-4000-8000-0000b0573ed2");
    private static readonly Guid LayerConnectV4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    private static readonly Guid LayerConnectV6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    private static readonly Guid ConditionRemotePort = new("c35a604d-d22b-4e1a-91b4-68f674ee674b");
    private static readonly Guid ConditionAppId = new("d78e1e87-8644-4ea5-9437-d809ecefc971");
    private static readonly Guid ConditionFlags = new("632ce23b-5167-435c-86d7-e903684aa80c");
    /// <summary>
    /// Add gives each filter one remote-port condition per entry here. WFP ORs conditions on the
    /// same field and ANDs different fields, so a filter matches port 53 or 853 and also any extra
    /// condition.
    /// </summary>
    private static readonly ushort[] Ports = [53, 853];
    private const uint SessionDynamic = 0x1, ActionBlock = 0x1001, ActionPermit = 0x1002;
    private const uint TypeUInt8 = 1, TypeUInt16 = 2, TypeUInt32 = 3, TypeByteBlob = 12;
    private const uint MatchEqual = 0, MatchFlagsAllSet = 6;
    private const uint FlagIsLoopback = 0x1;

    private readonly Lock _lock = new();
    private nint _engine;
    /// <summary>
    /// Set after a failed Enable so that repeated attempts log the warning only once; a later
    /// success clears it, so a new failure warns again.
    /// </summary>
    private bool _failed;

    public bool On { get { lock (_lock) return _engine != 0; } }

    public void Enable()
    {
        lock (_lock)
        {
            // Already on: the held session keeps owning the rules and nothing is added twice.
            if (_engine != 0) return;
            // These locals own native resources until they are handed off; finally releases
            // whatever is still nonzero.
            nint engine = 0, appId = 0;
            var memory = new List<nint>();
            try
            {
                Session session = new() { Flags = SessionDynamic, Name = Keep(memory, "Busted") };
                Check(FwpmEngineOpen0(null, 0xFFFFFFFF, 0, ref session, out engine), "open");
                Check(FwpmTransactionBegin0(engine, 0), "begin");
                SubLayerInfo subLayer = new()
                {
                    Key = SubLayer, Name = Keep(memory, "Busted lookups"), Weight = 0x8000,
                };
                Check(FwpmSubLayerAdd0(engine, ref subLayer, 0), "sublayer");
                // The app id is the WFP blob for this executable's path, and the permit filter
                // points at it; it is freed in finally once the filters have been added.
                Check(FwpmGetAppIdFromFileName0(Environment.ProcessPath!, out appId), "app id");

                // For each layer, the two permits at weight 15 rank above the block at weight 10
                // in the sublayer, so the block only decides when neither permit matches. For
                // example, another process connecting to port 53 on a remote server matches only
                // the block, while the same connection from Busted matches the first permit.
                foreach (var layer in new[] { LayerConnectV4, LayerConnectV6 })
                {
                    // Busted's own program, over any network path.
                    Add(engine, memory, layer, "Busted asks the network", ActionPermit, 15, extra: new()
                    {
                        Field = ConditionAppId, Match = MatchEqual, Type = TypeByteBlob, Value = (ulong)appId,
                    });
                    // Lookup servers on this computer: pages and lookup programs may talk to
                    // each other; anything past Busted cannot.
                    Add(engine, memory, layer, "Lookups on this PC", ActionPermit, 15, extra: new()
                    {
                        Field = ConditionFlags, Match = MatchFlagsAllSet, Type = TypeUInt32, Value = FlagIsLoopback,
                    });
                    // Ask through Busted or be refused; sorted after the permits.
                    Add(engine, memory, layer, "Lookups that skip Busted", ActionBlock, 10);
                }
                Check(FwpmTransactionCommit0(engine), "commit");
                // Dynamic sessions drop their rules when the handle closes, so it is held
                // for as long as the block is on.
                _engine = engine;
                // Zeroing the local hands ownership to _engine, so finally does not close the
                // session that now holds the rules.
                engine = 0;
                _failed = false;
                log.LogInformation("Lookup block on: only Busted can reach lookup servers");
            }
            catch (Exception error) when (error is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
            {
                // The internet works without it, so say it once and carry on.
                if (!_failed) log.LogWarning("Lookup block couldn't be set: {Error}", error.Message);
                _failed = true;
            }
            finally
            {
                // finally runs on success and on failure alike; after a failure it closes the
                // half-built dynamic session, so none of its rules stay behind.
                if (appId != 0) FwpmFreeMemory0(ref appId);
                if (engine != 0) FwpmEngineClose0(engine);
                foreach (var ptr in memory) Marshal.FreeHGlobal(ptr);
            }
        }
    }

    /// <summary>
    /// Idempotent: a second call, or Dispose after Disable, finds _engine at zero and returns.
    /// </summary>
    public void Disable()
    {
        lock (_lock)
        {
            if (_engine == 0) return;
            // Closing ends the dynamic session, and WFP drops its rules with it.
            FwpmEngineClose0(_engine);
            _engine = 0;
            log.LogInformation("Lookup block off");
        }
    }

    public void Dispose() => Disable();

    /// <summary>
    /// Builds the condition array in unmanaged memory: two port conditions plus the optional extra
    /// give 2 or 3 entries, so the block is size × 2 or size × 3 bytes. The block goes into memory,
    /// so Enable's finally frees it.
    /// </summary>
    private static void Add(nint engine, List<nint> memory, Guid layer, string name, uint action,
        byte weight, Condition? extra = null)
    {
        var conditions = Ports.Select(p => new Condition
        {
            Field = ConditionRemotePort, Match = MatchEqual, Type = TypeUInt16, Value = p,
        }).ToList();
        if (extra is { } more) conditions.Add(more);
        var size = Marshal.SizeOf<Condition>();
        var block = Marshal.AllocHGlobal(size * conditions.Count);
        memory.Add(block);
        for (var i = 0; i < conditions.Count; i++)
            Marshal.StructureToPtr(conditions[i], block + i * size, false);
        Filter filter = new()
        {
            Name = Keep(memory, name), Layer = layer, SubLayer = SubLayer,
            WeightType = TypeUInt8, WeightValue = weight,
            ConditionCount = (uint)conditions.Count, Conditions = block, ActionType = action,
        };
        Check(FwpmFilterAdd0(engine, ref filter, 0, out _), "filter");
    }

    /// <summary>
    /// Copies the text to unmanaged UTF-16 and records the pointer so Enable's finally frees it
    /// after the WFP calls have returned.
    /// </summary>
    private static nint Keep(List<nint> memory, string text)
    {
        var ptr = Marshal.StringToHGlobalUni(text);
        memory.Add(ptr);
        return ptr;
    }

    /// <summary>
    /// Turns any nonzero status into an InvalidOperationException that names the step, such as
    /// "filter failed (0x…)", which Enable catches and logs.
    /// </summary>
    private static void Check(uint result, string step)
    {
        if (result != 0) throw new InvalidOperationException($"{step} failed (0x{result:X8})");
    }

    [LibraryImport("fwpuclnt.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint FwpmEngineOpen0(string? server, uint authn, nint identity,
        ref Session session, out nint engine);

    [LibraryImport("fwpuclnt.dll")]
    private static partial uint FwpmEngineClose0(nint engine);

    [LibraryImport("fwpuclnt.dll")]
    private static partial uint FwpmTransactionBegin0(nint engine, uint flags);

    [LibraryImport("fwpuclnt.dll")]
    private static partial uint FwpmSubLayerAdd0(nint engine, ref SubLayerInfo subLayer, nint sd);

    [LibraryImport("fwpuclnt.dll")]
    private static partial uint FwpmFilterAdd0(nint engine, ref Filter filter, nint sd, out ulong id);

    [LibraryImport("fwpuclnt.dll")]
    private static partial uint FwpmTransactionCommit0(nint engine);

    [LibraryImport("fwpuclnt.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint FwpmGetAppIdFromFileName0(string fileName, out nint appId);

    [LibraryImport("fwpuclnt.dll")]
    private static partial void FwpmFreeMemory0(ref nint p);

    /// <summary>
    /// Passed by ref to native code, so the field order and types set the layout; only Flags and
    /// Name are filled in, and the rest stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Session
    {
        public Guid Key;
        public nint Name;
        public nint Description;
        public uint Flags;
        public uint TxnWaitTimeoutMs;
        public uint ProcessId;
        public nint Sid;
        public nint Username;
        public int KernelMode;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SubLayerInfo
    {
        public Guid Key;
        public nint Name;
        public nint Description;
        public uint Flags;
        public nint ProviderKey;
        public uint ProviderDataSize;
        public nint ProviderData;
        public ushort Weight;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Filter
    {
        public Guid Key;
        public nint Name;
        public nint Description;
        public uint Flags;
        public nint ProviderKey;
        public uint ProviderDataSize;
        public nint ProviderData;
        public Guid Layer;
        public Guid SubLayer;
        public uint WeightType;
        /// <summary>
        /// The UInt8 weight sits in the low byte of this 64-bit field.
        /// </summary>
        public ulong WeightValue;
        public uint ConditionCount;
        public nint Conditions;
        public uint ActionType;
        public Guid ActionFilterType;
        public ulong Context1;
        public ulong Context2;
        public nint Reserved;
        public ulong FilterId;
        public uint EffectiveWeightType;
        public ulong EffectiveWeightValue;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Condition
    {
        public Guid Field;
        public uint Match;
        /// <summary>
        /// Padding moves Type to offset 24 and Value to offset 32; without it both would shift by
        /// four bytes.
        /// </summary>
        public uint Padding;
        public uint Type;
        /// <summary>
        /// One 64-bit slot serves every type: a port for UInt16, the loopback flag for UInt32, and
        /// for ByteBlob the pointer to the app id.
        /// </summary>
        public ulong Value;
    }
}
