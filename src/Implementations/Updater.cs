using Cyvatra.Libraries.CSharp.ChangesBus.Abstractions;
using Cyvatra.Libraries.CSharp.MutexContainer.Factories.Interfaces;
using Cyvatra.Libraries.CSharp.MutexContainer.FactoryBuilders.Interfaces;
using Cyvatra.Libraries.CSharp.MutexContainer.Models;
using Cyvatra.Libraries.CSharp.Server.Contexts.Repositories.Interfaces;
using Cyvatra.Libraries.CSharp.Server.Contexts.Repositories.Interfaces.Models;
using Cyvatra.Libraries.CSharp.Updates.Adapters;
using Cyvatra.Libraries.CSharp.Updates.Adapters.Results;
using Cyvatra.Libraries.CSharp.Updates.Partial;
using Cyvatra.Libraries.CSharp.Updates.Partial.Bindings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IDataType = Cyvatra.Libraries.CSharp.Abstractions.Db.IDataType;

namespace Cyvatra.Libraries.CSharp.ChangesBus.Implementations;

/// <summary>
/// An implementation for an updater that uses a repository factory and pipeline
/// for every updater action.
/// </summary>
internal class Updater : IUpdater
{
    /// <summary>
    /// The plugged repository factory that gets repositories on demand.
    /// </summary>
    private readonly ICrudFactory factory;

    private readonly ISqlMutexFactoryBuilder mutexBuilder;

    /// <summary>
    /// The plugged pipeline worker that receives events and flushes them with
    /// an special logic.
    /// </summary>
    private readonly IChangesPipeline pipeline;

    /// <summary>
    /// A reference to somewhat same instance to make calls as same instance.
    /// This make no new isolated and separated scopes for pipelines.
    /// </summary>
    private readonly IUpdater self;

    /// <summary>
    /// A reference to plugged services.
    /// </summary>
    /// <param name="factory"> The repositories factory. </param>
    /// <param name="pipeline"> The pipeline worker. </param>
    public Updater(ICrudFactory factory, ISqlMutexFactoryBuilder mutexBuilder, IChangesPipeline pipeline)
    {
        this.factory = factory;
        this.mutexBuilder = mutexBuilder;
        this.pipeline = pipeline;
        // Calls go through the interface reference so explicit interface overloads can reach each
        // other and share this instance's pipeline instead of opening a new scope.
        this.self = this;
    }

    async Task<UpdateResult<T>> IUpdater.AddAsync<T>(T entity, params ChangesContainer[] containers)
    {
        // Fixed containers ignore the added entity; because they are passed through Wrap, an empty
        // set falls back to a default Created notice.
        return await self.AddAsync(entity, (T _, IChangesPipeline __) => containers);
    }

    async Task<UpdateResult<T>> IUpdater.AddAsync<T>(T entity, Func<T, long> selector)
    {
        return await self.AddAsync(entity, (T added) =>
        {
            long id = selector.Invoke(added); // get entity id.
            // The selector supplies the id, which is used to build one Created notice for the new
            // entity.
            return pipeline.WillChanged<T>(id, ChangesEvent.Created); // build new container.
        });
    }

    async Task<UpdateResult<T>> IUpdater.AddAsync<T>(T entity, Func<T, ChangesContainer> builder)
    {
        return await self.AddAsync(entity, (T added, IChangesPipeline _) => builder.Invoke(added)); // execute selector with new entity and build a changes container.
    }

    async Task<UpdateResult<T>> IUpdater.AddAsync<T>(T entity, Func<T, ChangesContainer[]> builder)
    {
        return await self.AddAsync(entity, (T added, IChangesPipeline _) => builder.Invoke(added)); // execute selector with new entity and build a changes container.
    }

    async Task<UpdateResult<T>> IUpdater.AddAsync<T>(T entity, Func<T, IChangesPipeline, ChangesContainer> builder)
    {
        return await self.AddAsync(entity, (T added, IChangesPipeline pipeline) => new ChangesContainer[] { builder.Invoke(added, pipeline) }); // execute selector with new entity and build a changes container.
    }

