// Stand-in for the maker's database-backed Server.Contexts.Repositories: an in-memory store that
// the application hands in, one table per entity type, assigning ids on add.
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using Cyvatra.Libraries.CSharp.Server.Contexts.Repositories.Interfaces;
using Cyvatra.Libraries.CSharp.Server.Contexts.Repositories.Interfaces.Models;
using Cyvatra.Libraries.CSharp.Updates.Adapters.Results;
using System.Collections.Concurrent;

namespace Cyvatra.Libraries.CSharp.Server.Contexts.Repositories;

public class MemoryCrudFactory : ICrudFactory
{
    private readonly ConcurrentDictionary<Type, object> repositories = new();

    public ICrudRepository<T> Get<T>() where T : class, IDataType<long> => (ICrudRepository<T>)repositories.GetOrAdd(typeof(T), _ => new MemoryCrudRepository<T>());
}

internal class MemoryCrudRepository<T> : ICrudRepository<T> where T : class, IDataType<long>
{
    private readonly ConcurrentDictionary<long, T> rows = new();
    private long lastId;

    public Task<T> AddAsync(T entity)
    {
        entity.Id = Interlocked.Increment(ref lastId);
        rows[entity.Id] = entity;
        return Task.FromResult(entity);
    }

    public Task<T?> FindAsync(long id) => Task.FromResult(rows.GetValueOrDefault(id));

    public Task<UpdateResult<T>> UpdateAsync(long id, Action<T> patch)
    {
        if (!rows.TryGetValue(id, out var entity))
        {
            return Task.FromResult(UpdateResult.NotUpdated<T>(null));
        }

        patch(entity);
        return Task.FromResult(UpdateResult.Updated(entity));
    }

    public Task<DeleteResult> DeleteAsync(long id) => Task.FromResult(new DeleteResult(rows.TryRemove(id, out _)));
}
