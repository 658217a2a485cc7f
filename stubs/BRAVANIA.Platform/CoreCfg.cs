// Stand-in for the BRAVANIA platform's configuration attributes (BRAVANIA.Core.Cfg).
namespace BRAVANIA.Core.Cfg;

/// <summary>标明配置类对应的设备方案配置路径。</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class CfgPathAttribute(string path) : Attribute
{
    public string Path { get; } = path;
}
