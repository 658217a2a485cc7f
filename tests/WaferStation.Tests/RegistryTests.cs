/*
 * Builds a two-station registry without starting it and checks that stations keep configuration
 * order and are found by id regardless of case. After InitializeAsync, every slot from 1 to
 * Capacity must be in the ledger as Unknown.
 */
using BRAVANIA.EqpSemi.Devices;
using BRAVANIA.Material.Models;

namespace WaferStation.Tests;

public class RegistryTests
{
    [Fact]
    public async Task Registry_PublishesConfiguredStations_AndRegistersEverySlotAsUnknown()
    {
        var rig = new StationRig(
            "Stations:0:StationId=LOAD1", "Stations:0:Capacity=2",
            "Stations:1:StationId=COOL1", "Stations:1:Kind=Cooling", "Stations:1:Capacity=3");

        Assert.Equal(["LOAD1", "COOL1"], rig.Registry.Stations.Select(station => station.StationId));
        var cooling = rig.Registry.Find("cool1");
        Assert.Equal(WaferStationKind.Cooling, cooling?.Kind);
        Assert.Same(cooling, rig.Registry.Get("Cool1"));
        Assert.Null(rig.Registry.Find("NOPE"));

        await rig.Registry.InitializeAsync(CancellationToken.None);
        foreach (var station in rig.Registry.Stations)
        {
            for (var slot = 1; slot <= station.Capacity; slot++)
                Assert.Equal(OccupancyState.Unknown, (await rig.Ledger.GetOccupancyAsync(station.GetPosition(slot)))?.State);
        }
    }
}
