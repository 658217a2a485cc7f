/*
 * Drives each flow node through StationRig helpers on the LOAD1 loader station, sometimes with
 * extra settings. Each test then checks the outcome in the ledger's occupancy and location
 * records, in what the station reports, and in the variables left in the rig's shared flow
 * context.
 */
using BRAVANIA.EqpSemi.Models;
using BRAVANIA.Material.Models;
using Plugin.Component.WaferStation.Nodes;

namespace WaferStation.Tests;

/// <summary>每个节点任务一个测试。</summary>
public class JobTests
{
    [Fact]
    public async Task ConfirmEmpty_MakesUnknownSlotEmpty_ThenFindFreeGivesIt()
    {
        // Capacity=2 uses index 0, so it widens LOAD1 itself. Slot 1 stays Unknown and only slot 2
        // is confirmed empty, so the free slot found must be 2, not 1.
        var rig = await StationRig.StartAsync(StationRig.Loader, "Stations:0:Capacity=2");

        Assert.True((await rig.ConfirmEmptyAsync("LOAD1", 2)).Succeeded);
        Assert.Equal(OccupancyState.Empty, (await rig.Ledger.GetOccupancyAsync(rig.Registry.Get("LOAD1").GetPosition(2)))?.State);
        var found = await rig.RunAsync(new WaferStationFindFreeNode(null, rig.Registry) { StationId = "LOAD1", ResultVariable = "free" });
        Assert.True(found.Succeeded);
        // GetVariable<int> gives 0 when the variable is missing or not an int, so reading 2 shows
        // the node stored the slot number.
        Assert.Equal(2, rig.Context.GetVariable<int>("free"));
    }

    [Fact]
    public async Task Placed_MovesTrackedWaferFromCarrierIntoSlot_AndStationShowsIt()
    {
        var rig = await StationRig.StartAsync(StationRig.Loader);
        var station = rig.Registry.Get("LOAD1");
        await rig.ConfirmEmptyAsync("LOAD1", 1);
        var carrier = await rig.CarryAsync("W01");
        var changes = 0;
        // Subscribing only after setup means the count sees just the placement, which must raise
        // exactly one event.
        station.SlotsChanged += (_, _) => changes++;

        Assert.True((await rig.PlacedAsync("LOAD1", 1, "W01")).Succeeded);
        Assert.Equal(new PositionLocation(station.GetPosition(1)), (await rig.Ledger.GetLocationAsync(SemiRefs.Wafer("W01")))?.Location);
        // The in-memory ledger rejects a wafer listed in two positions, so the slot can gain W01
        // only if the same sync empties its carrier; this checks the carrier side.
        Assert.Empty((await rig.Ledger.GetOccupancyAsync(carrier))!.Materials);
        Assert.Equal("W01", (await station.GetWaferAsync(1))?.WaferId);
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task FindReadyAndWaitReady_WaitForCoolingOnCoolingStation_NotOnLoader()
    {
        var rig = await StationRig.StartAsync(StationRig.Loader, "Stations:1:StationId=COOL1", "Stations:1:Kind=Cooling", "Stations:1:CoolingSeconds=1");
        await rig.LoadAsync("LOAD1", 1, "W01");
        await rig.LoadAsync("COOL1", 1, "W02");
        WaferStationFindReadyNode FindReady(string stationId) => new(null, rig.Registry) { StationId = stationId, ResultVariable = stationId };

        Assert.True((await rig.RunAsync(FindReady("LOAD1"))).Succeeded);
        Assert.False((await rig.RunAsync(FindReady("COOL1"))).Succeeded);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        Assert.True((await rig.RunAsync(new WaferStationWaitReadyNode(null, rig.Registry) { StationId = "COOL1", TimeoutSeconds = 10 })).Succeeded);
        // The 0.5 to 5 second window leaves room for scheduling delay around the one-second
        // cooling, while the lower bound shows the node really waited.
        Assert.InRange(watch.Elapsed.TotalSeconds, 0.5, 5);
        Assert.True((await rig.RunAsync(FindReady("COOL1"))).Succeeded);
        Assert.Equal(1, rig.Context.GetVariable<int>("COOL1"));
    }

    [Fact]
    public async Task Removed_SucceedsOnceLedgerMovedWaferToAnotherPositionOrOutOfAll()
    {
        var rig = await StationRig.StartAsync(StationRig.Loader, "Stations:0:Capacity=2");
        var station = rig.Registry.Get("LOAD1");
        var carrier = await rig.LoadAsync("LOAD1", 1, "W01");
        await rig.LoadAsync("LOAD1", 2, "W02");
        // W01 goes back into its own carrier, while W02 leaves every position and the ledger
        // records it as External. Removed must succeed in both cases.
        await rig.MoveAsync("W01", station.GetPosition(1), carrier);
        await rig.MoveAsync("W02", station.GetPosition(2), null);

        Assert.Equal("W01", (await rig.RemovedAsync("LOAD1", 1, "W01")).Value);
        Assert.Equal("W02", (await rig.RemovedAsync("LOAD1", 2, "W02")).Value);
        Assert.Null(await station.FindReadySlotAsync());
    }
}
