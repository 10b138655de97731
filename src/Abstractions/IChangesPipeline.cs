/*
 * Declares how entity changes are reported, each change being a ChangesContainer identified by an
 * id, an entity type and a ChangesEvent, as the non-generic overloads show. The Was methods hand
 * changes over and return nothing. The Will methods return a container, the type that IUpdater's
 * methods accept as trailing arguments. Every generic overload requires a class implementing
 * IDataType<long>, so entities are addressed by long ids, either directly or through an entity
 * instance.
 */
using Cyvatra.Libraries.CSharp.Abstractions.Db;

namespace Cyvatra.Libraries.CSharp.ChangesBus.Abstractions;

public interface IChangesPipeline
{
    /// <summary>
    /// Internal, so only code in this assembly can enumerate the reported containers; the token is
    /// passed to that enumeration.
    /// </summary>
    internal IEnumerable<ChangesContainer> GetConsumingEnumerable(CancellationToken cancellationToken);

    void WasChanged(ChangesContainer container);
    void WasChanged(IEnumerable<ChangesContainer> containers);
    /// <summary>
    /// Takes the entity type as a Type value, for callers that have no compile-time T.
    /// </summary>
    void WasChanged(long id, Type type, ChangesEvent @event);
    void WasChanged<T>(long id, ChangesEvent @event) where T : class, IDataType<long>;

    void WasCreated<T>(long id) where T : class, IDataType<long>;
    void WasCreated<T>(T entity) where T : class, IDataType<long>;
    void WasCreated<T>(IEnumerable<T> entities) where T : class, IDataType<long>;

    void WasUpdated<T>(long id) where T : class, IDataType<long>;
    void WasUpdated<T>(T entity) where T : class, IDataType<long>;
    void WasUpdated<T>(IEnumerable<T> entities) where T : class, IDataType<long>;
    /// <summary>
    /// These overloads take an explicit ChangesEvent, while the three above leave the event
    /// unstated.
    /// </summary>
    void WasUpdated<T>(long id, ChangesEvent @event) where T : class, IDataType<long>;
    void WasUpdated<T>(T entity, ChangesEvent @event) where T : class, IDataType<long>;
    void WasUpdated<T>(IEnumerable<T> entities, ChangesEvent @event) where T : class, IDataType<long>;

    void WasRemoved<T>(long id) where T : class, IDataType<long>;
    void WasRemoved<T>(T entity) where T : class, IDataType<long>;
    void WasRemoved<T>(IEnumerable<T> entities) where T : class, IDataType<long>;

    void WasReorder<T>(long id) where T : class, IDataType<long>;
    void WasReorder<T>(T entity) where T : class, IDataType<long>;

    ChangesContainer WillChanged(long id, Type type, ChangesEvent @event);
    ChangesContainer WillChanged<T>(long id, ChangesEvent @event) where T : class, IDataType<long>;
    ChangesContainer WillChanged<T>(T entity, ChangesEvent @event) where T : class, IDataType<long>;

    ChangesContainer WillCreated<T>(long id) where T : class, IDataType<long>;
    ChangesContainer WillCreated<T>(T entity) where T : class, IDataType<long>;

    ChangesContainer WillUpdated<T>(long id) where T : class, IDataType<long>;
    ChangesContainer WillUpdated<T>(T entity) where T : class, IDataType<long>;

    ChangesContainer WillRemoved<T>(long id) where T : class, IDataType<long>;
    ChangesContainer WillRemoved<T>(T entity) where T : class, IDataType<long>;

    ChangesContainer WillReorder<T>(long id) where T : class, IDataType<long>;
    ChangesContainer WillReorder<T>(T entity) where T : class, IDataType<long>;
}
