// Stand-in for the BRAVANIA material ledger's contract (BRAVANIA.Material.Abstractions).
using BRAVANIA.Material.Commands;
using BRAVANIA.Material.Models;

namespace BRAVANIA.Material.Abstractions;

/// <summary>物料账本：哪个物料在哪个位置的唯一权威。</summary>
public interface IMaterialLedger
{
    Task<MaterialResult<Occupancy>> RegisterPositionAsync(RegisterPositionCommand command, CancellationToken ct = default);
    Task<Occupancy?> GetOccupancyAsync(PositionRef position, CancellationToken ct = default);
    Task<LocationRecord?> GetLocationAsync(MaterialRef material, CancellationToken ct = default);
    Task<MaterialResult<Occupancy>> RecordOccupancyAsync(RecordOccupancyCommand command, CancellationToken ct = default);
    Task<MaterialResult<IReadOnlyList<Occupancy>>> SyncOccupancyAsync(SyncOccupancyCommand command, CancellationToken ct = default);
}
