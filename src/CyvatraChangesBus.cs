/*
 * Registers the change bus: the pipeline, type converter, handler chain, background watcher and
 * one options object built from the caller's callback. The mark repository is chosen only after
 * the callback has run, since it depends on the options it sets.
 */
using Cyvatra.Libraries.CSharp.ChangesBus.Abstractions;
using Cyvatra.Libraries.CSharp.ChangesBus.Implementations;
using Cyvatra.Libraries.CSharp.ChangesBus.Tools;
using Cyvatra.Libraries.CSharp.MutexContainer;
using Microsoft.Extensions.DependencyInjection;

namespace Cyvatra.Libraries.CSharp.ChangesBus;

public static class CyvatraChangesBus
{
    public static void AddCyvatraChangesBus(this IServiceCollection services, Action<ChangesBusOptions>? optionsBuilder = default)
    {
        services.AddCyvatraMutexContainers();

        services.AddTransient<IChangesPipeline, ChangesPipeline>();

        // The memory repository is a default. The registration below, memory again or Redis, is
        // added later, and the default container resolves the last one.
        services.AddTransient<IMarksRepository, MemoryMarksRepository>();
        services.AddTransient<ITypeConverter, DefaultTypeNameConverter>();

        services.AddTransient<SubscriberLauncher>();
        services.AddTransient<IUpdater, Updater>();
        services.AddTransient<UpdatesHandler>();
        services.AddHostedService<ChangesBusWatcher>();

        var options = new ChangesBusOptions();
        optionsBuilder?.Invoke(options);

        // Every transient resolution returns this same options instance.
        services.AddTransient(_ => options);

        if (options.RepositoryType == MarkRepositoryType.Memory)
        {
            services.AddTransient<IMarksRepository, MemoryMarksRepository>();
        }
        else if (options.RepositoryType == MarkRepositoryType.Redis)
        {
            // Redis is non-null here because UseRedis sets it together with RepositoryType.
            services.AddTransient(_ => options.Redis!);
            services.AddTransient<IMarksRepository, RedisMarksRepository>();
        }
    }
}
