// Stand-in for the BRAVANIA flow engine's node result (BRAVANIA.Flow.Models).
namespace BRAVANIA.Flow.Models;

/// <summary>节点执行结果：是否成功、输出值、输出端口与消息。</summary>
public sealed record FlowNodeResult(bool Succeeded, object? Value, string? Port, string? Message);
