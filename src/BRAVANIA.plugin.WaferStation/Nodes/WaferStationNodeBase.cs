/*
 * Shared base for wafer-station flow nodes. It holds the StationId parameter and the injected
 * registry, and turns the id into a station or a ready-made failure result. Subclasses return that
 * failure result directly without further handling.
 */
using BRAVANIA.EqpSemi.Devices;
using Plugin.Component.WaferStation.Services;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Models;
using BRAVANIA.Core.Abstractions;

namespace Plugin.Component.WaferStation.Nodes;

/// <summary>所有工位流程节点共用的工位参数与解析逻辑。</summary>
public abstract class WaferStationNodeBase : FlowNodeBase
{
    protected WaferStationNodeBase(ILogService? logger, IWaferStationRegistry? registry) : base(logger)
    {
        // The null-forgiving operator only silences the compiler. A null registry stays null, and
        // ResolveStation checks for it before any lookup.
        Registry = registry!;
    }

    [Param(Label = "工位ID", Group = "工位", Order = 0, Required = true)]
    public string StationId { get; set; } = string.Empty;

    protected IWaferStationRegistry Registry { get; }

    /// <summary>
    /// Exactly one of the return value and failure is non-null: a station with failure null, or
    /// null with a Failure result.
    /// </summary>
    protected IWaferStation? ResolveStation(out FlowNodeResult? failure)
    {
        if (Registry is null)
        {
            failure = Failure("晶圆工位未动作：工位清单未就绪。");
            return null;
        }
        // StationId defaults to an empty string, so a node left unconfigured reaches Find with an
        // empty id.
        var station = Registry.Find(StationId);
        if (station is null)
        {
            failure = Failure("未找到晶圆工位 " + StationId);
            return null;
        }
        failure = null;
        return station;
    }
}
