// Stand-in for the BRAVANIA flow editor's node metadata (BRAVANIA.Flow.Abstractions.Metadata).
namespace BRAVANIA.Flow.Abstractions.Metadata;

/// <summary>节点分组。</summary>
public enum FlowNodeGroup
{
    WaferStation,
}

/// <summary>标记流程引擎可创建的节点。</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class FlowNodeAttribute(string id, FlowNodeGroup group, string displayName) : Attribute
{
    public string Id { get; } = id;
    public FlowNodeGroup Group { get; } = group;
    public string DisplayName { get; } = displayName;
    public string? Icon { get; set; }
    public string? IconAsset { get; set; }
}

/// <summary>流程编辑器中可设置的节点参数。</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ParamAttribute : Attribute
{
    public string? Label { get; set; }
    public string? Group { get; set; }
    public int Order { get; set; }
    public bool Required { get; set; }
    public string? Description { get; set; }
}

/// <summary>数值参数的取值范围。</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ParamRangeAttribute(double min, double max) : Attribute
{
    public double Min { get; } = min;
    public double Max { get; } = max;
    public double Step { get; set; }
    public string? Unit { get; set; }
}
