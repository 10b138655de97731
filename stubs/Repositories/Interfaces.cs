// Stand-in for the maker's Server.Contexts.Repositories library (contracts): the repositories
// that the updater stores entities through.
using Cyvatra.Libraries.CSharp.Abstractions.Db;
using Cyvatra.Libraries.CSharp.Server.Contexts.Repositories.Interfaces.Models;
using Cyvatra.Libraries.CSharp.Updates.Adapters.Results;

namespace Cyvatra.Libraries.CSharp.Server.Contexts.Repositories.Interfaces
{
    public interface ICrudFactory
    {
        ICrudRepository<T> Get<T>() where T : class, IDataType<long>;
    }

    public interface ICrudRepository<T> where T : class, IDataType<long>
    {
        /// <summary>
        /// Stores the entity and returns it with its new id.
        /// </summary>
        Task<T> AddAsync(T entity);
        Task<T?> FindAsync(long id);
        Task<UpdateResult<T>> UpdateAsync(long id, Action<T> patch);
        Task<DeleteResult> DeleteAsync(long id);
    }
}

namespace Cyvatra.Libraries.CSharp.Server.Contexts.Repositories.Interfaces.Models
{
    public readonly record struct DeleteResult(bool IsRemoved)
    {
        public static implicit operator bool(DeleteResult result) => result.IsRemoved;
    }
}
