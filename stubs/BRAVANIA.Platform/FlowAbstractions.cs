// Stand-in for the BRAVANIA flow engine's node contract (BRAVANIA.Flow.Abstractions).
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Models;

namespace BRAVANIA.Flow.Abstractions;

/// <summary>流程运行时的变量表。</summary>
public interface IFlowContext
{
    void SetVariable(string name, object? value);
    T? GetVariable<T>(string name);
}

/// <summary>以字典保存变量的流程上下文。</summary>
public sealed class FlowContext : IFlowContext
{
    private readonly Dictionary<string, object?> _variables = new();

    public void SetVariable(string name, object? value) => _variables[name] = value;

    public T? GetVariable<T>(string name) => _variables.TryGetValue(name, out var value) && value is T typed ? typed : default;
}

/// <summary>流程节点基类。</summary>
public abstract class FlowNodeBase
{
    protected FlowNodeBase(ILogService? logger)
    {
    }

    public string Name { get; set; } = string.Empty;

    public abstract Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default);

    protected FlowNodeResult Success(object? value = null, string port = "Out") => new(true, value, port, null);

    protected FlowNodeResult Failure(string message) => new(false, null, null, message);
}
