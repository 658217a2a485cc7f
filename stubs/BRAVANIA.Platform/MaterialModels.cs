// Stand-in for the BRAVANIA material ledger's models (BRAVANIA.Material.Models).
namespace BRAVANIA.Material.Models;

/// <summary>物料引用。</summary>
public sealed record MaterialRef(string Kind, string Id)
{
    public override string ToString() => Kind + "/" + Id;
}

/// <summary>位置所属的设备或载具。</summary>
public sealed record PositionOwnerRef(string Domain, string Kind, string Id);

public enum PositionKind
{
    StationSlot,
    CarrierSlot,
}

/// <summary>账本中的位置。</summary>
public sealed record PositionRef(PositionOwnerRef Owner, string Name, PositionKind Kind)
{
    public override string ToString() => $"{Owner.Domain}/{Owner.Kind}/{Owner.Id}/{Name}";
}

/// <summary>位置定义：位置与可容纳的物料数。</summary>
public sealed record PositionDef(PositionRef Position, int Capacity);

/// <summary>一次实际观察的证据。</summary>
public sealed record MaterialEvidence(string EvidenceType, string SourceRef, DateTimeOffset ObservedAt, string? Note = null);

public enum OccupancyState
{
    Unknown,
    Empty,
    Known,
    Conflict,
}

/// <summary>位置占用及其版本。</summary>
public sealed record Occupancy(PositionRef Position, OccupancyState State, IReadOnlyList<MaterialRef> Materials, long Version);

/// <summary>物料所在之处。</summary>
public abstract record MaterialLocation;

/// <summary>物料在账本的某个位置。</summary>
public sealed record PositionLocation(PositionRef Position) : MaterialLocation;

/// <summary>物料已离开账本的所有位置。</summary>
public sealed record ExternalLocation : MaterialLocation;

public enum LocationConfidence
{
    Confirmed,
}

/// <summary>物料位置记录及其版本。</summary>
public sealed record LocationRecord(MaterialLocation Location, LocationConfidence Confidence, long Version);

/// <summary>账本操作结果。</summary>
public sealed record MaterialResult<T>(bool Succeeded, T? Value, string? ErrorCode, string? Message)
{
    public static MaterialResult<T> Success(T value) => new(true, value, null, null);

    public static MaterialResult<T> Rejected(string errorCode, string message) => new(false, default, errorCode, message);
}
