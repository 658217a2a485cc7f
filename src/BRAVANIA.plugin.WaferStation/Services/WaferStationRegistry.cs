/*
 * Builds one station object per configured entry in its constructor. Entries with a blank id, or
 * an id already used regardless of case, throw and stop construction. Lookups compare ids
 * case-insensitively: Find returns null on a miss, and Get throws. InitializeAsync awaits the
 * stations one at a time in configuration order, and Dispose disposes each one.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Component.WaferStation.Cfg;
using BRAVANIA.EqpSemi.Devices;
using BRAVANIA.EqpSemi.Tracking;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Material.Abstractions;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.Core.Abstractions;

namespace Plugin.Component.WaferStation.Services;

/// <summary>
/// 按当前设备方案的 Device/WaferStation 配置发布可直接获得的工位实例。
/// </summary>
[Singleton<IWaferStationRegistry>]
public sealed class WaferStationRegistry : IWaferStationRegistry, IDisposable
{
    private readonly ILogService? _logger;
    /// <summary>
    /// Kept in configuration order and filled only in the constructor; Stations exposes this same
    /// list through the read-only interface.
    /// </summary>
    private readonly List<ConfiguredWaferStation> _stations = new();

    public WaferStationRegistry(
        IActiveMachineDefinition active,
        IMaterialLedger ledger,
        IWaferTrackingService tracking,
        ILogService? logger = null)
    {
        ArgumentNullException.ThrowIfNull(active);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(tracking);
        _logger = logger;
        // The options are read once, here; the station list is never rebuilt afterwards.
        var section = active.Capture().ReadConfiguration<WaferStationOptions>(
            "Device",
            "WaferStation");
        foreach (var config in section.Stations)
        {
            if (string.IsNullOrWhiteSpace(config.StationId))
                throw new InvalidOperationException("Device:WaferStation 存在缺少 StationId 的工位配置。");
            // The duplicate check ignores case, so "WS1" and "ws1" conflict and the second entry
            // throws.
            if (_stations.Any(station => string.Equals(station.StationId, config.StationId, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("晶圆工位 StationId 重复：" + config.StationId);
            _stations.Add(new ConfiguredWaferStation(config, ledger, tracking, _logger));
        }

        _logger?.Info($"晶圆工位注册表就绪：{_stations.Count} 个工位");
    }

    public IReadOnlyList<IWaferStation> Stations => _stations;

    public IWaferStation? Find(string stationId)
        => _stations.FirstOrDefault(s => string.Equals(s.StationId, stationId, StringComparison.OrdinalIgnoreCase));

    public IWaferStation Get(string stationId)
        => Find(stationId) ?? throw new InvalidOperationException("未找到晶圆工位 " + stationId + "，请检查 Device:WaferStation 配置。");

    public async Task InitializeAsync(CancellationToken ct)
    {
        // Awaited one by one, so a station that throws or is cancelled ends the loop and the
        // stations after it are never initialized.
        foreach (var station in _stations) await station.InitializeAsync(ct).ConfigureAwait(false);
    }

    public void Dispose()
    {
        foreach (var station in _stations) station.Dispose();
    }
}
