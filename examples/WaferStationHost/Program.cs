/*
 * Runs a console host that drives one wafer station through a load-and-unload cycle against an
 * in-memory material ledger. Settings from Cfg/.env, overlaid by environment variables, feed the
 * machine definition in the DI container. After every slot is confirmed empty, each wafer gets its
 * own host carrier position, is placed in a free station slot, then is waited on and moved back to
 * its carrier. All nodes share one FlowContext, so a value written by one node, such as the chosen
 * free slot, is read by later steps.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.EqpSemi.Models;
using BRAVANIA.EqpSemi.Tracking;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Machine.Configuration;
using BRAVANIA.Material.Abstractions;
using BRAVANIA.Material.Commands;
using BRAVANIA.Material.Models;
using BRAVANIA.Material.Services;
using BRAVANIA.Plugin.SDK.Registration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Component.WaferStation.Nodes;
using Plugin.Component.WaferStation.Services;

// At least a station ID plus one wafer ID are required; otherwise usage is printed and the exit
// code is 1.
if (args.Length < 2)
{
    Console.WriteLine("用法：dotnet run --project examples/WaferStationHost -- <工位ID> <晶圆ID>...");
    return 1;
}

try
{
    // Cfg/.env 的 KEY=VALUE（__ 分隔配置节），再由进程环境变量覆盖。
    var settings = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Cfg", ".env"))
        .Where(line => line.Contains('=') && !line.TrimStart().StartsWith('#'))
        .Select(line => line.Split('=', 2))
        .ToDictionary(pair => pair[0].Trim().Replace("__", ConfigurationPath.KeyDelimiter), pair => (string?)pair[1].Trim());
    // A line such as Machine__Name=A becomes key Machine:Name. Duplicate keys in the file make
    // ToDictionary throw ArgumentException, which the catch below turns into exit code 1.
    var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).AddEnvironmentVariables().Build();

    var ledger = new InMemoryMaterialLedger();
    var tracking = new WaferTrackingService(ledger);
    // The same ledger and tracking instances are registered, so the host and the plugin nodes work
    // on one shared state.
    await using var provider = new ServiceCollection()
        .AddSingleton<ILogService, ConsoleLogService>()
        .AddSingleton<IActiveMachineDefinition>(new ActiveMachineDefinition(configuration))
        .AddSingleton<IMaterialLedger>(ledger)
        .AddSingleton<IWaferTrackingService>(tracking)
        .AddPluginSingletons(typeof(IWaferStationRegistry).Assembly)
        .BuildServiceProvider();
    var registry = provider.GetRequiredService<IWaferStationRegistry>();
    // The registry is initialized before Get is called with the first argument.
    await registry.InitializeAsync(CancellationToken.None);
    var station = registry.Get(args[0]);
    var context = new FlowContext();
    // Set once, so every node that reads "evidence" gets this call's timestamp.
    context.SetVariable("evidence", Evidence());

    for (var slot = 1; slot <= station.Capacity; slot++)
        await RunAsync<WaferStationConfirmEmptyNode>(node => { node.SlotNumber = slot; node.EvidenceVariable = "evidence"; });

    var placed = new List<(string WaferId, int Slot, PositionRef Carrier)>();
    foreach (var waferId in args.Skip(1))
    {
        tracking.RegisterWafer(waferId);
        // The carrier's slot ID is the wafer ID under owner HOST; it is registered empty and then
        // filled with the wafer, giving the unload step a destination.
        var carrier = new PositionRef(new PositionOwnerRef("Semi", "Carrier", "HOST"), waferId, PositionKind.CarrierSlot);
        var registered = await ledger.RegisterPositionAsync(new RegisterPositionCommand(new PositionDef(carrier, 1), Evidence(), OccupancyState.Empty));
        await ledger.RecordOccupancyAsync(new RecordOccupancyCommand(carrier, [SemiRefs.Wafer(waferId)], registered.Value!.Version, Evidence()));
        // On failure the wafer is skipped and stays on its carrier; on success the node has
        // written freeSlot into the context.
        if (!(await RunAsync<WaferStationFindFreeNode>(node => node.ResultVariable = "freeSlot")).Succeeded) continue;
        var slot = context.GetVariable<int>("freeSlot");
        // Only wafers with a successful placement enter the unload loop.
        if ((await RunAsync<WaferStationPlacedNode>(node => { node.SlotNumber = slot; node.WaferId = waferId; node.EvidenceVariable = "evidence"; })).Succeeded)
            placed.Add((waferId, slot, carrier));
    }

    foreach (var (waferId, slot, carrier) in placed)
    {
        await RunAsync<WaferStationWaitReadyNode>(node => node.SlotNumber = slot);
        await RunAsync<WaferStationFindReadyNode>(node => node.ResultVariable = "readySlot");
        // 机械手把晶圆搬回载具：账本一次同步两个位置。
        var source = (await ledger.GetOccupancyAsync(station.GetPosition(slot)))!;
        var target = (await ledger.GetOccupancyAsync(carrier))!;
        await ledger.SyncOccupancyAsync(new SyncOccupancyCommand(
            [new(source.Position, [], source.Version), new(carrier, [SemiRefs.Wafer(waferId)], target.Version)], Evidence()));
        await RunAsync<WaferStationRemovedNode>(node => { node.SlotNumber = slot; node.WaferId = waferId; node.EvidenceVariable = "evidence"; });
    }
    return 0;

    // Builds each node from the provider so its constructor dependencies resolve. It sets the
    // station ID before the caller's parameters, runs the node on the shared context, and logs the
    // node name, outcome, value and message.
    async Task<FlowNodeResult> RunAsync<TNode>(Action<TNode> setParams) where TNode : WaferStationNodeBase
    {
        var node = ActivatorUtilities.CreateInstance<TNode>(provider);
        node.StationId = station.StationId;
        setParams(node);
        var result = await node.ExecuteAsync(context);
        Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {node.Name}：{(result.Succeeded ? "成功" : "失败")} {result.Value} {result.Message}");
        return result;
    }
}
catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
{
    Console.WriteLine(exception.Message);
    return 1;
}

// Each call stamps a new UTC time.
static MaterialEvidence Evidence() => new("SlotSensor", "WaferStationHost", DateTimeOffset.UtcNow);
