// Stand-in for the BRAVANIA machine definition (BRAVANIA.Machine.Configuration): reads sections of an IConfiguration handed in by its creator.
using Microsoft.Extensions.Configuration;

namespace BRAVANIA.Machine.Configuration;

/// <summary>当前生效的设备方案。</summary>
public interface IActiveMachineDefinition
{
    MachineDefinitionSnapshot Capture();
}

/// <summary>以给定配置作为设备方案。</summary>
public sealed class ActiveMachineDefinition(IConfiguration configuration) : IActiveMachineDefinition
{
    public MachineDefinitionSnapshot Capture() => new(configuration);
}

/// <summary>设备方案快照：按路径绑定配置节，缺少时给出默认值。</summary>
public sealed class MachineDefinitionSnapshot(IConfiguration configuration)
{
    public T ReadConfiguration<T>(params string[] path) where T : new()
        => configuration.GetSection(ConfigurationPath.Combine(path)).Get<T>() ?? new T();
}
