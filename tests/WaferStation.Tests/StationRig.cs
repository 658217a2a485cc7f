/*
 * Wires the pieces the way a host does. Settings become an in-memory configuration under
 * Device:WaferStation that feeds the registry, alongside an in-memory ledger and a tracking
 * service that reads wafer locations from that ledger. Node helpers run against one shared
 * FlowContext, so the evidence variable and any result variables are visible to tests. CarryAsync,
 * LoadAsync and MoveAsync write to the ledger directly to stage wafers.
 */
using BRAVANIA.EqpSemi.Models;
using BRAVANIA.EqpSemi.Tracking;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Material.Commands;
using BRAVANIA.Material.Models;
using BRAVANIA.Material.Services;
using Microsoft.Extensions.Configuration;
using Plugin.Component.WaferStation.Nodes;
using Plugin.Component.WaferStation.Services;

namespace WaferStation.Tests;

/// <summary>按宿主方式组装注册表、账本与追踪服务，并以一个流程上下文运行节点。</summary>
internal sealed class StationRig
{
    /// <summary>单槽位上料工位 LOAD1。</summary>
    public const string Loader = "Stations:0:StationId=LOAD1";

    public InMemoryMaterialLedger Ledger { get; } = new();
    public WaferTrackingService Tracking { get; }
    public WaferStationRegistry Registry { get; }
    public FlowContext Context { get; } = new();

    /// <summary>settings 为 Device:WaferStation 下的 "键=值"，如 "Stations:0:StationId=LOAD1"。</summary>
    public StationRig(params string[] settings)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(settings.Select(setting => setting.Split('=')).ToDictionary(pair => "Device:WaferStation:" + pair[0], pair => (string?)pair[1]))
            .Build();
        Tracking = new WaferTrackingService(Ledger);
        Registry = new WaferStationRegistry(new ActiveMachineDefinition(configuration), Ledger, Tracking);
        // Every node helper below names this variable, so a test changes the evidence for all of
        // them by replacing it, as RuleTests does with null and PositionCatalog.
        Context.SetVariable("evidence", Evidence());
    }

    /// <summary>组装并完成 InitializeAsync。</summary>
    public static async Task<StationRig> StartAsync(params string[] settings)
    {
        var rig = new StationRig(settings);
        await rig.Registry.InitializeAsync(CancellationToken.None);
        return rig;
    }

    public static MaterialEvidence Evidence(string type = "SlotSensor") => new(type, "test", DateTimeOffset.UtcNow);

    public Task<FlowNodeResult> RunAsync(WaferStationNodeBase node) => node.ExecuteAsync(Context);

    public Task<FlowNodeResult> ConfirmEmptyAsync(string stationId, int slot)
        => RunAsync(new WaferStationConfirmEmptyNode(null, Registry) { StationId = stationId, SlotNumber = slot, EvidenceVariable = "evidence" });

    public Task<FlowNodeResult> PlacedAsync(string stationId, int slot, string waferId)
        => RunAsync(new WaferStationPlacedNode(null, Registry) { StationId = stationId, SlotNumber = slot, WaferId = waferId, EvidenceVariable = "evidence" });

    public Task<FlowNodeResult> RemovedAsync(string stationId, int slot, string waferId)
        => RunAsync(new WaferStationRemovedNode(null, Registry) { StationId = stationId, SlotNumber = slot, WaferId = waferId, EvidenceVariable = "evidence" });

    /// <summary>登记晶圆并放入它自己的载具槽位，返回该槽位。</summary>
    public async Task<PositionRef> CarryAsync(string waferId)
    {
        Tracking.RegisterWafer(waferId);
        // The carrier slot is named after the wafer id, so each wafer gets its own single-capacity
        // slot under carrier C1.
        var carrier = new PositionRef(new PositionOwnerRef("Semi", "Carrier", "C1"), waferId, PositionKind.CarrierSlot);
        var registered = await Ledger.RegisterPositionAsync(new RegisterPositionCommand(new PositionDef(carrier, 1), Evidence(), OccupancyState.Empty));
        // A new position is registered Empty at version 1. Recording with that version moves it to
        // version 2 holding the wafer and sets the wafer's location to this carrier slot.
        Assert.True((await Ledger.RecordOccupancyAsync(new RecordOccupancyCommand(carrier, [SemiRefs.Wafer(waferId)], registered.Value!.Version, Evidence()))).Succeeded);
        return carrier;
    }

    /// <summary>确认槽位为空，把晶圆从自己的载具放入该槽位，返回载具槽位。</summary>
    public async Task<PositionRef> LoadAsync(string stationId, int slot, string waferId)
    {
        Assert.True((await ConfirmEmptyAsync(stationId, slot)).Succeeded);
        var carrier = await CarryAsync(waferId);
        Assert.True((await PlacedAsync(stationId, slot, waferId)).Succeeded);
        return carrier;
    }

    /// <summary>像机械手搬运一样在账本中移动晶圆；to 为 null 时晶圆离开所有位置。</summary>
    public async Task MoveAsync(string waferId, PositionRef from, PositionRef? to)
    {
        var source = (await Ledger.GetOccupancyAsync(from))!;
        List<OccupancyChange> changes = [new(from, source.Materials.Where(item => item != SemiRefs.Wafer(waferId)).ToArray(), source.Version)];
        // The destination's list becomes just this wafer, replacing whatever it held.
        if (to is not null) changes.Add(new(to, [SemiRefs.Wafer(waferId)], (await Ledger.GetOccupancyAsync(to))!.Version));
        // Both changes go in one sync, which the ledger validates fully before applying, so both
        // happen or neither. With no destination, the wafer ends up in no position and its
        // location becomes External.
        Assert.True((await Ledger.SyncOccupancyAsync(new SyncOccupancyCommand(changes, Evidence()))).Succeeded);
    }
}
