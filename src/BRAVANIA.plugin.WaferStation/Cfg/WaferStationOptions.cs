/*
 * Holds the Device:WaferStation settings that the station registry reads: a list of entries, each
 * with an id, name, kind, slot capacity and cooling seconds, defaulting to Loader, 1 and 60.
 */
using BRAVANIA.Core.Cfg;
using BRAVANIA.EqpSemi.Devices;

namespace Plugin.Component.WaferStation.Cfg;

/// <summary>Cfg/.env: Device__WaferStation__Stations__N__*。</summary>
[CfgPath("Device:WaferStation")]
public sealed class WaferStationOptions
{
    public List<WaferStationCfg> Stations { get; set; } = new();
}

public sealed class WaferStationCfg
{
    public string StationId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public WaferStationKind Kind { get; set; } = WaferStationKind.Loader;
    public int Capacity { get; set; } = 1;
    public int CoolingSeconds { get; set; } = 60;
}
