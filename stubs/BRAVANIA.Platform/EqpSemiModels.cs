// Stand-in for the BRAVANIA semiconductor models (BRAVANIA.EqpSemi.Models).
using BRAVANIA.Material.Models;

namespace BRAVANIA.EqpSemi.Models;

/// <summary>晶圆。</summary>
public sealed record Wafer(string WaferId);

/// <summary>晶圆及其账本位置。</summary>
public sealed record WaferSnapshot(MaterialRef Material, Wafer Wafer, LocationRecord? Location);

/// <summary>半导体物料引用。</summary>
public static class SemiRefs
{
    public static MaterialRef Wafer(string waferId) => new("Wafer", waferId);
}
