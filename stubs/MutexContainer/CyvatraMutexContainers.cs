// Stand-in for the maker's MutexContainer library (registration): one process-wide lock per entity
// type and id.
using Cyvatra.Libraries.CSharp.MutexContainer.Factories.Interfaces;
using Cyvatra.Libraries.CSharp.MutexContainer.FactoryBuilders.Interfaces;
using Cyvatra.Libraries.CSharp.MutexContainer.Models;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;

namespace Cyvatra.Libraries.CSharp.MutexContainer;

public static class CyvatraMutexContainers
{
    public static IServiceCollection AddCyvatraMutexContainers(this IServiceCollection services) => services.AddSingleton<ISqlMutexFactoryBuilder, MutexFactoryBuilder>();
}

internal class MutexFactoryBuilder : ISqlMutexFactoryBuilder
{
    private readonly ConcurrentDictionary<Type, IMutexFactory<long>> factories = new();

    public IMutexFactory<long> GetFor(Type type) => factories.GetOrAdd(type, _ => new MutexFactory<long>());
}

internal class MutexFactory<TKey> : IMutexFactory<TKey> where TKey : notnull
{
    private readonly ConcurrentDictionary<TKey, MutexContainer<TKey>> mutexes = new();

    public MutexContainer<TKey> GetFor(TKey key) => mutexes.GetOrAdd(key, _ => new MutexContainer<TKey>());
}
