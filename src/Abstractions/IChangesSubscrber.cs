/*
 * Defines an asynchronous handler that receives one ChangesContainer at a time, with cancellation.
 */
namespace Cyvatra.Libraries.CSharp.ChangesBus.Abstractions;

public interface IChangesSubscrber
{
    public Task ProcessAsync(ChangesContainer container, CancellationToken cancellationToken);
}