    async Task<UpdateResult<T>> IUpdater.AddAsync<T>(T entity, Func<T, IChangesPipeline, ChangesContainer[]> builder)
    {
        // Adds take no row lock, since the record has no id until the insert returns.
        ICrudRepository<T> repository = this.factory.Get<T>(); // get repository of type plugged factory.
        entity = await repository.AddAsync(entity); // add entity to database.
        // Containers are built after the insert because the id and any builder-derived values only
        // exist once the database has assigned them.
        var containers = this.Wrap<T>(entity.Id, ChangesEvent.Created, builder(entity, pipeline)); // build container and wrap it.
        this.pipeline.WasChanged(containers); // call pipeline entry to fill.
        return UpdateResult.Updated(entity); // return a results.
    }

    async Task<UpdateResult<T>> IUpdater.UpdateAsync<T>(long entityId, Func<T, bool> patch, ChangesContainer[] containers)
    {
        containers = this.Wrap<T>(entityId, ChangesEvent.Updated, containers);
        // The mutex is keyed by entity type and then by id, so updates to different records, or to
        // the same id in different types, never wait on each other.
        IMutexFactory<long> mutex = mutexBuilder.GetFor(typeof(T)); // create row guard for typeof(T).
        MutexContainer<long> entitySynchronizer = mutex.GetFor(entityId);

        ICrudRepository<T> repository = this.factory.Get<T>(); // get repository instance for needed type and inject.
        bool isUpdated = false; // is entity updated?
        // isUpdated is set inside the repository callback, so it reflects what the patch reported,
        // not whether the repository wrote anything; notices go out only when it is true.
        UpdateResult<T> result = await entitySynchronizer.Sync(async () =>
        {
            return await repository.UpdateAsync(entityId, (update) => // update entity.
            {
                isUpdated = patch(update); // update properties.
            });
        });

        if (isUpdated)
        {
            pipeline.WasChanged(containers); // update containers.
        }

        return new UpdateResult<T>(result, isUpdated); // return result.
    }

    Task<UpdateResult<T>> IUpdater.UpdateAsync<T>(long entityId, Action<T> patch, params ChangesContainer[] containers)
    {
        return self.UpdateAsync(entityId, (T update) => // ignore meaningless return value.
        {
            patch(update);
            // The plain action carries no change flag, so the update is always treated as changed
            // and always published.
            return true;
        }, containers);
    }

    Task<UpdateResult<T>> IUpdater.UpdateAsync<T>(T entity, Action<T> patch, params ChangesContainer[] containers)
    {
        return self.UpdateAsync(entity.Id, patch, containers);
    }

    async Task<UpdateResult<T>> IUpdater.UpdateAsync<T>(long entityId, IEnumerable<PartialUpdateContainer> updates, PropertyBindings<T> bindings, ChangesContainer[] containers)
    {
        ICrudRepository<T> repository = this.factory.Get<T>(); // get crud repository instance with needed type and inject.
        T entity = await repository.FindAsync(entityId); // find entity from database.

        // Detects changes and returns if there is no any updates.
        if (!PartialUpdater.DetectChanges(entity, updates, bindings))
        {
            return UpdateResult.NotUpdated(entity);
        }

        Func<T, UpdateResult<T>> patch = PartialUpdater.UpdateFunc(updates, bindings); // generate patch function.
        // Delegating through self reuses the locked update path, so the partial patch runs under
        // the same per-record mutex and publishes only when the patch is applied.
        return await this.self.UpdateAsync<T>(entityId, (update) => patch(update), containers); // update entity.
    }

    Task<UpdateResult<T>> IUpdater.UpdateAsync<T>(T entity, IEnumerable<PartialUpdateContainer> updates, PropertyBindings<T> bindings, ChangesContainer[] containers)
    {
        return this.self.UpdateAsync(entity.Id, updates, bindings, containers);
    }

