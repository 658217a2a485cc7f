/*
 * Flow nodes that query and update wafer stations held by the registry. Each node first calls the
 * base helper ResolveStation and, when it yields no station, returns the failure that helper
 * produced unchanged. The find and wait nodes only read slot readiness. The placed, removed and
 * confirm-empty nodes must read a MaterialEvidence object from a flow variable before they call
 * the station, so a blank name or wrongly typed value fails without touching the station. Station
 * results become node success, or a failure text built from the result's error code and message.
 */
using Plugin.Component.WaferStation.Services;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.EqpSemi.Devices;
using BRAVANIA.EqpSemi.Models;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Models;

namespace Plugin.Component.WaferStation.Nodes;

[FlowNode("WaferStationFindReady", FlowNodeGroup.WaferStation, "查找可取槽位", Icon = "CarrierSlot", IconAsset = "NodeAction.png")]
public sealed class WaferStationFindReadyNode : WaferStationNodeBase
{
    [Param(Label = "结果变量名", Group = "输出", Order = 1, Required = true)]
    public string ResultVariable { get; set; } = "readySlot";

    public WaferStationFindReadyNode(ILogService? logger = null, IWaferStationRegistry? registry = null) : base(logger, registry) { Name = "查找可取槽位"; }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var station = ResolveStation(out var failure);
        if (station is null) return failure!;
        // The slot number is written to the result variable only when a ready slot exists, so on
        // failure the variable keeps whatever value it held before.
        var slot = await station.FindReadySlotAsync(ct).ConfigureAwait(false);
        if (slot is not null) { context.SetVariable(ResultVariable, slot.Value); return Success(slot.Value); }
        return Failure($"工位 {StationId} 没有可取片的槽位");
    }
}

[FlowNode("WaferStationWaitReady", FlowNodeGroup.WaferStation, "等待槽位可取", Icon = "Wait", IconAsset = "NodeAction.png")]
public sealed class WaferStationWaitReadyNode : WaferStationNodeBase
{
    /// <summary>
    /// ParamRange only bounds editor input (1 to 50); the number is passed to the station
    /// unchanged.
    /// </summary>
    [Param(Label = "槽位号", Group = "工位", Order = 1), ParamRange(1, 50, Step = 1)]
    public int SlotNumber { get; set; } = 1;

    [Param(Label = "超时", Group = "参数", Order = 2), ParamRange(1, 3600, Step = 1, Unit = "s")]
    public int TimeoutSeconds { get; set; } = 300;

    public WaferStationWaitReadyNode(ILogService? logger = null, IWaferStationRegistry? registry = null) : base(logger, registry) { Name = "等待槽位可取"; }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var station = ResolveStation(out var failure);
        if (station is null) return failure!;
        // TimeoutSeconds becomes a TimeSpan, e.g. the default 300 gives five minutes; a false
        // result is reported as a timeout, and on success the slot number is the node's value.
        var ready = await station.WaitUntilReadyAsync(SlotNumber, TimeSpan.FromSeconds(TimeoutSeconds), ct).ConfigureAwait(false);
        return ready ? Success(SlotNumber) : Failure($"工位 {StationId}/Slot{SlotNumber} 等待可取超时（{TimeoutSeconds}s）");
    }
}

[FlowNode("WaferStationPlaced", FlowNodeGroup.WaferStation, "工位放片登记", Icon = "Wafer", IconAsset = "NodeAction.png")]
public sealed class WaferStationPlacedNode : WaferStationNodeBase
{
    [Param(Label = "槽位号", Group = "工位", Order = 1), ParamRange(1, 50, Step = 1)]
    public int SlotNumber { get; set; } = 1;

    [Param(Label = "晶圆ID", Group = "晶圆", Order = 2, Required = true)]
    public string WaferId { get; set; } = string.Empty;

    /// <summary>
    /// Its description asks for evidence from an actual device reading or manual check, not a
    /// command's success flag.
    /// </summary>
    [Param(Label = "位置证据变量", Group = "证据", Order = 3, Required = true, Description = "本次设备反馈或人工核对产生的 MaterialEvidence，不接受命令成功 bool")]
    public string EvidenceVariable { get; set; } = string.Empty;

