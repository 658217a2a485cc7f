// Stand-in for the BRAVANIA material ledger service (BRAVANIA.Material.Services): does the ledger's work in memory.
using BRAVANIA.Material.Abstractions;
using BRAVANIA.Material.Commands;
using BRAVANIA.Material.Models;

namespace BRAVANIA.Material.Services;

/// <summary>内存物料账本：按证据与版本记录占用，并维护每个物料的位置。</summary>
public sealed class InMemoryMaterialLedger : IMaterialLedger
{
    private readonly object _gate = new();
    private readonly Dictionary<PositionRef, (int Capacity, Occupancy Occupancy)> _positions = new();
    private readonly Dictionary<MaterialRef, LocationRecord> _locations = new();

    public Task<MaterialResult<Occupancy>> RegisterPositionAsync(RegisterPositionCommand command, CancellationToken ct = default)
    {
        var position = command.Definition.Position;
        lock (_gate)
        {
            if (!_positions.TryGetValue(position, out var entry))
                _positions[position] = entry = (command.Definition.Capacity, new Occupancy(position, command.InitialState, [], 1));
            return Task.FromResult(MaterialResult<Occupancy>.Success(entry.Occupancy));
        }
    }

    public Task<Occupancy?> GetOccupancyAsync(PositionRef position, CancellationToken ct = default)
    {
        lock (_gate) return Task.FromResult(_positions.TryGetValue(position, out var entry) ? entry.Occupancy : null);
    }

    public Task<LocationRecord?> GetLocationAsync(MaterialRef material, CancellationToken ct = default)
    {
        lock (_gate) return Task.FromResult(_locations.GetValueOrDefault(material));
    }

    public async Task<MaterialResult<Occupancy>> RecordOccupancyAsync(RecordOccupancyCommand command, CancellationToken ct = default)
    {
        var result = await SyncOccupancyAsync(new SyncOccupancyCommand(
            [new OccupancyChange(command.Position, command.Materials, command.ExpectedVersion)], command.Evidence), ct).ConfigureAwait(false);
        return result.Succeeded
            ? MaterialResult<Occupancy>.Success(result.Value![0])
            : MaterialResult<Occupancy>.Rejected(result.ErrorCode!, result.Message!);
    }

    public Task<MaterialResult<IReadOnlyList<Occupancy>>> SyncOccupancyAsync(SyncOccupancyCommand command, CancellationToken ct = default)
    {
        lock (_gate) return Task.FromResult(Sync(command));
    }

    private MaterialResult<IReadOnlyList<Occupancy>> Sync(SyncOccupancyCommand command)
    {
        if (command.Evidence is null || string.IsNullOrWhiteSpace(command.Evidence.EvidenceType))
            return Rejected("MAT.EVIDENCE.REQUIRED", "占用变更缺少位置证据。");
        foreach (var change in command.Changes)
        {
            if (!_positions.TryGetValue(change.Position, out var entry))
                return Rejected("MAT.POSITION.NOT_FOUND", $"位置 {change.Position} 未登记。");
            if (entry.Occupancy.Version != change.ExpectedVersion)
                return Rejected("MAT.VERSION.CONFLICT", $"位置 {change.Position} 版本已变为 {entry.Occupancy.Version}，期望 {change.ExpectedVersion}。");
            if (change.Materials.Count > entry.Capacity)
                return Rejected("MAT.CAPACITY.EXCEEDED", $"位置 {change.Position} 最多容纳 {entry.Capacity} 个物料。");
        }

        var changed = command.Changes.ToDictionary(change => change.Position, change => change.Materials);
        var placed = new Dictionary<MaterialRef, PositionRef>();
        foreach (var (position, entry) in _positions)
        {
            foreach (var material in changed.GetValueOrDefault(position, entry.Occupancy.Materials))
            {
                if (!placed.TryAdd(material, position))
                    return Rejected("MAT.MATERIAL.DUPLICATED", $"物料 {material} 不能同时位于 {placed[material]} 与 {position}。");
            }
        }

        var results = new List<Occupancy>();
        foreach (var (position, materials) in changed)
        {
            var (capacity, previous) = _positions[position];
            var occupancy = new Occupancy(position, materials.Count == 0 ? OccupancyState.Empty : OccupancyState.Known, materials.ToArray(), previous.Version + 1);
            _positions[position] = (capacity, occupancy);
            results.Add(occupancy);
            foreach (var material in materials)
                Locate(material, new PositionLocation(position));
            foreach (var material in previous.Materials.Where(material => !placed.ContainsKey(material)))
                Locate(material, new ExternalLocation());
        }
        return MaterialResult<IReadOnlyList<Occupancy>>.Success(results);
    }

    private void Locate(MaterialRef material, MaterialLocation location)
    {
        var current = _locations.GetValueOrDefault(material);
        if (current?.Location != location)
            _locations[material] = new LocationRecord(location, LocationConfidence.Confirmed, (current?.Version ?? 0) + 1);
    }

    private static MaterialResult<IReadOnlyList<Occupancy>> Rejected(string code, string message)
        => MaterialResult<IReadOnlyList<Occupancy>>.Rejected(code, message);
}