    async Task<UpdateResult<T>> IUpdater.UpdateAsync<T>(long entityId, UpdateBindings<T> bindings, ChangesContainer[] containers)
    {
        ICrudRepository<T> repository = this.factory.Get<T>(); // get crud repository instance with needed type and inject.
        T entity = await repository.FindAsync(entityId); // find entity from database.

        // Detects changes and returns if there is no any updates.
        if (!UpdateAdapter.DetectChanges(entity, bindings))
        {
            return UpdateResult.NotUpdated(entity);
        }

        // Apply's result decides whether notices are published, so a binding that reports no
        // change suppresses them even after DetectChanges found one.
        Func<T, bool> patch = (update) => UpdateAdapter.Apply(update, bindings); // generate patch function.
        return await this.self.UpdateAsync(entityId, patch, containers); // update entity.
    }

    Task<UpdateResult<T>> IUpdater.UpdateAsync<T>(T entity, UpdateBindings<T> bindings, ChangesContainer[] containers)
    {
        return this.self.UpdateAsync(entity.Id, bindings, containers);
    }
    async Task<UpdateResult<T>> IUpdater.RemoveAsync<T>(long entityId, params ChangesContainer[] containers)
    {
        containers = this.Wrap<T>(entityId, ChangesEvent.Removed, containers);
        IMutexFactory<long> mutex = mutexBuilder.GetFor(typeof(T)); // create row guard for typeof(T).
        MutexContainer<long> entitySynchronizer = mutex.GetFor(entityId);

        ICrudRepository<T> repository = this.factory.Get<T>(); // get repository instance for needed type and inject.
        // The delete runs inside the row lock so it cannot interleave with an update on the same
        // record; notices are sent only when the delete reports a removed row.
        DeleteResult isRemoved = await entitySynchronizer.Sync(async () => await repository.DeleteAsync(entityId));

        if (isRemoved)
        {
            pipeline.WasChanged(containers); // update pipeline.
        }

        // A removal has no surviving entity, so the result carries the default value with the
        // removed flag.
        return new UpdateResult<T>(default, isRemoved);
    }

    async Task<UpdateResult<T>> IUpdater.RemoveAsync<T>(T entity, params ChangesContainer[] containers)
    {
        // A null entity returns a not-updated result without touching the database or the
        // pipeline.
        if (entity == null)
        {
            return UpdateResult.NotUpdated(entity);
        }
        
        return await self.RemoveAsync<T>(entity.Id, containers);
    }

    async Task<UpdateResult<T>> IUpdater.SoftRemoveAsync<T>(long entityId, params ChangesContainer[] containers)
    {
        // The Removed container is wrapped here, before delegating, so the nested update sees a
        // non-empty set and does not replace it with an Updated notice.
        containers = this.Wrap<T>(entityId, ChangesEvent.Removed, containers);
        // The patch always returns true, so a notice is sent even if the record was already marked
        // deleted; T must implement IDataType for this cast to succeed.
        return await self.UpdateAsync<T>(entityId, (T update) => { ((IDataType)update).Deleted = true; }, containers);
    }

    Task<UpdateResult<T>> IUpdater.SoftRemoveAsync<T>(T entity, params ChangesContainer[] containers)
    {
        if (entity == null)
        {
            return Task.FromResult(UpdateResult.NotUpdated(entity));
        }

        return this.self.SoftRemoveAsync<T>(entity.Id, containers);
    }

    /// <summary>
    /// When the caller passes null or an empty array, a single default container is built for this
    /// entity id and event, so every real change still produces at least one notice; any non-empty
    /// caller set replaces the default entirely.
    /// </summary>
    private ChangesContainer[] Wrap<T>(long entityId, ChangesEvent @event, params ChangesContainer[] containers) where T : class, Cyvatra.Libraries.CSharp.Abstractions.Db.IDataType<long>
    {
        if (containers != null && containers.Any())
        {
            return containers; // use user-level containers.
        }
        else return new ChangesContainer[] { pipeline.WillChanged<T>(entityId, @event) };  // use middle-level event wrapper.
    }
}
