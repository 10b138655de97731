// Stand-in for the maker's MutexContainer library (contracts): a lock factory per entity type,
// and a lock per id.
using Cyvatra.Libraries.CSharp.MutexContainer.Models;

namespace Cyvatra.Libraries.CSharp.MutexContainer.Factories.Interfaces
{
    public interface IMutexFactory<TKey>
    {
        MutexContainer<TKey> GetFor(TKey key);
    }
}

namespace Cyvatra.Libraries.CSharp.MutexContainer.FactoryBuilders.Interfaces
{
    public interface ISqlMutexFactoryBuilder
    {
        Factories.Interfaces.IMutexFactory<long> GetFor(Type type);
    }
}
