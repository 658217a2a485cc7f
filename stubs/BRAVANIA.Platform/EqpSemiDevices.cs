// Stand-in for the BRAVANIA semiconductor device contracts (BRAVANIA.EqpSemi.Devices).
using BRAVANIA.EqpSemi.Models;
using BRAVANIA.Material.Models;

namespace BRAVANIA.EqpSemi.Devices;

public enum WaferStationKind
{
    Loader,
    Cooling,
}

/// <summary>固定槽位的晶圆工位。</summary>
public interface IWaferStation
{
    string StationId { get; }
    string Name { get; }
    WaferStationKind Kind { get; }
    int Capacity { get; }
    event EventHandler? SlotsChanged;
    PositionRef GetPosition(int slotNumber);
    Task<Wafer?> GetWaferAsync(int slotNumber, CancellationToken ct = default);
    Task<bool> IsSlotReadyAsync(int slotNumber, CancellationToken ct = default);
    Task<int?> FindFreeSlotAsync(CancellationToken ct = default);
    Task<int?> FindReadySlotAsync(CancellationToken ct = default);
    Task<bool> WaitUntilReadyAsync(int slotNumber, TimeSpan timeout, CancellationToken ct = default);
    Task<MaterialResult<Wafer>> NotifyPlacedAsync(int slotNumber, MaterialRef material, MaterialEvidence evidence, CancellationToken ct = default);
    Task<MaterialResult<Wafer>> NotifyRemovedAsync(int slotNumber, MaterialRef material, MaterialEvidence evidence, CancellationToken ct = default);
    Task<MaterialResult<Occupancy>> ConfirmEmptyAsync(int slotNumber, MaterialEvidence evidence, CancellationToken ct = default);
}
