// Stand-in for the BRAVANIA material ledger's commands (BRAVANIA.Material.Commands).
using BRAVANIA.Material.Models;

namespace BRAVANIA.Material.Commands;

/// <summary>登记位置及其初始占用状态。</summary>
public sealed record RegisterPositionCommand(PositionDef Definition, MaterialEvidence Evidence, OccupancyState InitialState);

/// <summary>按证据记录一个位置的物料。</summary>
public sealed record RecordOccupancyCommand(PositionRef Position, IReadOnlyList<MaterialRef> Materials, long ExpectedVersion, MaterialEvidence Evidence);

/// <summary>按证据同时改变多个位置，全部成功或全部不变。</summary>
public sealed record SyncOccupancyCommand(IReadOnlyList<OccupancyChange> Changes, MaterialEvidence Evidence);

/// <summary>一个位置的新物料清单。</summary>
public sealed record OccupancyChange(PositionRef Position, IReadOnlyList<MaterialRef> Materials, long ExpectedVersion);
