/*
 * Fixed-slot wafer station whose occupancy lives only in the material ledger. The constructor
 * builds one position per slot. InitializeAsync must register each position as Unknown before any
 * read, or ReadOccupancyAsync throws. Placement, removal and empty confirmations each require
 * fresh evidence, run one at a time under a semaphore, and check that ledger occupancy agrees with
 * the wafer's ledger location. On success they adjust an in-memory cooling timer and raise
 * SlotsChanged. Readiness queries read the ledger and tracking service; on cooling stations, they
 * also require a matching cooling start that has aged long enough.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Component.WaferStation.Cfg;
using BRAVANIA.EqpSemi.Devices;
using BRAVANIA.EqpSemi.Models;
using BRAVANIA.EqpSemi.Tracking;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Material.Abstractions;
using BRAVANIA.Material.Commands;
using BRAVANIA.Material.Models;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.Core.Abstractions;

namespace Plugin.Component.WaferStation.Services;

/// <summary>
/// 以账本为唯一权威的固定 Slot 组件：登记位置本身不承诺已有晶圆，必须由确认动作提交证据。
/// </summary>
public sealed class ConfiguredWaferStation : IWaferStation, IDisposable
{
    /// <summary>
    /// Serializes NotifyPlacedAsync, NotifyRemovedAsync and ConfirmEmptyAsync, so their
    /// read-check-commit sequences against the ledger cannot interleave.
    /// </summary>
    private readonly SemaphoreSlim _observationGate = new(1, 1);
    /// <summary>
    /// Guards _cooling. Readiness checks read it without holding the semaphore.
    /// </summary>
    private readonly object _coolingGate = new();
    /// <summary>
    /// Keyed by 1-based slot number. The entries exist only in memory, so a new instance starts
    /// with none, and no slot on a cooling station is ready until a placement is notified again.
    /// </summary>
    private readonly Dictionary<int, CoolingStart> _cooling = new();
    private readonly WaferStationCfg _config;
    private readonly IMaterialLedger _ledger;
    private readonly IWaferTrackingService _tracking;
    private readonly ILogService? _logger;
    /// <summary>
    /// Injectable time source for cooling. It defaults to local DateTime.Now.
    /// </summary>
    private readonly Func<DateTime> _clock;
    private readonly PositionRef[] _positions;
    /// <summary>
    /// Volatile so that readers on other threads see the flag set at the end of InitializeAsync.
    /// </summary>
    private volatile bool _initialized;

    public ConfiguredWaferStation(
        WaferStationCfg config,
        IMaterialLedger ledger,
        IWaferTrackingService tracking,
        ILogService? logger = null,
        Func<DateTime>? clock = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _tracking = tracking ?? throw new ArgumentNullException(nameof(tracking));
        ArgumentException.ThrowIfNullOrWhiteSpace(config.StationId, nameof(config.StationId));
        // A CoolingSeconds of 0 is allowed; a slot is then ready as soon as its cooling start is
        // recorded.
        if (config.Capacity <= 0 || config.CoolingSeconds < 0)
            throw new ArgumentException($"工位 {config.StationId} 的容量必须大于 0，冷却时间不能为负。", nameof(config));
        _logger = logger;
        _clock = clock ?? (() => DateTime.Now);
        _positions = new PositionRef[config.Capacity];
        var owner = new PositionOwnerRef("Semi", "WaferStation", config.StationId);
        // Slot names use at least two digits: slot 1 becomes "Slot.01" and slot 12 becomes
        // "Slot.12". Array index = slot number − 1.
        for (var index = 1; index <= config.Capacity; index++)
            _positions[index - 1] = new PositionRef(owner, $"Slot.{index:00}", PositionKind.StationSlot);
    }

    public string StationId => _config.StationId;
    public string Name => _config.Name;
    public WaferStationKind Kind => _config.Kind;
    public int Capacity => _positions.Length;
    public event EventHandler? SlotsChanged;

    internal async Task InitializeAsync(CancellationToken ct)
    {
        // If any registration fails, the method throws before the flag is set, so a later call
        // starts again from the first position.
        if (_initialized) return;
        foreach (var position in _positions)
        {
            var evidence = new MaterialEvidence("PositionCatalog", StationId, DateTimeOffset.UtcNow, "登记工位位置，不声明占用状态。");
            var result = await _ledger.RegisterPositionAsync(
                new RegisterPositionCommand(new PositionDef(position, 1), evidence, OccupancyState.Unknown), ct).ConfigureAwait(false);
            if (!result.Succeeded)
                throw new InvalidOperationException($"工位位置 {position} 登记失败：{result.ErrorCode} {result.Message}");
        }
        _initialized = true;
    }

    public PositionRef GetPosition(int slotNumber)
    {
        // Slots are 1-based. With Capacity 4, the values 0 and 5 throw and 1..4 pass.
        if (slotNumber < 1 || slotNumber > Capacity)
            throw new ArgumentOutOfRangeException(nameof(slotNumber), slotNumber, $"工位 {StationId} 槽位号必须在 1..{Capacity} 范围内。");
        return _positions[slotNumber - 1];
    }

    public async Task<Wafer?> GetWaferAsync(int slotNumber, CancellationToken ct = default)
        => (await ReadOccupiedSlotAsync(slotNumber, ct).ConfigureAwait(false))?.Wafer;

    public async Task<bool> IsSlotReadyAsync(int slotNumber, CancellationToken ct = default)
    {
        var snapshot = await ReadOccupiedSlotAsync(slotNumber, ct).ConfigureAwait(false);
        // Null means the slot does not hold exactly one wafer confirmed at this position.
        if (snapshot?.Location is null) return false;
        // Non-cooling stations are ready as soon as a confirmed wafer sits in the slot.
        if (Kind != WaferStationKind.Cooling) return true;

        lock (_coolingGate)
        {
            // All conditions must hold. For example, with CoolingSeconds 60 and a placement at
            // 10:00:00, the slot is ready from 10:01:00. If the wafer left and came back, the
            // location version differs, so the slot stays not ready until NotifyPlacedAsync
            // records a new start.
            return _cooling.TryGetValue(slotNumber, out var start)
                && start.Material == snapshot.Material
                && start.LocationVersion == snapshot.Location.Version
                && _clock() - start.PlacedAt >= TimeSpan.FromSeconds(_config.CoolingSeconds);
        }
    }

    public async Task<int?> FindFreeSlotAsync(CancellationToken ct = default)
    {
        for (var slot = 1; slot <= Capacity; slot++)
        {
            var occupancy = await ReadOccupancyAsync(slot, ct).ConfigureAwait(false);
            // The slot must be Empty and hold no materials. Unknown, Known and Conflict slots are
            // skipped, and the lowest qualifying number wins.
            if (occupancy.State == OccupancyState.Empty && occupancy.Materials.Count == 0) return slot;
        }
        return null;
    }

    public async Task<int?> FindReadySlotAsync(CancellationToken ct = default)
    {
        for (var slot = 1; slot <= Capacity; slot++)
        {
            // Each probe reads the ledger and, for cooling stations, the timer. The first ready
            // slot by number is returned.
            if (await IsSlotReadyAsync(slot, ct).ConfigureAwait(false)) return slot;
        }
        return null;
    }

    public async Task<bool> WaitUntilReadyAsync(int slotNumber, TimeSpan timeout, CancellationToken ct = default)
    {
        // Called only to validate the slot number, so a bad number throws before any waiting.
        GetPosition(slotNumber);
        if (timeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(timeout), "等待超时必须大于零。");
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (watch.Elapsed < timeout)
        {
            ct.ThrowIfCancellationRequested();
            if (await IsSlotReadyAsync(slotNumber, ct).ConfigureAwait(false)) return true;
            var remaining = timeout - watch.Elapsed;
            if (remaining <= TimeSpan.Zero) break;
            // Polls every 500 ms, or sooner when less time remains, so the wait does not overshoot
            // the timeout by a full interval.
            await Task.Delay(remaining < TimeSpan.FromMilliseconds(500) ? remaining : TimeSpan.FromMilliseconds(500), ct).ConfigureAwait(false);
        }
        // Cancellation throws rather than being reported as a plain timeout (false).
        ct.ThrowIfCancellationRequested();
        return false;
    }

    public async Task<MaterialResult<Wafer>> NotifyPlacedAsync(
        int slotNumber, MaterialRef material, MaterialEvidence evidence, CancellationToken ct = default)
    {
        var position = GetPosition(slotNumber);
        // Evidence is checked before any ledger access. Registration-type evidence does not count
        // here.
        if (!HasPositionEvidence(evidence))
            return RecoveryRequired("放片缺少本次实际位置证据，不能登记成功。");
        var wafer = _tracking.FindWafer(material);
        if (wafer is null)
            return MaterialResult<Wafer>.Rejected("MAT.REFERENCE.NOT_FOUND", $"晶圆 {material} 尚未在追踪服务登记。");

        // The semaphore is taken only after the cheap checks, and the finally block always
        // releases it.
        await _observationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var target = await ReadOccupancyAsync(slotNumber, ct).ConfigureAwait(false);
            var location = await _ledger.GetLocationAsync(material, ct).ConfigureAwait(false);
            // The wafer must sit at a confirmed position, not in transit, at an external location,
            // or unknown.
            if (location?.Location is not PositionLocation source
                || location.Confidence != LocationConfidence.Confirmed)
                return RecoveryRequired("晶圆来源未确认或仍在搬运；请由原搬运动作完成或恢复，不能另行覆盖位置。");
            // A target in Unknown or Empty state with no materials passes. A conflict, or any
            // other material, blocks placement.
            if (target.State == OccupancyState.Conflict
                || target.Materials.Any(item => item != material))
                return RecoveryRequired("目标槽位已有其他物料或占用异常，需核对实际位置。");

            // If the ledger still places the wafer elsewhere, its occupancy is moved here.
            // Otherwise the wafer is already recorded here, and the slot must list it as Known,
            // which makes repeating a notify harmless.
            if (source.Position != position)
            {
                if (target.Materials.Contains(material))
                    return RecoveryRequired("晶圆位置与目标占用矛盾，不能自动修正。");
                // The source slot must be Known and list the wafer before it can be removed from
                // it.
                var sourceOccupancy = await _ledger.GetOccupancyAsync(source.Position, ct).ConfigureAwait(false);
                if (sourceOccupancy is not { State: OccupancyState.Known }
                    || !sourceOccupancy.Materials.Contains(material))
                    return RecoveryRequired("晶圆来源位置与占用记录不一致，需重新核对。");
                // Re-reading the version catches a move by another writer since the first read.
                if ((await _ledger.GetLocationAsync(material, ct).ConfigureAwait(false))?.Version != location.Version)
                    return RecoveryRequired("提交观察前晶圆位置已变化，请重新取得位置证据。");
                // Both position changes go in one command, each carrying the occupancy version
                // read above.
                var result = await _ledger.SyncOccupancyAsync(new SyncOccupancyCommand(
                    [
                        new OccupancyChange(source.Position, sourceOccupancy.Materials.Where(item => item != material).ToArray(), sourceOccupancy.Version),
                        new OccupancyChange(position, [material], target.Version),
                    ], evidence), ct).ConfigureAwait(false);
                if (!result.Succeeded) return RecoveryRequired("放片位置提交被拒：" + result.ErrorCode + " " + result.Message);
                // Re-read so the cooling start records the version produced by the sync.
                location = await _ledger.GetLocationAsync(material, ct).ConfigureAwait(false);
            }
            else if (target.State != OccupancyState.Known || !target.Materials.Contains(material))
            {
                return RecoveryRequired("晶圆位置与本槽位占用记录不一致，需重新核对。");
            }
            // This final check covers both branches: the wafer must now be confirmed at this slot.
            if (location?.Location is not PositionLocation confirmed || confirmed.Position != position
                || location.Confidence != LocationConfidence.Confirmed)
                return RecoveryRequired("位置提交后晶圆已不在本槽位，不能启动冷却。");
            lock (_coolingGate)
            {
                // The start is kept when the same wafer and version are already recorded. A
                // repeated notify for the same placement therefore does not restart cooling, but a
                // new version does.
                if (!_cooling.TryGetValue(slotNumber, out var start) || start.Material != material
                    || start.LocationVersion != location.Version)
                    _cooling[slotNumber] = new CoolingStart(material, location.Version, _clock());
            }

            _logger?.Info($"工位 {StationId}/Slot{slotNumber} 放片确认：{wafer.WaferId}");
            // Handlers run synchronously while the semaphore is still held.
            SlotsChanged?.Invoke(this, EventArgs.Empty);
            return MaterialResult<Wafer>.Success(wafer);
        }
        finally { _observationGate.Release(); }
    }

    public async Task<MaterialResult<Wafer>> NotifyRemovedAsync(
        int slotNumber, MaterialRef material, MaterialEvidence evidence, CancellationToken ct = default)
    {
        var position = GetPosition(slotNumber);
        if (!HasPositionEvidence(evidence))
            return RecoveryRequired("取片缺少本次实际位置证据，不能登记成功。");
        var wafer = _tracking.FindWafer(material);
        if (wafer is null)
            return MaterialResult<Wafer>.Rejected("MAT.REFERENCE.NOT_FOUND", $"晶圆 {material} 尚未在追踪服务登记。");
        await _observationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var occupancy = await ReadOccupancyAsync(slotNumber, ct).ConfigureAwait(false);
            var location = await _ledger.GetLocationAsync(material, ct).ConfigureAwait(false);
            // This method changes nothing in the ledger. The move must already be committed: the
            // slot must be Empty with no materials, and the wafer's location must be confirmed.
            if (occupancy is not { State: OccupancyState.Empty, Materials.Count: 0 }
                || location is null || location.Confidence != LocationConfidence.Confirmed)
                return RecoveryRequired("账本尚未确认源槽位已空及晶圆的新位置，请完成或恢复原搬运。");
            if (location.Location is PositionLocation destination)
            {
                var target = await _ledger.GetOccupancyAsync(destination.Position, ct).ConfigureAwait(false);
                // The destination must be a different position that lists the wafer as Known
                // occupancy.
                if (destination.Position == position || target is not { State: OccupancyState.Known }
                    || !target.Materials.Contains(material))
                    return RecoveryRequired("晶圆目标位置尚未确认，不能仅凭取片命令清除工位记录。");
            }
            else if (location.Location is not ExternalLocation)
            {
                return RecoveryRequired("晶圆仍在搬运或位置未知，不能登记取片成功。");
            }
            // Removing the cooling entry means a later wafer in this slot starts a fresh timer.
            lock (_coolingGate) { _cooling.Remove(slotNumber); }
            _logger?.Info($"工位 {StationId}/Slot{slotNumber} 取片确认：{wafer.WaferId}");
            SlotsChanged?.Invoke(this, EventArgs.Empty);
            return MaterialResult<Wafer>.Success(wafer);
        }
        finally { _observationGate.Release(); }
    }

    public async Task<MaterialResult<Occupancy>> ConfirmEmptyAsync(
        int slotNumber, MaterialEvidence evidence, CancellationToken ct = default)
    {
        var position = GetPosition(slotNumber);
        // This method returns an Occupancy result, so it builds the same recovery code directly
        // instead of calling RecoveryRequired.
        if (!HasPositionEvidence(evidence))
            return MaterialResult<Occupancy>.Rejected("MAT.RECOVERY.REQUIRED", "缺少本次实际空位证据，不能把槽位标为空。");
        await _observationGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var occupancy = await ReadOccupancyAsync(slotNumber, ct).ConfigureAwait(false);
            // Unknown or Empty slots with no materials may be confirmed. This is how a newly
            // registered slot becomes usable by FindFreeSlotAsync.
            if (occupancy.Materials.Count != 0 || occupancy.State == OccupancyState.Conflict)
                return MaterialResult<Occupancy>.Rejected("MAT.RECOVERY.REQUIRED", "槽位仍登记有料或存在冲突，请完成或恢复原搬运。");
            // Records an empty material list against the occupancy version just read.
            var result = await _ledger.RecordOccupancyAsync(new RecordOccupancyCommand(
                position, [], occupancy.Version, evidence), ct).ConfigureAwait(false);
            if (!result.Succeeded)
                return MaterialResult<Occupancy>.Rejected("MAT.RECOVERY.REQUIRED", "空位确认被拒：" + result.ErrorCode + " " + result.Message);
            lock (_coolingGate) { _cooling.Remove(slotNumber); }
            SlotsChanged?.Invoke(this, EventArgs.Empty);
            // The ledger's result is returned as is.
            return result;
        }
        finally { _observationGate.Release(); }
    }

    private async Task<Occupancy> ReadOccupancyAsync(int slotNumber, CancellationToken ct)
    {
        var position = GetPosition(slotNumber);
        if (!_initialized)
            throw new InvalidOperationException($"工位 {StationId} 尚未完成位置初始化。");
        // Reads fail loudly rather than treating an unregistered or uninitialized slot as empty.
        return await _ledger.GetOccupancyAsync(position, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"工位位置 {position} 未在账本登记。");
    }

    private async Task<WaferSnapshot?> ReadOccupiedSlotAsync(int slotNumber, CancellationToken ct)
    {
        var occupancy = await ReadOccupancyAsync(slotNumber, ct).ConfigureAwait(false);
        // The slot must be Known with exactly one material. The tracking service must also confirm
        // that wafer at this same position.
        if (occupancy is not { State: OccupancyState.Known } || occupancy.Materials.Count != 1) return null;
        var snapshot = await _tracking.GetWaferAsync(occupancy.Materials[0], ct).ConfigureAwait(false);
        return snapshot?.Location?.Location is PositionLocation position
            && position.Position == GetPosition(slotNumber)
            && snapshot.Location.Confidence == LocationConfidence.Confirmed
            ? snapshot
            : null;
    }

    /// <summary>
    /// Evidence needs a type, a source and a non-default time. The "PositionCatalog" type, which
    /// InitializeAsync uses for registration, is excluded case-insensitively so it cannot stand in
    /// as placement proof.
    /// </summary>
    private static bool HasPositionEvidence(MaterialEvidence? evidence)
        => evidence is not null
           && !string.IsNullOrWhiteSpace(evidence.EvidenceType)
           && !string.IsNullOrWhiteSpace(evidence.SourceRef)
           && evidence.ObservedAt != default
           && !string.Equals(evidence.EvidenceType, "PositionCatalog", StringComparison.OrdinalIgnoreCase);

    private static MaterialResult<Wafer> RecoveryRequired(string message)
        => MaterialResult<Wafer>.Rejected("MAT.RECOVERY.REQUIRED", message);

    public void Dispose()
    {
        _observationGate.Dispose();
    }

    /// <summary>
    /// Record equality is not used; the fields are compared one by one in IsSlotReadyAsync and
    /// NotifyPlacedAsync.
    /// </summary>
    private sealed record CoolingStart(MaterialRef Material, long LocationVersion, DateTime PlacedAt);
}
