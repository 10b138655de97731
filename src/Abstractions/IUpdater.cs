/*
 * Declares asynchronous add, update, remove and soft-remove operations on entities with long ids,
 * each returning an UpdateResult<T>. Most overloads also accept ChangesContainer values as a
 * trailing params array, the type that IChangesPipeline's Will methods return. An update can be
 * described by a patch delegate, by PartialUpdateContainer entries with PropertyBindings, or by
 * UpdateBindings. The target can be given either as an id or as an entity instance.
 */
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using Cyvatra.Libraries.CSharp.Updates.Adapters;
using Cyvatra.Libraries.CSharp.Updates.Adapters.Results;
using Cyvatra.Libraries.CSharp.Updates.Partial;
using Cyvatra.Libraries.CSharp.Updates.Partial.Bindings;

namespace Cyvatra.Libraries.CSharp.ChangesBus.Abstractions;

public interface IUpdater
{
    /// <summary>
    /// Unlike the Action&lt;T&gt; overloads below, this patch delegate returns a bool.
    /// </summary>
    Task<UpdateResult<T>> UpdateAsync<T>(long entityId, Func<T, bool> patch, params ChangesContainer[] containers) where T : class, IDataType<long>;
    Task<UpdateResult<T>> UpdateAsync<T>(long entityId, IEnumerable<PartialUpdateContainer> updates, PropertyBindings<T> bindings, params ChangesContainer[] containers) where T : class, IDataType<long>;
    Task<UpdateResult<T>> UpdateAsync<T>(T entity, IEnumerable<PartialUpdateContainer> updates, PropertyBindings<T> bindings, params ChangesContainer[] containers) where T : class, IDataType<long>;

    Task<UpdateResult<T>> UpdateAsync<T>(long entityId, UpdateBindings<T> bindings, params ChangesContainer[] containers) where T : class, IDataType<long>;
    Task<UpdateResult<T>> UpdateAsync<T>(T entity, UpdateBindings<T> bindings, params ChangesContainer[] containers) where T : class, IDataType<long>;

    Task<UpdateResult<T>> UpdateAsync<T>(long entityId, Action<T> patch, params ChangesContainer[] containers) where T : class, IDataType<long>;
    Task<UpdateResult<T>> UpdateAsync<T>(T entity, Action<T> patch, params ChangesContainer[] containers) where T : class, IDataType<long>;

    Task<UpdateResult<T>> AddAsync<T>(T entity, params ChangesContainer[] containers) where T : class, IDataType<long>;
    /// <summary>
    /// These AddAsync overloads take no params array; instead a delegate receives the entity and
    /// returns a long or the containers. The last two also receive the pipeline, so containers can
    /// be built with its Will methods.
    /// </summary>
    Task<UpdateResult<T>> AddAsync<T>(T entity, Func<T, long> selector) where T : class, IDataType<long>;
    Task<UpdateResult<T>> AddAsync<T>(T entity, Func<T, ChangesContainer> builder) where T : class, IDataType<long>;
    Task<UpdateResult<T>> AddAsync<T>(T entity, Func<T, ChangesContainer[]> builder) where T : class, IDataType<long>;
    Task<UpdateResult<T>> AddAsync<T>(T entity, Func<T, IChangesPipeline, ChangesContainer> builder) where T : class, IDataType<long>;
    Task<UpdateResult<T>> AddAsync<T>(T entity, Func<T, IChangesPipeline, ChangesContainer[]> builder) where T : class, IDataType<long>;

    Task<UpdateResult<T>> RemoveAsync<T>(long entityId, params ChangesContainer[] containers) where T : class, IDataType<long>;
    Task<UpdateResult<T>> RemoveAsync<T>(T entity, params ChangesContainer[] containers) where T : class, IDataType<long>;
    Task<UpdateResult<T>> SoftRemoveAsync<T>(long entityId, params ChangesContainer[] containers) where T : class, IDataType<long>;
    Task<UpdateResult<T>> SoftRemoveAsync<T>(T entity, params ChangesContainer[] containers) where T : class, IDataType<long>;
}
