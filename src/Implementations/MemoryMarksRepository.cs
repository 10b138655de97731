using Cyvatra.Libraries.CSharp.ChangesBus.Abstractions;
using System.Collections.Concurrent;
namespace Cyvatra.Libraries.CSharp.ChangesBus.Implementations;

internal partial class MemoryMarksRepository : IMarksRepository
{
    /// <summary>
    /// Static, so every transient instance, one per handled notice, shares the same counters.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> marks = new();

    /// <summary>
    /// A missing key reads as 1, as in RedisMarksRepository.
    /// </summary>
    Task<long> IMarksRepository.GetMarkAsync(string key) => Task.FromResult(marks.GetOrAdd(key, 1));

    Task<long> IMarksRepository.IncrementMarkAsync(string key) => Task.FromResult(marks.AddOrUpdate(key, 1, (_, mark) => mark + 1));
}
