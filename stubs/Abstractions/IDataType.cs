// Stand-in for the maker's Abstractions.Db library: the entity contracts that the bus and the
// updater use.
namespace Cyvatra.Libraries.CSharp.Abstractions.Db;

public interface IDataType<TKey>
{
    TKey Id { get; set; }
}

public interface IDataType
{
    bool Deleted { get; set; }
}
