/*
 * Debounces notifications per mark key. Each arrival bumps the key's counter and waits the
 * configured delay. It fires subscribers only if no later arrival bumped the counter in the
 * meantime, so a burst of identical changes reaches subscribers once.
 */
using Cyvatra.Libraries.CSharp.ChangesBus.Abstractions;
using Cyvatra.Libraries.CSharp.ChangesBus.Implementations;
using Cyvatra.Libraries.CSharp.ChangesBus.Tools;
using Cyvatra.Libraries.CSharp.Extensions;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;

namespace Cyvatra.Libraries.CSharp.ChangesBus;

internal class UpdatesHandler
{
    private static readonly string tag = typeof(UpdatesHandler).GetTag();

    private readonly IServiceProvider services;
    private readonly IMarksRepository repository;
    private readonly ChangesBusOptions busOptions;

    public UpdatesHandler(IServiceProvider services, IMarksRepository repository, ChangesBusOptions busOptions)
    {
        this.services = services;
        this.repository = repository;
        this.busOptions = busOptions;
    }

    public async Task ProcessAsync(ChangesContainer container, CancellationToken cancellationToken)
    {
        var key = container.MarkKey;
        // Example with the memory repository and a 100 ms delay: two Updated notices for one
        // entity arrive 30 ms apart and get marks 1 and 2. After its delay the first reads 2 and
        // returns, while the second reads 2 and fires.
        var startMark = await repository.IncrementMarkAsync(key);
        // Cancellation during the delay surfaces as TaskCanceledException and is swallowed below.
        // Any other error propagates to the watcher, which reports it.
        try
        {   
            // Ждем, чтобы собрать все изменения за время ожидания
            await Task.Delay(busOptions.Delay, cancellationToken);

            // Covers a cancellation that arrives just as the delay completes.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var currentMark = await repository.GetMarkAsync(key);
            if (startMark != currentMark)
            {
                return;
            }

            var launcher = services.GetService<SubscriberLauncher>();
            // Each subscriber receives its own copy of the container, with new type and event
            // objects, rather than the shared instance.
            await launcher.Fire<IChangesSubscrber>(tag, async handler =>
            {
                var copy = new ChangesContainer(container);
                await handler.ProcessAsync(copy, cancellationToken);
            });

        }
        catch (TaskCanceledException) { }
        catch { throw; }
    }
}
