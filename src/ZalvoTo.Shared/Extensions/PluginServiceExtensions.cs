using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Extensions;

public static class PluginServiceExtensions
{
    /// <summary>
    /// Scans the given assembly for types implementing each plugin marker interface
    /// and registers them as singletons under that same interface.
    /// </summary>
    public static void RegisterPluginsFromAssembly(this IServiceCollection services, Assembly assembly)
    {
        // GetTypes throws if any type in the assembly fails to load, which aborts the whole
        // registration.
        var types = assembly.GetTypes();

        // Register INodePlugin implementations
        var nodePluginType = typeof(INodePlugin);
        // Only concrete classes qualify; a class implementing several plugin interfaces is
        // registered once under each of them.
        foreach (var t in types.Where(t => !t.IsInterface && !t.IsAbstract && nodePluginType.IsAssignableFrom(t)))
        {
            // Registered as multiple singletons under the interface, so consumers resolve
            // IEnumerable of it to get all plugins.
            services.AddSingleton(nodePluginType, t);
            Console.WriteLine($"  [RegisterPlugins] Registered INodePlugin: {t.Name}");
        }

        // Register IGeneratorPlugin implementations
        var generatorPluginType = typeof(IGeneratorPlugin);
        foreach (var t in types.Where(t => !t.IsInterface && !t.IsAbstract && generatorPluginType.IsAssignableFrom(t)))
        {
            services.AddSingleton(generatorPluginType, t);
            Console.WriteLine($"  [RegisterPlugins] Registered IGeneratorPlugin: {t.Name}");
        }

        // Register ISkillPlugin implementations
        var skillPluginType = typeof(ISkillPlugin);
        foreach (var t in types.Where(t => !t.IsInterface && !t.IsAbstract && skillPluginType.IsAssignableFrom(t)))
        {
            services.AddSingleton(skillPluginType, t);
            Console.WriteLine($"  [RegisterPlugins] Registered ISkillPlugin: {t.Name}");
        }
    }
}
