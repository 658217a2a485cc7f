/*
 * Contract for finding configured wafer stations by id, leniently or strictly, and for an
 * asynchronous initialization step.
 */
using Plugin.Component.WaferStation.Cfg;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.EqpSemi.Devices;
using BRAVANIA.Material.Services;

namespace Plugin.Component.WaferStation.Services;

public interface IWaferStationRegistry
{
    IReadOnlyList<IWaferStation> Stations { get; }
    IWaferStation? Find(string stationId);
    IWaferStation Get(string stationId);
    Task InitializeAsync(CancellationToken ct);
}
