// Stand-in for the host framework's module system: only what the messaging module uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Fake.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;

namespace Fake.Modularity;

public abstract class FakeModule
{
    public virtual void ConfigureServices(ServiceConfigurationContext context)
    {
    }
}

public class ServiceConfigurationContext
{
    public ServiceConfigurationContext(IServiceCollection services)
    {
        Services = services;
    }

    public IServiceCollection Services { get; }
}

[AttributeUsage(AttributeTargets.Class)]
public class DependsOnAttribute : Attribute
{
    public DependsOnAttribute(params Type[] dependedTypes)
    {
        DependedTypes = dependedTypes;
    }

    public Type[] DependedTypes { get; }
}

public static class ModuleServiceCollectionExtensions
{
    /// <summary>
    /// Configures the startup module after the modules it depends on (each once), then registers
    /// every ITransientDependency class of the modules' assemblies under itself and its interfaces.
    /// </summary>
    public static IServiceCollection AddModule<TStartupModule>(this IServiceCollection services)
        where TStartupModule : FakeModule
    {
        var context = new ServiceConfigurationContext(services);
        var configured = new HashSet<Type>();
        var assemblies = new HashSet<Assembly>();
        Configure(typeof(TStartupModule), context, configured, assemblies);

        foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
        {
            if (!type.IsClass || type.IsAbstract || type.IsGenericTypeDefinition ||
                !typeof(ITransientDependency).IsAssignableFrom(type))
            {
                continue;
            }

            services.AddTransient(type);
            foreach (var serviceType in type.GetInterfaces().Where(i => i != typeof(ITransientDependency)))
            {
                services.AddTransient(serviceType, type);
            }
        }

        return services;
    }

    private static void Configure(Type moduleType, ServiceConfigurationContext context, HashSet<Type> configured,
        HashSet<Assembly> assemblies)
    {
        if (!configured.Add(moduleType))
        {
            return;
        }

        foreach (var dependsOn in moduleType.GetCustomAttributes<DependsOnAttribute>())
        {
            foreach (var dependedType in dependsOn.DependedTypes)
            {
                Configure(dependedType, context, configured, assemblies);
            }
        }

        ((FakeModule)Activator.CreateInstance(moduleType)!).ConfigureServices(context);
        assemblies.Add(moduleType.Assembly);
    }
}
