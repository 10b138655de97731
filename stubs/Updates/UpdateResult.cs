// Stand-in for the maker's Updates.Adapters.Results library: the result of an edit, the entity
// with whether anything changed.
namespace Cyvatra.Libraries.CSharp.Updates.Adapters.Results;

public class UpdateResult<T>
{
    public UpdateResult(T? entity, bool isUpdated)
    {
        Entity = entity;
        IsUpdated = isUpdated;
    }

    public T? Entity { get; }

    public bool IsUpdated { get; }

    /// <summary>
    /// Lets a patch that returns a result stand where a patch that says whether it changed
    /// anything is taken.
    /// </summary>
    public static implicit operator bool(UpdateResult<T> result) => result.IsUpdated;

    /// <summary>
    /// Lets a result stand for its entity, such as where a result is copied with a new flag.
    /// </summary>
    public static implicit operator T?(UpdateResult<T> result) => result.Entity;
}

public static class UpdateResult
{
    public static UpdateResult<T> Updated<T>(T? entity) => new(entity, true);

    public static UpdateResult<T> NotUpdated<T>(T? entity) => new(entity, false);
}
