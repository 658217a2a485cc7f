// Stand-in for the BRAVANIA plug-in SDK's registration (BRAVANIA.Plugin.SDK.Registration): the attribute and the host's side of it.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace BRAVANIA.Plugin.SDK.Registration;

/// <summary>宿主把标记的类注册为 TService 的单例。</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class SingletonAttribute<TService> : Attribute;

/// <summary>宿主加载插件时按 [Singleton&lt;T&gt;] 注册插件服务。</summary>
public static class PluginRegistration
{
    public static IServiceCollection AddPluginSingletons(this IServiceCollection services, Assembly assembly)
    {
        foreach (var type in assembly.GetTypes().Where(type => type is { IsClass: true, IsAbstract: false }))
        {
            foreach (var attribute in type.GetCustomAttributes(inherit: false))
            {
                var attributeType = attribute.GetType();
                if (attributeType.IsGenericType && attributeType.GetGenericTypeDefinition() == typeof(SingletonAttribute<>))
                    services.AddSingleton(attributeType.GetGenericArguments()[0], type);
            }
        }
        return services;
    }
}
