/*
 * Flow node that asks a registered wafer station for its lowest-numbered confirmed-empty slot and
 * stores that slot number in a flow variable. The base class resolves the station. If the station
 * cannot be found, or no slot qualifies, the node fails and does not set the variable.
 */
using BRAVANIA.EqpSemi.Devices;
using Plugin.Component.WaferStation.Services;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Models;
using BRAVANIA.Core.Abstractions;

namespace Plugin.Component.WaferStation.Nodes;

/// <summary>查找第一个已确认的空闲槽位。</summary>
[FlowNode("WaferStationFindFree", FlowNodeGroup.WaferStation, "查找空槽位", Icon = "CarrierSlot", IconAsset = "NodeAction.png")]
public sealed class WaferStationFindFreeNode : WaferStationNodeBase
{
    /// <summary>
    /// Both dependencies may be null. A missing registry does not fail here; ResolveStation reports
    /// it as a failure when the node executes.
    /// </summary>
    public WaferStationFindFreeNode(ILogService? logger = null, IWaferStationRegistry? registry = null) : base(logger, registry)
    {
        Name = "查找空槽位";
    }

    [Param(Label = "结果变量名", Group = "输出", Order = 1, Required = true)]
    public string ResultVariable { get; set; } = "freeSlot";

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var station = ResolveStation(out var failure);
        // When station is null, ResolveStation has always set failure, so the null-forgiving
        // operator holds.
        if (station is null) return failure!;
        // With the ledger-backed station, a slot still in Unknown state after registration is
        // never returned here; it must first be confirmed empty.
        var slot = await station.FindFreeSlotAsync(ct).ConfigureAwait(false);
        if (slot is null) return Failure("工位 " + StationId + " 没有已确认的空槽位，未知占用须先提交实际空位证据。");
        // The variable is written before Success, so later nodes can read it. For example, if slot
        // 3 is the first empty slot, "freeSlot" becomes 3 and the node leaves through the "Out"
        // port.
        context.SetVariable(ResultVariable, slot.Value);
        return Success(slot.Value, "Out");
    }
}
