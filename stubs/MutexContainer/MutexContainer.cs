// Stand-in for the maker's MutexContainer library (model): an in-process lock that lets one caller
// at a time run.
namespace Cyvatra.Libraries.CSharp.MutexContainer.Models;

public class MutexContainer<TKey>
{
    private readonly SemaphoreSlim semaphore = new(1, 1);

    public async Task<TResult> Sync<TResult>(Func<Task<TResult>> action)
    {
        await semaphore.WaitAsync();
        try
        {
            return await action();
        }
        finally
        {
            semaphore.Release();
        }
    }
}