    public WaferStationPlacedNode(ILogService? logger = null, IWaferStationRegistry? registry = null) : base(logger, registry) { Name = "工位放片登记"; }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var station = ResolveStation(out var failure);
        if (station is null) return failure!;
        // A blank variable name, or a value that is not MaterialEvidence, ends as null through the
        // as-cast, which leads to the recovery-required failure below before the station is
        // called.
        var evidence = string.IsNullOrWhiteSpace(EvidenceVariable) ? null : context.GetVariable<object>(EvidenceVariable) as BRAVANIA.Material.Models.MaterialEvidence;
        if (evidence is null) return Failure("MAT.RECOVERY.REQUIRED：放片缺少本次实际位置证据，请核对设备并提供 MaterialEvidence。");
        // The wafer id is wrapped by SemiRefs.Wafer before the station receives it together with
        // the slot number and the evidence.
        var result = await station.NotifyPlacedAsync(SlotNumber, SemiRefs.Wafer(WaferId), evidence, ct).ConfigureAwait(false);
        return result.Succeeded ? Success() : Failure($"{result.ErrorCode}：{result.Message}");
    }
}

[FlowNode("WaferStationRemoved", FlowNodeGroup.WaferStation, "工位取片登记", Icon = "Wafer", IconAsset = "NodeAction.png")]
public sealed class WaferStationRemovedNode : WaferStationNodeBase
{
    [Param(Label = "槽位号", Group = "工位", Order = 1), ParamRange(1, 50, Step = 1)]
    public int SlotNumber { get; set; } = 1;

    [Param(Label = "晶圆ID", Group = "晶圆", Order = 2, Required = true)]
    public string WaferId { get; set; } = string.Empty;

    [Param(Label = "位置证据变量", Group = "证据", Order = 3, Required = true, Description = "本次设备反馈或人工核对产生的 MaterialEvidence，不接受命令成功 bool")]
    public string EvidenceVariable { get; set; } = string.Empty;

    public WaferStationRemovedNode(ILogService? logger = null, IWaferStationRegistry? registry = null) : base(logger, registry) { Name = "工位取片登记"; }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var station = ResolveStation(out var failure);
        if (station is null) return failure!;
        // Same evidence lookup as the placed node: a blank name or a value of another type gives
        // null and the station is not called.
        var evidence = string.IsNullOrWhiteSpace(EvidenceVariable) ? null : context.GetVariable<object>(EvidenceVariable) as BRAVANIA.Material.Models.MaterialEvidence;
        if (evidence is null) return Failure("MAT.RECOVERY.REQUIRED：取片缺少本次实际位置证据，请核对设备并提供 MaterialEvidence。");
        var result = await station.NotifyRemovedAsync(SlotNumber, SemiRefs.Wafer(WaferId), evidence, ct).ConfigureAwait(false);
        // Success needs both a succeeded result and a non-null value. The node's output is the
        // WaferId taken from that returned value, not the parameter. A succeeded result with no
        // value is still reported as a failure with its error code and message.
        return result.Succeeded && result.Value is not null ? Success(result.Value.WaferId) : Failure($"{result.ErrorCode}：{result.Message}");
    }
}

[FlowNode("WaferStationConfirmEmpty", FlowNodeGroup.WaferStation, "工位空位确认", Icon = "CarrierSlot", IconAsset = "NodeAction.png")]
public sealed class WaferStationConfirmEmptyNode : WaferStationNodeBase
{
    [Param(Label = "槽位号", Group = "工位", Order = 1), ParamRange(1, 50, Step = 1)]
    public int SlotNumber { get; set; } = 1;

    [Param(Label = "空位证据变量", Group = "证据", Order = 2, Required = true, Description = "实际空位观察产生的 MaterialEvidence")]
    public string EvidenceVariable { get; set; } = string.Empty;

    public WaferStationConfirmEmptyNode(ILogService? logger = null, IWaferStationRegistry? registry = null) : base(logger, registry) { Name = "工位空位确认"; }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var station = ResolveStation(out var failure);
        if (station is null) return failure!;
        var evidence = string.IsNullOrWhiteSpace(EvidenceVariable) ? null : context.GetVariable<object>(EvidenceVariable) as BRAVANIA.Material.Models.MaterialEvidence;
        // The station is not called here, so the slot's state is left as it was, which the failure
        // message describes as unknown.
        if (evidence is null) return Failure("MAT.RECOVERY.REQUIRED：缺少本次实际空位证据，槽位状态保持未知。");
        var result = await station.ConfirmEmptyAsync(SlotNumber, evidence, ct).ConfigureAwait(false);
        // On success the confirmed slot number becomes the node's value.
        return result.Succeeded ? Success(SlotNumber) : Failure($"{result.ErrorCode}：{result.Message}");
    }
}
