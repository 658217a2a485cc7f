/*
 * Covers the refusals and limits the node tasks rely on: missing or PositionCatalog evidence,
 * unknown stations and bad slots, untracked wafers, occupied slots, removal the ledger
 * contradicts, cooling restart, invalid settings and the wait timeout. The cooling test builds a
 * ConfiguredWaferStation directly so it can supply its own clock.
 */
using BRAVANIA.EqpSemi.Devices;
using BRAVANIA.EqpSemi.Models;
using Plugin.Component.WaferStation.Cfg;
using Plugin.Component.WaferStation.Nodes;
using Plugin.Component.WaferStation.Services;

namespace WaferStation.Tests;

/// <summary>节点任务所依赖的规则与错误路径。</summary>
public class RuleTests
{
    [Fact]
    public async Task Evidence_MissingOrPositionCatalog_IsRefusedAndLedgerUnchanged()
    {
        var rig = await StationRig.StartAsync(StationRig.Loader);
        var position = rig.Registry.Get("LOAD1").GetPosition(1);
        await rig.CarryAsync("W01");
        // The loop runs once with the evidence variable cleared and once with PositionCatalog
        // evidence. The in-memory ledger only checks that an evidence type is present and never
        // answers MAT.RECOVERY.REQUIRED, so this refusal comes from the station side.
        foreach (var evidence in new object?[] { null, StationRig.Evidence("PositionCatalog") })
        {
            rig.Context.SetVariable("evidence", evidence);
            var version = (await rig.Ledger.GetOccupancyAsync(position))!.Version;
            foreach (var result in new[] { await rig.ConfirmEmptyAsync("LOAD1", 1), await rig.PlacedAsync("LOAD1", 1, "W01"), await rig.RemovedAsync("LOAD1", 1, "W01") })
                Assert.StartsWith("MAT.RECOVERY.REQUIRED", result.Message);
            // Every accepted sync raises a position's version by one, so an unchanged version
            // shows none of the three calls wrote to the ledger.
            Assert.Equal(version, (await rig.Ledger.GetOccupancyAsync(position))!.Version);
        }
    }

    [Fact]
    public async Task StationLookup_UnknownStationFails_SlotOutOfRangeAndUninitializedStationThrow()
    {
        var rig = new StationRig(StationRig.Loader);
        var station = rig.Registry.Get("LOAD1");
        await Assert.ThrowsAsync<InvalidOperationException>(() => station.FindFreeSlotAsync());
        await rig.Registry.InitializeAsync(CancellationToken.None);

        Assert.StartsWith("未找到晶圆工位", (await rig.ConfirmEmptyAsync("NOPE", 1)).Message);
        // LOAD1 has one slot. A bad slot number escapes the node as an exception, while an unknown
        // station becomes a failed result. GetPosition(0) throwing shows that slot numbers start
        // at 1.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => rig.ConfirmEmptyAsync("LOAD1", 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => station.GetPosition(0));
    }

    [Fact]
    public async Task Placement_RefusesUntrackedWaferAndOccupiedSlot_AndUnknownSlotsAreNotFree()
    {
        var rig = await StationRig.StartAsync(StationRig.Loader);
        // Right after start every slot is Unknown, and an Unknown slot is not offered as free.
        Assert.Null(await rig.Registry.Get("LOAD1").FindFreeSlotAsync());
        Assert.StartsWith("MAT.REFERENCE.NOT_FOUND", (await rig.PlacedAsync("LOAD1", 1, "GHOST")).Message);

        await rig.LoadAsync("LOAD1", 1, "W01");
        await rig.CarryAsync("W02");
        Assert.StartsWith("MAT.RECOVERY.REQUIRED", (await rig.PlacedAsync("LOAD1", 1, "W02")).Message);
    }

    [Fact]
    public async Task Removal_FailsWhileLedgerHoldsWaferInSlot_AndOccupiedSlotIsNotConfirmedEmpty()
    {
        var rig = await StationRig.StartAsync(StationRig.Loader);
        await rig.LoadAsync("LOAD1", 1, "W01");

        // Nothing moved W01 in the ledger, so the removal report contradicts it and fails, unlike
        // the JobTests case where the ledger moved the wafer first.
        Assert.False((await rig.RemovedAsync("LOAD1", 1, "W01")).Succeeded);
        Assert.False((await rig.ConfirmEmptyAsync("LOAD1", 1)).Succeeded);
        Assert.Equal("W01", (await rig.Registry.Get("LOAD1").GetWaferAsync(1))?.WaferId);
    }

    [Fact]
    public async Task Cooling_RestartsWhenWaferIsMovedOutAndBack()
    {
        var now = new DateTime(2026, 1, 1);
        var rig = new StationRig();
        // The clock delegate captures the local now, so advancing now drives cooling without real
        // waiting. Only the rig's ledger and tracking service are used here.
        var station = new ConfiguredWaferStation(
            new WaferStationCfg { StationId = "COOL1", Kind = WaferStationKind.Cooling, CoolingSeconds = 10 }, rig.Ledger, rig.Tracking, clock: () => now);
        await station.InitializeAsync(CancellationToken.None);
        var evidence = StationRig.Evidence();
        await station.ConfirmEmptyAsync(1, evidence);
        var carrier = await rig.CarryAsync("W01");
        Assert.True((await station.NotifyPlacedAsync(1, SemiRefs.Wafer("W01"), evidence)).Succeeded);
        now = now.AddSeconds(10);
        Assert.True(await station.IsSlotReadyAsync(1));

        await rig.MoveAsync("W01", station.GetPosition(1), carrier);
        await rig.MoveAsync("W01", carrier, station.GetPosition(1));
        // Moving W01 out to its carrier and back through the ledger alone makes the station treat
        // it as a new arrival, so the slot is not ready even before any NotifyPlaced.
        Assert.False(await station.IsSlotReadyAsync(1));
        Assert.True((await station.NotifyPlacedAsync(1, SemiRefs.Wafer("W01"), evidence)).Succeeded);
        // The move-back and this notification share one clock value, so a further full 10 seconds
        // are needed.
        Assert.False(await station.IsSlotReadyAsync(1));
        now = now.AddSeconds(10);
        Assert.True(await station.IsSlotReadyAsync(1));
    }

    /// <summary>
    /// Each case pairs a message fragment with settings, and each must make the rig's constructor
    /// throw. The duplicate ids differ only in case, matching the case-insensitive lookup.
    /// </summary>
    [Theory]
    [InlineData("缺少 StationId", "Stations:0:Name=A")]
    [InlineData("StationId 重复", "Stations:0:StationId=A", "Stations:1:StationId=a")]
    [InlineData("容量必须大于 0", "Stations:0:StationId=A", "Stations:0:Capacity=0")]
    [InlineData("冷却时间不能为负", "Stations:0:StationId=A", "Stations:0:CoolingSeconds=-1")]
    public void Configuration_InvalidStationStopsRegistry(string message, params string[] settings)
        => Assert.Contains(message, Assert.ThrowsAny<Exception>(() => new StationRig(settings)).Message);

    [Fact]
    public async Task WaitReady_TimeoutReturnsFailureNamingIt()
    {
        var rig = await StationRig.StartAsync(StationRig.Loader);
        // Slot 1 of LOAD1 is still Unknown and holds no wafer, so it never becomes ready and the
        // one-second timeout runs out; the message gives the timeout in seconds.
        var result = await rig.RunAsync(new WaferStationWaitReadyNode(null, rig.Registry) { StationId = "LOAD1", TimeoutSeconds = 1 });
        Assert.Contains("等待可取超时（1s）", result.Message);
    }
}
