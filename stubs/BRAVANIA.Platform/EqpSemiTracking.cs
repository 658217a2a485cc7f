// Stand-in for the BRAVANIA wafer tracking service (BRAVANIA.EqpSemi.Tracking): knows the wafers the host registers, their locations come from the ledger.
using System.Collections.Concurrent;
using BRAVANIA.EqpSemi.Models;
using BRAVANIA.Material.Abstractions;
using BRAVANIA.Material.Models;

namespace BRAVANIA.EqpSemi.Tracking;

/// <summary>晶圆追踪服务。</summary>
public interface IWaferTrackingService
{
    Wafer? FindWafer(MaterialRef material);
    Task<WaferSnapshot?> GetWaferAsync(MaterialRef material, CancellationToken ct = default);
}

/// <summary>保存已登记的晶圆，位置取自物料账本。</summary>
public sealed class WaferTrackingService(IMaterialLedger ledger) : IWaferTrackingService
{
    private readonly ConcurrentDictionary<MaterialRef, Wafer> _wafers = new();

    public Wafer RegisterWafer(string waferId) => _wafers.GetOrAdd(SemiRefs.Wafer(waferId), new Wafer(waferId));

    public Wafer? FindWafer(MaterialRef material) => _wafers.GetValueOrDefault(material);

    public async Task<WaferSnapshot?> GetWaferAsync(MaterialRef material, CancellationToken ct = default)
    {
        var wafer = FindWafer(material);
        if (wafer is null) return null;
        return new WaferSnapshot(material, wafer, await ledger.GetLocationAsync(material, ct).ConfigureAwait(false));
    }
}
