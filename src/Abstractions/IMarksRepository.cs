/*
 * Internal contract for reading and incrementing a long counter kept per string key.
 */
namespace Cyvatra.Libraries.CSharp.ChangesBus.Abstractions;

internal interface IMarksRepository
{
    Task<long> GetMarkAsync(string key);
    Task<long> IncrementMarkAsync(string key);
}
