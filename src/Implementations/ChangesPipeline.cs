/*
 * Turns change notifications into ChangesContainer items on one static blocking queue, which the
 * watcher consumes. Because the queue is static, every transient pipeline instance adds to and
 * reads from the same queue. The Created, Updated, Removed and Reorder overloads all funnel
 * through self into WasChanged(container). The Will overloads build a container through the type
 * converter without queuing it. Overloads that take an entity use its Id and quietly ignore a null
 * entity or a null collection.
 */
using Cyvatra.Libraries.CSharp.ChangesBus.Abstractions;
using System.Collections.Concurrent;

namespace Cyvatra.Libraries.CSharp.ChangesBus.Implementations;

internal class ChangesPipeline : IChangesPipeline
{
    /// <summary>
    /// An unbounded queue shared by all instances; producers and the single consuming loop meet
    /// here.
    /// </summary>
    private static readonly BlockingCollection<ChangesContainer> queue;

    static ChangesPipeline()
    {
        queue = new BlockingCollection<ChangesContainer>();
    }

    private readonly ITypeConverter nameConverter;
    /// <summary>
    /// Explicit interface members can only be reached through the interface, so calls between them
    /// go through this typed reference.
    /// </summary>
    private readonly IChangesPipeline self;

    public ChangesPipeline(ITypeConverter nameConverter)
    {
        this.nameConverter = nameConverter;
        self = this;
    }

    /// <summary>
    /// Blocks while the queue is empty and removes each item as it yields it. Nothing here calls
    /// CompleteAdding, so enumeration ends only through cancellation, which throws
    /// OperationCanceledException.
    /// </summary>
    IEnumerable<ChangesContainer> IChangesPipeline.GetConsumingEnumerable(CancellationToken cancellationToken) => queue.GetConsumingEnumerable(cancellationToken);

    void IChangesPipeline.WasChanged(ChangesContainer container)
    {
        queue.Add(container);
    }

    void IChangesPipeline.WasChanged(IEnumerable<ChangesContainer>? containers)
    {
        if (containers is null)
        {
            return;
        }

        foreach (var container in containers)
        {
            self.WasChanged(container);
        }
    }

    void IChangesPipeline.WasChanged(long id, Type type, ChangesEvent @event)
    {
        var container = self.WillChanged(id, type, @event);
        self.WasChanged(container);
    }

    void IChangesPipeline.WasChanged<T>(long id, ChangesEvent @event) => self.WasChanged(id, typeof(T), @event);

    /// <summary>
    /// Each shorthand just fixes the event. For example, WasCreated&lt;T&gt;(5) goes to
    /// WasUpdated&lt;T&gt;(5, Created), then WasChanged&lt;T&gt;, then WasChanged(5, typeof(T),
    /// Created), which builds and queues the container.
    /// </summary>
    void IChangesPipeline.WasCreated<T>(long id) => self.WasUpdated<T>(id, ChangesEvent.Created);
    void IChangesPipeline.WasCreated<T>(T entity) => self.WasUpdated(entity, ChangesEvent.Created);
    void IChangesPipeline.WasCreated<T>(IEnumerable<T>? entities) => self.WasUpdated(entities, ChangesEvent.Created);

    void IChangesPipeline.WasUpdated<T>(long id) => self.WasUpdated<T>(id, ChangesEvent.Updated);
    void IChangesPipeline.WasUpdated<T>(T entity) => self.WasUpdated(entity, ChangesEvent.Updated);
    void IChangesPipeline.WasUpdated<T>(IEnumerable<T>? entities) => self.WasUpdated(entities, ChangesEvent.Updated);

    void IChangesPipeline.WasUpdated<T>(long id, ChangesEvent @event)
    {
        self.WasChanged<T>(id, @event);
    }

    void IChangesPipeline.WasUpdated<T>(T entity, ChangesEvent @event)
    {
        // A null entity produces no notification and no error.
        if (entity is null)
        {
            return;
        }

        self.WasUpdated<T>(entity.Id, @event);
    }

    void IChangesPipeline.WasUpdated<T>(IEnumerable<T>? entities, ChangesEvent @event)
    {
        if (entities is null)
        {
            return;
        }

        foreach (var entity in entities)
        {
            // Each entity is queued separately, and null items inside the collection are skipped
            // by the overload above.
            self.WasUpdated(entity, @event);
        }
    }

    void IChangesPipeline.WasRemoved<T>(long id) => self.WasUpdated<T>(id, ChangesEvent.Removed);
    void IChangesPipeline.WasRemoved<T>(T entity) => self.WasUpdated(entity, ChangesEvent.Removed);
    void IChangesPipeline.WasRemoved<T>(IEnumerable<T>? entities) => self.WasUpdated(entities, ChangesEvent.Removed);

    void IChangesPipeline.WasReorder<T>(long id) => self.WasUpdated<T>(id, ChangesEvent.Reorder);
    void IChangesPipeline.WasReorder<T>(T entity) => self.WasUpdated(entity, ChangesEvent.Reorder);

    ChangesContainer IChangesPipeline.WillChanged(long id, Type type, ChangesEvent @event)
    {
        // The converter supplies the name that later forms part of the container's mark key.
        var typeInfo = nameConverter.Build(type);
        return new ChangesContainer(id, typeInfo, @event);
    }

    ChangesContainer IChangesPipeline.WillChanged<T>(long id, ChangesEvent @event) => self.WillChanged(id, typeof(T), @event);

    ChangesContainer? IChangesPipeline.WillChanged<T>(T entity, ChangesEvent @event)
    {
        if (entity is null)
        {
            // Callers of the entity-based Will overloads must handle a null result.
            return default;
        }

        return self.WillChanged<T>(entity.Id, @event);
    }

    ChangesContainer IChangesPipeline.WillCreated<T>(long id) => self.WillChanged<T>(id, ChangesEvent.Created);
    ChangesContainer? IChangesPipeline.WillCreated<T>(T entity) => self.WillChanged(entity, ChangesEvent.Created);

    ChangesContainer IChangesPipeline.WillUpdated<T>(long id) => self.WillChanged<T>(id, ChangesEvent.Updated);
    ChangesContainer? IChangesPipeline.WillUpdated<T>(T entity) => self.WillChanged(entity, ChangesEvent.Updated);

    ChangesContainer IChangesPipeline.WillRemoved<T>(long id) => self.WillChanged<T>(id, ChangesEvent.Removed);
    ChangesContainer? IChangesPipeline.WillRemoved<T>(T entity) => self.WillChanged(entity, ChangesEvent.Removed);

    ChangesContainer IChangesPipeline.WillReorder<T>(long id) => self.WillChanged<T>(id, ChangesEvent.Reorder);
    ChangesContainer? IChangesPipeline.WillReorder<T>(T entity) => self.WillChanged(entity, ChangesEvent.Reorder);
}
